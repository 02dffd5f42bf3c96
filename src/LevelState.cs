/*
 * Holds a level's mutable state: tile height and slope keyed by grid cell, and object state keyed
 * by target. Objects may be attached to an owner; an attached object's world transform is
 * recomputed from its owner's transform and its own local transform, and it counts as active only
 * while its whole owner chain is. Placement IDs come from a counter that only moves forward.
 */
namespace MegabonkLevels;

public readonly record struct TileState(
    int Height,
    SlopeDirection Slope);

public readonly record struct ObjectState(
    bool Removed,
    string CatalogId,
    TransformData? Transform,
    ObjectTarget? Owner = null,
    TransformData? LocalTransform = null,
    bool Hidden = false);

public sealed class LevelState
{
    private readonly Dictionary<(int X, int Z), TileState> _tiles = new();

    private readonly Dictionary<ObjectTarget, ObjectState> _objects = new();

    private int _nextPlacementId;

    public IReadOnlyDictionary<(int X, int Z), TileState> Tiles => _tiles;
    public IReadOnlyDictionary<ObjectTarget, ObjectState> Objects => _objects;

    public static LevelState FromTiles(
        IEnumerable<KeyValuePair<(int X, int Z), TileState>> tiles)
    {
        var state = new LevelState();
        foreach (var (key, value) in tiles)
            state._tiles[key] = value;
        return state;
    }

    public TileState? GetTile(int x, int z) =>
        _tiles.TryGetValue((x, z), out var state) ? state : null;

    public ObjectState? GetObject(ObjectTarget target) =>
        _objects.TryGetValue(target, out var state) ? state : null;

    /// <summary>
    /// Recurses up the owner chain; an owner with no entry makes the object inactive.
    /// </summary>
    public bool IsObjectActive(ObjectTarget target) =>
        _objects.TryGetValue(target, out var state) && !state.Removed &&
        (state.Owner is not { } owner || IsObjectActive(owner));

    /// <summary>
    /// Redirects only one level, to the direct owner.
    /// </summary>
    public ObjectTarget SelectionTarget(ObjectTarget target, bool selectHidden) =>
        !selectHidden && GetObject(target) is { Hidden: true, Owner: { } owner }
            ? owner
            : target;

    internal void RefreshAttachments(ObjectTarget owner)
    {
        if (GetObject(owner)?.Transform is not { } parentTransform) return;
        // Keys are copied first because entries are reassigned inside the loop.
        foreach (var target in new List<ObjectTarget>(_objects.Keys))
        {
            var state = _objects[target];
            // Only objects attached to this owner with a local transform follow it.
            if (state.Owner != owner || state.LocalTransform is not { } localTransform)
                continue;
            _objects[target] = state with
            {
                Transform = AttachmentTransform.ToWorld(parentTransform, localTransform)
            };
        }
    }

    internal void SetTile(int x, int z, TileState state) =>
        _tiles[(x, z)] = state;

    internal void RemoveTile(int x, int z) => _tiles.Remove((x, z));

    internal void SetObject(ObjectTarget target, ObjectState state) =>
        _objects[target] = state;

    internal void RemoveObject(ObjectTarget target) => _objects.Remove(target);

    internal ObjectTarget AllocatePlacementId(int? requested = null, int count = 1)
    {
        var id = requested ?? _nextPlacementId;
        // Example: with the counter at 5, no request and count 3 returns ID 5 and moves the
        // counter to 8; a later request for 4 then throws. The long sum keeps the bound check from
        // overflowing.
        if (id < _nextPlacementId || count < 1
            || (long)id + count >= int.MaxValue)
            throw new ArgumentException("Placement IDs must be unused and monotonic.",
                nameof(requested));
        _nextPlacementId = id + count;
        return ObjectTarget.FromPlacementId(id);
    }
}
