/*
 * Expands per-map and per-stage catalog counts into palette entries and groups them under
 * headings. The builder turns each count into one entry per index. Each entry gets a path-like id
 * that goes through CatalogId.Parse. Its name comes from the caller's callback, or from a
 * generated label when the callback gives none. PaletteGroup then keys the entries by stage,
 * category and map for the browser's headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// Source catalog counts for one stage of a map.
/// </summary>
public readonly record struct PaletteStageCatalog(
    IReadOnlyList<int> RandomObjectPrefabCounts,
    int FlatTileCount,
    int SpecificTileCount);

/// <summary>
/// Counts for one map. The optional members default to false, zero or null, and a null override
/// list adds no entries.
/// </summary>
public readonly record struct PaletteMapCatalog(
    EMap Map,
    IReadOnlyList<PaletteStageCatalog> Stages,
    int ShrineCount,
    bool HasChest,
    bool HasChestFree,
    int RailCount,
    bool HasBoombox = false,
    int ChargeShrineCount = 0,
    int GreedShrineCount = 0,
    IReadOnlyList<int>? RandomObjectOverrideCounts = null);

/// <summary>
/// Flattens the source catalogs into the entries the browser renders.
/// Pure: the caller resolves prefab display names, so no engine types appear here.
/// </summary>
public static class PaletteCatalogBuilder
{
    /// <summary>
    /// Single-map form that wraps the catalog in a one-element list for BuildAll.
    /// </summary>
    public static IReadOnlyList<PaletteEntry> Build(PaletteMapCatalog catalog, Func<CatalogId, string?> prefabName) =>
        BuildAll([catalog], prefabName);

    /// <summary>One browser's entries across every map.</summary>
    public static IReadOnlyList<PaletteEntry> BuildAll(
        IReadOnlyList<PaletteMapCatalog> catalogs, Func<CatalogId, string?> prefabName)
    {
        var entries = new List<PaletteEntry>();
        // Entries are appended in catalog order, so the maps keep the order the caller gave.
        foreach (var catalog in catalogs) AddMap(entries, catalog, prefabName);
        return entries;
    }

    /// <summary>
    /// Appends per-stage random objects, then flat tiles, then specific tiles for each stage.
    /// Shrines, overrides and interactables follow.
    /// </summary>
    private static void AddMap(List<PaletteEntry> entries, PaletteMapCatalog catalog, Func<CatalogId, string?> prefabName)
    {
        // Local helper that captures entries, catalog and prefabName, so every entry is tagged
        // with this catalog's map.
        void Add(string id, PaletteCategory category, int stage, string fallbackLabel)
        {
            var catalogId = CatalogId.Parse(id);
            string? name = prefabName(catalogId);
            // A null, empty or whitespace name falls back to the generated label, such as "Flat
            // tile 3".
            var label = string.IsNullOrWhiteSpace(name) ? fallbackLabel : name!;
            entries.Add(new PaletteEntry(catalogId, label, category, stage, catalog.Map));
        }

        // Lowercased enum name, used as the prefix of every map-scoped id.
        string map = catalog.Map.ToString().ToLowerInvariant();
        for (int s = 0; s < catalog.Stages.Count; s++)
        {
            var stage = catalog.Stages[s];
            string prefix = $"{map}/stage{s}";
            for (int position = 0; position < stage.RandomObjectPrefabCounts.Count; position++)
            {
                // Counts [2, 0, 1] give ids ending 0/0, 0/1 and 2/0. Position 1 adds nothing.
                for (int candidate = 0; candidate < stage.RandomObjectPrefabCounts[position]; candidate++)
                    Add($"{prefix}/randomMapObjects/{position}/{candidate}", PaletteCategory.RandomObject, s, $"Random object {position}/{candidate}");
            }
            for (int i = 0; i < stage.FlatTileCount; i++) Add($"{prefix}/stageTilePrefabs/flat/{i}", PaletteCategory.FlatTile, s, $"Flat tile {i}");
            for (int i = 0; i < stage.SpecificTileCount; i++) Add($"{prefix}/stageTilePrefabs/specific/{i}", PaletteCategory.SpecificTile, s, $"Specific tile {i}");
        }
        // Shrines and every entry after them get stage 0, so they group under one heading per map.
        for (int i = 0; i < catalog.ShrineCount; i++) Add($"{map}/shrines/{i}", PaletteCategory.Shrine, 0, $"Shrine {i}");
        // A null override list is treated as empty.
        var overrideCounts = catalog.RandomObjectOverrideCounts ?? [];
        for (int position = 0; position < overrideCounts.Count; position++)
        {
            for (int candidate = 0; candidate < overrideCounts[position]; candidate++)
                Add($"{map}/randomObjectsOverride/{position}/{candidate}", PaletteCategory.Override, 0, $"Override {position}/{candidate}");
        }
        // Interactable ids carry no map prefix, so two maps that both have a chest give entries
        // with equal ids that differ only in Map.
        if (catalog.HasChest) Add("interactable/chest", PaletteCategory.Interactable, 0, "Chest");
        if (catalog.HasChestFree) Add("interactable/chestFree", PaletteCategory.Interactable, 0, "Chest (free)");
        if (catalog.HasBoombox) Add("interactable/boombox", PaletteCategory.Interactable, 0, "Boombox");
        for (int i = 0; i < catalog.RailCount; i++) Add($"interactable/rail/{i}", PaletteCategory.Interactable, 0, $"Rail {i}");
        for (int i = 0; i < catalog.ChargeShrineCount; i++) Add($"interactable/chargeShrine/{i}", PaletteCategory.Interactable, 0, $"Charge shrine {i}");
        for (int i = 0; i < catalog.GreedShrineCount; i++) Add($"interactable/greedShrine/{i}", PaletteCategory.Interactable, 0, $"Greed shrine {i}");
    }
}

/// <summary>
/// One sprite or interactable in the palette, with the map it came from.
/// </summary>
public readonly record struct PaletteEntry(
    CatalogId Id,
    string DisplayName,
    PaletteCategory Category,
    int Stage,
    EMap Map = EMap.None);

/// <summary>
/// Labels the browser's group headings: entries are grouped by stage,
/// category and map.
/// </summary>
public readonly record struct PaletteGroup(int Stage, PaletteCategory Category, EMap Map = EMap.None)
{
    /// <summary>
    /// Entries with equal Stage, Category and Map compare equal as groups and share a heading.
    /// </summary>
    public static PaletteGroup Of(PaletteEntry entry) => new(entry.Stage, entry.Category, entry.Map);

    /// <summary>The heading text for this group; stage-bound categories name their stage.</summary>
    public string Label => Category switch
    {
        PaletteCategory.RandomObject => $"Stage {Stage} random objects",
        PaletteCategory.FlatTile => $"Stage {Stage} flat tiles",
        PaletteCategory.SpecificTile => $"Stage {Stage} specific tiles",
        PaletteCategory.Shrine => "Shrines",
        PaletteCategory.Override => "Overrides",
        PaletteCategory.Pack => "Packs",
        _ => "Interactables",
    };

    /// <summary>The heading as shown, qualified only when the entries are not from
    /// the map loaded now.</summary>
    public string LabelFor(EMap loadedMap) =>
        Map == EMap.None || Map == loadedMap ? Label : $"{Map} · {Label}";
}
