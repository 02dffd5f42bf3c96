using Assets.Scripts.Managers;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Generálási hash diagnosztika: az A_GenerationComplete eseményre
/// összegyűjti a tile- és objektum-rekordokat, és loggol két hash-t +
/// számlálókat + mapSeed-et. Azonos seed azonos hash-t kell hogy adjon.
/// Ha az aktuális map-et az editor nem támogatja, figyelmeztetést is loggol.
/// </summary>
public static class GenerationPatch
{
    private const string CloneSuffix = "(Clone)";
    private const string TileObjectsParentName = "TileObjectsParent";

    public static void Install(ModLogger logger)
    {
        MapGenerationController.A_GenerationComplete +=
            (Il2CppSystem.Action)(Action)(() => OnGenerationComplete(logger));
    }

    private static void OnGenerationComplete(ModLogger logger)
    {
        // The controller or its generator may be absent; every read below tolerates null and
        // reports -1 instead of throwing.
        var controller = UnityEngine.Object.FindObjectOfType<MapGenerationController>();
        var gen = controller?.proceduralTileGeneration;
        var map = MapController.currentMap;

        // One shared set across all three lists, so a tile present in several lists is hashed
        // once.
        var seen = new HashSet<int>();
        var records = new List<SpawnRecord>();
        CollectDistinct(gen?.tiles, seen, records);
        CollectDistinct(gen?.flatTiles, seen, records);
        CollectDistinct(gen?.fillTiles, seen, records);

        var objectRecords = CollectSpawnedObjects(controller);

        var snapshot = new GenerationSnapshot(
            MapSeed: MapGenerationController.mapSeed,
            DebugSeed: gen?.debugSeed ?? -1,
            MapName: map?.name ?? "",
            MapType: map != null ? (int)map.mapType : -1,
            TileCount: gen?.tiles?.Count ?? -1,
            FlatTileCount: gen?.flatTiles?.Count ?? -1,
            FillTileCount: gen?.fillTiles?.Count ?? -1,
            NodeCount: records.Count,
            Hash: GenerationHash.Compute(records),
            ObjectCount: objectRecords.Count,
            ObjectsHash: GenerationHash.Compute(objectRecords));

        logger.Msg(GenerationReport.Format(snapshot));

        var support = EditorMode.CurrentMapSupport();
        if (!support.Supported)
        {
            logger.Warning($"EditorMode: unsupported map: {support.Reason}");
        }
    }

    // Spawned objektek: prefab-másolatok (`Name(Clone)`) a scene gyökerében.
    // A generátor nem tárolja őket gyűjteményben, ezért a controller
    // scene-jének gyökérobjektumai közül a TileObjectsParent utáni Clone
    // rootokat gyűjtjük.
    private static List<SpawnRecord> CollectSpawnedObjects(
        MapGenerationController? controller)
    {
        var records = new List<SpawnRecord>();
        if (controller == null)
        {
            return records;
        }

        // Only roots after TileObjectsParent count, so earlier clone roots in the scene stay out
        // of the object hash.
        var afterParent = false;
        foreach (var root in controller.gameObject.scene.GetRootGameObjects())
        {
            if (root.name == TileObjectsParentName)
            {
                afterParent = true;
                continue;
            }

            // Ordinal comparison keeps the suffix match independent of the current culture.
            if (!afterParent || !root.name.EndsWith(CloneSuffix, StringComparison.Ordinal))
            {
                continue;
            }

            records.Add(ToRecord(root.transform));
        }

        return records;
    }

    // A tile-listák ugyanazt az objektumot többször is tartalmazhatják,
    // ezért instance-ID alapján deduplikálunk.
    private static void CollectDistinct(
        Il2CppSystem.Collections.Generic.List<GameObject>? source,
        HashSet<int> seen,
        List<SpawnRecord> records)
    {
        if (source == null)
        {
            return;
        }

        for (var i = 0; i < source.Count; i++)
        {
            var go = source[i];
            // Destroyed or null entries are skipped; seen.Add returns false for an instance ID
            // already recorded.
            if (go == null || !seen.Add(go.GetInstanceID()))
            {
                continue;
            }

            records.Add(ToRecord(go.transform));
        }
    }

    private static SpawnRecord ToRecord(Transform t)
    {
        var p = t.position;
        var r = t.rotation;
        // World position, rotation and lossy scale are used so parent transforms are included in
        // what is hashed.
        var s = t.lossyScale;
        return new SpawnRecord(
            t.name, p.x, p.y, p.z,
            r.x, r.y, r.z, r.w,
            s.x, s.y, s.z);
    }
}
