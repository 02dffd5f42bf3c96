using System;
using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// The console command history and its ArrowUp/ArrowDown walk, free of
    /// IMGUI so it is testable: user-issued lines only, all-whitespace
    /// rejected, consecutive duplicates collapsed, the oldest dropped past
    /// maxEntries, and the walk stops at the ends instead of wrapping
    /// (ArrowDown past the newest entry empties the line).
    ///
    /// Filtering and match highlighting are not here: Ctrl+R is a single
    /// fuzzy finder (ConsoleFinder), with the history list as its empty-query
    /// base.
    /// </summary>
    public sealed class ConsoleHistory
    {
        private readonly int _maxEntries;
        private readonly List<string> _entries = new List<string>();
        private int _cursor = -1;

        public ConsoleHistory(int maxEntries = 50)
        {
            // A cap below 1 would discard every entry, so at least one is kept.
            _maxEntries = Math.Max(1, maxEntries);
        }

        /// <summary>
        /// Oldest first. Ctrl+R's finder reverses it, so its first row is the
        /// most recent command.
        /// </summary>
        public IReadOnlyList<string> Entries
        {
            get { return _entries; }
        }

        /// <summary>
        /// Record a line the player ran (or partly ran - an unknown verb still
        /// counts). Trimmed; empty and whitespace-only are not entries.
        /// </summary>
        public void Add(string line)
        {
            string trimmed = line?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return;
            }
            // Collapse consecutive duplicates.
            if (_entries.Count > 0 && _entries[_entries.Count - 1] == trimmed)
            {
                // A repeated line is not re-added but still ends any arrow walk, as a new entry
                // would.
                _cursor = -1;
                return;
            }
            _entries.Add(trimmed);
            if (_entries.Count > _maxEntries)
            {
                // Only one entry is dropped because each Add grows the list by at most one.
                _entries.RemoveAt(0);
            }
            _cursor = -1;
        }

        /// <summary>The next older line (the oldest stays at the top), or "" with no history.</summary>
        public string Previous()
        {
            if (_entries.Count == 0)
            {
                return "";
            }
            // The first ArrowUp starts at the newest entry; later presses stay on the oldest
            // instead of wrapping.
            _cursor = _cursor < 0 ? _entries.Count - 1 : Math.Max(0, _cursor - 1);
            return _entries[_cursor];
        }

        /// <summary>The next newer line, or "" past the bottom, which also ends the walk.</summary>
        public string Next()
        {
            if (_cursor < 0)
            {
                return "";
            }
            // Stepping past the newest entry ends the walk and returns an empty line, matching the
            // empty line the walk started from.
            _cursor = _cursor >= _entries.Count - 1 ? -1 : _cursor + 1;
            return _cursor >= 0 ? _entries[_cursor] : "";
        }

        /// <summary>Leave arrow-walk mode without changing the line.</summary>
        public void Reset()
        {
            _cursor = -1;
        }
    }
}
