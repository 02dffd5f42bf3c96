using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Enemy = Assets.Scripts.Actors.Enemies.Enemy;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

/// <summary>
/// The profiling harness. Records frame times per sampling window, the cost of
/// the mod's own timed work and of the probed native methods, and the enemy
/// population the window covered.
///
/// What it is allowed to shape: the timescale scalar through
/// <see cref="MyTime"/>, the renderers, physics and animation of the enemies
/// (<see cref="EnemyRenderCull"/>, <see cref="EnemyPhysicsFreeze"/> and
/// <see cref="EnemyAnimationCull"/>), whether enemies are spawned, the
/// player's hit points together with <see cref="PlayerInvulnerability"/>, and
/// the vsync count the application presents with. <see cref="Reset"/>
/// releases the timescale, the culls and the player grant.
/// </summary>
public static class PerfMonitor
{
    /// <summary>
    /// Frame slots in the buffer for one window.
    /// </summary>
    public const int Capacity = 8192;

    // Enemies on each ring of the stress spawn. Ringed so the set is the same on
    // every run, not the same pile on top of itself.
    private const int EnemiesPerRing = 20;
    /// <summary>
    /// Following the ring layout described at the spawn, a request for 50 gives rings at 4, 6 and 8
    /// units holding 20, 20 and 10 enemies.
    /// </summary>
    private const float FirstRingRadius = 4f;
    private const float RingSpacing = 2f;

    // SpawnEnemy returns null when the pool is full and never retries. Stop
    // after this many consecutive nulls rather than asking for a million.
    private const int ConsecutiveNullSpawnsToStop = 10;

    // Lifts the ring off the ground plane the player stands on. A stress test
    // buried in the floor collider measures the collider, not the enemies.
    private const float SpawnLiftY = 2f;

    private const float StateLogIntervalSeconds = 2f;

    // Opt-in only: a sensible value to start a session at, never a hidden
    // observer. An unset or malformed value leaves the game on its own scale.
    private const string DefaultTimeScaleVariable = "MEGABONK_PERF_DEFAULT_TIME_SCALE";

    /// <summary>
    /// Enabled starts true, so a probe seen for the first time is measured.
    /// </summary>
    private sealed class ProbeSlot
    {
        public double TotalMs;
        public double MaxMs;
        public long Calls;
        public bool Enabled = true;
    }

    private static readonly FrameBuffer _frames = new FrameBuffer(Capacity);

    // Mod work sampled this window.
    private static readonly Dictionary<PerfTick, double> _tickMs = new Dictionary<PerfTick, double>();
    private static readonly Dictionary<PerfTick, long> _tickCalls = new Dictionary<PerfTick, long>();
    private static readonly Dictionary<PerfTick, double> _tickMax = new Dictionary<PerfTick, double>();
    private static readonly Dictionary<PerfTick, bool> _tickEnabled = new Dictionary<PerfTick, bool>();

    // Finer native method probes, filled by PerfProbes as they install.
    private static readonly Dictionary<string, ProbeSlot> _probes = new Dictionary<string, ProbeSlot>();

    // The native methods the probe targets name, so toggling "all" reaches a
    // probe before it has ever fired.
    private static readonly string[] KnownProbes =
    {
        "EnemyManager.Update", "EnemyManager.FixedUpdate", "Enemy.MyFixedUpdate",
        "EnemyMovementRb.MyFixedUpdate", "AnimatedMesh.Update",
        "EnemyDissolve.Update", "MinimapUi.Update", "AlwaysManager.Update",
    };

    private static ModLogger _logger;
    private static int _windowId;
    private static int _enemiesMin;
    private static int _enemiesMax;
    /// <summary>
    /// Starts at the lowest float so the first tick logs at once. The interval runs on unscaled
    /// time, so a held timescale or a pause does not stretch it.
    /// </summary>
    private static float _nextStateLog = float.MinValue;

    // Session control: the timescale pinned by a request, reasserted every frame in Tick.
    private static bool _timeScaleHeld;
    private static float _heldTimeScale;

    // Presentation: the game's own vsync count and frame-rate target, captured
    // the first time the cap is turned off so turning it back on restores them.
    private static bool _vSyncOverridden;
    /// <summary>
    /// Used only if the cap is turned on before it was ever turned off.
    /// </summary>
    private static int _originalVSyncCount = 1;
    private static int _originalTargetFrameRate = -1;

    private static bool _wasPaused;
    private static bool _pausedKnown;

    /// <summary>True once the player's hit points have been overridden, so the
    /// run it happened on is known to be contaminated.</summary>
    private static bool _playerOverridden;

    /// <summary>Wire the log sink before anything calls into the monitor.</summary>
    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Whether the harness is live this run. The gate for every tick: with the
    /// switch off none of this measures anything.
    /// </summary>
    public static bool Active
    {
        get { return DevHarness.Enabled; }
    }

    /// <summary>
    /// Once per frame, from the dev-harness poll. Reasserts the held timescale,
    /// samples the game's pause state and the frame time, logs the harness
    /// state at a fixed interval, and applies the held enemy culls.
    /// </summary>
    public static void Tick()
    {
        // With the harness off, neither the held timescale nor the held culls are reasserted.
        if (!DevHarness.Enabled)
        {
            return;
        }

        // Keep the pinned scalar while the game is not paused.
        if (_timeScaleHeld && !MyTime.paused)
        {
            MyTime.timeScale = _heldTimeScale;
        }

        var paused = MyTime.paused;
        // _pausedKnown makes the first tick log the pause state even when it has not changed.
        if (!_pausedKnown || paused != _wasPaused)
        {
            _pausedKnown = true;
            _wasPaused = paused;
            Log($"pause: {(paused ? "on" : "off")} window={_windowId} frames={_frames.Count} enemies={LiveEnemyCount()}");
        }

        if (paused)
        {
            _frames.Pause();
        }
        else
        {
            // Unscaled delta: a scaled delta would hide exactly the regression
            // this is here to catch.
            _frames.Record(Time.unscaledDeltaTime * 1000f);
            // Counted only on frames that are recorded, so the min/max range matches the frames
            // the window holds.
            var enemies = LiveEnemyCount();
            if (enemies < _enemiesMin)
            {
                _enemiesMin = enemies;
            }

            if (enemies > _enemiesMax)
            {
                _enemiesMax = enemies;
            }
        }

        if (Time.unscaledTime >= _nextStateLog)
        {
            _nextStateLog = Time.unscaledTime + StateLogIntervalSeconds;
            Log(
                $"state: window={_windowId} frames={_frames.Count} paused={_frames.PausedFrames} " +
                $"enemies={LiveEnemyCount()} timeScale={Number(MyTime.timeScale)} held={_timeScaleHeld}");
        }

        // The held render cull: newly spawned enemies come with their renderers
        // on, so the cull is reapplied every frame.
        Timed(PerfTick.RenderCull, EnemyRenderCull.Apply);

        // The held freeze, reapplied every frame for the same reason.
        Timed(PerfTick.PhysicsFreeze, EnemyPhysicsFreeze.Apply);

        // The held animation freeze over the enemies' animators.
        Timed(PerfTick.AnimationCull, EnemyAnimationCull.Apply);
    }

    /// <summary>
    /// Times a body the harness itself ordered. The native managers never pass
    /// through here; their cost is the difference between what the frame spent
    /// and the sum of these buckets.
    ///
    /// With the harness on but this tick off, the body is skipped, so the
    /// frame time without it shows what it costs. Harness controls always run.
    /// </summary>
    public static void Timed(PerfTick tick, Action body)
    {
        if (!DevHarness.Enabled)
        {
            // Harness off: run the body, untimed.
            body();
            return;
        }

        // Ungated ticks skip the toggle check entirely, so even an off entry in the toggle map
        // could not stop a harness control.
        if (!IsUngated(tick) && IsTickOff(tick))
        {
            return;
        }

        // A raw Stopwatch tick count, held as a double so ProbeEnter and ProbeExit can pass it
        // through one out/in double.
        double start = Stopwatch.GetTimestamp();
        body();
        RecordTick(tick, ElapsedMs(start));
    }

    /// <summary>
    /// Opens a sampling window: the buffer rewinds, the min/max enemy counters
    /// are rebaselined and the tick and probe timers are cleared.
    /// </summary>
    public static JsonObject StartWindow()
    {
        _frames.Clear();
        _windowId++;
        // Sentinel, so the first unpaused frame always lowers it. Report prints 0 instead when the
        // window has no frames.
        _enemiesMin = int.MaxValue;
        _enemiesMax = 0;
        _tickMs.Clear();
        _tickCalls.Clear();
        _tickMax.Clear();
        // Probe slots are zeroed rather than removed, so their Enabled flags survive into the new
        // window. Tick toggles also survive, because _tickEnabled is not cleared here.
        foreach (var slot in _probes.Values)
        {
            slot.TotalMs = 0;
            slot.MaxMs = 0;
            slot.Calls = 0;
        }

        PerfGc.ClearWindow();

        Log($"start: window={_windowId}, frame buffer and timers cleared");
        return new JsonObject { ["started"] = true, ["window"] = _windowId };
    }

    /// <summary>
    /// The window's numbers: frame-time percentiles, the enemy range the
    /// window actually covered, and what the native timers saw.
    /// </summary>
    public static JsonObject Report()
    {
        var summary = _frames.Summarize();

        double modTotal = 0;
        foreach (var pair in _tickMs)
        {
            modTotal += pair.Value;
        }

        // Clamped to one so an empty window does not divide by zero. In that case the sum is
        // reported as is. For example, 12 ms of mod work over 600 frames reports 0.02 ms per
        // frame.
        var framesForSums = Math.Max(1, summary.Frames);
        var enemiesLast = LiveEnemyCount();

        var node = new JsonObject
        {
            ["window"] = _windowId,
            ["frames"] = summary.Frames,
            ["pausedFrames"] = _frames.PausedFrames,
            ["meanMs"] = Number(summary.MeanMs),
            ["p50Ms"] = Number(summary.MedianMs),
            ["p90Ms"] = Number(summary.P90Ms),
            ["p99Ms"] = Number(summary.P99Ms),
            ["maxMs"] = Number(summary.MaxMs),
            ["minMs"] = Number(summary.MinMs),
            ["modMsPerFrame"] = Number(modTotal / framesForSums),
            ["enemiesLast"] = enemiesLast,
        };

        // An empty window has no range to report; min would be the sentinel.
        node["enemiesMin"] = _frames.Count == 0 ? 0 : _enemiesMin;
        node["enemiesMax"] = _enemiesMax;
        node["playerHp"] = LivePlayerHp();
        node["timeScale"] = Number(MyTime.timeScale);
        node["paused"] = MyTime.paused;
        node["vSyncCount"] = QualitySettings.vSyncCount;
        node["targetFrameRate"] = Application.targetFrameRate;
        node["renderCull"] = RenderCullNode();
        node["physicsFreeze"] = PhysicsFreezeNode();
        node["animationCull"] = AnimationCullNode();
        node["enemyPositionSum"] = Number(EnemyRenderCull.EnemyPositionSum());
        node["ticks"] = TicksNode();
        node["probes"] = ProbesNode();
        node["probeAttach"] = PerfProbes.AttachNode();

        // Garbage collection figures for the window.
        PerfGc.AddTo(node, summary.Frames);

        Log(
            $"report: window={_windowId} frames={summary.Frames} mean={Number(summary.MeanMs)}ms p50={Number(summary.MedianMs)}ms " +
            $"p90={Number(summary.P90Ms)}ms p99={Number(summary.P99Ms)}ms max={Number(summary.MaxMs)}ms " +
            $"enemies={enemiesLast}..{_enemiesMax} mod={Number(modTotal / framesForSums)}ms/frame");
        return node;
    }

    /// <summary>Harness state without disturbing the current window.</summary>
    public static JsonObject Status()
    {
        return new JsonObject
        {
            ["active"] = DevHarness.Enabled,
            ["window"] = _windowId,
            ["frames"] = _frames.Count,
            ["pausedFrames"] = _frames.PausedFrames,
            ["capacity"] = Capacity,
            ["enemiesLast"] = LiveEnemyCount(),
            ["playerHp"] = LivePlayerHp(),
            ["timeScale"] = Number(MyTime.timeScale),
            ["paused"] = MyTime.paused,
            ["heldTimeScale"] = _timeScaleHeld ? Number(_heldTimeScale) : null,
            ["defaultTimeScale"] = Number(DefaultTimeScale()),
            ["renderCull"] = RenderCullNode(),
            ["physicsFreeze"] = PhysicsFreezeNode(),
            ["animationCull"] = AnimationCullNode(),
            ["enemyPositionSum"] = Number(EnemyRenderCull.EnemyPositionSum()),
            ["ticks"] = TicksNode(),
            ["probes"] = ProbesNode(),
            ["probeAttach"] = PerfProbes.AttachNode(),
        };
    }

    /// <summary>
    /// Back to a clean state, for running probes between samples without
    /// loading anything: the window is closed and cleared, every toggle is back
    /// on, and the timescale, the enemy culls and the player grant are
    /// released.
    /// </summary>
    public static JsonObject Reset()
    {
        // Release the pinned scalar back to the default timescale.
        _timeScaleHeld = false;
        _heldTimeScale = 0;
        MyTime.timeScale = DefaultTimeScale();

        _tickMs.Clear();
        _tickCalls.Clear();
        _tickMax.Clear();
        _tickEnabled.Clear();
        foreach (var slot in _probes.Values)
        {
            slot.Enabled = true;
        }

        // Release the renderer held off: leaving it hidden past the reset
        // would carry a contaminated world state into whatever samples next.
        var renderWasArmed = EnemyRenderCull.Armed;
        if (renderWasArmed)
        {
            EnemyRenderCull.Set(true, _logger);
        }

        // Release the freeze for the same reason.
        var physicsWasArmed = EnemyPhysicsFreeze.Armed;
        if (physicsWasArmed)
        {
            EnemyPhysicsFreeze.Set(true, _logger);
        }

        // And the animation freeze.
        var animationWasArmed = EnemyAnimationCull.Armed;
        if (animationWasArmed)
        {
            EnemyAnimationCull.Set(true, _logger);
        }

        // Called after the culls are released and the toggles cleared. The new window therefore
        // starts with nothing held and every bucket on, and its id advances past the one the reset
        // closed.
        StartWindow();

        var playerWasOverridden = _playerOverridden;
        // Only the invulnerability grant is released here. hp and maxHp keep whatever
        // SetPlayerHealth wrote.
        if (_playerOverridden)
        {
            _playerOverridden = false;
            PlayerInvulnerability.Set(false, _logger);
        }

        Log(
            $"reset: timers cleared, timeScale={Number(MyTime.timeScale)}, all ticks and probes enabled, player grant restored={playerWasOverridden}, " +
            $"render cull restored={renderWasArmed}, physics freeze restored={physicsWasArmed}, animation cull restored={animationWasArmed}");
        return new JsonObject
        {
            ["reset"] = true,
            ["timeScale"] = Number(MyTime.timeScale),
            ["playerGrantRestored"] = playerWasOverridden,
            ["renderCullRestored"] = renderWasArmed,
            ["physicsFreezeRestored"] = physicsWasArmed,
            ["animationCullRestored"] = animationWasArmed,
        };
    }

    /// <summary>
    /// Pads the enemy count up for crowd measurements: spawns up to
    /// <paramref name="count"/> enemies in rings around the player, using the
    /// data of a live enemy or, failing that, the manager's test enemy.
    /// </summary>
    public static JsonObject Spawn(int count)
    {
        var manager = EnemyManager.Instance;
        if (manager == null)
        {
            throw new InvalidOperationException("no EnemyManager in the scene, load a level first");
        }

        // Uses the data of the first live enemy found, so spawned enemies match what the level
        // already runs. testEnemy is used only when no live enemy has data.
        var data = LiveEnemyData(manager) ?? manager.testEnemy;
        if (data == null)
        {
            throw new InvalidOperationException("no EnemyData to spawn: no live enemy and EnemyManager.testEnemy is empty");
        }

        var player = MyPlayer.Instance;
        // With no player the ring centres on the world origin. The spawn height is then SpawnLiftY
        // plus SpawnLiftY, which is 4.
        var origin = player != null ? player.transform.position : new Vector3(0, SpawnLiftY, 0);

        var numBefore = manager.numEnemies;
        var spawned = 0;

        // Spiral outwards: enemies collide, so packing every spawn onto one
        // point pushes the earliest ones off the arena. Rings hold up to
        // EnemiesPerRing, the first FirstRingRadius out, each further ring
        // RingSpacing beyond the last.
        var points = PerfSpawnPlan.Ring(origin.x, origin.z, count, EnemiesPerRing, FirstRingRadius, RingSpacing);
        var consecutiveNulls = 0;
        // A successful spawn resets the null counter. If every call fails from some point on, the
        // loop ends ten points later, however many points remain.
        for (var index = 0; index < points.Length && consecutiveNulls < ConsecutiveNullSpawnsToStop; index++)
        {
            var position = new Vector3(points[index].X, origin.y + SpawnLiftY, points[index].Z);
            var enemy = manager.SpawnEnemy(data, position, 1, true, EEnemyFlag.None, false, 1f);
            if (enemy == null)
            {
                consecutiveNulls++;
                continue;
            }

            consecutiveNulls = 0;
            spawned++;
        }

        Log($"spawn: requested={count} spawned={spawned} enemies={numBefore}->{manager.numEnemies} around ({Number(origin.x)}, {Number(origin.y)}, {Number(origin.z)})");
        return new JsonObject
        {
            ["requested"] = count,
            ["spawned"] = spawned,
            ["enemiesBefore"] = numBefore,
            ["enemies"] = manager.numEnemies,
            ["poolMax"] = manager.GetNumMaxEnemies(),
            ["centreX"] = Number(origin.x),
            ["centreZ"] = Number(origin.z),
        };
    }

    /// <summary>
    /// Sets the player's hit points and makes the player invulnerable, so a
    /// measured run is not ended by death.
    /// </summary>
    public static JsonObject SetPlayerHealth(int hp)
    {
        var health = CurrentPlayerHealth();
        if (health == null)
        {
            throw new InvalidOperationException("no PlayerHealth in the scene, load a level first");
        }

        // Flagged before the hit points change so Reset always knows to release the grant.
        PlayerInvulnerability.Set(true, _logger);
        _playerOverridden = true;

        var before = health.hp;

        // Raise maxHp as well, so the new hp is never above it.
        health.maxHp = Math.Max(health.maxHp, hp);
        health.hp = hp;

        Log($"health: player hp {before}->{health.hp}, maxHp={health.maxHp}, invulnerable={PlayerInvulnerability.Active}");
        return new JsonObject
        {
            ["hpBefore"] = before,
            ["hp"] = health.hp,
            ["maxHp"] = health.maxHp,
            ["invulnerable"] = PlayerInvulnerability.Active,
        };
    }

    /// <summary>
    /// Sets the timer scalar the simulation runs on, or with no value releases
    /// the pin back to the default.
    ///
    /// The hold is also asserted once per frame in <see cref="Tick"/>.
    /// </summary>
    public static JsonObject SetTimeScale(float? value)
    {
        if (value.HasValue)
        {
            _timeScaleHeld = true;
            _heldTimeScale = value.Value;

            // Written here as well as once per frame in Tick, so it takes
            // effect without waiting for the next poll.
            MyTime.timeScale = _heldTimeScale;

            Log($"timescale: held at {Number(_heldTimeScale)}");
            return new JsonObject { ["held"] = true, ["timeScale"] = Number(_heldTimeScale) };
        }

        _timeScaleHeld = false;
        _heldTimeScale = 0;
        MyTime.timeScale = DefaultTimeScale();
        Log($"timescale: released to {Number(MyTime.timeScale)}");
        return new JsonObject { ["held"] = false, ["timeScale"] = Number(MyTime.timeScale) };
    }

    /// <summary>
    /// Turns the Unity vsync cap off or back on, and says what the application
    /// is presented with either way. Turning it off also lifts the frame-rate
    /// target; turning it on restores the values captured when it was first
    /// turned off.
    /// </summary>
    public static JsonObject SetVSync(bool enabled)
    {
        // Captured only on the first turn-off. A second "off" would otherwise record the zeros as
        // the originals. If "on" comes before any "off", the field defaults of 1 and -1 are
        // applied.
        if (!_vSyncOverridden && !enabled)
        {
            _originalVSyncCount = QualitySettings.vSyncCount;
            _originalTargetFrameRate = Application.targetFrameRate;
            _vSyncOverridden = true;
        }

        QualitySettings.vSyncCount = enabled ? _originalVSyncCount : 0;
        Application.targetFrameRate = enabled ? _originalTargetFrameRate : 0;

        Log(enabled
            ? $"vsync: restored to vSyncCount={_originalVSyncCount} targetFrameRate={_originalTargetFrameRate}"
            : "vsync: off, vSyncCount=0 targetFrameRate=0 (uncapped)");
        return new JsonObject
        {
            ["vsync"] = enabled,
            ["vSyncCount"] = QualitySettings.vSyncCount,
            ["targetFrameRate"] = Application.targetFrameRate,
        };
    }

    /// <summary>
    /// Turns the enemy renderers off or back on, so a sample can be taken
    /// without the draw, culling and shadow-pass work for the enemies.
    /// </summary>
    public static JsonObject SetEnemyRenderers(bool enabled)
    {
        return EnemyRenderCull.Set(enabled, _logger);
    }

    /// <summary>
    /// Freezes enemy bodies or wakes them back up (see
    /// <see cref="EnemyPhysicsFreeze"/>).
    /// </summary>
    public static JsonObject SetEnemyPhysics(bool enabled)
    {
        return EnemyPhysicsFreeze.Set(enabled, _logger);
    }

    /// <summary>
    /// Stops enemy animation or starts it again (see
    /// <see cref="EnemyAnimationCull"/>).
    /// </summary>
    public static JsonObject SetEnemyAnimation(bool enabled)
    {
        return EnemyAnimationCull.Set(enabled, _logger);
    }

    /// <summary>
    /// Turns one timer or probe off or on, or every one of them with "all".
    /// Switching a mod timer off is how its own cost is measured: the frame
    /// time it no longer appears in is the cost. Switching a probe off stops
    /// its timing. Harness controls cannot be switched off.
    /// </summary>
    public static JsonObject Toggle(string target, bool enabled)
    {
        if (string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (PerfTick tick in Enum.GetValues(typeof(PerfTick)))
            {
                // Harness controls stay on; turning the bucket off would stop
                // the control itself.
                if (!IsUngated(tick) || enabled)
                {
                    _tickEnabled[tick] = enabled;
                }
            }

            foreach (var name in KnownProbes)
            {
                // Only the names in KnownProbes are reached. A probe installed under any other
                // name keeps its own flag when "all" is toggled.
                SlotFor(name).Enabled = enabled;
            }

            Log($"toggle: all {(enabled ? "on" : "off")}");
            return new JsonObject { ["target"] = "all", ["kind"] = "tick+probe", ["enabled"] = enabled };
        }

        if (TryParseTick(target, out var parsed))
        {
            if (IsUngated(parsed) && !enabled)
            {
                // A harness control stays on whatever the request says.
                Log($"toggle: {parsed} stays on, it is a harness control rather than mod work");
                return new JsonObject { ["target"] = target, ["enabled"] = true, ["ignored"] = true };
            }

            _tickEnabled[parsed] = enabled;
            Log($"toggle: tick {parsed} {(enabled ? "on" : "off")}");
            return new JsonObject { ["target"] = parsed.ToString(), ["kind"] = "tick", ["enabled"] = enabled };
        }

        // Any name that is not "all" and not a tick becomes a probe slot here. An unknown name
        // therefore shows up in every later probes list with zero calls.
        SlotFor(target).Enabled = enabled;
        Log($"toggle: probe {target} {(enabled ? "on" : "off")}");
        return new JsonObject { ["target"] = target, ["kind"] = "probe", ["enabled"] = enabled };
    }

    /// <summary>
    /// Counts a few component types: how many are found in the scene, how many
    /// are enabled and active, and how many are resident in any state.
    /// </summary>
    public static JsonObject Census()
    {
        var rows = new List<(string Component, int InScene, int Active, int Resident)>
        {
            CensusRow("Enemy", CountBy<Enemy>()),
            CensusRow("EnemyHpBar", CountBy<EnemyHpBar>()),
            CensusRow("VisualizeTargeting", CountBy<VisualizeTargeting>()),
            CensusRow("AnimatedMesh", CountBy<AnimatedMesh>()),
        };

        var line = "census:";
        foreach (var (Component, InScene, Active, Resident) in rows)
        {
            line += $" {Component}={InScene}/{Active}/{Resident}";
        }

        Log(line);
        return new JsonObject { ["census"] = PerfProbePlan.CensusNode(rows) };
    }

    private static (string Component, int InScene, int Active, int Resident) CensusRow(string name, (int InScene, int Active, int Resident) counts)
    {
        return (name, counts.InScene, counts.Active, counts.Resident);
    }

    private static (int InScene, int Active, int Resident) CountBy<T>() where T : Behaviour
    {
        // FindObjectsOfType returns only objects in active hierarchies. FindObjectsOfTypeAll also
        // returns inactive and non-scene objects, so Resident can exceed InScene.
        Il2CppArrayBase<T> inScene = Object.FindObjectsOfType<T>();
        Il2CppArrayBase<T> resident = Resources.FindObjectsOfTypeAll<T>();

        var active = 0;
        if (resident != null)
        {
            foreach (var instance in resident)
            {
                if (instance.enabled && instance.gameObject.activeInHierarchy)
                {
                    active++;
                }
            }
        }

        // A null array counts as zero.
        return (inScene?.Length ?? 0, active, resident?.Length ?? 0);
    }

    /// <summary>
    /// Opens a measurement inside a method the probe wraps. A disabled probe
    /// is neither counted nor timed.
    /// </summary>
    public static void ProbeEnter(string name, out double startedAt)
    {
        startedAt = 0;
        if (!DevHarness.Enabled)
        {
            return;
        }

        var slot = SlotFor(name);
        if (!slot.Enabled)
        {
            return;
        }

        // Calls is counted on entry and time only on exit, so a call whose exit never runs adds to
        // Calls but not to TotalMs.
        slot.Calls++;
        startedAt = Stopwatch.GetTimestamp();
    }

    /// <summary>Closes the measurement <see cref="ProbeEnter"/> opened.</summary>
    public static void ProbeExit(string name, double startedAt)
    {
        // ProbeEnter leaves startedAt at zero when the harness is off or the probe is disabled, so
        // zero marks "nothing was opened" and no time is added. A probe disabled between enter and
        // exit still closes the measurement it opened.
        if (startedAt == 0 || !DevHarness.Enabled)
        {
            return;
        }

        var elapsed = ElapsedMs(startedAt);
        var slot = SlotFor(name);
        slot.TotalMs += elapsed;
        if (elapsed > slot.MaxMs)
        {
            slot.MaxMs = elapsed;
        }
    }

    private static double ElapsedMs(double startedAt)
    {
        // Ticks to milliseconds. At a frequency of 10,000,000 per second, a span of 25,000 ticks
        // gives 2.5 ms.
        return (Stopwatch.GetTimestamp() - startedAt) * 1000d / Stopwatch.Frequency;
    }

    private static void RecordTick(PerfTick tick, double elapsedMs)
    {
        _tickMs[tick] = _tickMs.TryGetValue(tick, out var ms) ? ms + elapsedMs : elapsedMs;
        _tickCalls[tick] = _tickCalls.TryGetValue(tick, out var calls) ? calls + 1 : 1;
        _tickMax[tick] = _tickMax.TryGetValue(tick, out var max) ? Math.Max(max, elapsedMs) : elapsedMs;
    }

    private static bool IsTickOff(PerfTick tick)
    {
        // Defaults on: a bucket nobody has toggled yet measures.
        return _tickEnabled.TryGetValue(tick, out var on) && !on;
    }

    /// <summary>
    /// The harness controls: the dev-harness poll and the three held enemy
    /// culls. They run whatever the toggle box says, because switching one off
    /// would stop the control rather than just its timing.
    /// </summary>
    private static bool IsUngated(PerfTick tick)
    {
        return tick == PerfTick.DevHarnessPoll
            || tick == PerfTick.RenderCull
            || tick == PerfTick.PhysicsFreeze
            || tick == PerfTick.AnimationCull;
    }

    /// <summary>
    /// Creates the slot on first use, so every name ever passed here stays in _probes.
    /// </summary>
    private static ProbeSlot SlotFor(string name)
    {
        if (!_probes.TryGetValue(name, out var slot))
        {
            slot = new ProbeSlot();
            _probes[name] = slot;
        }

        return slot;
    }

    private static bool TryParseTick(string target, out PerfTick tick)
    {
        // The out value is only meaningful when this returns true.
        tick = PerfTick.DevHarnessPoll;
        // Enum.TryParse accepts numeric strings and returns undefined values for them (for example
        // "99"), so anything starting with a digit is kept out and treated as a probe name. The
        // parse is case-sensitive, so a tick spelled in the wrong case also falls through to the
        // probe path.
        if (string.IsNullOrEmpty(target) || char.IsDigit(target[0]))
        {
            return false;
        }

        return Enum.TryParse(target, out tick);
    }

    private static JsonObject RenderCullNode()
    {
        return new JsonObject
        {
            ["armed"] = EnemyRenderCull.Armed,
            ["renderersOff"] = EnemyRenderCull.DisabledCount,

            // What the hold suppresses each frame it stands.
            ["suppresses"] = new JsonArray("enemy draw submission", "those renderers' culling and shadow-pass work"),
        };
    }

    private static JsonObject PhysicsFreezeNode()
    {
        return new JsonObject
        {
            ["armed"] = EnemyPhysicsFreeze.Armed,
            ["rigidbodiesKinematic"] = EnemyPhysicsFreeze.FrozenCount,
            ["rigidbodiesFound"] = EnemyPhysicsFreeze.BodiesFound,
            ["enemies"] = LiveEnemyCount(),
            ["suppresses"] = SuppressesNode(EnemyPhysicsFreezePlan.Suppresses),
            ["fidelity"] = EnemyPhysicsFreezePlan.FidelityNote(),
        };
    }

    private static JsonObject AnimationCullNode()
    {
        return new JsonObject
        {
            ["armed"] = EnemyAnimationCull.Armed,
            ["behavioursOff"] = EnemyAnimationCull.StoppedCount,
            ["componentsFound"] = EnemyAnimationCull.ComponentsFound,
            ["byType"] = EnemyAnimationCull.StoppedByTypeNode(),
            ["enemies"] = LiveEnemyCount(),
            ["suppresses"] = SuppressesNode(EnemyAnimationCullPlan.Suppresses),
            ["fidelity"] = EnemyAnimationCullPlan.FidelityNote(),
        };
    }

    private static JsonArray SuppressesNode(IReadOnlyList<string> lines)
    {
        var array = new JsonArray();
        foreach (var line in lines)
        {
            array.Add(line);
        }

        return array;
    }

    private static JsonArray TicksNode()
    {
        var array = new JsonArray();
        foreach (PerfTick tick in Enum.GetValues(typeof(PerfTick)))
        {
            _tickMs.TryGetValue(tick, out var ms);
            _tickCalls.TryGetValue(tick, out var calls);
            _tickMax.TryGetValue(tick, out var max);

            array.Add(new JsonObject
            {
                ["name"] = tick.ToString(),
                ["ms"] = Number(ms),
                ["calls"] = calls,
                ["maxMs"] = Number(max),
                ["enabled"] = !IsTickOff(tick),
            });
        }

        return array;
    }

    private static JsonArray ProbesNode()
    {
        var array = new JsonArray();
        foreach (var pair in _probes)
        {
            array.Add(new JsonObject
            {
                ["name"] = pair.Key,
                ["ms"] = Number(pair.Value.TotalMs),
                ["calls"] = pair.Value.Calls,
                ["maxMs"] = Number(pair.Value.MaxMs),
                ["enabled"] = pair.Value.Enabled,
            });
        }

        return array;
    }

    private static EnemyData LiveEnemyData(EnemyManager manager)
    {
        var enemies = manager.enemies;
        if (enemies == null)
        {
            return null;
        }

        foreach (var enemy in enemies.Values)
        {
            if (enemy != null && enemy.enemyData != null)
            {
                return enemy.enemyData;
            }
        }

        return null;
    }

    private static int LiveEnemyCount()
    {
        var manager = EnemyManager.Instance;
        // 0 when no EnemyManager is loaded.
        return manager == null ? 0 : manager.numEnemies;
    }

    private static PlayerHealth CurrentPlayerHealth()
    {
        var player = MyPlayer.Instance;
        return player == null ? null : player.inventory?.playerHealth;
    }

    private static int LivePlayerHp()
    {
        // 0 when no player or no PlayerHealth is reachable.
        return CurrentPlayerHealth()?.hp ?? 0;
    }

    private static float DefaultTimeScale()
    {
        // An unset variable comes back null and fails the parse, as does an out-of-range value.
        // Both give 1. Invariant culture makes "0.5" parse the same under every locale. The
        // variable is read again on every call, so a change to it takes effect at the next
        // release.
        if (!float.TryParse(
                Environment.GetEnvironmentVariable(DefaultTimeScaleVariable),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) || !PerfLimits.ValidTimeScale(value))
        {
            return 1f;
        }

        return value;
    }

    private static void Log(string message)
    {
        // Silently drops messages until Install has set the logger.
        _logger?.Msg("Perf: " + message);
    }

    private static double Number(double value)
    {
        // Three decimals. For example, 16.666666 becomes 16.667.
        return Math.Round(value, 3);
    }

    private static double Number(float value)
    {
        // The float is widened to double first, so 0.1f (0.100000001490116 as a double) rounds to
        // 0.1.
        return Math.Round(value, 3);
    }
}
