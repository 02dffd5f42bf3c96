namespace MegabonkLevels;

/// <summary>
/// The render-culling switch as a closed decision, separated from the Unity and managed-type
/// handling in <see cref="EnemyRenderCull"/>. The switch acts on the running game, but the choices
/// below are ordinary pure functions, and they are what the bench has to report, so they are kept
/// where they can be checked without the game loaded.
/// </summary>
public static class EnemyRenderCullPlan
{
    /// <summary>Whether the cull is applied, read off the same toggle that gates enemy hitboxes.</summary>
    public static bool ArmsCull(bool renderEnabled) => EnemyControlPlan.ArmsControl(renderEnabled);

    /// <summary>
    /// Whether the swarm is re-marshalled because the cull was just armed, the live count moved, or
    /// the check interval elapsed.
    /// </summary>
    public static bool ShouldRescan(
        int liveEnemies,
        int lastSeenEnemies,
        double nowSeconds,
        double lastScanSeconds,
        double intervalSeconds) =>
        EnemyControlPlan.ShouldRescan(liveEnemies, lastSeenEnemies, nowSeconds, lastScanSeconds, intervalSeconds);

    /// <summary>
    /// The renderers that must be disabled when armed: exactly the ones that are currently enabled.
    /// A renderer already disabled is never written, so nothing is recorded against it and a
    /// restore cannot turn on one the game had switched off on its own.
    /// </summary>
    public static List<int> ToDisable(IEnumerable<(int InstanceId, bool WasEnabled)> renderers)
    {
        List<int> ids = new();
        foreach ((int id, bool wasEnabled) in renderers)
        {
            // A renderer read twice as enabled is returned twice. The caller's second write and
            // tracking repeat the first.
            if (wasEnabled)
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// A cheap data-driven fingerprint of the enemy swarm: the sum of live enemies' transform
    /// positions, three floats each. It exists because a hide switch proven only by its own State
    /// echo can be reading nothing: a frozen clock, or an enemy map that
    /// enumerates empty, yields "off" and an equally near-zero delta. Coordinates move once the
    /// swarm is actually alive, so the caveat is carried in the window rather than prescribed.
    /// </summary>
    public static double PositionSum(IEnumerable<(float X, float Y, float Z)> positions)
    {
        double sum = 0;
        foreach ((float x, float y, float z) in positions)
        {
            // Accumulated as double: with several hundred enemies a float accumulator would absorb
            // the small movements this sum exists to expose.
            sum += x + y + z;
        }

        return sum;
    }
}
