namespace MegabonkLevels;

/// <summary>
/// Flattens an op stream into <see cref="LiveAction"/>s for the live world.
/// </summary>
/// <remarks>
/// After each op it emits an action carrying the cell's / object's resolved STATE rather than the op
/// itself. The planner owns what the live world needs across calls but a pure function cannot: the
/// evolving state and the next placement id.
/// </remarks>
public sealed class LiveEditPlanner
{
    private readonly EditStack _stack;
    /// <summary>
    /// This starts at 0 and is advanced only by placements, through ToAction.
    /// </summary>
    private int _nextPlacementId;

    /// <summary>Start from the tiles of <paramref name="baseline"/>.</summary>
    public LiveEditPlanner(LevelState baseline)
    {
        // Only the baseline's tiles are copied, so objects in the baseline are not in the planned
        // state. Later moves of those objects therefore fall back to the op's transform and have
        // no owner.
        _stack = new EditStack(LevelState.FromTiles(baseline.Tiles));
    }

    /// <summary>The planned state after the ops applied so far.</summary>
    public LevelState State => _stack.State;

    /// <summary>The placement id the next placement without an explicit id receives.</summary>
    public int NextPlacementId => _nextPlacementId;

    /// <summary>
    /// Apply one op and return the <see cref="LiveAction"/> that re-establishes what it just did.
    /// </summary>
    public LiveAction Apply(EditOp op)
    {
        // The stack is updated first, so ToAction reads the state that includes this op.
        _stack.Apply(op);
        return LiveEditPlan.ToAction(op, _stack.State, ref _nextPlacementId);
    }
}
