namespace MegabonkLevels;

/// <summary>
/// The decisions the enemy levers share, pure and testable so the live arm and its verify re-check
/// cannot disagree about when to act.
/// </summary>
public static class EnemyControlPlan
{
    /// <summary>How often an armed lever re-sweeps for enemies that have joined since.</summary>
    public const double RescanIntervalSeconds = 0.5;

    /// <summary>An animation arm is the lever off: animation reads "not enabled", so a false is what turns the cull on.</summary>
    public static bool ArmsControl(bool enabledWanted) => !enabledWanted;

    /// <summary>
    /// Returns true when an armed lever should re-sweep: the live count moved, or the interval has
    /// elapsed since the last sweep.
    /// </summary>
    public static bool ShouldRescan(int liveEnemies, int lastSeenEnemies, double nowSeconds, double lastScanSeconds, double intervalSeconds)
    {
        // Example with a 0.5 s interval: 120 live, 120 last seen, now 10.4, last scan 10.0 gives
        // false; at 10.5 it gives true. A last-seen value of -1 always gives true.
        return liveEnemies != lastSeenEnemies || nowSeconds - lastScanSeconds >= intervalSeconds;
    }
}
