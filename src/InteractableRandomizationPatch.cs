/*
 * Relocates the level's generated ShadyGuy, chest and Moai objects to random reachable floor
 * points after generation, when the level settings enable it. Apply finds the points reachable
 * from the player start. For each eligible object it stands the object upright and tries up to 256
 * reachable points until one passes the ground, path, support, occupancy and overlap probes. An
 * object with no passing point keeps its position and rotation. Physics.SyncTransforms runs after
 * each transform change so later physics queries see the new pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace MegabonkLevels;
public static class InteractableRandomizationPatch
{
    public static void Apply(LevelFile settings, IReadOnlyDictionary<string, GameObject> index, IReadOnlyList<EditOp> edits, LevelState state, ProceduralTileGeneration tiles, MeshCollider ground, IReadOnlyList<float> playerStart, ModLogger logger)
    {
        if (!InteractableRandomization.Enabled(settings)) return;
        if (tiles == null || ground == null || state.Tiles.Count == 0) { logger.Warning("InteractableRandomization: no tile ground available; keeping original placements"); return; }
        Physics.SyncTransforms();
        // A player start is used only when it has exactly three components; otherwise the
        // generator's tile spawn position is the anchor.
        var anchor = playerStart != null && playerStart.Count == 3 ? new Vector3(playerStart[0], playerStart[1], playerStart[2]) : MapGenerationController.tileSpawnPosition;
        var reachable = PlacementProbe.ReachablePoints(state, tiles, ground, anchor, logger, nameof(InteractableRandomization));
        // Seeded from a fresh GUID, so placements differ on every load.
        var random = new System.Random(Guid.NewGuid().GetHashCode());
        int moved = 0;
        // OrderBy is stable, so ShadyGuy and Moai objects keep index order and are placed before
        // every chest.
        foreach (var target in index.Where(pair => ObjectTools.IsPickableGenId(pair.Key) && pair.Value != null && pair.Value.activeInHierarchy).Select(pair => (Id: pair.Key, Go: pair.Value, Kind: Kind(pair.Value))).Where(target => target.Kind != null && InteractableRandomization.ShouldMove(settings, target.Kind.Value, target.Id, edits)).OrderBy(target => target.Kind == RandomizedInteractableKind.Chest ? 1 : 0))
        {
            if (!PlacementProbe.GroundHit(ground, target.Go.transform.position, out var hit, allowCeiling: false)) { logger.Warning($"InteractableRandomization: {target.Id} has no usable ground; keeping original placement"); continue; }
            var original = target.Go.transform.position;
            var originalSurface = hit.point;
            var originalRotation = target.Go.transform.rotation;
            var localUp = InteractableRandomization.LocalUp(target.Kind.Value);
            // Rotates so the kind's local up axis points along world up while keeping the rest of
            // the orientation; the bounds below are measured in this pose.
            var oriented = Quaternion.FromToRotation(originalRotation * new Vector3(localUp.X, localUp.Y, localUp.Z), Vector3.up) * originalRotation;
            target.Go.transform.rotation = oriented;
            Physics.SyncTransforms();
            if (!PlacementProbe.TryBounds(target.Go, out var bounds)) { target.Go.transform.rotation = originalRotation; Physics.SyncTransforms(); logger.Warning($"InteractableRandomization: {target.Id} has no usable bounds; keeping original placement"); continue; }
            // Height above the ground under the original position, reapplied at the new surface so
            // the object sits as high or as deep as before.
            var offset = original.y - originalSurface.y;
            var candidates = reachable.Values.ToList();
            var chosen = original;
            if (!InteractableRandomization.TryChoose(candidates, random.Next, center =>
                {
                    var step = tiles.currentMapParameters.scaledTileWidth / 4;
                    // Jitters X and Z by up to a quarter of step each way, about
                    // scaledTileWidth/16: with a tile width of 16, step is 4 and the sample lies
                    // within 1 unit of the reachable point.
                    var sample = center + new Vector3((float)(random.NextDouble()-0.5)*step*0.5f,0,(float)(random.NextDouble()-0.5)*step*0.5f);
                    if (!PlacementProbe.Surface(ground, sample, out var nextSurface, true)) return false;
                    // Surfaces within 8 units of the original surface are rejected, and the path
                    // from the reachable point to the new surface must be clear.
                    if (Vector3.Distance(nextSurface, originalSurface) < 8f || !PlacementProbe.ClearPath(ground, center, nextSurface, target.Go.transform)) return false;
                    var candidate = nextSurface + Vector3.up * offset;
                    // The measured bounds are shifted by the same displacement as the object.
                    var candidateBounds = new Bounds(bounds.center + candidate - original, bounds.size);
                    if (!PlacementProbe.Supported(ground, candidateBounds, nextSurface.y) || !PlacementProbe.Unoccupied(candidateBounds, nextSurface.y, target.Go.transform) || PlacementProbe.OverlapsObjects(candidateBounds, target.Go, index, allowedGenerator: null, protectGround: true)) return false;
                    chosen = candidate;
                    return true;
                }, 256, out _))
            { target.Go.transform.rotation = originalRotation; Physics.SyncTransforms(); logger.Warning($"InteractableRandomization: {target.Id} has no safe reachable candidate; keeping original placement"); continue; }
            target.Go.transform.SetPositionAndRotation(chosen, oriented);
            Physics.SyncTransforms();
            logger.Msg($"InteractableRandomization: {target.Id} {target.Kind} {original.ToString("F3")} -> {chosen.ToString("F3")} groundOffset={offset:F3}");
            moved++;
        }
        logger.Msg($"InteractableRandomization: moved={moved} reachableFlatSamples={reachable.Count}");
    }
    /// <summary>
    /// Checks run in this order, so an object carrying several of these components counts as the
    /// first match.
    /// </summary>
    static RandomizedInteractableKind? Kind(GameObject go)
    {
        if (go.GetComponentInChildren<InteractableShadyGuy>() != null) return RandomizedInteractableKind.ShadyGuy;
        if (go.GetComponentInChildren<InteractableChest>() != null) return RandomizedInteractableKind.Chest;
        if (go.GetComponentInChildren<InteractableShrineMoai>() != null) return RandomizedInteractableKind.Moai;
        return null;
    }
}
