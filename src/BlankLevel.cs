namespace MegabonkLevels;

// Builds a playable grid from nothing so the game needs no baked map: size x size, every cell
// the same flat height.
public static class BlankLevel
{
    public const int DefaultSize = 7;
    public const int MinimumSize = 3;
    private const float SpawnBodyY = 2f;
    private const float BossSpawnerRotationY = 270f;

    public static LevelFile Create(EMap map, int stageIndex, int tier, int size, float spacing, string gameBuildId)
    {
        // Below 3 cells, the spawn cell and the boss spawner cell could not both fit with room around
        // them.
        if (size < MinimumSize) throw new ArgumentException($"A from-scratch grid must be at least {MinimumSize} by {MinimumSize}, got {size}.", nameof(size));
        List<AuthoredCell> cells = new(size * size);
        const int floorHeight = 0;
        const SlopeDirection flat = SlopeDirection.None;
        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
                cells.Add(new AuthoredCell(row, column, floorHeight, flat));
        int centre = size / 2;
        // The boss spawner goes two columns past the centre, clamped to the grid edge. With size
        // 7, the centre is 3 and the boss column is 5.
        int bossColumn = Math.Min(centre + 2, size - 1);
        (float spawnX, float spawnZ) = PositionReadout.CellCentre(centre, centre, size, size, spacing);
        (float bossX, float bossZ) = PositionReadout.CellCentre(bossColumn, centre, size, size, spacing);
        // The arguments are positional and must follow the LevelFile constructor's order exactly.
        return new LevelFile(
            LevelFile.CurrentSchemaVersion, gameBuildId, map, stageIndex, tier, 0,
            new Dictionary<string, string>(), Array.Empty<EditOp>(), false,
            null, null, null, null, null, null, null, null, null, false, null, null, false, false, false, 0, null, null,
            null, null, null, null, null, null, null, null, null, null,
            "none",
            new LevelGrid(size, size, cells),
            new SpawnPoint(new[] { spawnX, SpawnBodyY, spawnZ }, new float[3], null, null),
            new SpawnPoint(new[] { bossX, 0f, bossZ }, new[] { 0f, BossSpawnerRotationY, 0f }, null, null),
            false, null);
    }
}
