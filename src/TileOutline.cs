using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// Where a tile's four cell corners sit, and which of them the tile's own slope puts high.
///
/// The high corners are the ones the slope's uphill vector points at; they are lifted by one tile height.
/// </summary>
public static class TileOutline
{
    public static IReadOnlyList<Vector3Data> Corners(int x, int z, TileState state, int width, int depth, float spacing,
        float tileHeight, float lift)
    {
        // The corners are placed around the cell centre, half a spacing out on each axis.
        var (centreX, centreZ) = PositionReadout.CellCentre(x, z, width, depth, spacing);

        var half = spacing / 2f;
        var floor = state.Height * tileHeight + lift;

        // A corner is high when it lies on the uphill side of the cell's centre.
        var (uphillX, uphillZ) = state.Slope == SlopeDirection.None ? (0, 0) : TilePlacement.UphillVector(state.Slope);

        var corners = new Vector3Data[4];

        for (var i = 0; i < 4; i++)
        {
            var (dx, dz) = CornerSigns[i];
            // Dot product positive means the corner lies uphill. North (0,1) lifts (1,1) and
            // (-1,1); with no slope none are lifted.
            var high = dx * uphillX + dz * uphillZ > 0;

            corners[i] = new Vector3Data(centreX + dx * half, floor + (high ? tileHeight : 0f), centreZ + dz * half);
        }

        return corners;
    }

    /// <remarks>
    /// The four corners in outline order: (-1,-1), (1,-1), (1,1), (-1,1).
    /// </remarks>
    private static readonly (int X, int Z)[] CornerSigns = { (-1, -1), (1, -1), (1, 1), (-1, 1) };
}
