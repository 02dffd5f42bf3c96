using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MegabonkLevels;

/// <summary>
/// A digest of a terrain grid's cells, for telling whether the grid has changed between
/// two reads.
/// </summary>
public static class TerrainHash
{
    /// <summary>Hex SHA-256 of the cell sequence, and the number of cells that went into it. Null for no grid.</summary>
    public static string? Of(System.Collections.IEnumerable? cells, out int cellCount)
    {
        cellCount = 0;
        if (cells is null)
        {
            return null;
        }
        var builder = new StringBuilder();
        foreach (object? cell in cells)
        {
            cellCount++;
            // The trailing comma separates cells, so "1,2" and "12" hash differently.
            builder.Append(Fmt(cell)).Append(',');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>Four decimals in the invariant culture. A cell that does not convert to a
    /// number is written as its type name.</summary>
    private static string Fmt(object? cell)
    {
        if (cell is null)
        {
            return "<null>";
        }
        try
        {
            // At four decimals, values that differ only past the fourth decimal hash the same.
            float value = Convert.ToSingle(cell, CultureInfo.InvariantCulture);
            return value.ToString("F4", CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            // Cells that do not convert still change the count and the sequence, but not by their
            // value.
            return "<" + cell.GetType().Name + ">";
        }
    }
}
