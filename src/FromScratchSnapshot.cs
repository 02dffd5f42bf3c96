namespace MegabonkLevels;

/// <summary>
/// Folds the editor's live state back into a from-scratch level file.
/// </summary>
public static class FromScratchSnapshot
{
    /// <summary>
    /// The level with its grid read from the state's tiles (LevelGrid.ToLevelState inverted,
    /// shifted back by the run's grid offset), only the edits a from-scratch file may carry (no
    /// tile ops, no generated targets), and the given player start and boss spawn position.
    /// Spawn, boss spawner and boss redirect are kept from <paramref name="level"/>.
    /// </summary>
    public static LevelFile Build(LevelFile level, LevelState state, IReadOnlyList<EditOp> edits,
        IReadOnlyList<float>? playerStart, IReadOnlyList<float>? bossSpawnPosition)
    {
        var authored = level.Grid ?? throw new ArgumentException("A from-scratch level requires grid.");
        // Outside a from-scratch run the state's cells are the grid's own.
        var (offsetX, offsetZ, width, depth) = FromScratchGenerationPatch.Placement
            ?? (0, 0, authored.Width, authored.Depth);
        bool InAuthored((int X, int Z) cell) =>
            cell.X - offsetX >= 0 && cell.X - offsetX < authored.Width
            && cell.Z - offsetZ >= 0 && cell.Z - offsetZ < authored.Depth;
        // Tiles added beyond the authored grid widen it to the whole generator grid; the
        // generator's cells keep their world positions, so nothing moves.
        var (shiftX, shiftZ, gridWidth, gridDepth) = state.Tiles.Keys.All(InAuthored)
            ? (offsetX, offsetZ, authored.Width, authored.Depth)
            : (0, 0, width, depth);
        var cells = state.Tiles
            .OrderBy(tile => tile.Key.X).ThenBy(tile => tile.Key.Z)
            .Select(tile => new AuthoredCell(tile.Key.X - shiftX, tile.Key.Z - shiftZ, tile.Value.Height, tile.Value.Slope))
            .ToList();
        // Only outside a run can a tile still lie off the grid; such a file would not load.
        foreach (var cell in cells.Where(cell => cell.X < 0 || cell.X >= gridWidth || cell.Z < 0 || cell.Z >= gridDepth))
        {
            throw new ArgumentException($"tile ({cell.X}, {cell.Z}) lies outside the {gridWidth} by {gridDepth} grid.");
        }
        // The grid is the single source of tile shape, and nothing is generated to target.
        var kept = edits
            .Where(edit => !edit.OpType.StartsWith("tile.", StringComparison.Ordinal)
                && !(edit.Target?.StartsWith("gen:", StringComparison.Ordinal) ?? false))
            .ToList();
        return level with
        {
            Baseline = LevelFile.NoBaseline,
            Grid = new LevelGrid(gridWidth, gridDepth, cells),
            Edits = kept,
            PlayerStart = playerStart,
            BossSpawnPosition = bossSpawnPosition,
        };
    }
}
