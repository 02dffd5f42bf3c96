namespace MegabonkLevels;

/// <summary>
/// Whether validation targets come from an authored level's own points or from a search by level
/// name.
/// </summary>
public enum ValidationTargetSource
{
    AuthoredLevel,
    NameSearch,
}

/// <summary>Which cells a live validation walks: an authored level's own two points
/// or the cells found by searching a named game level.</summary>
public readonly record struct ValidationTargets(
    ValidationTargetSource Source,
    (int X, int Z)? Start,
    (int X, int Z)? Boss,
    string? Warning);

/// <summary>
/// Picks the cells a live validation checks; returns null cells rather than throwing when a point
/// is absent or off the grid.
/// </summary>
public static class ValidationTargetSelector
{
    /// <summary>From-scratch levels select their spawn and boss cells from the level's
    /// grid; a boss cell without ground is flagged with a warning. Named game levels
    /// are left to the name search.</summary>
    public static ValidationTargets Select(LevelFile level, LevelState state,
        int width, int depth, float spacing)
    {
        // Only from-scratch levels carry their own grid, so every other level returns no cells and
        // no warning.
        if (!level.IsFromScratch)
            return new ValidationTargets(ValidationTargetSource.NameSearch, null, null, null);

        // Each point is mapped independently; a missing spawn still lets the boss cell be checked.
        var spawn = CellOf(level.Spawn, width, depth, spacing);
        var boss = CellOf(level.BossSpawner, width, depth, spacing);
        // No warning is raised when the boss cell itself is null, since there is no cell to test.
        var warning = boss is { } cell && !HasGround(state, cell, width, depth, spacing)
            ? $"boss spawner over empty cell ({cell.X}, {cell.Z}) with no placed object there"
            : null;
        return new ValidationTargets(ValidationTargetSource.AuthoredLevel, spawn, boss, warning);
    }

    private static (int X, int Z)? CellOf(SpawnPoint? point, int width, int depth, float spacing)
    {
        var position = point?.Position;
        // Positions need exactly three components; x and z are read and y is ignored.
        if (position is not { Count: 3 }) return null;
        var cell = PositionReadout.CellOf(position[0], position[2], width, depth, spacing);
        // A point outside the grid counts as having no cell, not as an error.
        return cell.InGrid ? (cell.X, cell.Z) : null;
    }

    // A cell has ground when it holds a tile or when a placed, not removed object's
    // position falls into it.
    private static bool HasGround(LevelState state, (int X, int Z) cell,
        int width, int depth, float spacing) =>
        state.GetTile(cell.X, cell.Z) is not null
        || state.Objects.Values.Any(obj => obj is { Removed: false, Transform: { } transform }
            && PositionReadout.CellOf(transform.Position.X, transform.Position.Z,
                   width, depth, spacing) is var sampled && sampled.InGrid
            && (sampled.X, sampled.Z) == cell);
}
