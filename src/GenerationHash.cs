/*
 * Produces one uppercase hex SHA-256 string for a set of spawn records. The records are sorted
 * first, so the hash follows their contents rather than the order they were collected in. Each
 * record then becomes one text line of name, position, rotation quaternion and scale, and the
 * joined text is hashed as UTF-8.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MegabonkLevels;

/// <summary>
/// Generálási rekordok determinisztikus SHA-256 hash-e. A rekordokat
/// grid-kvantált pozíció (X, Z, Y), majd név szerint rendezzük, az értékeket
/// kultúrafüggetlenül, négy tizedesjegyre formázzuk.
/// </summary>
public static class GenerationHash
{
    private const float GridCellSize = 0.01f;

    public static string Compute(IEnumerable<SpawnRecord> records)
    {
        var ordered = records
            .OrderBy(r => GridKey(r.X))
            .ThenBy(r => GridKey(r.Z))
            .ThenBy(r => GridKey(r.Y))
            .ThenBy(r => r.Name, StringComparer.Ordinal);

        var sb = new StringBuilder();

        foreach (var r in ordered)
        {
            // Pipes separate the field groups and a newline ends each record.
            sb.Append(r.Name).Append('|')
              .Append(Fmt(r.X)).Append(',').Append(Fmt(r.Y)).Append(',').Append(Fmt(r.Z)).Append('|')
              .Append(Fmt(r.QX)).Append(',').Append(Fmt(r.QY)).Append(',')
              .Append(Fmt(r.QZ)).Append(',').Append(Fmt(r.QW)).Append('|')
              .Append(Fmt(r.SX)).Append(',').Append(Fmt(r.SY)).Append(',').Append(Fmt(r.SZ))
              .Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Dividing by 0.01 and rounding buckets a coordinate into 0.01-unit cells: 1.234 and 1.2349
    /// both give 123, so tiny float noise does not change the sort order.
    /// </summary>
    private static long GridKey(float value) => (long)MathF.Round(value / GridCellSize);

    private static string Fmt(float value) => value.ToString("F4", CultureInfo.InvariantCulture);
}
