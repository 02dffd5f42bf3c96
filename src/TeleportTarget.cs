namespace MegabonkLevels;

/// <summary>
/// The standing point above a level cell, used when the player is moved on purpose.
/// </summary>
public static class TeleportTarget
{
    public const float PlayerBodyOffsetY = 1.925f;

    /// <summary>
    /// The player's position for a deliberate move to a cell: its centre, standing on the
    /// declared floor when the cell has one, otherwise at the player's current height.
    /// </summary>
    public static (float X, float Y, float Z) CellStandingPoint(
        int cellX, int cellZ, TileState? tile, int width, int depth, float spacing, float tileHeight, float currentY)
    {
        var (x, z) = PositionReadout.CellCentre(
            cellX, cellZ, width, depth, spacing);
        // SurfaceY is given zero offsets, which gives the floor height at the cell centre.
        float y = tile is TileState floor
            ? ObjectTools.SurfaceY(floor, 0f, 0f, spacing, tileHeight)
            : currentY;   // no declared floor here: keep the player's own height
        return (x, y, z);
    }
}
