namespace MegabonkLevels;

/// <summary>Where the overview presses Tab to referee. The player is usually where
/// Tab was pressed, so the older overview view still gets where the trigger is —
/// out in the void, that only shows the void, so it refs the centre plot instead.</summary>
public static class OverviewTarget
{
    private const float EyeHeight = 1.925f;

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
            centreX, centreZ, centreTile, width, depth, spacing, tileHeight, playerY - EyeHeight);
        return (x, floorY + EyeHeight, z);
    }
}
