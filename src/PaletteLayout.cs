namespace MegabonkLevels;

/// <summary>
/// How the browser grid is laid out: four columns, or a single column when
/// compact, always six rows per page.
///
/// Pure: reads nothing from Unity.
/// </summary>
public sealed class PaletteLayout
{
    /// <summary>
    /// Both page sizes are multiples of six: 24 entries when expanded, 6 when compact.
    /// </summary>
    public const int Rows = 6;
    public const int ExpandedColumns = 4;

    /// <summary>True when the grid shows a single column.</summary>
    public bool Compact { get; private set; }

    public int Columns => Compact ? 1 : ExpandedColumns;
    public int PerPage => Columns * Rows;

    /// <summary>Sets the layout and returns the page that keeps the first visible
    /// entry on screen. The page size changes, so the same page number would
    /// otherwise point somewhere else.</summary>
    public int SetCompact(bool compact, int page)
    {
        // Same layout means the page size is unchanged, so the page number still points at the
        // same entries.
        if (compact == Compact) return page;
        // Read PerPage before Compact changes, so that this is the first index on the old page.
        int first = page * PerPage;
        Compact = compact;
        // Going compact from page 2 gives first index 48 and new page 48/6 = 8. Going back from
        // page 9 gives index 54, which is page 54/24 = 2.
        return PalettePager.PageOf(first, PerPage);
    }

    public void Reset() => Compact = false;
}
