using System;

namespace MegabonkLevels;

/// The highest tier custom mode allows.
public static class CustomTierCap
{
    /// <summary>
    /// Tier 0 is the only one allowed; Clamp leaves lower values untouched.
    /// </summary>
    public const int MaxTier = 0;

    public static int Clamp(int tier) => Math.Min(tier, MaxTier);

    public static bool IsCapped(int tier) => tier > MaxTier;
}
