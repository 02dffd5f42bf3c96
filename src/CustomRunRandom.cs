using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// Ordinary random streams scoped to exactly one custom run. Every stream derives from the run
/// seed and its role.
public sealed class CustomRunRandom
{
    /// <summary>
    /// Cleared on Reset so each run's boss picks start fresh.
    /// </summary>
    private readonly HashSet<string> _usedBosses = new(StringComparer.OrdinalIgnoreCase);
    private Random _bossSelection;

    public Random ShrinePlan { get; private set; }

    public Random ShrinePlacement { get; private set; }

    public CustomRunRandom(int seed) => Reset(seed);

    /// <summary>
    /// Each role gets its own stream from a fixed tag, so drawing more shrine values never shifts
    /// the boss sequence for the same seed.
    /// </summary>
    public void Reset(int seed)
    {
        ShrinePlan = new Random(SpawnSeed.PhaseSeed(seed, 101));
        ShrinePlacement = new Random(SpawnSeed.PhaseSeed(seed, 102));
        _bossSelection = new Random(SpawnSeed.PhaseSeed(seed, 103));
        _usedBosses.Clear();
    }

    public string? PickBoss(IReadOnlyList<string> pool) => BossPools.Pick(pool, _bossSelection, _usedBosses);
}
