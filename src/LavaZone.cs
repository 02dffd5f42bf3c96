using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// An inclusive rectangle of cells that hurts the player standing on it by `Damage` every `Interval` seconds.
/// </summary>
/// <param name="MinX">First cell on x</param>
/// <param name="MaxX">Last cell on x, inclusive</param>
/// <param name="MinZ">First cell on z</param>
/// <param name="MaxZ">Last cell on z, inclusive</param>
public readonly record struct LavaZone(int MinX, int MaxX, int MinZ, int MaxZ, float Damage, float Interval);

/// <summary>
/// Geometry and validation for `LavaZone`, kept free of Unity.
/// </summary>
public static class LavaZones
{
    /// <summary>
    /// How far above the player's position the body centre is taken to be.
    /// </summary>
    public const float BodyCentreAboveFeet = 1.925f;

    /// <summary>
    /// How far above the tile's surface the body centre still counts as standing in the zone.
    /// </summary>
    public const float Reach = 1.5f;

    /// <summary>
    /// The width of one cell.
    /// </summary>
    public const float TileWidth = 40f;

    public const float MaxDamage = 1000f;

    public const float MinInterval = 0.1f;

    public const float MaxInterval = 60f;

    public static bool Contains(
        float minX,
        float maxX,
        float minZ,
        float maxZ,
        float surfaceY,
        float x,
        float y,
        float z)
    {
        var bodyY = y - BodyCentreAboveFeet;
        // The body centre is allowed up to 1 below the surface and up to Reach above it. With feet
        // at 3.425 and surface 0, bodyY is 1.5, the upper limit.
        return x >= minX && x <= maxX && z >= minZ && z <= maxZ &&
               bodyY >= surfaceY - 1f && bodyY <= surfaceY + Reach;
    }

    /// <summary>
    /// The cell `(x, z)` stands over, for a grid centred on the origin.
    /// </summary>
    public static (int X, int Z) CellOf(int width, int depth, float x, float z)
    {
        // Centres the index on the larger dimension. For width 5 the middle is 2, so x = 0 gives
        // floor(2.5) = cell 2, and x = 20 gives floor(3.0) = cell 3.
        var mid = (Math.Max(width, depth) - 1) / 2f;
        return ((int)MathF.Floor(x / TileWidth + mid + 0.5f), (int)MathF.Floor(z / TileWidth + mid + 0.5f));
    }

    /// <summary>
    /// Returns a message if the player spawn lies inside a lava zone, otherwise null.
    /// </summary>
    public static string? SpawnRefusal(LevelGrid grid, IReadOnlyList<float>? spawn, IReadOnlyList<LavaZone>? zones)
    {
        // A spawn without exactly three coordinates is not checked at all.
        if (zones == null || spawn == null || spawn.Count != 3) return null;

        // The spawn's x and z are used; y is ignored.
        var (cx, cz) = CellOf(grid.Width, grid.Depth, spawn[0], spawn[2]);
        foreach (var zone in zones)
            if (cx >= zone.MinX && cx <= zone.MaxX && cz >= zone.MinZ && cz <= zone.MaxZ)
                return $"The player spawn at cell ({cx}, {cz}) is inside a lava zone; move the spawn or the lava.";

        return null;
    }

    /// <summary>
    /// Rejects a zone with a bad cell range, a non-positive or too large damage, or an interval out of range.
    /// A `null` list is legal.
    /// </summary>
    public static void Validate(IReadOnlyList<LavaZone>? zones)
    {
        if (zones == null) return;
        foreach (var z in zones)
            if (z.MinX < 0 || z.MinZ < 0 || z.MinX > z.MaxX || z.MinZ > z.MaxZ ||
                !float.IsFinite(z.Damage) || z.Damage <= 0 || z.Damage > MaxDamage ||
                !float.IsFinite(z.Interval) || z.Interval is < MinInterval or > MaxInterval)
                throw new ArgumentException(
                    $"Each lava zone is a cell range with 0 <= min <= max, a damage in (0, {MaxDamage}] and an " +
                    $"interval of {MinInterval} to {MaxInterval} seconds.");
    }
}
