using System.Runtime.InteropServices;

namespace MegabonkLevels;

public static partial class TerrainGrid
{
    /// <summary>
    /// <paramref name="length"/> floats copied from <paramref name="pointer"/> plus
    /// <paramref name="dataOffset"/>; null for a null pointer, a negative offset, a length that
    /// is no real size, or a copy that throws.
    /// </summary>
    private static float[]? TryBulk(nint pointer, int dataOffset, int length)
    {
        if (pointer == 0 || dataOffset < 0 || !TerrainGridLayout.IsReadable(length))
        {
            return null;
        }
        try
        {
            var cells = new float[length];
            Marshal.Copy(pointer + dataOffset, cells, 0, length);
            return cells;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
