namespace MegabonkLevels;

/// <summary>
/// A magnifying glass &#x2014; a ring with a short handle on its lower right &#x2014; as a square boolean bitmap,
/// <c>true</c> where a pixel is drawn and <c>false</c> where it is left transparent.
/// </summary>
/// <remarks>
/// <para>The stroke has a FLOOR of 1.5 px rather than scaling all the way down with the image.
/// When the stroke is wider than 2 px, the handle is thickened by its diagonal neighbours.</para>
/// </remarks>
public static class MagnifierIcon
{
    /// <param name="size">Edge length in pixels. The lens is centred on <c>2/5 &#xd7; size</c> rather
    /// than on the midpoint, leaving room for the handle.</param>
    public static bool[,] Mask(int size)
    {
        var mask = new bool[size, size];
        // The centre is truncated to an int. For example, with size 16 it is 6 and the radius is
        // 5.28.
        int centre = (int)(size * 2.0f / 5.0f);
        float radius = size * 0.33f;
        // The stroke is a tenth of the size but never less than 1.5 px. For example, size 16 gives
        // 1.6 and size 32 gives 3.2.
        float thickness = System.Math.Max(1.5f, size / 10.0f);
        // The handle begins where the diagonal meets the ring.
        float handleStart = centre + radius * 0.7f;

        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                float distance = System.MathF.Sqrt((row - centre) * (row - centre) + (column - centre) * (column - centre));
                // The ring is a band of the given thickness lying just inside the radius.
                bool ring = distance <= radius && distance >= radius - thickness;
                // The handle runs along the main diagonal and stops one pixel short of the last
                // row and column.
                bool handle = row == column && row >= handleStart && row < size - 1;
                bool feather = IsHandleNeighbour(row, column, handleStart, size, thickness);
                mask[row, column] = ring | handle | feather;
            }
        }

        return mask;
    }

    // A pixel directly beside the handle's diagonal, within the handle's extent; only used when the
    // stroke is thicker than 2 px.
    private static bool IsHandleNeighbour(int row, int column, float handleStart, int size, float thickness)
    {
        return thickness > 2.0f
            && System.Math.Abs(row - column) == 1
            && System.Math.Min(row, column) >= handleStart
            && System.Math.Max(row, column) < size - 1;
    }
}
