using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MegabonkLevels
{
    /// <summary>
    /// One matched candidate: its index in the input list, and the character
    /// positions the query matched - the GUI highlights exactly these.
    /// </summary>
    public readonly record struct ConsoleFuzzyHit(int Index, IReadOnlyList<int> Positions);

    /// <summary>
    /// Ctrl+R fuzzy filtering. The query grammar:
    ///   query  = term (' ' term)*    (AND)
    ///   term   = ['!'] ['\''] ['^'] needle ['$']
    ///   '|'          - a lone '|' between terms ORs them
    ///   '\''         - exact substring
    ///   '^'          - prefix
    ///   '$'          - suffix
    ///   '!'          - negates the term (always exact)
    ///   no symbol    - fuzzy         (all letters in order, scattered)
    /// Matched positions come out of the returned hit, so highlighting is
    /// correct for every term shape.
    /// </summary>
    public static class ConsoleFuzzy
    {
        public static ConsoleFuzzyQuery Parse(string query)
        {
            return ConsoleFuzzyQuery.Parse(query ?? "");
        }

        /// <summary>Index and highlight positions for each matching candidate, in order.</summary>
        public static IReadOnlyList<ConsoleFuzzyHit> Filter(IReadOnlyList<string> entries, string query)
        {
            ConsoleFuzzyQuery parsed = Parse(query);
            List<ConsoleFuzzyHit> hits = new List<ConsoleFuzzyHit>();
            for (int i = 0; i < entries.Count; i++)
            {
                IReadOnlyList<int> positions = parsed.Match(entries[i]);
                if (positions != null)
                {
                    hits.Add(new ConsoleFuzzyHit(i, positions));
                }
            }
            return hits;
        }
    }

    /// <summary>A parsed query: AND-ed groups of OR-ed terms.</summary>
    public sealed class ConsoleFuzzyQuery
    {
        private readonly List<List<Term>> _groups;
        private readonly StringComparison _comparison;

        private ConsoleFuzzyQuery(List<List<Term>> groups, StringComparison comparison)
        {
            _groups = groups;
            _comparison = comparison;
        }

        public static ConsoleFuzzyQuery Parse(string query)
        {
            // Smart case: all-lowercase queries match case-insensitively.
            StringComparison comparison = query.Any(char.IsUpper)
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            List<List<Term>> groups = new List<List<Term>>();
            bool pendingOr = false;
            // A null separator array splits on any whitespace, and empty entries are removed, so
            // repeated spaces add no terms.
            foreach (string token in query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == "|")
                {
                    // A leading '|' has no group to extend and is ignored; a '|' at the end simply
                    // has no effect.
                    pendingOr = groups.Count > 0;
                    continue;
                }
                Term term = Term.Parse(token);
                // A token made only of symbols, such as "!" or "^$", carries no needle and is
                // dropped.
                if (term == null)
                {
                    continue;
                }
                if (pendingOr)
                {
                    groups[groups.Count - 1].Add(term);
                }
                else
                {
                    groups.Add(new List<Term> { term });
                }
                pendingOr = false;
            }
            return new ConsoleFuzzyQuery(groups, comparison);
        }

        /// <summary>
        /// The positions a text matched (sorted, deduplicated), or null when
        /// some group has no matching term. An empty query matches with no
        /// positions.
        /// </summary>
        public IReadOnlyList<int> Match(string text)
        {
            if (_groups.Count == 0)
            {
                return Array.Empty<int>();
            }
            SortedSet<int> positions = new SortedSet<int>();
            foreach (List<Term> group in _groups)
            {
                bool satisfied = false;
                foreach (Term term in group)
                {
                    IReadOnlyList<int> termPositions = term.Match(text, _comparison);
                    if (termPositions != null)
                    {
                        positions.UnionWith(termPositions);
                        satisfied = true;
                        break;
                    }
                }
                if (!satisfied)
                {
                    return null;
                }
            }
            // A SortedSet both orders and deduplicates positions shared by overlapping terms.
            return positions.ToArray();
        }

        private sealed class Term
        {
            private Term(string text, bool exact, bool prefix, bool suffix, bool inverse)
            {
                Text = text;
                Exact = exact;
                Prefix = prefix;
                Suffix = suffix;
                Inverse = inverse;
            }

            private string Text { get; }
            private bool Exact { get; }
            private bool Prefix { get; }
            private bool Suffix { get; }
            private bool Inverse { get; }

            public static Term Parse(string token)
            {
                bool inverse = token.StartsWith('!');
                if (inverse)
                {
                    token = token[1..];
                }

                // An inverse term is always exact.
                bool exact = inverse || token.StartsWith('\'');
                if (token.StartsWith('\''))
                {
                    token = token[1..];
                }

                bool prefix = token.StartsWith('^');
                if (prefix)
                {
                    token = token[1..];
                }

                bool suffix = token.EndsWith('$');
                if (suffix)
                {
                    token = token[..^1];
                }

                // Prefix and suffix imply exact matching; e.g. "^ab$" parses to Text "ab" with
                // both anchors set.
                return token.Length > 0 ? new Term(token, exact || prefix || suffix, prefix, suffix, inverse) : null;
            }

            /// <summary>
            /// Positions the term matches in the text, or null when it
            /// misses. An inverse term contributes nothing when it matches
            /// and satisfies exactly when it misses.
            /// </summary>
            public IReadOnlyList<int> Match(string text, StringComparison comparison)
            {
                int at = Exact ? ExactIndex(text, comparison) : -1;
                if (Inverse)
                {
                    // A matching inverse term fails its group; a missing one satisfies it with no
                    // positions to highlight.
                    return at >= 0 ? null : Array.Empty<int>();
                }
                if (Exact)
                {
                    // Exact positions are contiguous from the found index; e.g. "ad" in "load"
                    // yields 2 and 3.
                    return at < 0 ? null : Enumerable.Range(at, Text.Length).ToArray();
                }
                return FuzzyPositions(text, comparison);
            }

            private int ExactIndex(string text, StringComparison comparison)
            {
                if (Prefix && Suffix)
                {
                    return string.Equals(text, Text, comparison) ? 0 : -1;
                }
                if (Prefix)
                {
                    return text.StartsWith(Text, comparison) ? 0 : -1;
                }
                if (Suffix)
                {
                    return text.EndsWith(Text, comparison) ? text.Length - Text.Length : -1;
                }
                return text.IndexOf(Text, comparison);
            }

            /// <summary>
            /// The tightest subsequence ending where the needle first fits
            /// completely; positions returned in query order.
            /// </summary>
            private int[] FuzzyPositions(string text, StringComparison comparison)
            {
                int from = -1;
                foreach (char character in Text)
                {
                    // A greedy forward pass finds where the needle first fits in full; its last
                    // index ends the match.
                    from = text.IndexOf(character.ToString(), from + 1, comparison);
                    if (from < 0)
                    {
                        return null;
                    }
                }

                int[] positions = new int[Text.Length];
                int end = from;
                for (int i = Text.Length - 1; i >= 0; i--)
                {
                    // Walking backward from that end finds the latest position for each character,
                    // tightening the span; e.g. "ab" in "aab" yields 1 and 2 instead of 0 and 2.
                    end = text.LastIndexOf(Text[i].ToString(), end, end + 1, comparison);
                    positions[i] = end;
                    end--;
                }
                return positions;
            }
        }
    }
}
