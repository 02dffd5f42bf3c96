/*
 * Stops enemy animation components while a cull is armed and puts them back when it is disarmed.
 * Set arms or disarms from the requested animation flag, sweeps or restores at once and returns a
 * JSON receipt. Apply, called repeatedly, re-sweeps only when the live enemy count has changed or
 * the rescan interval has passed, so newly spawned enemies are caught. Sweep disables each enabled
 * AnimatedMesh or Animator it finds and records it in Tracked with its prior enabled flag, and
 * Restore writes those flags back; all of this state is static and shared between the calls.
 */
using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

/// <summary>
/// Disables the components that animate every enemy, so the swarm keeps moving and hitting while its
/// frames stop advancing.
/// </summary>
/// <remarks>
/// The components stopped are each enemy's <see cref="AnimatedMesh"/> and any <see cref="Animator"/>
/// it carries in its children.
/// </remarks>
public static class EnemyAnimationCull
{
    /// <summary>
    /// Keyed by GetInstanceID, so a component met again on a later sweep overwrites its entry
    /// instead of adding a second one.
    /// </summary>
    private static readonly Dictionary<int, (Behaviour Behaviour, bool Original, string Name)> Tracked = new();

    private static ModLogger? _logger;
    private static bool _armed;
    private static int _componentsFound;
    /// <summary>
    /// -1 never equals a real count, so it forces the next Apply to sweep.
    /// </summary>
    private static int _lastSeenEnemies = -1;
    /// <summary>
    /// Negative infinity makes the interval check pass the first time.
    /// </summary>
    private static float _lastScanAt = float.NegativeInfinity;

    public static bool Armed => _armed;

    public static int StoppedCount => Tracked.Count;

    public static int ComponentsFound => _componentsFound;

    /// <summary>
    /// Stopped components by concrete type name.
    /// </summary>
    public static Dictionary<string, int> StoppedByType()
    {
        // Every tracked component is counted as enabled here, so CountsByType tallies all of them
        // by name.
        List<(string Name, bool Enabled)> census = new();
        foreach ((_, bool _, string name) in Tracked.Values)
        {
            census.Add((name, true));
        }
        return EnemyAnimationCullPlan.CountsByType(census);
    }

    public static JsonObject StoppedByTypeNode()
    {
        JsonObject node = new();
        foreach ((string name, int count) in StoppedByType())
        {
            node[name] = count;
        }
        return node;
    }

    public static JsonObject Set(bool animationEnabled, ModLogger logger)
    {
        _logger = logger;
        List<Enemy> live = LiveEnemies();
        // ArmsCull inverts the flag: animationEnabled false arms the cull, true disarms it and
        // restores.
        _armed = EnemyAnimationCullPlan.ArmsCull(animationEnabled);
        if (_armed)
        {
            Sweep(live, log: true);
        }
        else
        {
            Restore();
        }
        // Resetting to -1 makes the next Apply sweep at once, since a live count of 0 or more
        // never equals -1.
        _lastSeenEnemies = -1;
        _logger?.Msg($"Perf: animation: {(_armed ? "off, cull armed" : "on, cull disarmed")} enemies={live.Count} stopped={Tracked.Count} found={_componentsFound}");
        return new JsonObject
        {
            ["enabled"] = animationEnabled,
            ["armed"] = _armed,
            ["enemies"] = live.Count,
            ["behavioursOff"] = Tracked.Count,
            ["componentsFound"] = _componentsFound,
            ["byType"] = StoppedByTypeNode(),
        };
    }

    public static void Apply()
    {
        if (!_armed)
        {
            return;
        }
        EnemyManager? manager = EnemyManager.Instance;
        // Only the manager's numEnemies is read here; the enemy list is walked only when a rescan
        // is due. With the 0.5 s interval, a count unchanged at 40, a last scan at 10.0 and now at
        // 10.3, Apply returns; at 10.5, or with a count of 41, it sweeps.
        int liveCount = manager == null ? 0 : manager.numEnemies;
        // unscaledTime keeps the interval advancing when the game's time scale is slowed or
        // paused.
        float now = Time.unscaledTime;
        if (!EnemyAnimationCullPlan.ShouldRescan(
                liveCount,
                _lastSeenEnemies,
                now,
                _lastScanAt,
                EnemyControlPlan.RescanIntervalSeconds))
        {
            return;
        }
        Sweep(LiveEnemies(), log: false);
    }

    private static void Sweep(List<Enemy> enemies, bool log)
    {
        Dictionary<int, Behaviour> found = new();
        Dictionary<int, string> foundNames = new();
        List<(int Id, bool Enabled)> census = new();
        foreach (Enemy enemy in enemies)
        {
            foreach ((Behaviour behaviour, string name) in ComponentsOf(enemy))
            {
                try
                {
                    int id = behaviour.GetInstanceID();
                    found[id] = behaviour;
                    foundNames[id] = name;
                    // A component whose id or enabled flag throws is left out of this sweep.
                    census.Add((id, behaviour.enabled));
                }
                catch (Exception) { }
            }
        }

        int disabled = 0;
        // ToDisable keeps only components still enabled, so ones this cull already stopped are not
        // recorded again and keep the flag first stored for them.
        foreach (int id in EnemyAnimationCullPlan.ToDisable(census))
        {
            try
            {
                Behaviour behaviour = found[id];
                // The stored flag is the one read just before disabling; a component with no
                // recorded name is labelled "Behaviour".
                Tracked[id] = (behaviour, behaviour.enabled, foundNames.TryGetValue(id, out string? name) ? name : "Behaviour");
                behaviour.enabled = false;
                disabled++;
            }
            catch (Exception) { }
        }

        // Entries for destroyed components are dropped before the found count and rescan markers
        // are refreshed.
        PruneDestroyed();
        _componentsFound = found.Count;
        EnemyManager? manager = EnemyManager.Instance;
        // Taken from the manager's count, the same source Apply compares against, not from the
        // list length.
        _lastSeenEnemies = manager == null ? 0 : manager.numEnemies;
        _lastScanAt = Time.unscaledTime;
        if (log && disabled > 0)
        {
            _logger?.Msg($"Perf: animation: stopped {disabled} animation components, tracked={Tracked.Count}");
        }
    }

    private static void Restore()
    {
        int restored = 0;
        foreach ((Behaviour behaviour, bool original, _) in Tracked.Values)
        {
            try
            {
                // A component whose write throws is skipped, but Tracked is still cleared below.
                behaviour.enabled = original;
                restored++;
            }
            catch (Exception) { }
        }
        _logger?.Msg($"Perf: animation: restored {restored} animation components");
        Tracked.Clear();
    }

    private static void PruneDestroyed()
    {
        List<int>? destroyed = null;
        foreach (KeyValuePair<int, (Behaviour Behaviour, bool Original, string Name)> pair in Tracked)
        {
            try
            {
                // Unity's overloaded == reports a destroyed object as null; one that throws on
                // access is treated as destroyed too.
                if (pair.Value.Behaviour == null)
                {
                    (destroyed ??= new List<int>()).Add(pair.Key);
                }
            }
            catch (Exception)
            {
                (destroyed ??= new List<int>()).Add(pair.Key);
            }
        }
        if (destroyed == null)
        {
            return;
        }
        foreach (int id in destroyed)
        {
            Tracked.Remove(id);
        }
    }

    private static List<Enemy> LiveEnemies()
    {
        List<Enemy> live = new();
        // With no manager or no enemy dictionary this returns an empty list, so Set sweeps nothing
        // and reports zero enemies.
        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>? enemies = EnemyManager.Instance?.enemies;
        if (enemies == null)
        {
            return live;
        }
        Il2CppSystem.Collections.Generic.Dictionary<uint, Enemy>.ValueCollection.Enumerator values = enemies.Values.GetEnumerator();
        while (values.MoveNext())
        {
            Enemy enemy = values.Current;
            if (enemy != null)
            {
                live.Add(enemy);
            }
        }
        return live;
    }

    private static List<(Behaviour Behaviour, string Name)> ComponentsOf(Enemy enemy)
    {
        List<(Behaviour, string)> found = new();
        try
        {
            // true includes inactive children. If this lookup throws, the meshes gathered so far
            // are returned and the Animator lookup is skipped.
            Il2CppArrayBase<AnimatedMesh> meshes = enemy.GetComponentsInChildren<AnimatedMesh>(true);
            foreach (AnimatedMesh? mesh in meshes ?? Array.Empty<AnimatedMesh>())
            {
                found.Add((mesh, "AnimatedMesh"));
            }
        }
        catch (Exception) { return found; }
        try
        {
            Il2CppArrayBase<Animator> animators = enemy.GetComponentsInChildren<Animator>(true);
            foreach (Animator? animator in animators ?? Array.Empty<Animator>())
            {
                found.Add((animator, "Animator"));
            }
        }
        catch (Exception) { }
        return found;
    }

}
