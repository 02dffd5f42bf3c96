using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Run-wide render culling: every enemy's <see cref="Renderer"/> set invisible while the toggle is
/// off, so the cost is update and sync with no draw submission.
/// </summary>
/// <remarks>
/// FIDELITY CAVEAT. Hiding a renderer stops draw submission, but the enemy GameObject stays
/// active, so MonoBehaviours, animators, audio and the enemy's own logic still run. What the
/// measurement below therefore removes is rasterisation plus draw-call and material cost; what it
/// cannot remove is update, physics movement and navigation. So a near-zero result from this
/// switch is not a ceiling on what fewer enemies would buy: it is what render submission alone is
/// worth at that count.
///
/// Renderers are tracked by instance id so repeat scans neither re-disable nor re-record a
/// restore value that is already false, and restoration puts back exactly what each one had.
/// </remarks>
public static class EnemyRenderCull
{
    /// <summary>
    /// Holds only renderers this switch turned off. Ones the game disabled itself never enter, so
    /// Restore can turn everything listed here back on.
    /// </summary>
    static readonly Dictionary<int, Renderer> Tracked = new();

    static ModLogger _logger;
    /// <summary>
    /// -1 is a count no scan records, so the first Apply after Set rescans.
    /// </summary>
    static int _lastSeenEnemies = -1;
    /// <summary>
    /// Negative infinity makes the first interval check pass.
    /// </summary>
    static float _lastScanAt = float.NegativeInfinity;

    /// <summary>Whether the cull is applied. The Harmony spawn hook reads this.</summary>
    public static bool Armed { get; private set; }

    /// <summary>Renderers currently held invisible by this switch.</summary>
    public static int DisabledCount => Tracked.Count;

    /// <summary>Applies a new state and a first full scan; the caller re-marshals one frame later.</summary>
    public static JsonObject Set(bool renderEnabled, ModLogger logger)
    {
        _logger = logger;
        // Read once and used both by the sweep and for the reported count, so the reply and the
        // sweep agree.
        List<Enemy> enemies = LiveEnemies();
        Armed = EnemyRenderCullPlan.ArmsCull(renderEnabled);
        if (Armed)
        {
            Sweep(enemies, log: true);
        }
        else
        {
            Restore();
        }

        // Forces the next spawn-hook call to rescan, which catches enemies spawned during this
        // call.
        _lastSeenEnemies = -1;
        _logger?.Msg($"Perf: render: {(Armed ? "off, cull armed" : "on, cull disarmed")} enemies={enemies.Count} renderersOff={Tracked.Count}");
        return new JsonObject
        {
            ["enabled"] = renderEnabled,
            ["armed"] = Armed,
            ["enemies"] = enemies.Count,
            ["renderersOff"] = Tracked.Count,
        };
    }

    /// <summary>
    /// Called from the enemy-spawn hook, rate-limited, so enemies spawned after the last scan are
    /// caught without waiting for the next toggle marshal.
    /// </summary>
    public static void Apply()
    {
        if (!Armed)
        {
            return;
        }

        EnemyManager manager = EnemyManager.Instance;
        int enemies = manager == null ? 0 : manager.numEnemies;
        // Unscaled time keeps the 0.5 s interval running while timeScale is paused or slowed.
        float now = Time.unscaledTime;
        if (!EnemyRenderCullPlan.ShouldRescan(enemies, _lastSeenEnemies, now, _lastScanAt, EnemyControlPlan.RescanIntervalSeconds))
        {
            return;
        }

        Sweep(LiveEnemies(), log: false);
    }

    /// <summary>
    /// Every live enemy's transform position, summed: a liveness check read from the game's data,
    /// carried in the window beside the count so a silently empty enemy map, a world that did not
    /// advance, or a position feed confounded with a fractional match-time accumulator cannot
    /// pass for a working measurement. Movement vectors were considered and dropped: the prototype
    /// measured them always empty here, because enemies are driven through a plugin controller,
    /// and a field that is always empty is worthless exactly where it is needed.
    /// </summary>
    public static double EnemyPositionSum()
    {
        // Gathered here and summed in the plan class, so the arithmetic can be checked without the
        // game loaded.
        List<(float, float, float)> positions = new();
        foreach (Enemy enemy in LiveEnemies())
        {
            try
            {
                // enemy.rb goes through Unity's null check, so an enemy without a live body falls
                // back to its transform.
                Vector3 p = enemy.rb != null ? enemy.rb.position : enemy.transform.position;
                positions.Add((p.x, p.y, p.z));
            }
            catch (Exception)
            {
                // Destroyed between enumerate and read; this swarm is projected the next request.
            }
        }

        return EnemyRenderCullPlan.PositionSum(positions);
    }

    static void Sweep(List<Enemy> enemies, bool log)
    {
        // Built per sweep. Every id in inputs has an entry here, so the indexer below finds each
        // id ToDisable returns.
        Dictionary<int, Renderer> renderers = new();
        List<(int InstanceId, bool WasEnabled)> inputs = new();
        foreach (Enemy enemy in enemies)
        {
            foreach (Renderer renderer in RenderersOf(enemy))
            {
                try
                {
                    int id = renderer.GetInstanceID();
                    renderers[id] = renderer;
                    inputs.Add((id, renderer.enabled));
                }
                catch (Exception)
                {
                    // A renderer destroyed during the scan; the next rescan replaces this set.
                }
            }
        }

        int changed = 0;
        foreach (int id in EnemyRenderCullPlan.ToDisable(inputs))
        {
            try
            {
                // Disabled before it is tracked. If the write throws, the renderer is never
                // recorded, so Restore cannot turn on one this switch did not turn off.
                renderers[id].enabled = false;
                Tracked[id] = renderers[id];
                changed++;
            }
            catch (Exception)
            {
                // A renderer destroyed between the read above and the write: the enemy is already
                // off-screen, so there is nothing to hold invisible.
            }
        }

        // Drops entries for renderers destroyed since an earlier sweep, so DisabledCount counts
        // only live ones.
        PruneDestroyed();
        EnemyManager manager = EnemyManager.Instance;
        _lastSeenEnemies = manager == null ? 0 : manager.numEnemies;
        _lastScanAt = Time.unscaledTime;
        if (log && changed > 0)
        {
            _logger?.Msg($"Perf: render: disabled {changed} renderers, tracked={Tracked.Count}");
        }
    }

    static void Restore()
    {
        int restored = 0;
        foreach (Renderer renderer in Tracked.Values)
        {
            try
            {
                // True rather than a saved value, since only renderers read as enabled ever enter
                // Tracked.
                renderer.enabled = true;
                restored++;
            }
            catch (Exception)
            {
                // Destroyed between disable and restore: the enemy that owned it is gone.
            }
        }

        _logger?.Msg($"Perf: render: restored {restored} renderers");
        // Cleared even for entries that threw: a destroyed renderer has nothing to restore.
        Tracked.Clear();
    }

    static void PruneDestroyed()
    {
        List<int> stale = null;
        // Stale ids are collected first and removed afterwards, because a Dictionary cannot be
        // modified while it is enumerated.
        foreach (KeyValuePair<int, Renderer> entry in Tracked)
        {
            try
            {
                if (entry.Value == null)
                {
                    stale ??= new List<int>();
                    stale.Add(entry.Key);
                }
            }
            catch (Exception)
            {
                // Touching a destroyed native object can throw rather than compare to null.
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

    /// <summary>
    /// The manager's live enemies, read once: the IL2CPP dictionary is enumerated a single time per
    /// call rather than per query, so a check scan costs one enumeration regardless of what it
    /// then derives from the list.
    /// </summary>
    static List<Enemy> LiveEnemies()
    {
        List<Enemy> list = new();
        // With no manager this returns an empty list, so Set and the position sum read zero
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

    static Renderer[] RenderersOf(Enemy enemy)
    {
        try
        {
            // includeInactive is true, so renderers on inactive children are hidden too and come
            // back on restore.
            return enemy.GetComponentsInChildren<Renderer>(true) ?? Array.Empty<Renderer>();
        }
        catch (Exception)
        {
            // A torn-down enemy can throw on component access; it contributes no renderers.
            return Array.Empty<Renderer>();
        }
    }
}
