/*
 * Holds a tokenizer result: a null token list marks a failed parse with an error, an empty list a
 * blank line, otherwise the first token is the verb and the rest arguments.
 */
using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// Token sequence produced by ConsoleCommandTokenizer.
    /// </summary>
    public readonly record struct ConsoleTokens(IReadOnlyList<string> Tokens, string Error)
    {
        public bool IsBlank
        {
            get { return Tokens != null && Tokens.Count == 0; }
        }

        public string Verb
        {
            get { return Tokens != null && Tokens.Count > 0 ? Tokens[0] : null; }
        }

        public IReadOnlyList<string> Arguments
        {
            get
            {
                // Only a List<string> is sliced; any other list type yields no arguments.
                List<string> tokens = Tokens as List<string>;
                return tokens == null || tokens.Count <= 1 ? System.Array.Empty<string>() : tokens.GetRange(1, tokens.Count - 1);
            }
        }
    }
}
