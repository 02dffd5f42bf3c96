/*
 * Narrows palette entries by an optional category and a text query, and lists the categories that
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// Filtering for the palette browser. Pure: keeps the engine types out of tests.
/// </summary>
public static class PaletteFilter
{
    /// <summary>
    /// Gives one item per distinct category found in the entries, with duplicates dropped.
    /// </summary>
    public static IReadOnlyList<PaletteCategory> Categories(IReadOnlyList<PaletteEntry> entries) =>
        [.. entries.Select(entry => entry.Category).Distinct()];

    /// <summary>
    /// A null category matches every entry. The query matches, ignoring case, if it appears in the
    /// display name or in the serialized id. An empty query matches everything.
    /// </summary>
    public static IReadOnlyList<PaletteEntry> Apply(
        IReadOnlyList<PaletteEntry> entries, string query, PaletteCategory? category) =>
        [.. entries.Where(entry => (category == null || entry.Category == category) &&
                                   (entry.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                    entry.Id.Serialize().Contains(query, StringComparison.OrdinalIgnoreCase)))];
}
