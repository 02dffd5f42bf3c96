namespace MegabonkLevels;

/// <summary>
/// The physics-freeze switch as a closed decision, separated from the Unity and managed-type
/// handling in <see cref="EnemyPhysicsFreeze"/> the same way <see cref="EnemyRenderCullPlan"/>
/// is from its host: the choices here are what the bench reports, so they are the part that has
/// to hold without a loaded game. They reuse the control rules rather than restating them.
/// </summary>
public static class EnemyPhysicsFreezePlan
{
    /// <summary>
    /// Whether the freeze is applied, read from the same UserConfiguration toggle that gates
    /// rendering and hitboxes so one switch changes one axis at a time.
    /// </summary>
    public static bool ArmsFreeze(bool physicsEnabled) => EnemyControlPlan.ArmsControl(physicsEnabled);

    /// <summary>
    /// Whether the swarm is re-marshalled because the toggle arms, the live count moved, or the
    /// check interval elapsed.
    /// </summary>
    public static bool ShouldRescan(
        int liveEnemies,
        int lastSeenEnemies,
        double nowSeconds,
        double lastScanSeconds,
        double intervalSeconds) =>
        EnemyControlPlan.ShouldRescan(liveEnemies, lastSeenEnemies, nowSeconds, lastScanSeconds, intervalSeconds);

    /// <summary>
    /// The bodies that must be forced kinematic when armed: exactly the ones not already
    /// kinematic, remembering each one's prior value so the restore puts it back rather than
    /// guessing. A body the game had already switched off is never switched on, and one left
    /// dynamic is never frozen.
    /// </summary>
    public static List<int> ToSetKinematic(IEnumerable<(int InstanceId, bool WasKinematic)> bodies)
    {
        List<int> ids = new();
        // An id read twice as dynamic is returned twice. The caller's second write sets the same
        // flag and rewrites the same Tracked entry.
        foreach ((int id, bool wasKinematic) in bodies)
        {
            if (!wasKinematic)
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// The prior value for each body being switched: the first one seen wins, since reading a
    /// body does not change it and the first read is the body's own state. A body marshalled
    /// twice with diverging values still restores to one recorded value rather than to whichever
    /// pass ran last, so the table answers only for what the caller asked about.
    /// </summary>
    public static Dictionary<int, bool> PriorValues(IEnumerable<(int InstanceId, bool WasKinematic)> bodies)
    {
        Dictionary<int, bool> priors = new();
        foreach ((int id, bool wasKinematic) in bodies)
        {
            // Only dynamic reads are kept, so every value here is false. Example:
            // (7,false),(7,false),(9,true) gives {7:false}.
            if (!wasKinematic && !priors.ContainsKey(id))
            {
                priors[id] = wasKinematic;
            }
        }

        return priors;
    }

    /// <summary>What a kinematic body stops doing. Recorded verbatim in result windows.</summary>
    public static IReadOnlyList<string> Suppresses => new[]
    {
        "Unity's physics solver: a kinematic body is not integrated by it",
        "the body's contacts, and the broadphase work those contacts generate",
        "movement the game drives through Rigidbody.velocity, which a kinematic body ignores",
    };

    /// <summary>
    /// The sentence a window carries next to the physics number, so a reader projecting faster CPU
    /// or a solver speedup does not read the kinematic state, which also freezes the movement and
    /// the contacts, as a de-risking of both.
    /// </summary>
    public static string FidelityNote() =>
        "a kinematic swarm leaves the solver, the broadphase and its contacts, and stops translating " +
        "if the game moves it through Rigidbody.velocity: the figure is solver plus contacts plus " +
        "movement, not the solver alone. Read it against the window's enemy count and position sum " +
        "to see how far the swarm still moved.";
}
