using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>Pager arithmetic for the palette browser. Pure: no engine types.</summary>
public static class PalettePager
{
    /// <summary>
    /// Ceiling division with a floor of one page, so an empty list still has page 0. For example,
    /// 25 entries at 24 per page make 2 pages.
    /// </summary>
    public static int PageCount(int count, int perPage) => Math.Max(1, (count + perPage - 1) / perPage);

    public static int Clamp(int page, int count, int perPage) => Math.Clamp(page, 0, PageCount(count, perPage) - 1);

    public static IReadOnlyList<T> Slice<T>(IReadOnlyList<T> items, int page, int perPage) =>
        [.. items.Skip(Clamp(page, items.Count, perPage) * perPage).Take(perPage)];

    /// <summary>The page a list index was rendered on.</summary>
    public static int PageOf(int index, int perPage) => Math.Max(0, index) / perPage;

    /// <summary>Maps a cell on the rendered page back to an index in the filtered list,
    /// or null when the cell is past the end of the list.</summary>
    public static int? IndexAt(int page, int row, int perPage, int count)
    {
        // The page is clamped the same way as in Slice, so the index matches the cell that was
        // drawn even when the stored page is stale.
        int index = Clamp(page, count, perPage) * perPage + row;
        // Null rejects negative rows and the empty cells on the last page.
        return row >= 0 && index < count ? index : null;
    }

    /// <summary>One notch is one page, without wrapping. Fractional amounts round.</summary>
    public static int Step(int page, float notches, int pageCount) =>
        Math.Clamp(page + (int)MathF.Round(notches), 0, pageCount - 1);
}
