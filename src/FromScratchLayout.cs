namespace MegabonkLevels;

/// <summary>
/// Where a from-scratch grid sits in the stage's generator grid, and the checks made around it.
/// </summary>
public static class FromScratchLayout
{
    /// <summary>
    /// Null when the grid fits inside the stage's size x size tile grid and can be centred on it;
    /// otherwise the reason it cannot be built there. A grid whose size differs from the tile
    /// grid's by an odd number would sit half a cell off the centred positions its level gives
    /// (PositionReadout.CellCentre), so its spawn and boss spawner would miss their cells.
    /// </summary>
    public static string? SizeRefusal(LevelGrid grid, int size) =>
        grid.Width > size || grid.Depth > size
            ? $"the {grid.Width} by {grid.Depth} grid does not fit the stage's {size} by {size} tile grid"
            : (size - grid.Width) % 2 != 0 || (size - grid.Depth) % 2 != 0
                ? $"the {grid.Width} by {grid.Depth} grid cannot be centred on the stage's {size} by {size} tile grid; its width and depth must differ from {size} by an even number"
                : null;

    /// <summary>
    /// The generator cell of the grid's cell (0, 0): the grid is centred in the generator grid,
    /// as its positions are centred on the origin (PositionReadout.CellCentre); SizeRefusal
    /// keeps out the grids that cannot be centred exactly.
    /// </summary>
    public static (int X, int Z) Offset(LevelGrid grid, int generatorWidth, int generatorDepth) =>
        ((generatorWidth - grid.Width) / 2, (generatorDepth - grid.Depth) / 2);

    /// <summary>True when both have the same axes and each differs by no more than the tolerance.</summary>
    public static bool IsInPlace(float[] current, float[] target, float tolerance) =>
        current.Length == target.Length
        && current.Zip(target).All(pair => Math.Abs(pair.First - pair.Second) <= tolerance);
}
