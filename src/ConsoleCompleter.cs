using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// Console Tab completion and the repeated-Tab cycle. The line editor
    /// keeps the input, caret, and the key plumbing; this owns what Tab does
    /// with it.
    ///
    /// A fresh Tab completes the text before the caret; a repeated Tab on
    /// unchanged input advances to the next completion. A repeat is
    /// recognised by the input still being exactly what the last Tab
    /// produced.
    /// </summary>
    public sealed class ConsoleCompleter
    {
        private readonly ConsoleCommandRegistry _registry;
        private ConsoleCompletion _completion;
        private string _written;

        public ConsoleCompleter(ConsoleCommandRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// The completed line to put in the input, or null when nothing matches.
        /// </summary>
        public string Tab(string line, int caret, IReadOnlyList<string> levels)
        {
            // A repeat is detected only when the line equals exactly what the last Tab wrote,
            // trailing space included; any edit starts a fresh completion.
            ConsoleCompletion completion = _written != null && line == _written
                ? _completion.Next()
                : _registry.Complete(line.Substring(0, caret), levels);
            // On no matches the previous cycle state is kept, so the next matching Tab still
            // compares against the old written line.
            if (completion.Matches.Count == 0)
            {
                return null;
            }
            _completion = completion;
            // The trailing space is part of the repeat check, so removing it would stop repeated
            // Tabs from cycling.
            _written = completion.Line + " ";
            return _written;
        }
    }
}
