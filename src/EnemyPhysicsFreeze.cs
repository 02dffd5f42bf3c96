using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Run-wide physics isolation: every enemy's <see cref="Rigidbody"/> switched to kinematic while
/// the toggle is off, so Unity's physics solver does no work for the swarm.
/// </summary>
/// <remarks>
/// FIDELITY CAVEAT, the same one the render isolation states. A kinematic part leaves the physics
/// solver: it is no longer integrated, generates no contacts for the broadphase or the solver to
/// process, and has its velocity ignored by Unity. The measured cost is therefore the solver, the
/// contacts and the movement together, and "off" includes any gameplay that relied on those bodies
/// colliding or being pushed through <c>Rigidbody.velocity</c>. The window carries the enemy count
/// and the sum of enemy positions, so the saved figure can be read against how far the swarm moved.
/// Bodies are tracked by instance id and restored one by one.
/// </remarks>
public static class EnemyPhysicsFreeze
{
    /// <summary>
    /// Keyed by instance id. A repeat sweep finds an already-frozen body kinematic and skips it, so
    /// the prior stored here is never overwritten with the forced value.
    /// </summary>
    static readonly Dictionary<int, (Rigidbody Body, bool WasKinematic)> Tracked = new();

    static ModLogger _logger;
    /// <summary>
    /// -1 is a count no scan records, so the first spawn-hook call after Set sees the live count as
    /// moved and rescans.
    /// </summary>
    static int _lastSeenEnemies = -1;
    /// <summary>
    /// Negative infinity makes the check interval count as elapsed before any scan has run.
    /// </summary>
    static float _lastScanAt = float.NegativeInfinity;

    /// <summary>Whether the freeze is applied. The Harmony spawn hook reads this.</summary>
    public static bool Armed { get; private set; }

    /// <summary>Rigidbodies currently forced kinematic.</summary>
    public static int FrozenCount => Tracked.Count;

    /// <summary>Rigidbodies found on live enemies at the last scan, restored or not.</summary>
    public static int BodiesFound { get; private set; }

    /// <summary>Applies a new state and a first full scan; the caller re-marshals one frame later.</summary>
    public static JsonObject Set(bool physicsEnabled, ModLogger logger)
    {
        _logger = logger;
        // Read once and used both by the sweep and for the reported count, so the two describe the
        // same set of enemies.
        List<Enemy> enemies = LiveEnemies();
        // An armed freeze means physics is off; the log line below pairs the two states that way.
        Armed = EnemyPhysicsFreezePlan.ArmsFreeze(physicsEnabled);
        if (Armed)
        {
            Sweep(enemies, log: true);
        }
        else
        {
            // Restore also clears Tracked and BodiesFound, so the reply after disarming reports
            // zero for both.
            Restore();
        }

        // Forces the next Apply to treat the count as changed, which is the one-frame-later rescan
        // that catches enemies spawned during this call.
        _lastSeenEnemies = -1;
        _logger?.Msg($"Perf: physics: {(Armed ? "off, freeze armed" : "on, freeze disarmed")} enemies={enemies.Count} kinematic={Tracked.Count} found={BodiesFound}");
        return new JsonObject
        {
            ["enabled"] = physicsEnabled,
            ["armed"] = Armed,
            ["enemies"] = enemies.Count,
            ["rigidbodiesKinematic"] = Tracked.Count,
            ["rigidbodiesFound"] = BodiesFound,
        };
    }

    /// <summary>
    /// Called from the spawn hook, rate-limited, so bodies appearing after the scan are caught.
    /// </summary>
    public static void Apply()
    {
        if (!Armed)
        {
            return;
        }

        EnemyManager manager = EnemyManager.Instance;
        // A missing manager reads as zero enemies rather than returning early, so the timed rescan
        // still runs.
        int enemies = manager == null ? 0 : manager.numEnemies;
        // Unscaled time, so a paused or slowed timeScale does not stop the 0.5 s interval from
        // elapsing.
        float now = Time.unscaledTime;
        if (!EnemyPhysicsFreezePlan.ShouldRescan(enemies, _lastSeenEnemies, now, _lastScanAt, EnemyControlPlan.RescanIntervalSeconds))
        {
            return;
        }

        Sweep(LiveEnemies(), log: false);
    }

    static void Sweep(List<Enemy> enemies, bool log)
    {
        // Rebuilt every sweep. If the same body turns up under two enemies, it keeps one reference
        // here, while inputs keeps every read of it.
        Dictionary<int, Rigidbody> bodies = new();
        List<(int InstanceId, bool WasKinematic)> inputs = new();
        foreach (Enemy enemy in enemies)
        {
            foreach (Rigidbody body in BodiesOf(enemy))
            {
                try
                {
                    int id = body.GetInstanceID();
                    bodies[id] = body;
                    inputs.Add((id, body.isKinematic));
                }
                catch (Exception)
                {
                    // A body destroyed during the scan.
                }
            }
        }

        int changed = 0;
        // Priors come from the reads above, taken before any write in this sweep. So each value is
        // the body's state before this sweep touched it.
        Dictionary<int, bool> priors = EnemyPhysicsFreezePlan.PriorValues(inputs);
        // Only bodies read as dynamic are written. Bodies already kinematic, whether set by the
        // game or by an earlier sweep, keep any Tracked entry they have.
        foreach (int id in EnemyPhysicsFreezePlan.ToSetKinematic(inputs))
        {
            try
            {
                Rigidbody body = bodies[id];
                // priors holds every id ToSetKinematic returns, because both keep exactly the
                // inputs read as not kinematic.
                Tracked[id] = (body, priors[id]);
                body.isKinematic = true;
                changed++;
            }
            catch (Exception)
            {
                // A body destroyed before it could be switched; skipped.
            }
        }

        // Pruned after the writes, so a body destroyed since an earlier sweep leaves FrozenCount
        // and is not written on restore.
        PruneDestroyed();
        // Counts distinct ids, including bodies that were already kinematic and were left alone.
        BodiesFound = bodies.Count;
        EnemyManager manager = EnemyManager.Instance;
        // Taken from the manager's numEnemies rather than the list, because Apply compares against
        // that same field.
        _lastSeenEnemies = manager == null ? 0 : manager.numEnemies;
        _lastScanAt = Time.unscaledTime;
        if (log && changed > 0)
        {
            _logger?.Msg($"Perf: physics: froze {changed} rigidbodies, tracked={Tracked.Count}");
        }
    }

    static void Restore()
    {
        int restored = 0;
        // Writes back the value read before freezing. Only bodies read as dynamic are ever
        // tracked, so each one returns to dynamic.
        foreach ((Rigidbody body, bool wasKinematic) in Tracked.Values)
        {
            try
            {
                body.isKinematic = wasKinematic;
                restored++;
            }
            catch (Exception)
            {
                // Destroyed between freeze and restore; nothing to restore.
            }
        }

        _logger?.Msg($"Perf: physics: restored {restored} rigidbodies");
        // Cleared even for bodies that threw, since a destroyed body has nothing left to restore.
        Tracked.Clear();
        BodiesFound = 0;
    }

    static void PruneDestroyed()
    {
        List<int> stale = null;
        // Stale ids are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        foreach (KeyValuePair<int, (Rigidbody Body, bool WasKinematic)> entry in Tracked)
        {
            try
            {
                // Unity's overloaded equality reports a destroyed object as null while its managed
                // wrapper still exists.
                if (entry.Value.Body == null)
                {
                    stale ??= new List<int>();
                    stale.Add(entry.Key);
                }
            }
            catch (Exception)
            {
                stale ??= new List<int>();
                stale.Add(entry.Key);
            }
        }

        if (stale == null)
        {
            return;
        }

        foreach (int id in stale)
        {
            Tracked.Remove(id);
        }
    }

    static List<Enemy> LiveEnemies()
    {
        List<Enemy> list = new();
        // With no manager (no run loaded) this returns an empty list, so Set reports zero enemies
        // instead of throwing.
        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy> map = EnemyManager.Instance?.enemies;
        if (map == null)
        {
            return list;
        }

        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>.ValueCollection values = map.Values;
        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>.ValueCollection.Enumerator enumerator = values.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Enemy enemy = enumerator.Current;
            if (enemy != null)
            {
                list.Add(enemy);
            }
        }

        return list;
    }

    static Rigidbody[] BodiesOf(Enemy enemy)
    {
        try
        {
            // includeInactive is true, so bodies on disabled children are frozen too and are
            // restored when the toggle flips back.
            return enemy.GetComponentsInChildren<Rigidbody>(true) ?? Array.Empty<Rigidbody>();
        }
        catch (Exception)
        {
            return Array.Empty<Rigidbody>();
        }
    }
}
