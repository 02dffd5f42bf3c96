namespace MegabonkLevels;

/// <summary>Per entity, the cell it stands on and the level underfoot.
/// Changed reports whether either differs from what was last seen.</summary>
public sealed class CellChangeTracker
{
    /// <summary>The player's entity id; enemies use their Unity
    /// instanceId.</summary>
    public const uint PlayerId = uint.MaxValue;

    /// <summary>
    /// Keyed by entity id, so the player and each enemy are tracked independently.
    /// </summary>
    private readonly Dictionary<uint, (GridCell Cell, int Level)> _last = new();

    /// <summary>
    /// The first sighting of an id always reports a change; an unchanged cell with a different
    /// level also counts as a change.
    /// </summary>
    public bool Changed(uint id, GridCell cell, int level)
    {
        if (_last.TryGetValue(id, out var previous)
            && previous.Cell.Equals(cell)
            && previous.Level == level)
        {
            return false;
        }
        _last[id] = (cell, level);
        return true;
    }

    /// <summary>
    /// Forgets every entity, so the next call for each id reports a change again.
    /// </summary>
    public void Reset() => _last.Clear();
}
