namespace MegabonkLevels;

/// <summary>A cell on the editor grid, with whether it lies inside the grid.</summary>
public readonly record struct GridCell(int X, int Z, bool InGrid);
