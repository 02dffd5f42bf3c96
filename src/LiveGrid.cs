namespace MegabonkLevels;

/// <summary>
/// The grid the mod last settled a level into.
/// </summary>
public readonly record struct LiveGrid(int Width, int Depth, float Spacing, float TileHeight, int LowestLevel);
