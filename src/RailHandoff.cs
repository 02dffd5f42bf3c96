using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// The pure half of moving a grind from the end of one rail onto the next. Kept free of Unity so
/// the tests cover the thresholds without loading the game.
/// </summary>
public static class RailHandoff
{
    /// <summary>
    /// How far from the quit point a rail can lie and still be taken over. The level's rails are laid
    /// end to end, so the next one normally sits almost on top of the point where the old one ends;
    /// three and a half units covers that.
    /// </summary>
    public const float SearchRadius = 3.5f;

    /// <summary>
    /// The share of a rail's length at either end within which a fresh catch counts as near that end.
    /// </summary>
    public const float NearEndFraction = 0.15f;

    /// <summary>
    /// Whether the grind has reached either end of the rail: progress at or past 1, or at or below 0.
    /// </summary>
    public static bool ReachedEnd(float progress) => progress >= 1f || progress <= 0f;

    /// <summary>
    /// The grind direction away from the nearer end of the rail: -1 from the upper half of the progress
    /// range, 1 from the lower half.
    /// </summary>
    public static float DirectionAwayFromNearestEnd(float progress) => progress >= 0.5f ? -1f : 1f;

    /// <summary>
    /// The direction for a fresh catch near one end of a rail: away from that end. A catch in the middle
    /// of the rail gets null, so the game's own direction stays.
    /// </summary>
    public static float? DirectionForFreshCatch(float progress)
    {
        // The bounds are inclusive: 0.15 counts as near the start, and 0.85 as near the end.
        if (progress <= NearEndFraction)
        {
            return 1f;
        }
        if (progress >= 1f - NearEndFraction)
        {
            return -1f;
        }
        return null;
    }

    /// <summary>
    /// The closest rail within <see cref="SearchRadius"/> that is not in cooldown, or -1 when there is none.
    /// </summary>
    public static int PickNearest(IReadOnlyList<float> distances, IReadOnlyList<bool> onCooldown) =>
        PickNearest(distances, onCooldown, SearchRadius);

    /// <summary>
    /// The closest overlapping rail that is not in cooldown, or -1 when there is none to take:
    /// the caller logs that case and nothing else changes, so a level with open ends grinds exactly
    /// as before. Cooldown rails are skipped here rather than in the caller so the rail just quit
    /// cannot shadow a usable neighbour.
    /// </summary>
    public static int PickNearest(IReadOnlyList<float> distances, IReadOnlyList<bool> onCooldown, float radius)
    {
        // Ties keep the earlier index, as only a strictly smaller distance replaces the best.
        var best = -1;
        for (var i = 0; i < distances.Count; i++)
        {
            // onCooldown must be at least as long as distances; the two are matched by index.
            if (onCooldown[i] || distances[i] > radius)
            {
                continue;
            }
            if (best < 0 || distances[i] < distances[best])
            {
                best = i;
            }
        }
        return best;
    }
}
