namespace MegabonkLevels;

/// <summary>
/// The animation cull's pure halves: whether the arm is turned on, and which animation components an
/// enumeration found that it has not stopped yet. The Il2Cpp walk and the component writes stay in
/// the Mod.
/// </summary>
public static class EnemyAnimationCullPlan
{
    /// <summary>
    /// Passing false (animation off) is what arms the cull.
    /// </summary>
    public static bool ArmsCull(bool animationEnabled) => EnemyControlPlan.ArmsControl(animationEnabled);

    public static bool ShouldRescan(int liveEnemies, int lastSeenEnemies, double nowSeconds, double lastScanSeconds, double intervalSeconds)
    {
        return EnemyControlPlan.ShouldRescan(liveEnemies, lastSeenEnemies, nowSeconds, lastScanSeconds, intervalSeconds);
    }

    /// <summary>The found components an arm has not stopped yet, in the order they were found.</summary>
    public static List<int> ToDisable(IEnumerable<(int Id, bool Enabled)> behaviours)
    {
        List<int> ids = new();
        foreach ((int id, bool enabled) in behaviours)
        {
            if (enabled)
            {
                ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>Enabled components by concrete type name, counting one per component.</summary>
    public static Dictionary<string, int> CountsByType(IEnumerable<(string Name, bool Enabled)> census)
    {
        Dictionary<string, int> counts = new();
        foreach ((string name, bool enabled) in census)
        {
            if (!enabled)
            {
                continue;
            }
            counts[name] = counts.TryGetValue(name, out int current) ? current + 1 : 1;
        }
        return counts;
    }

    /// <summary>The named suspects an arm writes, for the receipt.</summary>
    public static IReadOnlyList<string> Suppresses => new[]
    {
        "AnimatedMesh.Update: the mesh-swap ticker that advances each enemy's frames",
        "Animator.Update, on any enemy that carries an Animator",
        "whatever those updates drive, including how far the swarm reaches the player and so how much AI work it does",
    };

    public static string FidelityNote() =>
        "only the animation components are stopped: renderers, colliders and the Rigidbody keep running. Stopping them can change how far the swarm reaches the player, which changes AI work, so read the arm against its enemy count and position sum.";
}
