using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.MapGeneration.ProceduralTiles;

namespace MegabonkLevels;

/// <summary>
/// Rebuilds a generated map's combined collision from the exact mesh-collider geometry of the generator's tile prefabs.
/// Every active placed piece whose prefab carries a mesh collider is handed to the combiner; pieces without a collider of
/// their own get a temporary one from their prefab's mesh, removed again once the combined collider is built.
/// </summary>
public static class CollisionRebuild
{
    /// <summary>
    /// Swaps the generator's collider for the rebuilt one, keeping the original when the combiner returns nothing.
    /// </summary>
    public static void Replace(ProceduralTileGeneration tileGen, ModLogger logger)
    {
        var original = tileGen.collider;
        var rebuilt = Build(tileGen, logger);
        // When the combiner returns null, the original collider is left assigned and intact.
        if (rebuilt == null)
        {
            logger.Warning("CollisionRebuild: combiner returned nothing; keeping the original collision");
            return;
        }
        // The new collider is assigned before the old one is destroyed, so the generator never
        // points at a destroyed object.
        tileGen.collider = rebuilt;
        // The generator's old collider is no longer used.
        if (original != null)
            UnityEngine.Object.Destroy(original);
    }

    private static GameObject Build(ProceduralTileGeneration tileGen, ModLogger logger)
    {
        var meshByPrefabName = PrefabColliderMeshes(tileGen);

        // Pieces that have no mesh collider get a temporary one built from their prefab's
        // mesh; these are destroyed again once the combiner has baked them.
        var pieces = new Il2CppSystem.Collections.Generic.List<GameObject>();
        // Colliders added here are the only ones destroyed afterwards; colliders the pieces
        // already had are left in place.
        var temporary = new List<MeshCollider>();
        foreach (var list in new[] { tileGen.tiles, tileGen.flatTiles, tileGen.fillTiles })
        {
            for (var i = 0; i < list.Count; i++)
            {
                var tile = list[i];
                // Inactive pieces are left out, so hidden tiles add no ground.
                if (tile == null || !tile.activeInHierarchy) continue;
                // Pieces are matched to a prefab by name with Unity's clone suffix removed, so a
                // piece whose prefab is not one of the six, or was renamed after instantiation, is
                // skipped.
                if (!meshByPrefabName.TryGetValue(StripClone(tile.name), out var mesh)) continue;
                var col = tile.GetComponent<MeshCollider>();
                if (col == null)
                {
                    col = tile.AddComponent<MeshCollider>();
                    col.sharedMesh = mesh;
                    temporary.Add(col);
                }
                pieces.Add(tile);
            }
        }
        // The temporary colliders must still exist while the combiner reads them, so they are
        // destroyed only after this call.
        var combined = Assets.Scripts.MapGeneration.ProceduralTiles.MeshColliderCombiner.CombineMeshes(pieces);
        foreach (var col in temporary)
            UnityEngine.Object.Destroy(col);
        logger.Msg($"CollisionRebuild: combined {pieces.Count} pieces ({temporary.Count} temporary colliders)");
        return combined;
    }

    /// <summary>
    /// Name → sharedMesh of the six mesh-collider prefabs, sampled from the generator's own
    /// live fields so overrides (custom prefabs) are respected without any registry of our own.
    /// </summary>
    private static Dictionary<string, Mesh> PrefabColliderMeshes(ProceduralTileGeneration tileGen)
    {
        var map = new Dictionary<string, Mesh>();
        foreach (var prefab in new[] { tileGen.flatTile, tileGen.slopeTile, tileGen.wallFlat,
                                       tileGen.wallLeftUp, tileGen.wallLeftDown, tileGen.wallLeftCross })
        {
            var col = prefab == null ? null : prefab.GetComponent<MeshCollider>();
            // A later prefab with the same name overwrites an earlier one, and prefabs without a
            // collider mesh add no entry.
            if (col != null && col.sharedMesh != null) map[prefab.name] = col.sharedMesh;
        }
        return map;
    }

    // Unity's Instantiate name suffix: "Slope(Clone)" → the prefab name it was made from.
    private static string StripClone(string name) =>
        name.EndsWith("(Clone)", StringComparison.Ordinal)
            ? name.Substring(0, name.Length - "(Clone)".Length)
            : name;
}
