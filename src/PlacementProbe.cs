using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Where a thing can stand on the generated level: floors found by raycasts, footprints tested
/// for support and for colliders in the way, and the floor samples the player can walk to. Used by
/// the boss redirect, extra shrines, interactable randomization and fall damage.
/// </summary>
public static class PlacementProbe
{
    /// <summary>A hit whose normal points up at least this much is a floor (up to 60 degrees).</summary>
    private const float FloorNormalY = 0.5f;

    /// <summary>Ground probes start this far above the point they measure.</summary>
    private const float ProbeLift = 1f;

    /// <summary>Contact with the floor itself, and a sunken base, stay within this of the floor.</summary>
    private const float FloorTolerance = 0.25f;

    /// <summary>A footprint point is supported when ground lies within this of the floor height.</summary>
    private const float SupportGap = 0.5f;

    /// <summary>A path is probed this high above the floor, clear of small bumps in it.</summary>
    private const float PathLift = 1f;

    /// <summary>The room a boss needs where it stands.</summary>
    private const float BossWidth = 3f;
    private const float BossHeight = 4f;

    private static readonly string[] GroundCategories = { "tile:", "flatTile:", "fillTile:" };
    private const string TileObjectCategory = "tileObject:";

    /// <summary>
    /// The highest floor at (x, z) between <paramref name="topY"/> and <paramref name="bottomY"/>
    /// (top first), skipping triggers, walls and anything in <paramref name="ignore"/>'s hierarchy.
    /// </summary>
    public static bool HighestFloor(float x, float z, float topY, float bottomY, Transform? ignore, out Vector3 floor)
    {
        floor = default;
        var found = false;
        if (topY <= bottomY) { return false; }
        var hits = Physics.RaycastAll(new Vector3(x, topY, z), Vector3.down, topY - bottomY, ~0, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            if (hit.normal.y < FloorNormalY || Ignored(hit.collider, ignore)) { continue; }
            if (!found || hit.point.y > floor.y) { floor = hit.point; found = true; }
        }
        return found;
    }

    /// <summary>True when nothing solid stands where a boss would stand on <paramref name="point"/>.</summary>
    public static bool ClearPoint(Vector3 point) =>
        FirstOccupant(new Bounds(point + Vector3.up * (BossHeight / 2f), new Vector3(BossWidth, BossHeight, BossWidth)), point.y, null) == null;

    /// <summary>
    /// One floor sample per flat tile cell that the player can walk to from <paramref name="start"/>:
    /// every cell is sampled on the ground, and the walk (<see cref="InteractableRandomization.ReachableSamples"/>)
    /// steps between neighbours no more than half a tile height apart, which a ramp's half joins
    /// and a cliff does not.
    /// </summary>
    public static IReadOnlyDictionary<(int X, int Z), Vector3> ReachablePoints(
        LevelState state, ProceduralTileGeneration tiles, MeshCollider ground, Vector3 start, ModLogger logger, string caller)
    {
        var samples = new Dictionary<(int X, int Z), Vector3>();
        foreach (var cell in state.Tiles.Keys)
        {
            var centre = tiles.TilePositionToWorldPosition(new Vector2Int(cell.X, cell.Z));
            if (GroundHit(ground, centre, out var hit, allowCeiling: true)) { samples[cell] = hit.point; }
        }
        var reachable = new Dictionary<(int X, int Z), Vector3>();
        if (samples.Count == 0)
        {
            logger.Warning($"{caller}: no floor under any tile cell");
            return reachable;
        }
        // The walk starts from the sampled cell nearest the start, which may stand off the grid.
        var first = samples.OrderBy(s => Flat(s.Value - start).sqrMagnitude).First().Key;
        var step = tiles.currentMapParameters.scaledTileHeight * 0.5f + FloorTolerance;
        foreach (var cell in InteractableRandomization.ReachableSamples(samples, first, (from, to) => Math.Abs(to.y - from.y) <= step))
        {
            if (state.Tiles[cell].Slope == SlopeDirection.None) { reachable[cell] = samples[cell]; }
        }
        logger.Msg($"{caller}: {reachable.Count} flat floor samples reachable from cell ({first.X}, {first.Z}) of {samples.Count} sampled");
        return reachable;
    }

    /// <summary>The floor of the generated ground under <paramref name="sample"/>; a wall face is no floor.</summary>
    public static bool Surface(MeshCollider ground, Vector3 sample, out Vector3 floor, bool allowCeiling)
    {
        floor = default;
        if (!GroundHit(ground, sample, out var hit, allowCeiling) || hit.normal.y < FloorNormalY) { return false; }
        floor = hit.point;
        return true;
    }

    /// <summary>
    /// The generated ground under <paramref name="position"/>. Without <paramref name="allowCeiling"/>
    /// the probe starts just above the position, so only ground at or below it counts; with it the
    /// probe starts above the whole ground, so a surface above the position is taken too.
    /// </summary>
    public static bool GroundHit(MeshCollider ground, Vector3 position, out RaycastHit hit, bool allowCeiling)
    {
        hit = default;
        if (ground == null) { return false; }
        var box = ground.bounds;
        var top = (allowCeiling ? Mathf.Max(box.max.y, position.y) : position.y) + ProbeLift;
        var bottom = box.min.y - ProbeLift;
        return top > bottom && ground.Raycast(new Ray(new Vector3(position.x, top, position.z), Vector3.down), out hit, top - bottom);
    }

    /// <summary>The world bounds of the object's model renderers and solid colliders.</summary>
    public static bool TryBounds(GameObject go, out Bounds bounds)
    {
        Bounds? combined = null;
        foreach (var renderer in LiveEditPatch.ModelRenderers(go)) { combined = Encapsulate(combined, renderer.bounds); }
        foreach (var collider in go.GetComponentsInChildren<Collider>())
        {
            if (collider.enabled && !collider.isTrigger) { combined = Encapsulate(combined, collider.bounds); }
        }
        bounds = combined ?? default;
        return combined.HasValue;
    }

    /// <summary>Ground lies under every point of the footprint, within <see cref="SupportGap"/> of the floor height.</summary>
    public static bool Supported(MeshCollider ground, Bounds bounds, float floorY)
    {
        if (ground == null) { return false; }
        foreach (var point in Footprint(bounds))
        {
            var ray = new Ray(new Vector3(point.x, floorY + SupportGap, point.z), Vector3.down);
            if (!ground.Raycast(ray, out _, SupportGap * 2f)) { return false; }
        }
        return true;
    }

    /// <summary>
    /// The first solid collider in the part of <paramref name="bounds"/> above the floor, outside
    /// <paramref name="ignore"/>'s hierarchy; null when the space is clear.
    /// </summary>
    public static Collider? FirstOccupant(Bounds bounds, float floorY, Transform? ignore)
    {
        var above = Above(bounds, floorY + FloorTolerance);
        if (above.size.y <= 0f) { return null; }
        foreach (var collider in Physics.OverlapSphere(above.center, above.extents.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            if (collider == null || !collider.enabled || Ignored(collider, ignore)) { continue; }
            // A mesh collider is usually the ground itself, whose box spans the map, so its
            // surface is measured instead of its box.
            var inside = collider.TryCast<MeshCollider>() is { } mesh ? RisesInto(mesh, above) : collider.bounds.Intersects(above);
            if (inside) { return collider; }
        }
        return null;
    }

    public static bool Unoccupied(Bounds bounds, float floorY, Transform? ignore) =>
        FirstOccupant(bounds, floorY, ignore) == null;

    /// <summary>
    /// True when the bounds, above their base, meet a generated object of the index (a spawned
    /// object or a tile object), or one of <paramref name="allowedGenerator"/>'s objects that the
    /// index doesn't hold, other than <paramref name="self"/>. With <paramref name="protectGround"/>
    /// the ground tiles count too, so nothing is sunk into a tile that rises above its floor.
    /// </summary>
    public static bool OverlapsObjects(Bounds bounds, GameObject self, IReadOnlyDictionary<string, GameObject> index,
        IEnumerable<GameObject>? allowedGenerator, bool protectGround)
    {
        var above = Above(bounds, bounds.min.y + FloorTolerance);
        foreach (var (id, go) in index)
        {
            var groundTile = GroundCategories.Any(category => id.StartsWith(category, StringComparison.Ordinal));
            var counts = groundTile ? protectGround : ObjectTools.IsPickableGenId(id) || id.StartsWith(TileObjectCategory, StringComparison.Ordinal);
            if (counts && Meets(go, self, above)) { return true; }
        }
        return allowedGenerator != null && allowedGenerator.Any(go => Meets(go, self, above));
    }

    /// <summary>Nothing solid lies on the straight way from one floor point to the other.</summary>
    public static bool ClearPath(MeshCollider ground, Vector3 from, Vector3 to, Transform? ignore)
    {
        var start = from + Vector3.up * PathLift;
        var offset = to + Vector3.up * PathLift - start;
        var distance = offset.magnitude;
        if (distance <= 0f) { return true; }
        if (ground != null && ground.Raycast(new Ray(start, offset.normalized), out _, distance)) { return false; }
        var hits = Physics.RaycastAll(start, offset.normalized, distance, ~0, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider != ground && !Ignored(hits[i].collider, ignore)) { return false; }
        }
        return true;
    }

    private static bool Ignored(Collider collider, Transform? ignore) =>
        ignore != null && collider.transform.IsChildOf(ignore);

    private static bool Meets(GameObject go, GameObject self, Bounds box)
    {
        if (go == null || !go.activeInHierarchy || go == self) { return false; }
        if (go.transform.IsChildOf(self.transform) || self.transform.IsChildOf(go.transform)) { return false; }
        return TryBounds(go, out var other) && other.Intersects(box);
    }

    /// <summary>Whether the mesh's top surface rises above the box's base anywhere under its footprint.</summary>
    private static bool RisesInto(MeshCollider mesh, Bounds box)
    {
        var top = Mathf.Max(mesh.bounds.max.y, box.max.y) + ProbeLift;
        foreach (var point in Footprint(box))
        {
            var ray = new Ray(new Vector3(point.x, top, point.z), Vector3.down);
            if (mesh.Raycast(ray, out _, top - box.min.y)) { return true; }
        }
        return false;
    }

    /// <summary>The centre, edge middles and corners of the box's horizontal extent, drawn in a little.</summary>
    private static IEnumerable<Vector3> Footprint(Bounds box)
    {
        var half = box.extents * 0.8f;
        for (var x = -1; x <= 1; x++)
        {
            for (var z = -1; z <= 1; z++)
            {
                yield return new Vector3(box.center.x + x * half.x, box.center.y, box.center.z + z * half.z);
            }
        }
    }

    /// <summary>The part of the box above <paramref name="y"/>.</summary>
    private static Bounds Above(Bounds box, float y)
    {
        var cut = box;
        cut.SetMinMax(new Vector3(box.min.x, Mathf.Min(Mathf.Max(box.min.y, y), box.max.y), box.min.z), box.max);
        return cut;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    private static Bounds Encapsulate(Bounds? combined, Bounds other)
    {
        if (combined is not { } box) { return other; }
        box.Encapsulate(other);
        return box;
    }
}
