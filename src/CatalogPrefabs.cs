/*
 * Counts what each loaded MapData and the current level's interactables offer, as
 * PaletteMapCatalog records. It also maps a CatalogRoute back to a real prefab. Resolve works in
 * three tiers. Level-bound kinds are read from the interactables, the placer or EffectManager.
 * Map-wide kinds are read from the route's MapData. All remaining kinds are read from that map's
 * stage. Map lookups go through a one-entry cache.
 */
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Game.MapGeneration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

/// <summary>
/// Builds the palette catalog from live MapData and decides where a catalog
/// route points.
/// </summary>
public static class CatalogPrefabs {
    private static MapData? _lastMap;

    /// <summary>
    /// The loaded MapData for a map, or null. The last match is cached.
    /// </summary>
    public static MapData? TryFindMap(EMap map) {
        // Unity's overloaded == treats a destroyed cached object as null, so a rescan follows in
        // that case.
        if (_lastMap != null && _lastMap.eMap == map) {
            return _lastMap;
        }
        // The first loaded MapData with a matching map wins.
        foreach (MapData mapData in Resources.FindObjectsOfTypeAll<MapData>()) {
            if (mapData != null && mapData.eMap == map) {
                _lastMap = mapData;
                return mapData;
            }
        }
        return null;
    }

    public static MapData FindMap(EMap map)
        => TryFindMap(map) ?? throw new ArgumentException($"No MapData for map {map}.");

    /// <summary>
    /// The current map's catalog plus one for every other loaded MapData.
    /// </summary>
    public static IReadOnlyList<PaletteMapCatalog> DescribeAll(MapData? current, SpawnInteractables? interactables, RandomObjectPlacer? placer) {
        var all = new List<PaletteMapCatalog>();
        // The current map is described first. Other maps get null interactables and placer, so
        // their chest, rail and shrine-spawn fields come out false or zero.
        if (current != null) {
            all.Add(Describe(current, interactables, placer));
        }
        foreach (MapData mapData in OtherLoadedMaps(current)) {
            all.Add(Describe(mapData, interactables: null, placer: null));
        }
        return all;
    }

    public static PaletteMapCatalog Describe(MapData mapData, SpawnInteractables? interactables, RandomObjectPlacer? placer) {
        // Null stages give a zero-length array.
        var stages = new PaletteStageCatalog[mapData.stages?.Length ?? 0];
        for (int s = 0; s < stages.Length; s++) {
            StageData stage = mapData.stages![s];
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RandomMapObject> ro = stage.randomMapObjects;
            var groupSizes = new int[ro?.Length ?? 0];
            for (int g = 0; g < groupSizes.Length; g++) {
                groupSizes[g] = ro![g].prefabs?.Length ?? 0;
            }
            stages[s] = new PaletteStageCatalog(
                groupSizes,
                stage.stageTilePrefabs?.flatTilePrefabs?.Length ?? 0,
                stage.stageTilePrefabs?.mapSpecificTilesPrefabs?.Length ?? 0);
        }

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RandomMapObject> roo = mapData.randomObjectsOverride;
        var overrides = new int[roo?.Length ?? 0];
        for (int i = 0; i < overrides.Length; i++) {
            overrides[i] = roo![i]?.prefabs?.Length ?? 0;
        }
        return new PaletteMapCatalog(
            mapData.eMap,
            stages,
            mapData.shrines?.Length ?? 0,
            HasChest: interactables?.chest != null,
            HasChestFree: interactables?.chestFree != null,
            RailCount: interactables?.rails?.Length ?? 0,
            HasBoombox: interactables != null && EffectManager.Instance?.boomboxQuest != null,
            ChargeShrineCount: placer?.chargeShrineSpawns?.prefabs?.Length ?? 0,
            GreedShrineCount: placer?.greedShrineSpawns?.prefabs?.Length ?? 0,
            RandomObjectOverrideCounts: overrides);
    }

    /// <summary>
    /// The prefab a route points at in the current level. Shrine spawns and
    /// random object overrides give null when the index is out of range.
    /// </summary>
    public static GameObject? Resolve(CatalogRoute route, SpawnInteractables? interactables, RandomObjectPlacer? placer) {
        // The first tier covers kinds that need no MapData.
        switch (route.Kind) {
            case CatalogRouteKind.Chest:
                return interactables!.chest;
            case CatalogRouteKind.ChestFree:
                return interactables!.chestFree;
            case CatalogRouteKind.Boombox:
                return EffectManager.Instance!.boomboxQuest;
            case CatalogRouteKind.Rail:
                return interactables!.rails![route.Index];
            case CatalogRouteKind.ChargeShrine:
                return PrefabAt(placer?.chargeShrineSpawns?.prefabs, route.Index);
            case CatalogRouteKind.GreedShrine:
                return PrefabAt(placer?.greedShrineSpawns?.prefabs, route.Index);
        }

        // Throws when the route's map is not loaded.
        MapData mapData = FindMap(route.Map);
        switch (route.Kind) {
            case CatalogRouteKind.Shrine:
                return mapData.shrines![route.Index];
            case CatalogRouteKind.RandomObjectOverride: {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RandomMapObject>? roo = mapData.randomObjectsOverride;
                // An override index past the end gives null instead of throwing.
                if (roo == null || route.Index >= roo.Length) {
                    return null;
                }
                return PrefabAt(roo[route.Index]?.prefabs, route.SubIndex);
            }
        }

        // Every remaining kind is indexed through the route's stage.
        StageData stage = mapData.stages![route.Stage];
        switch (route.Kind) {
            case CatalogRouteKind.RandomMapObject:
                return stage.randomMapObjects![route.Index].prefabs![route.SubIndex];
            case CatalogRouteKind.FlatTilePrefab:
                return stage.stageTilePrefabs!.flatTilePrefabs![route.Index];
            case CatalogRouteKind.SpecificTilePrefab:
                return stage.stageTilePrefabs!.mapSpecificTilesPrefabs![route.Index];
            default:
                throw new ArgumentException($"Unhandled catalog route kind {route.Kind}.");
        }
    }

    /// <summary>
    /// Every loaded MapData other than the current one, first copy per map
    /// only, ordered by map.
    /// </summary>
    private static IEnumerable<MapData> OtherLoadedMaps(MapData? current) {
        // Duplicates are filtered by map id before sorting. The first copy in FindObjectsOfTypeAll
        // order is kept, then the results are sorted by map.
        var seen = new HashSet<int>();
        return Resources.FindObjectsOfTypeAll<MapData>()
            .Where(mapData => mapData != null && !ReferenceEquals(mapData, current) && seen.Add((int)mapData.eMap))
            .OrderBy(mapData => (int)mapData.eMap);
    }

    private static GameObject? PrefabAt(GameObject[]? prefabs, int index)
        => prefabs != null && index >= 0 && index < prefabs.Length ? prefabs[index] : null;
}
