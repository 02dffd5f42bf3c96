using System;

namespace MegabonkLevels;

/// <summary>
/// Spawn-count policy for the perf suite. <see cref="MaxEnemies"/> is the cap on
/// spawned enemies per spawn request.
/// </summary>
public static class PerfSpawnPlan
{
    /// <summary>Hard cap on spawned enemies per spawn request.</summary>
    public const int MaxEnemies = 300;

    /// <summary>One ring point in world X/Z.</summary>
    public readonly record struct SpawnPoint(float X, float Z);

    /// <summary>Pure ring plan around a center: point i sits at radius <c>firstRadius + (i / perRing)*ringSpacing</c> and angle <c>2π·i/count</c>.</summary>
    public static SpawnPoint[] Ring(
        float centerX, float centerZ, int count,
        int perRing, float firstRadius, float ringSpacing)
    {
        // A count of zero is allowed and returns an empty array.
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        // perRing must be at least 1 because it divides the index.
        if (perRing < 1) throw new ArgumentOutOfRangeException(nameof(perRing));
        var pts = new SpawnPoint[count];
        for (int i = 0; i < count; i++)
        {
            // Integer division groups points into rings: with perRing 8, points 0 to 7 use
            // firstRadius and points 8 to 15 add one ringSpacing.
            float r = firstRadius + (i / perRing) * ringSpacing;
            // The angle spreads over the whole count rather than each ring, so rings are offset
            // from one another; Max avoids dividing by zero, though with count 0 the loop never
            // runs.
            double a = 2.0 * Math.PI * i / Math.Max(count, 1);
            pts[i] = new SpawnPoint(
                (float)(centerX + r * Math.Cos(a)),
                (float)(centerZ + r * Math.Sin(a)));
        }
        return pts;
    }
}

/// <summary>
/// Limit validation for perf overrides.
/// </summary>
public static class PerfLimits
{
    /// <summary>Lowest supported perf time scale.</summary>
    public const float MinTimeScale = 0.05f;
    /// <summary>Highest supported perf time scale.</summary>
    public const float MaxTimeScale = 20f;
    /// <summary>Default player-HP override.</summary>
    public const int DefaultPlayerHp = 1000000;
    /// <summary>Highest supported player-HP override.</summary>
    public const int MaxPlayerHp = 100000000;

    /// <summary>Validate a spawn count inside <c>[1, PerfSpawnPlan.MaxEnemies]</c>.</summary>
    public static bool ValidSpawnCount(int count) => count >= 1 && count <= PerfSpawnPlan.MaxEnemies;
    /// <summary>Validate a player-HP override inside <c>[1, MaxPlayerHp]</c>.</summary>
    public static bool ValidPlayerHp(int value) => value >= 1 && value <= MaxPlayerHp;
    /// <summary>Validate a time-scale override, including NaN/∞ rejection and the supported range.</summary>
    public static bool ValidTimeScale(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value) && value >= MinTimeScale && value <= MaxTimeScale;
}
