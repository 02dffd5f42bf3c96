using System;

namespace MegabonkLevels;

/// <summary>
/// How an edited tile reaches the live level without regenerating the terrain underneath it.
/// </summary>
public static class TilePlacement
{
    /// <summary>
    /// The direction a slope rises in, as the cell step it points at.
    /// </summary>
    public static (int Dx, int Dz) UphillVector(SlopeDirection direction) => direction switch
    {
        SlopeDirection.North => (0, 1),
        SlopeDirection.South => (0, -1),
        SlopeDirection.East => (1, 0),
        SlopeDirection.West => (-1, 0),
        _ => throw new ArgumentException($"{nameof(direction)} must be a cardinal direction, got {direction}.", nameof(direction)),
    };

    /// <summary>
    /// The cardinal slope whose uphill vector is the given step, or <see cref="SlopeDirection.None"/> when it
    /// would climb nowhere.
    /// </summary>
    /// <remarks>
    /// Anything that is not a cardinal climbs nowhere, so a diagonal step lays a flat tile.
    /// </remarks>
    public static SlopeDirection SlopeFromVector(int dx, int dz) => (dx, dz) switch
    {
        (0, 1) => SlopeDirection.North,
        (0, -1) => SlopeDirection.South,
        (1, 0) => SlopeDirection.East,
        (-1, 0) => SlopeDirection.West,
        _ => SlopeDirection.None,
    };

    /// <remarks>
    /// A live tile whose slope is unchanged is only moved rather than rebuilt, unless it belongs to a static batch.
    /// </remarks>
    public static TilePlacementKind Decide(bool liveTileExists, SlopeDirection liveSlope, TileState target,
        bool liveIsStaticBatch = false)
    {
        // With no live tile the live slope is ignored.
        var targetIsSlope = target.Slope != SlopeDirection.None;

        if (!liveTileExists)
        {
            return targetIsSlope ? TilePlacementKind.AddSlope : TilePlacementKind.AddFlat;
        }

        // A tile in a static batch cannot simply be moved, so it is always rebuilt even with the
        // same slope.
        if (liveSlope == target.Slope && !liveIsStaticBatch)
        {
            return TilePlacementKind.MoveOnly;
        }

        return targetIsSlope ? TilePlacementKind.ReplaceWithSlope : TilePlacementKind.ReplaceWithFlat;
    }

    /// <summary>
    /// The world position of a tile at a cell and height.
    /// </summary>
    public static (float X, float Y, float Z) WorldPosition(int x, int z, int height, float originX, float originZ,
        float scaledTileWidth, float scaledTileHeight) =>
        (originX + x * scaledTileWidth, height * scaledTileHeight, originZ + z * scaledTileWidth);
}
