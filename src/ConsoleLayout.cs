using System;

namespace MegabonkLevels
{
    /// <summary>
    /// Console panel geometry, free of IMGUI so it is testable. Row 0 is the
    /// top of the panel.
    ///
    /// The Ctrl+R finder uses its own arrangement: the list fills all but the
    /// last two rows, with the first shown match on the list's bottom row and
    /// later matches stepping upward, and the info bar below the list.
    /// </summary>
    public static class ConsoleLayout
    {
        /// <summary>
        /// Row of the prompt when the transcript holds <paramref name="visibleLines"/>
        /// rows: right after the transcript while following, the bottom row
        /// while the transcript is scrolled off it.
        /// </summary>
        public static int PromptRow(int visibleLines, int rows, int offset)
        {
            // While following, the prompt sits right below the transcript but never past the last
            // row; e.g. 3 lines in 10 rows puts it on row 3.
            return offset <= 0 ? Math.Min(visibleLines, rows - 1) : rows - 1;
        }

        /// <summary>Rows the finder's match list may use - at least one.</summary>
        public static int FinderListRows(int rows)
        {
            return Math.Max(1, rows - 2);
        }

        /// <summary>Row of the finder's info bar, directly below the list.</summary>
        public static int FinderInfoRow(int rows)
        {
            // With one row, the list and info bar both use row 0, since the list keeps at least
            // one row.
            return Math.Max(0, rows - 2);
        }

        /// <summary>
        /// The finder row index shown on panel row <paramref name="row"/>,
        /// counting up from the list's bottom row starting at <paramref name="top"/>;
        /// -1 below the list.
        /// </summary>
        public static int FinderIndex(int row, int rows, int top)
        {
            int listRows = FinderListRows(rows);
            // Rows count upward from the list's bottom; e.g. 10 rows give 8 list rows, so row 7
            // shows top and row 0 shows top + 7.
            return row < listRows ? top + (listRows - 1 - row) : -1;
        }
    }
}
