using System.Globalization;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace MegabonkLevels;

/// <summary>
/// Copies a terrain grid's cells out of native memory without going through its property
/// getter. Each candidate layout is tried in turn. A copy is accepted when independent
/// per-cell reads agree with it, or else when its values are plausible.
/// </summary>
public static partial class TerrainGrid
{
    /// <summary>
    /// The first copy whose length matches the expected cell count and that is either
    /// confirmed by per-cell reads or plausible. <paramref name="via"/> names the route taken.
    /// </summary>
    public static float[]? Read(Il2CppObjectBase grid, int expectedCells, out string via)
    {
        via = "none";
        // Null or unbound wrappers are never dereferenced.
        if (grid == null || grid.Pointer == IntPtr.Zero)
        {
            return null;
        }
        foreach (var layout in TerrainGridLayout.CandidateLayouts)
        {
            // A layout whose length word is unreadable, out of range or different from the
            // expected count is skipped before any bulk copy.
            if (ReadLength(grid.Pointer, layout.LengthOffset, expectedCells) is not { } length)
            {
                continue;
            }
            if (TryBulk(grid.Pointer, layout.DataOffset, length) is not { } copied)
            {
                continue;
            }
            var indices = TerrainGridLayout.CheckIndices(length, Checks);
            // Confirmation by per-cell reads wins; plausibility is only the fallback, and "via"
            // records which one was used.
            if (TerrainGridLayout.Agrees(copied, Samples(grid, indices), indices))
            {
                via = $"cells@{layout.Name}";
                return copied;
            }
            if (TerrainGridLayout.IsPlausible(copied))
            {
                via = $"buffer@{layout.Name}";
                return copied;
            }
        }
        via = $"unreadable:{grid.GetType().Name}";
        return null;
    }

    private static int? ReadLength(nint pointer, int lengthOffset, int expectedCells)
    {
        try
        {
            // The length is read as 64 bits; checked throws on values past int range, and the
            // catch turns that into a rejection.
            int sizeFromOffset = checked((int)Marshal.ReadInt64(pointer, lengthOffset));
            return TerrainGridLayout.LengthMatches(sizeFromOffset, expectedCells)
                ? sizeFromOffset
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// With 4 checks on 10 cells, the sample indices are 0, 3, 6 and 9.
    /// </summary>
    private const int Checks = 4;

    /// <summary>
    /// Independent per-cell reads at the sample indices, through a managed array when the
    /// grid is one and through its public indexer otherwise. A cell that cannot be read stays
    /// null.
    /// </summary>
    private static float?[] Samples(object grid, int[] indices)
    {
        Func<object, int, object?>? read = CellReader(grid?.GetType());
        var result = new float?[indices.Length];
        if (read is null)
        {
            return result;
        }
        for (int slot = 0; slot < indices.Length; slot++)
        {
            try
            {
                result[slot] = Parse(read(grid!, indices[slot]));
            }
            catch (Exception)
            {
                result[slot] = null;
            }
        }
        return result;
    }

    private static Func<object, int, object?>? CellReader(Type? type)
    {
        if (type is null)
        {
            return null;
        }
        if (typeof(System.Array).IsAssignableFrom(type))
        {
            // Boxed reads through System.Array, which Parse then converts.
            return (grid, index) => ((System.Array)grid).GetValue(index);
        }
        var indexer = type.GetMethod(
            "get_Item",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
            null, new[] { typeof(int) }, null);
        // Needs a public instance get_Item(int); without one, every sample stays null and Agrees
        // then fails.
        return indexer is null ? null : (grid, index) => indexer.Invoke(grid, new object[] { index });
    }

    private static float? Parse(object? cell)
    {
        if (cell is null)
        {
            return null;
        }
        if (cell is float f)
        {
            return f;
        }
        if (cell is double d)
        {
            return (float)d;
        }
        if (cell is int i)
        {
            return i;
        }
        // Any other cell type is parsed from its text in the invariant culture; text that does not
        // parse gives null.
        return float.TryParse(
            cell.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            ? parsed
            : null;
    }
}
