using System.Text;
using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// Where the console's final word starts, what it is so far, and the word
    /// offset it sits at.
    /// </summary>
    public readonly record struct ConsoleLastWord(int Start, string Text, int WordsBefore);

    /// <summary>
    /// Console command-line tokenization. Pure, separate from dispatch (which
    /// needs the game):
    ///   whitespace separates tokens, double quotes group whitespace and may
    ///   span spaces.
    /// </summary>
    public static class ConsoleCommandTokenizer
    {
        /// <summary>
        /// The token the cursor is editing, where it starts in the line, and
        /// how many whole words precede it. Quotes are stripped and an
        /// unterminated one is tolerated, so a partially typed value still
        /// completes.
        /// </summary>
        public static ConsoleLastWord LastWord(string line)
        {
            // With no words the start stays at line.Length, so completion inserts at the end of
            // the line.
            int start = 0;
            int wordsBefore = 0;
            StringBuilder word = new StringBuilder();
            bool inWord = false;
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                // Whitespace inside an open quote belongs to the word, so a quoted value with
                // spaces counts as one word.
                if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (inWord)
                    {
                        wordsBefore++;
                        inWord = false;
                        word.Clear();
                    }
                    continue;
                }
                if (!inWord)
                {
                    inWord = true;
                    start = i;
                }
                if (ch == '"')
                {
                    // The quote toggles state but is never appended, so the returned Text is the
                    // unquoted value.
                    quoted = !quoted;
                }
                else
                {
                    word.Append(ch);
                }
            }
            // A trailing space means the cursor starts a new empty word; e.g. "load " gives Start
            // 5, Text "", WordsBefore 1.
            return inWord
                ? new ConsoleLastWord(start, word.ToString(), wordsBefore)
                : new ConsoleLastWord(line.Length, "", wordsBefore);
        }

        public static ConsoleTokens Tokenize(string line)
        {
            // Null and whitespace-only lines give an empty token list with no error, which is what
            // IsBlank tests for.
            if (line == null || line.Trim().Length == 0)
            {
                return new ConsoleTokens(System.Array.Empty<string>(), null);
            }

            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inToken = false;
            bool inQuotes = false;
            int i = 0;

            while (i < line.Length)
            {
                char ch = line[i];

                if (!inQuotes && char.IsWhiteSpace(ch))
                {
                    if (inToken)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        inToken = false;
                    }
                    i++;
                    continue;
                }

                // Tab and newline are whitespace and were handled above, so only other control
                // characters reach this check.
                if (char.IsControl(ch))
                {
                    return new ConsoleTokens(null, "the line contains a control character");
                }

                // Setting this on a quote too means "" yields an empty-string token instead of
                // nothing.
                inToken = true;

                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                }
                else
                {
                    current.Append(ch);
                }
                i++;
            }

            // Unlike LastWord, an unclosed quote is an error here, so a half-typed value completes
            // but never runs.
            if (inQuotes)
            {
                return new ConsoleTokens(null, "unterminated \"quote\"");
            }
            if (inToken)
            {
                tokens.Add(current.ToString());
            }
            return new ConsoleTokens(tokens, null);
        }
    }
}
