/*
 * Turns one editor op into a reversible command: the op itself, the ops that undo it, and the ops
 * that redo it after an undo. Plan reads the tile or object as it stands in state at call time, so
 * the undo reflects that state. All four tile ops share one path that rebuilds the old tile's
 * height and slope. Object ops restore a recorded transform, fall back to a caller-supplied live
 * transform, or plan no undo at all. EditorEditSession replays UndoOps and RedoOpsAfterUndo
 * through its live apply callback.
 */
using System;
using System.Collections.Generic;

namespace MegabonkLevels
{
    /// <summary>
    /// RedoOpsAfterUndo can differ from OriginalOp: after a place is undone, redo is a move to the
    /// placed transform.
    /// </summary>
    public readonly record struct EditCommandPlan(
        EditOp OriginalOp,
        IReadOnlyList<EditOp> UndoOps,
        IReadOnlyList<EditOp> RedoOpsAfterUndo);

    public static class EditCommandPlanner
    {
        /// <summary>
        /// Unknown op types throw ArgumentException. liveTransformFallback is used only for object
        /// moves and removes whose recorded state has neither a transform nor a removed flag.
        /// </summary>
        public static EditCommandPlan Plan(EditOp op, LevelState state, int nextPlacementId, TransformData? liveTransformFallback)
        {
            switch (op.OpType)
            {
                case "tile.setHeight":
                {
                    var set = SetTileHeight.FromEditOp(op);
                    // Each tile op passes the tile as it was before the edit. For example, setting
                    // a height at a missing tile (2,4) plans its undo as RemoveTile(2,4).
                    return TilePlan(state.GetTile(set.X, set.Z), set.X, set.Z, op);
                }
                case "tile.setSlope":
                {
                    var set = SetTileSlope.FromEditOp(op);
                    return TilePlan(state.GetTile(set.X, set.Z), set.X, set.Z, op);
                }
                case "tile.add":
                {
                    var add = AddTile.FromEditOp(op);
                    return TilePlan(state.GetTile(add.X, add.Z), add.X, add.Z, op);
                }
                case "tile.remove":
                {
                    var remove = RemoveTile.FromEditOp(op);
                    return TilePlan(state.GetTile(remove.X, remove.Z), remove.X, remove.Z, op);
                }
                case "object.place":
                {
                    var place = PlaceObject.FromEditOp(op);
                    // When the op carries no PlacementId, it is taken to receive nextPlacementId,
                    // so undo and redo target that id.
                    int id = place.PlacementId ?? nextPlacementId;
                    var target = ObjectTarget.FromPlacementId(id);
                    var transform = new TransformData(place.Position, place.Rotation, place.Scale);
                    // Redo after undo moves the same target to the placed position, rotation and
                    // scale rather than replaying the place op.
                    return new EditCommandPlan(
                        op,
                        new EditOp[] { new RemoveObject(target).ToEditOp() },
                        new EditOp[] { new MoveObject(target, transform, null).ToEditOp() });
                }
                case "object.move":
                {
                    var move = MoveObject.FromEditOp(op);
                    var previous = state.GetObject(move.Target);
                    // A recorded transform wins even if the object is also flagged removed, and
                    // undo moves the object back there.
                    if (previous is ObjectState prev && prev.Transform is TransformData old)
                    {
                        return new EditCommandPlan(
                            op,
                            new EditOp[] { new MoveObject(move.Target, old, null).ToEditOp() },
                            new EditOp[] { op });
                    }
                    // Undoing a move of an object that was already removed removes it again.
                    if (previous is ObjectState removed && removed.Removed)
                    {
                        return new EditCommandPlan(
                            op,
                            new EditOp[] { new RemoveObject(move.Target).ToEditOp() },
                            new EditOp[] { op });
                    }
                    if (liveTransformFallback is TransformData live)
                    {
                        return new EditCommandPlan(
                            op,
                            new EditOp[] { new MoveObject(move.Target, live, null).ToEditOp() },
                            new EditOp[] { op });
                    }
                    // With nothing to restore, undo changes nothing live while redo still
                    // reapplies the move.
                    return new EditCommandPlan(op, Array.Empty<EditOp>(), new EditOp[] { op });
                }
                case "object.remove":
                {
                    var remove = RemoveObject.FromEditOp(op);
                    var previous = state.GetObject(remove.Target);
                    // Removing an already removed object plans an empty undo.
                    if (previous is ObjectState removed && removed.Removed)
                        return new EditCommandPlan(op, Array.Empty<EditOp>(), new EditOp[] { op });
                    // Undo brings the object back by moving it to its prior transform.
                    if (previous is ObjectState prev && prev.Transform is TransformData old)
                    {
                        return new EditCommandPlan(
                            op,
                            new EditOp[] { new MoveObject(remove.Target, old, null).ToEditOp() },
                            new EditOp[] { op });
                    }
                    if (liveTransformFallback is TransformData live)
                    {
                        return new EditCommandPlan(
                            op,
                            new EditOp[] { new MoveObject(remove.Target, live, null).ToEditOp() },
                            new EditOp[] { op });
                    }
                    return new EditCommandPlan(op, Array.Empty<EditOp>(), new EditOp[] { op });
                }
                default:
                    throw new ArgumentException($"Unknown opType: '{op.OpType}'.", nameof(op));
            }
        }

        /// <summary>
        /// A null previous tile means the op created the tile, so undo removes it. Otherwise undo
        /// rebuilds the old tile.
        /// </summary>
        private static EditCommandPlan TilePlan(TileState? previous, int x, int z, EditOp redo)
        {
            if (previous is not TileState tile)
                return new EditCommandPlan(redo, new EditOp[] { new RemoveTile(x, z).ToEditOp() }, new EditOp[] { redo });
            return new EditCommandPlan(redo, TileUndo(x, z, tile), new EditOp[] { redo });
        }

        private static IReadOnlyList<EditOp> TileUndo(int x, int z, TileState tile)
        {
            // Undo re-adds the tile at its old height, then restores the slope only when one was
            // set. For example, a tile of height 3 with slope None yields just AddTile(x, z, 3).
            var undo = new List<EditOp> { new AddTile(x, z, tile.Height).ToEditOp() };
            if (tile.Slope != SlopeDirection.None)
                undo.Add(new SetTileSlope(x, z, tile.Slope).ToEditOp());
            return undo;
        }
    }
}
