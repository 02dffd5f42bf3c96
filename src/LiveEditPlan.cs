using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// A single, self-contained mutation to apply to a LIVE level — the in-game counterpart of an
/// <see cref="EditOp"/>.
/// </summary>
/// <remarks>
/// Each action carries the FINAL state it needs rather than an instruction list: a tile action holds
/// the cell's resolved <see cref="TileState"/>, an object action holds its target, catalog id and transform.
/// </remarks>
public readonly record struct LiveAction(
    LiveActionKind Kind,
    int X,
    int Z,
    TileState? Tile,
    // -- object payload --------------------------------------------------------------------------
    ObjectTarget Target,
    string CatalogId,
    TransformData? Transform,
    bool Hidden = false,
    IReadOnlyList<string>? HiddenChildren = null,
    IReadOnlyList<ObjectAttachmentSpec>? Attachments = null,
    ObjectTarget? Owner = null);

/// <summary>Which mutation a <see cref="LiveAction"/> performs.</summary>
public enum LiveActionKind
{
    SetTile,
    ClearTile,
    SpawnObject,
    MoveObject,
    RemoveObject,
}

/// <summary>
/// Pure op &#x2192; live-action translation, host-free so it is unit-testable without Unity.
/// The in-game planner (<see cref="LiveEditPlanner"/>) wraps it with the state and the next
/// placement id that the live world needs across calls.
/// </summary>
public static class LiveEditPlan
{
    /// <summary>
    /// Flatten an ORDERED op stream into live actions, one per op, each carrying the cell's / object's
    /// state as it is immediately AFTER that op.
    /// </summary>
    /// <param name="edits">The ops to apply, in order.</param>
    /// <param name="baseline">The level the map holds before they are replayed.</param>
    public static IReadOnlyList<LiveAction> Build(IReadOnlyList<EditOp> edits, LevelState baseline)
    {
        // Each op is applied to the planner's evolving state before it is translated, so every
        // action reflects the state after all earlier ops, not after the baseline alone.
        var planner = new LiveEditPlanner(baseline);
        var actions = new List<LiveAction>();
        foreach (var edit in edits)
            actions.Add(planner.Apply(edit));
        return actions;
    }

    /// <summary>
    /// True when the plan rewrites the heightmap, so the mod should rebuild the map's terrain collider.
    /// </summary>
    public static bool ChangesTerrain(IReadOnlyList<LiveAction> plan)
    {
        // Any single tile action is enough to need a collider rebuild, so the scan stops at the
        // first one; an empty plan returns false.
        foreach (var action in plan)
        {
            switch (action.Kind)
            {
                case LiveActionKind.SetTile:
                case LiveActionKind.ClearTile:
                    return true;
                case LiveActionKind.SpawnObject:
                case LiveActionKind.MoveObject:
                case LiveActionKind.RemoveObject:
                    // Object actions leave the heightmap alone, so they never force a rebuild by
                    // themselves.
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Translate one op.
    /// <list type="bullet">
    ///   <item><description>A tile op becomes a <see cref="LiveActionKind.SetTile"/> carrying the cell's resolved state; a tile removal becomes a <see cref="LiveActionKind.ClearTile"/>.</description></item>
    ///   <item><description>A placement uses the op's explicit placement id when it carries one, otherwise the next unused placement id.</description></item>
    ///   <item><description>A move carries the object's current local transform; a remove carries only its target.</description></item>
    /// </list>
    /// </summary>
    internal static LiveAction ToAction(EditOp op, LevelState state, ref int nextPlacementId)
    {
        switch (op.OpType)
        {
            case "tile.setHeight":
            {
                var o = SetTileHeight.FromEditOp(op);
                // The action carries the cell as it is after the op, so height, slope and add ops
                // all reduce to the same SetTile shape.
                return SetTile(o.X, o.Z, state);
            }
            case "tile.setSlope":
            {
                var o = SetTileSlope.FromEditOp(op);
                return SetTile(o.X, o.Z, state);
            }
            case "tile.add":
            {
                var o = AddTile.FromEditOp(op);
                return SetTile(o.X, o.Z, state);
            }
            case "tile.remove":
            {
                var o = RemoveTile.FromEditOp(op);
                // A cleared cell has no resolved state to carry, so the tile payload is null.
                return new LiveAction(LiveActionKind.ClearTile, o.X, o.Z, null, default, "", null);
            }
            case "object.place":
            {
                var o = PlaceObject.FromEditOp(op);
                var transform = new TransformData(o.Position, o.Rotation, o.Scale);
                // An explicit id wins; otherwise fall back to the next unused id. The root and each
                // attachment consume one id apiece.
                ObjectTarget target = ObjectTarget.FromPlacementId(o.PlacementId ?? nextPlacementId);
                // Attachments take the ids straight after the root. For example, an explicit id 10
                // with two attachments uses 10, 11 and 12 and leaves the counter at 13. An
                // explicit id never sets the counter lower than a value it already held.
                nextPlacementId = Math.Max(nextPlacementId, target.PlacementId + 1 + o.Attachments.Count);
                return new LiveAction(LiveActionKind.SpawnObject, 0, 0, null, target, o.CatalogId, transform,
                    o.Hidden, null, o.Attachments.Count > 0 ? o.Attachments : null);
            }
            case "object.move":
            {
                var o = MoveObject.FromEditOp(op);
                // The state already holds this op's result, so its transform is the one after the
                // move. The op's transform is used only when the state has no such object.
                var current = state.GetObject(o.Target);
                // Prefer the state's transform for the object; fall back to the op's own.
                return new LiveAction(LiveActionKind.MoveObject, 0, 0, null, o.Target, "",
                    current?.LocalTransform ?? o.NewTransform,
                    false, o.HiddenChildren,
                    null, current?.Owner);
            }
            case "object.remove":
            {
                var o = RemoveObject.FromEditOp(op);
                return new LiveAction(LiveActionKind.RemoveObject, 0, 0, null, o.Target, "", null);
            }
            default:
                // Unrecognised op types fail loudly rather than being skipped, so a plan never
                // silently drops an edit.
                throw new ArgumentException($"Unknown opType: '{op.OpType}'.", nameof(op));
        }
    }

    private static LiveAction SetTile(int x, int z, LevelState state)
        => new(LiveActionKind.SetTile, x, z, state.GetTile(x, z), default, "", null);
}
