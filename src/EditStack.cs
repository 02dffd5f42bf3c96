/*
 * Keeps an undo/redo history of level edits made to one shared LevelState. Apply turns an EditOp
 * into a pair of closures chosen by its opType, runs the redo half at once and pushes the pair
 * onto the undo stack; Undo and Redo then move that same pair between the two stacks, calling the
 * matching half. Each builder reads the state it will overwrite when the entry is built, before
 * the edit runs, so undo writes back exactly what was there.
 */
namespace MegabonkLevels;

public sealed class EditStack
{
    /// <summary>
    /// One reversible edit: both halves are closures over values captured when the entry was built,
    /// so a Redo after an Undo writes the same result again.
    /// </summary>
    private readonly record struct UndoEntry(Action Undo, Action Redo);

    private readonly LevelState _state;
    /// <summary>
    /// Most recent edit on top; Undo pops from here and Redo pushes back here.
    /// </summary>
    private readonly Stack<UndoEntry> _undoStack = new();
    private readonly Stack<UndoEntry> _redoStack = new();

    public EditStack(LevelState state)
    {
        _state = state;
    }

    public LevelState State => _state;

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// The entry is pushed only after its redo half has run, so an op that throws while being built
    /// or run leaves both stacks as they were. Clearing the redo stack drops undone edits, which
    /// were captured against a state the new edit has replaced.
    /// </summary>
    public void Apply(EditOp op)
    {
        UndoEntry entry = BuildEntry(op);
        entry.Redo();
        _undoStack.Push(entry);
        _redoStack.Clear();
    }

    /// <summary>
    /// Returns false and changes nothing when the stack is empty; otherwise the undone entry
    /// becomes the next one Redo replays.
    /// </summary>
    public bool Undo()
    {
        if (_undoStack.Count == 0)
        {
            return false;
        }

        UndoEntry entry = _undoStack.Pop();
        entry.Undo();
        _redoStack.Push(entry);
        return true;
    }

    public bool Redo()
    {
        if (_redoStack.Count == 0)
        {
            return false;
        }

        UndoEntry entry = _redoStack.Pop();
        entry.Redo();
        _undoStack.Push(entry);
        return true;
    }

    /// <summary>
    /// Matches the exact opType string; any other value throws ArgumentException naming it.
    /// </summary>
    private UndoEntry BuildEntry(EditOp op)
    {
        switch (op.OpType)
        {
            case "tile.setHeight":
                return BuildSetTileHeight(SetTileHeight.FromEditOp(op));
            case "tile.setSlope":
                return BuildSetTileSlope(SetTileSlope.FromEditOp(op));
            case "tile.add":
                return BuildAddTile(AddTile.FromEditOp(op));
            case "tile.remove":
                return BuildRemoveTile(RemoveTile.FromEditOp(op));
            case "object.place":
                return BuildPlaceObject(PlaceObject.FromEditOp(op));
            case "object.move":
                return BuildMoveObject(MoveObject.FromEditOp(op));
            case "object.remove":
                return BuildRemoveObject(RemoveObject.FromEditOp(op));
            default:
                throw new ArgumentException($"Unknown opType: '{op.OpType}'.", nameof(op));
        }
    }

    private UndoEntry BuildSetTileHeight(SetTileHeight typed)
    {
        // A missing tile gets slope None, and undo removes it again rather than leaving a tile
        // behind.
        TileState? previous = _state.GetTile(typed.X, typed.Z);
        SlopeDirection slope = previous?.Slope ?? SlopeDirection.None;

        return new UndoEntry(
            Undo: () => RestoreTile(typed.X, typed.Z, previous),
            Redo: () => _state.SetTile(typed.X, typed.Z, new TileState(typed.Height, slope)));
    }

    private UndoEntry BuildSetTileSlope(SetTileSlope typed)
    {
        TileState? previous = _state.GetTile(typed.X, typed.Z);
        // Setting a slope on a missing tile creates it at height 0; undo removes it again.
        int height = previous?.Height ?? 0;

        return new UndoEntry(
            Undo: () => RestoreTile(typed.X, typed.Z, previous),
            Redo: () => _state.SetTile(typed.X, typed.Z, new TileState(height, typed.Direction)));
    }

    private UndoEntry BuildAddTile(AddTile typed)
    {
        // Adding over an existing tile overwrites it and resets its slope to None; undo restores
        // the old tile.
        TileState? previous = _state.GetTile(typed.X, typed.Z);

        return new UndoEntry(
            Undo: () => RestoreTile(typed.X, typed.Z, previous),
            Redo: () => _state.SetTile(typed.X, typed.Z, new TileState(typed.Height, SlopeDirection.None)));
    }

    private UndoEntry BuildRemoveTile(RemoveTile typed)
    {
        TileState? previous = _state.GetTile(typed.X, typed.Z);

        return new UndoEntry(
            Undo: () => RestoreTile(typed.X, typed.Z, previous),
            Redo: () => _state.RemoveTile(typed.X, typed.Z));
    }

    /// <summary>
    /// A null previous means no tile existed before the edit, so restoring means removing it.
    /// </summary>
    private void RestoreTile(int x, int z, TileState? previous)
    {
        if (previous.HasValue)
        {
            _state.SetTile(x, z, previous.Value);
        }
        else
        {
            _state.RemoveTile(x, z);
        }
    }

    private UndoEntry BuildPlaceObject(PlaceObject typed)
    {
        // Ids are allocated once, when the entry is built, so every redo reuses them. The count
        // covers the object plus one per attachment, and children are numbered right after the
        // owner: an owner given id 10 with two attachments yields children 11 and 12.
        ObjectTarget target = _state.AllocatePlacementId(typed.PlacementId, typed.Attachments.Count + 1);
        TransformData transform = new(typed.Position, typed.Rotation, typed.Scale);
        List<(ObjectTarget Target, ObjectState State)> children = new();
        foreach (ObjectAttachmentSpec spec in typed.Attachments)
        {
            // Each child's world transform is computed now from the owner's placement transform
            // and its local offset, and stored with Owner and LocalTransform.
            children.Add((
                ObjectTarget.FromPlacementId(target.PlacementId + children.Count + 1),
                new ObjectState(
                    Removed: false,
                    CatalogId: spec.CatalogId,
                    Transform: AttachmentTransform.ToWorld(transform, spec.LocalTransform),
                    Owner: target,
                    LocalTransform: spec.LocalTransform,
                    Hidden: spec.Hidden)));
        }

        return new UndoEntry(
            Undo: () =>
            {
                // Children are removed before their owner, the reverse of the order Redo creates
                // them.
                foreach ((ObjectTarget childTarget, _) in children)
                {
                    _state.RemoveObject(childTarget);
                }
                _state.RemoveObject(target);
            },
            Redo: () =>
            {
                // The owner is written before its children, whose Owner field points at it.
                _state.SetObject(target, new ObjectState(Removed: false, CatalogId: typed.CatalogId, Transform: transform, Hidden: typed.Hidden));
                foreach ((ObjectTarget childTarget, ObjectState childState) in children)
                {
                    _state.SetObject(childTarget, childState);
                }
            });
    }

    private UndoEntry BuildMoveObject(MoveObject typed)
    {
        ObjectState? previous = _state.GetObject(typed.Target);
        // An object with no recorded state gets a fresh one with an empty CatalogId; a move also
        // clears Removed, so moving a removed object brings it back.
        ObjectState next = (previous ?? new ObjectState(Removed: false, CatalogId: string.Empty, Transform: null))
            with { Removed = false, Transform = typed.NewTransform };
        // For an attached object whose owner has a transform, LocalTransform is recomputed from
        // the new world transform so the stored offset matches the moved position.
        if (next.Owner.HasValue && _state.GetObject(next.Owner.Value)?.Transform is { } ownerTransform)
        {
            next = next with { LocalTransform = AttachmentTransform.ToLocal(ownerTransform, typed.NewTransform) };
        }

        return new UndoEntry(
            Undo: () => RestoreObject(typed.Target, previous),
            Redo: () =>
            {
                _state.SetObject(typed.Target, next);
                _state.RefreshAttachments(typed.Target);
            });
    }

    private UndoEntry BuildRemoveObject(RemoveObject typed)
    {
        ObjectState? previous = _state.GetObject(typed.Target);
        return new UndoEntry(
            Undo: () => RestoreObject(typed.Target, previous),
            Redo: () =>
            {
                // Removal sets a flag on the state captured at build time rather than deleting the
                // object; undo writes the captured state back.
                ObjectState removed = (previous ?? new ObjectState(Removed: false, CatalogId: string.Empty, Transform: null))
                    with { Removed = true };
                _state.SetObject(typed.Target, removed);
            });
    }

    /// <summary>
    /// A captured state is written back and its attachments refreshed; without one the object did
    /// not exist before, so it is removed.
    /// </summary>
    private void RestoreObject(ObjectTarget target, ObjectState? previous)
    {
        if (previous.HasValue)
        {
            _state.SetObject(target, previous.Value);
            _state.RefreshAttachments(target);
        }
        else
        {
            _state.RemoveObject(target);
        }
    }
}
