/*
 * Kills the player and fallen enemies once a floor height is armed. Arm or ArmTerrain computes the
 * floor through KillFloor, from the tile grid, an authored height or the lowest terrain point,
 * each kept above the lowest world collider trigger, and stores it in static state shared by every
 * method here. Tick must then be called repeatedly; every quarter second of unscaled time it
 * checks the player once per arming and then each enemy and boss. Enemy kills go through a
 * KillTracker, so an enemy that stays below the floor is killed again. Disarm stops the checks and
 * hides the position label.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MegabonkLevels;

// Kills the player and any enemy or boss that falls below the armed floor.
public static class KillFloorWatcher
{
    /// <summary>
    /// Derived floors sit this far below the lowest tile or terrain point; e.g. lowest tile level
    /// -2 with tile height 10 gives -2 * 10 - 40 = -60, unless the catch floor plus its clearance
    /// is higher.
    /// </summary>
    private const float MarginBelowLowestTile = 40f;

    /// <summary>
    /// Measured in unscaled time, so changing the time scale does not change how often checks run.
    /// </summary>
    private const float CheckIntervalSeconds = 0.25f;

    // An enemy still below the floor after this long is killed again.
    private const float RetryKillAfterSeconds = 2f;
    /// <summary>
    /// Lives across checks and arms, remembering each id's last kill attempt and its attempt count.
    /// </summary>
    private static readonly KillTracker _enemyKills = new(RetryKillAfterSeconds);
    /// <summary>
    /// Both maps are rebuilt on every check; _actors resolves the ids the tracker selects, and
    /// _lowestById is what the tracker reads.
    /// </summary>
    private static readonly Dictionary<uint, Enemy> _actors = new();
    private static readonly Dictionary<uint, float> _lowestById = new();

    // Opt-in diagnostics behind `MEGABONK_KILL_FLOOR_HEARTBEAT`: periodically logs the enemy and boss counts,
    // their lowest y, and each boss.
    private static bool _heartbeatEnabled = EnvFlag.IsSet("MEGABONK_KILL_FLOOR_HEARTBEAT");
    private const float HeartbeatSeconds = 5f;
    private const string HeartbeatVariable = "MEGABONK_KILL_FLOOR_HEARTBEAT";
    private static float _nextHeartbeat;
    /// <summary>
    /// These minima accumulate over every check and are reset after each heartbeat log, so a log
    /// reports the lowest pivot seen since the previous one.
    /// </summary>
    private static float _lowestEnemyY = float.PositiveInfinity;
    private static float _lowestBossY = float.PositiveInfinity;

    private const string DamageSource = "KillFloor";

    private static ModLogger? _logger;
    private static bool _armed;
    private static float _floorY;
    private static float _nextCheck;
    /// <summary>
    /// Keeps the player from being killed more than once per arming; Arm and ArmTerrain reset it.
    /// </summary>
    private static bool _playerKilled;

    public static bool Armed => _armed;
    /// <summary>
    /// Negative infinity while disarmed, the same value KillFloor returns when no floor can be
    /// derived.
    /// </summary>
    public static float FloorY => _armed ? _floorY : float.NegativeInfinity;

    public static void Arm(ProceduralTileGeneration tileGen, ModLogger logger, float? killFloorY = null)
    {
        var parameters = tileGen.currentMapParameters ?? tileGen.currentStage?.mapParameters;
        var catchFloorY = CatchFloorY();

        // An authored kill floor wins over the one derived from the tiles.
        _floorY = killFloorY.HasValue
            ? KillFloor.FloorYExplicit(killFloorY, catchFloorY)
            : KillFloor.FloorY(LiveLevels(tileGen), parameters.scaledTileHeight, MarginBelowLowestTile, catchFloorY);
        _logger = logger;
        _playerKilled = false;
        // With no authored height and no live tiles, KillFloor.FloorY returns negative infinity,
        // which leaves the watcher disarmed.
        _armed = !float.IsNegativeInfinity(_floorY);

        if (_armed && tileGen.proceduralTiles.Length > 0 && tileGen.proceduralTiles[0] != null)
        {
            // This reads the first column's length, so at least one column must exist; an authored
            // floor can be armed without tiles, and then the label is disarmed instead.
            var columns = tileGen.proceduralTiles;
            PositionLabel.Arm(columns.Length, columns[0].Length, parameters.scaledTileWidth, parameters.scaledTileHeight,
                _floorY, logger);
        }
        else
            PositionLabel.Disarm();

        logger.Msg(!_armed
            ? "KillFloor: no tiles, not armed"
            : $"KillFloor: armed at y={_floorY} ({(killFloorY.HasValue ? "authored" : "derived from tiles")}, " +
              $"catch floor y={catchFloorY})");

        if (_armed && _heartbeatEnabled)
            logger.Msg("KillFloor: heartbeat on");
    }


    // A terrain level has no tiles to measure; the floor follows the lowest terrain point instead.
    public static void ArmTerrain(float lowestTerrainY, ModLogger logger)
    {
        var catchFloorY = CatchFloorY();

        // A non-finite lowest terrain y yields negative infinity, so the watcher stays disarmed.
        _floorY = KillFloor.FloorYForTerrain(lowestTerrainY, MarginBelowLowestTile, catchFloorY);
        _logger = logger;
        _playerKilled = false;
        _armed = !float.IsNegativeInfinity(_floorY);
        PositionLabel.Disarm();

        logger.Msg(_armed
            ? $"KillFloor: armed at y={_floorY} (terrain low y={lowestTerrainY}, catch floor y={catchFloorY})"
            : "KillFloor: no terrain, not armed");
    }

    public static void SetHeartbeat(bool enabled, ModLogger logger)
    {
        _heartbeatEnabled = enabled;
        // Zero makes the next check log a heartbeat at once when enabled.
        _nextHeartbeat = 0f;
        logger.Msg($"KillFloor: heartbeat {(enabled ? "on" : "off")}");
    }

    public static void Disarm()
    {
        // Only the flag is cleared; the stored floor and _playerKilled keep their values until the
        // next arm.
        _armed = false;
        PositionLabel.Disarm();
    }

    public static void Tick()
    {
        // Player and enemy checks share one throttle, and nothing runs while disarmed.
        if (!_armed || Time.unscaledTime < _nextCheck) return;

        _nextCheck = Time.unscaledTime + CheckIntervalSeconds;
        KillFallenPlayer();
        KillFallenEnemies();
    }

    private static void KillFallenPlayer()
    {
        var player = MyPlayer.Instance;
        if (_playerKilled || player == null || !KillFloor.ShouldKill(player.transform.position.y, _floorY)) return;

        _playerKilled = true;
        _logger!.Msg($"KillFloor: player fell to y={player.transform.position.y}, killing");
        player.inventory.playerHealth.KillPlayer();
    }

    private static void KillFallenEnemies()
    {
        var manager = EnemyManager.Instance;
        if (manager?.enemies == null) return;

        // Clearing here drops actors that no longer exist, so the tracker also forgets their ids.
        _actors.Clear();
        _lowestById.Clear();

        foreach (var enemy in manager.enemies.Values)
            AddActor(enemy, isBoss: false);

        // Bosses are added after regular enemies; an id present in both is simply written again.
        var bosses = manager.stageBosses;
        if (bosses != null)
            for (var i = 0; i < bosses.Count; i++)
                AddActor(bosses[i], isBoss: true);

        if (_heartbeatEnabled)
            LogHeartbeat(manager);

        // An id comes back on its first check below the floor, then again each time
        // RetryKillAfterSeconds has passed; e.g. killed at t=10, still below at t=11.25 it is
        // skipped, at t=12 it returns as attempt 2.
        foreach (var (id, attempt) in _enemyKills.Select(_lowestById, _floorY, Time.unscaledTime))
        {
            var enemy = _actors[id];
            var position = enemy.transform.position;
            var retry = attempt > 1 ? $" (still present, attempt {attempt})" : string.Empty;
            _logger!.Msg($"KillFloor: enemy '{enemy.name}' id={id} fell to ({position.x}, {position.y}, {position.z}) " +
                         $"lowest={_lowestById[id]}, killing{retry}");
            enemy.Kill(DamageSource);
        }
    }

    // Records the actor's lowest point: its pivot, or its enabled collider's bottom when near the floor.
    private static void AddActor(Enemy enemy, bool isBoss)
    {
        if (enemy == null) return;

        var pivotY = enemy.transform.position.y;
        // The collider is read only near the floor; e.g. with the floor at -60, a pivot at -40 is
        // 20 above and is probed, a pivot at 0 is 60 above and is not.
        var collider = KillFloor.ShouldProbeCollider(pivotY, _floorY) ? enemy.collider : null;
        // A missing or disabled collider leaves the pivot alone; otherwise the lower of pivot and
        // collider bottom is recorded.
        var colliderMinY = collider != null && collider.enabled ? collider.bounds.min.y : (float?)null;
        var id = enemy.id;

        _actors[id] = enemy;
        _lowestById[id] = KillFloor.LowestPoint(pivotY, colliderMinY);

        if (!_heartbeatEnabled) return;

        // Heartbeat minima track the pivot, not the collider-adjusted lowest point.
        if (isBoss) _lowestBossY = Mathf.Min(_lowestBossY, pivotY);
        else _lowestEnemyY = Mathf.Min(_lowestEnemyY, pivotY);
    }

    private static void LogHeartbeat(EnemyManager manager)
    {
        // Runs on every check but logs only once per HeartbeatSeconds.
        if (Time.unscaledTime < _nextHeartbeat) return;

        var bosses = manager.stageBosses;
        var bossNames = new List<string>();
        if (bosses != null)
            for (var i = 0; i < bosses.Count; i++)
            {
                var boss = bosses[i];
                if (boss == null) continue;
                var lowest = _lowestById.TryGetValue(boss.id, out var cached) ? cached : boss.transform.position.y;
                bossNames.Add($"'{boss.name}' id={boss.id} y={boss.transform.position.y} lowest={lowest} " +
                              $"inEnemies={manager.enemies.ContainsKey(boss.id)}");
            }

        _nextHeartbeat = Time.unscaledTime + HeartbeatSeconds;
        // A stageBosses count of -1 means the list was null.
        _logger!.Msg($"KillFloor: watch enemies={manager.enemies.Count} stageBosses={(bosses != null ? bosses.Count : -1)} " +
                     $"lowestEnemyY={_lowestEnemyY} lowestBossY={_lowestBossY} bosses=[{string.Join("; ", bossNames)}]");
        _lowestEnemyY = float.PositiveInfinity;
        _lowestBossY = float.PositiveInfinity;
    }

    // The levels of every live tile in the grid.
    private static IEnumerable<int> LiveLevels(ProceduralTileGeneration tileGen)
    {
        var levels = new List<int>();
        // Null columns and null tiles are skipped; each remaining tile's posY is collected and
        // later multiplied by the tile height in KillFloor.FloorY.
        foreach (var column in tileGen.proceduralTiles)
            levels.AddRange(column?.Where(tile => tile != null)
                .Select(tile => tile.posY) ?? Enumerable.Empty<int>());

        return levels;
    }

    // The lowest world collider trigger in the scene, or negative infinity if there is none.
    private static float CatchFloorY()
    {
        var lowest = float.PositiveInfinity;

        foreach (var trigger in Object.FindObjectsOfType<WorldColliderTrigger>())
            lowest = Mathf.Min(lowest, trigger.transform.position.y);

        // With no triggers, the catch floor is negative infinity, so its bound drops out of the
        // Math.Max in KillFloor and only the tile, terrain or authored floor counts.
        return float.IsPositiveInfinity(lowest) ? float.NegativeInfinity : lowest;
    }

}
