namespace MegabonkLevels;

/// <summary>Where the editor's overview camera looks: the player's own position while inside
/// the grid; out in the void, which would show only void, the centre cell's standing point
/// instead.</summary>
public static class OverviewTarget
{
    public static (int CellX, int CellZ) CentreCell(int width, int depth) => (width / 2, depth / 2);

    public static (float X, float Y, float Z) Of(float playerX, float playerY, float playerZ, int width, int depth, float spacing, float tileHeight, TileState? centreTile)
    {
        // Inside the grid the player's own position is kept unchanged.
        if (PositionReadout.CellOf(playerX, playerZ, width, depth, spacing).InGrid)
        {
            return (playerX, playerY, playerZ);
        }

        var (centreX, centreZ) = CentreCell(width, depth);
        var (x, floorY, z) = TeleportTarget.CellStandingPoint(
            centreX, centreZ, centreTile, width, depth, spacing, tileHeight, playerY - TeleportTarget.PlayerBodyOffsetY);
        return (x, floorY + TeleportTarget.PlayerBodyOffsetY, z);
    }
}
