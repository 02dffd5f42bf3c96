using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels
{
    /// <summary>
    /// Ctrl+R's selection logic, free of IMGUI so it is testable: the query
    /// filters a fixed candidate list, the rows hold the matches in reverse
    /// entry order, the selection is an index into the rows, and the viewport
    /// scrolls with the selection.
    ///
    /// The GUI reads Rows/Selected/Info and the window start; keys call
    /// Move/SetQuery. Nothing here knows what the rows mean - for levels they
    /// are level names, for history they are command lines.
    /// </summary>
    public sealed class ConsoleFinder
    {
        /// <summary>
        /// The console's match colour.
        /// </summary>
        public const string MatchColor = "#FFD24A";

        private readonly IReadOnlyList<string> _entries;
        /// <summary>
        /// Where the viewport starts; 0 until Window() scrolls it.
        /// </summary>
        private int _top;

        /// <summary>The query the rows were last filtered with.</summary>
        private string _query = "";

        public ConsoleFinder(IReadOnlyList<string> entries)
        {
            // A copy is taken so later changes to the caller's list cannot shift the indices held
            // in Rows.
            _entries = entries.ToArray();
            Rows = Search("");
        }

        public int Selected { get; private set; }
        public int Total
        {
            get { return _entries.Count; }
        }

        public string Info
        {
            get { return $"{Rows.Count}/{Total}"; }
        }

        public string SelectedEntry
        {
            get { return Rows.Count == 0 ? null : RowText(Selected); }
        }

        public IReadOnlyList<ConsoleFuzzyHit> Rows { get; private set; }

        public string RowText(int row)
        {
            return _entries[Rows[row].Index];
        }

        public void SetQuery(string query)
        {
            // An unchanged query keeps the current selection instead of jumping back to the first
            // row.
            if (query == _query)
            {
                return;
            }
            _query = query;
            Rows = Search(query);
            Selected = 0;
        }

        public void Move(int delta)
        {
            // With no rows the selection is pinned to 0 and SelectedEntry reports null instead of
            // indexing.
            Selected = Rows.Count == 0 ? 0 : Math.Clamp(Selected + delta, 0, Rows.Count - 1);
        }

        /// <summary>
        /// The first shown row, scrolled with the selection: the viewport
        /// holds viewportRows and always contains the selection.
        /// </summary>
        public int Window(int viewportRows)
        {
            viewportRows = Math.Max(1, viewportRows);
            // Clamp first so a shrunken row list cannot leave the viewport past its end; e.g. 3
            // rows and 10 viewport rows give top 0.
            _top = Math.Min(_top, Math.Max(0, Rows.Count - viewportRows));
            if (Selected < _top)
            {
                _top = Selected;
            }
            else if (Selected >= _top + viewportRows)
            {
                // Scroll just enough to put the selection on the last shown row; e.g. selection 12
                // with 5 rows gives top 8.
                _top = Selected - viewportRows + 1;
            }
            return _top;
        }

        /// <summary>
        /// Rich text for one row: a "> " prefix when selected, two spaces
        /// otherwise, then the entry with the matched characters in the match
        /// colour. Matched positions come straight from the returned row.
        ///
        /// Every '&lt;' is escaped as the literal markup '&lt;noparse&gt;&lt;&lt;/noparse&gt;':
        /// a lone '&lt;' is rejected by the text parser, so a single command
        /// containing one could blank the whole row.
        /// </summary>
        public static string RowMarkup(string entry, IReadOnlyList<int> positions, bool selected)
        {
            HashSet<int> matched = new HashSet<int>(positions);
            System.Text.StringBuilder row = new System.Text.StringBuilder(selected ? "> " : "  ");
            for (int i = 0; i < entry.Length; i++)
            {
                string character = entry[i] == '<' ? "<noparse><</noparse>" : entry[i].ToString();
                row.Append(matched.Contains(i)
                    ? $"<color={MatchColor}>{character}</color>"
                    : character);
            }
            return row.ToString();
        }

        /// <summary>Filtered view, in reverse entry order.</summary>
        private IReadOnlyList<ConsoleFuzzyHit> Search(string query)
        {
            // Reversing after filtering keeps each hit's Index pointing into the original entry
            // order.
            return ConsoleFuzzy.Filter(_entries, query).Reverse().ToList();
        }
    }
}
