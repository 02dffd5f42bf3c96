/*
 * Checks a level after it is read and throws ArgumentException at the first problem found.
 * Validate accepts only a null, "generated" or "none" baseline, then branches on IsFromScratch:
 * from-scratch levels must have a grid, spawn and boss spawner, a valid grid and scale, spawn
 * points that LavaZones does not refuse, and no tile ops or "gen:" targets among their edits.
 * Other levels must have no grid.
 */
namespace MegabonkLevels;

/// <summary>
/// Rejects a level document that is still misshapen after migration. Runs on every load, so levels on disk are covered.
/// </summary>
public static class LevelFileValidator
{
    // Tile shape comes from the grid of a level that has one; generated tile ops on it could only contradict that.
    private static readonly string[] TileOpTypes = ["tile.setHeight", "tile.setSlope", "tile.add", "tile.remove"];

    public static void Validate(LevelFile level)
    {
        // The match is exact and case-sensitive, so "None" or "" is rejected while a missing
        // baseline passes.
        if (level.Baseline is not (null or "generated" or "none"))
        {
            throw new ArgumentException($"Unknown baseline '{level.Baseline}': expected 'generated' or 'none'.");
        }

        if (level.IsFromScratch)
        {
            ValidateFromScratch(level);
            return;
        }

        if (level.Grid is not null)
        {
            throw new ArgumentException("A level with a generated baseline cannot have a grid; set baseline to 'none'.");
        }
    }

    private static void ValidateFromScratch(LevelFile level)
    {
        if (level.Grid is null)
        {
            throw new ArgumentException("A from-scratch level requires grid.");
        }

        if (level.Spawn is null)
        {
            throw new ArgumentException("A from-scratch level requires spawn.");
        }

        if (level.BossSpawner is null)
        {
            throw new ArgumentException("A from-scratch level requires bossSpawner.");
        }

        // The three null checks above must run first, since .Value on a null throws
        // InvalidOperationException instead of a readable message.
        ValidateGrid(level.Grid.Value);
        ValidateScale(level.BossSpawner.Value.Scale);

        // Because of ??, the player start is checked only when the spawn position draws no
        // refusal; the first non-null message is thrown.
        var refusal = LavaZones.SpawnRefusal(level.Grid.Value, level.Spawn.Value.Position, level.LavaZones)
            ?? LavaZones.SpawnRefusal(level.Grid.Value, level.PlayerStart, level.LavaZones);
        if (refusal is not null)
        {
            throw new ArgumentException(refusal);
        }

        foreach (var edit in level.Edits)
        {
            if (TileOpTypes.Contains(edit.OpType))
            {
                throw new ArgumentException($"A from-scratch level cannot have the tile edit '{edit.OpType}': the grid is the single source of truth.");
            }

            if (edit.Target is not null && edit.Target.StartsWith("gen:", StringComparison.Ordinal))
            {
                throw new ArgumentException($"A from-scratch level cannot target the generated object '{edit.Target}': nothing is generated.");
            }
        }
    }

    // One positive finite multiplier per axis.
    private static void ValidateScale(IReadOnlyList<float>? scale)
    {
        // A null scale passes; [1, 1] fails the count, and [1, 2, 0] or a NaN fails the per-value
        // test.
        if (scale is not null && (scale.Count != 3 || scale.Any(value => !float.IsFinite(value) || value <= 0f)))
        {
            throw new ArgumentException("bossSpawner scale needs three positive finite values.");
        }
    }

    // A duplicated cell would silently let the later definition win when the grid is read into a dictionary.
    private static void ValidateGrid(LevelGrid grid)
    {
        if (grid.Width < 1 || grid.Depth < 1)
        {
            throw new ArgumentException($"grid width and depth must be positive, got {grid.Width} by {grid.Depth}.");
        }

        // Cells are keyed by (X, Z) alone, so two cells at (2, 3) with different heights still
        // count as duplicates.
        var seen = new HashSet<(int, int)>();

        // A null cell list counts as empty, so a grid with positive size and no cells passes.
        foreach (var cell in grid.Cells ?? [])
        {
            // Coordinates are zero-based: a width of 4 allows X values 0 through 3.
            if (cell.X < 0 || cell.X >= grid.Width || cell.Z < 0 || cell.Z >= grid.Depth)
            {
                throw new ArgumentException($"grid cell ({cell.X}, {cell.Z}) lies outside the {grid.Width} by {grid.Depth} grid.");
            }

            if (!seen.Add((cell.X, cell.Z)))
            {
                throw new ArgumentException($"grid cell ({cell.X}, {cell.Z}) appears more than once.");
            }
        }
    }
}
