/*
 * Gives each palette category a full label for rows and filters and a short label for narrow
 * places. Both switches map any value they do not list, including Interactable, to the
 * interactables wording.
 */
using System;

namespace MegabonkLevels;

/// <summary>Names for palette rows and filters.</summary>
public static class PaletteCategoryNames
{
    /// <summary>
    /// A category without its own arm, Interactable among them, falls through to "Interactables".
    /// </summary>
    public static string Label(this PaletteCategory category) => category switch
    {
        PaletteCategory.RandomObject => "Random objects",
        PaletteCategory.FlatTile => "Flat tiles",
        PaletteCategory.SpecificTile => "Specific tiles",
        PaletteCategory.Shrine => "Shrines",
        PaletteCategory.Override => "Overrides",
        PaletteCategory.Pack => "Packs",
        _ => "Interactables",
    };

    /// <summary>Abbreviated label for narrow places.</summary>
    public static string ShortLabel(this PaletteCategory category) => category switch
    {
        PaletteCategory.RandomObject => "Obj",
        PaletteCategory.FlatTile => "Flat",
        PaletteCategory.SpecificTile => "Spec",
        PaletteCategory.Shrine => "Shrn",
        PaletteCategory.Override => "Ovr",
        PaletteCategory.Pack => "Pack",
        _ => "Item",
    };
}
