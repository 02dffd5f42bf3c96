/*
 * Moves bosses summoned by the boss spawner to floor spots around the spawner. A Harmony prefix on
 * InteractableBossSpawner.Interact opens a window: it records the frame, the spawner position, a
 * seed and an expected move count derived from the boss curse count, and it clears the per-window
 * lists. Postfixes on EnemyManager.SpawnBoss and on one SpawnEnemy overload both pass the spawned
 * enemy to MoveIfArmed. That method moves each distinct boss once and stores its spot so later
 * copies avoid it. When no window is open, a boss found inside the boss box is moved out along a
 * separate path. Nothing is logged until Install runs.
 */
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Moves the bosses the boss spawner summons, including the extra copies a
/// boss curse adds via EnemyManager.SpawnEnemy, out of the spawner room to
/// usable interior spots around the spawner.
/// </summary>
public static class BossSpawnRedirectPatch {
    /// <summary>
    /// Number of ring candidates that TryFindSpot generates for each boss before filtering them.
    /// </summary>
    private const int CandidatesPerBoss = 48;
    /// <summary>
    /// Offset that gives each copy its own candidate ring. Copy n uses _seed + n * 7919, so the
    /// third move (_moveCount 2) uses _seed + 15838.
    /// </summary>
    private const int SeedPerCopy = 7919;

    /// <summary>
    /// Stays null until Install is called, and every log call goes through ?., so logging is silent
    /// before then.
    /// </summary>
    private static ModLogger? _logger;

    // Expectation window, so no boss the game spawns later is moved by mistake.
    private static int? _armedFrame;
    private static int _expectedMoves;
    private static int _moveCount;
    private static Vec3 _spawner;
    private static int _seed;
    private static readonly List<Vec3> _taken = new();
    /// <summary>
    /// Keyed by the native object pointer, so one boss object is counted once for the whole window.
    /// </summary>
    private static readonly HashSet<nint> _movedBosses = new();

    public static void Install(ModLogger logger) {
        _logger = logger;
    }

    /// <summary>Ends the expectation window. Safe to call any number of times.</summary>
    public static void Disarm() {
        // A null frame sends MoveIfArmed down the out-of-window path.
        _armedFrame = null;
        _expectedMoves = 0;
        _moveCount = 0;
        _taken.Clear();
        _movedBosses.Clear();
    }

    private static void MoveIfArmed(Enemy? boss, Vector3 requested, string via) {
        // With no window open, the boss is only handled by the boss-box check.
        if (_armedFrame is null) {
            MoveMinibossOutOfTheBox(boss, requested, via);
            return;
        }

        int frame = Time.frameCount;
        // Expiry is checked before this spawn is consumed. A spawn that arrives after the window
        // has lapsed closes the window and is left where it is, and it does not fall through to
        // the miniboss path.
        if (BossSpawnRedirect.ShouldExpire(_armedFrame, _expectedMoves, _moveCount, frame, BossSpawnRedirect.ArmWindowFrames)) {
            if (_moveCount < _expectedMoves) {
                _logger?.Msg($"BossSpawnRedirect: window expired at frame {frame} after {_moveCount}/{_expectedMoves} moves.");
            }
            _armedFrame = null;
            return;
        }
        // If this frame does not count, the spawn is ignored but the window stays open for later
        // frames.
        if (!BossSpawnRedirect.ShouldConsume(_armedFrame, frame, BossSpawnRedirect.ArmWindowFrames)) {
            return;
        }
        // Ordinary enemies also pass through SpawnEnemy, so anything that is not a boss is
        // skipped.
        if (boss == null || !boss.IsBoss()) {
            return;
        }
        // The same spawn can go through both SpawnBoss and SpawnEnemy.
        if (!_movedBosses.Add(boss.Pointer)) {
            return;
        }

        Vec3 floorPoint;
        // The seed shifts with the move count, so each copy samples different candidates. The
        // spots already taken are passed along so copies do not stack.
        if (!TryFindSpot(boss, _spawner, _seed + _moveCount * SeedPerCopy, _taken, out floorPoint)) {
            _logger?.Msg($"BossSpawnRedirect: no usable interior spot for the boss spawned via {via}, left alone.");
            return;
        }

        Vector3 from = boss.transform.position;
        // The found floor point is combined with the requested spawn position and the boss's
        // current position. The result is written straight to the transform.
        Vec3 placed = BossSpawnRedirect.FloorPlacement(
            floorPoint,
            new Vec3(requested.x, requested.y, requested.z),
            new Vec3(from.x, from.y, from.z));
        boss.transform.position = new Vector3(placed.X, placed.Y, placed.Z);
        if (boss.rb != null) {
            // Zeroing the velocity keeps the rigidbody from carrying momentum from the spawn point
            // to the new spot.
            boss.rb.velocity = Vector3.zero;
        }

        // Each later copy checks against every spot already taken.
        _taken.Add(floorPoint);
        // The new count also sets the seed offset for the next copy.
        _moveCount++;
        _logger?.Msg($"BossSpawnRedirect: boss {_moveCount}/{_expectedMoves} moved from ({from.x:0.###}, {from.y:0.###}, {from.z:0.###}) to " +
                     $"({placed.X:0.###}, {placed.Y:0.###}, {placed.Z:0.###}) via {via}.");

        // Closes the window right after the last expected move instead of waiting for another
        // spawn to find it expired.
        if (BossSpawnRedirect.ShouldExpire(_armedFrame, _expectedMoves, _moveCount, frame, BossSpawnRedirect.ArmWindowFrames)) {
            _armedFrame = null;
        }
    }

    // Outside the window: a boss that appears inside the boss room is moved
    // out to an interior spot around the spawner.
    private static void MoveMinibossOutOfTheBox(Enemy? boss, Vector3 requested, string via) {
        // Uses the same three level conditions that arm the window in Interact, so this path only
        // acts where the redirect is enabled.
        if (boss == null || !boss.IsBoss() || !BossSpawnRedirect.ShouldArm(
            CustomLevelState.IsActive, FromScratchGenerationPatch.ActiveLevel.HasValue,
            FromScratchGenerationPatch.ActiveLevel?.BossRedirect == true)) {
            return;
        }

        // Uses the first spawner found in the scene. With no spawner there is no box to test, and
        // the boss stays put.
        InteractableBossSpawner? spawner = UnityEngine.Object.FindObjectOfType<InteractableBossSpawner>();
        if (spawner == null) {
            return;
        }
        Vector3 s = spawner.transform.position;
        var center = new Vec3(s.x, s.y, s.z);

        Vector3 here = boss.transform.position;
        if (!BossSpawnRedirect.IsInsideBossBox(new Vec3(here.x, here.y, here.z), center)) {
            return;
        }

        // An empty taken list and a time-based seed mean this spot ignores any other bosses.
        if (!TryFindSpot(boss, center, Environment.TickCount, Array.Empty<Vec3>(), out Vec3 floorPoint)) {
            _logger?.Msg($"BossSpawnRedirect: no usable interior spot for the miniboss spawned via {via}, left alone.");
            return;
        }

        Vec3 placed = BossSpawnRedirect.FloorPlacement(
            floorPoint,
            new Vec3(requested.x, requested.y, requested.z),
            new Vec3(here.x, here.y, here.z));
        boss.transform.position = new Vector3(placed.X, placed.Y, placed.Z);
        if (boss.rb != null) {
            boss.rb.velocity = Vector3.zero;
        }

        _logger?.Msg($"BossSpawnRedirect: miniboss {boss.enemyData?.enemyName} moved from ({here.x:0.###}, {here.y:0.###}, {here.z:0.###}) to " +
                     $"({placed.X:0.###}, {placed.Y:0.###}, {placed.Z:0.###}) via {via}.");
    }

    private static bool TryFindSpot(Enemy boss, Vec3 spawner, int seed, IReadOnlyList<Vec3> taken, out Vec3 floorPoint) {
        floorPoint = default;
        // With no kill floor known this is float.MinValue. The probe below then swaps in -100 as
        // its lower limit.
        float killFloorY = LiveEditPatch.KillFloorY ?? float.MinValue;
        // The downward probe starts 20 units above the spawner.
        float ceilingFrom = spawner.Y + 20f; // above the room
        var candidates = new List<Vec3>();

        foreach (Vec3 candidate in BossSpawnRedirect.CandidateRing(spawner, seed, CandidatesPerBoss)) {
            if (!BossSpawnRedirect.SpotUsable(candidate, spawner, killFloorY, taken)) {
                continue;
            }
            // Probes from ceilingFrom down to 5 below the kill floor, or down to -100. Columns
            // with no floor are dropped.
            if (!PlacementProbe.HighestFloor(candidate.X, candidate.Z, ceilingFrom,
                    killFloorY == float.MinValue ? -100f : killFloorY - 5f,
                    boss.transform, out Vector3 floor)) {
                continue;
            }

            // Check again at the floor height that was actually found.
            var confirmed = new Vec3(candidate.X, floor.y, candidate.Z);
            // The candidate must pass the usability test again at the real floor height, and the
            // point itself must also be clear.
            if (!BossSpawnRedirect.SpotUsable(confirmed, spawner, killFloorY, taken) ||
                !PlacementProbe.ClearPoint(new Vector3(confirmed.X, confirmed.Y, confirmed.Z))) {
                continue;
            }

            candidates.Add(confirmed);
        }

        // PickSpot chooses among the surviving candidates. A false result leaves the boss unmoved.
        return BossSpawnRedirect.PickSpot(candidates, taken, out floorPoint);
    }

    [HarmonyPatch(typeof(InteractableBossSpawner), "Interact")]
    private static class InteractArmsTheRedirect {
        /// <summary>
        /// Does nothing unless the active custom level has the redirect enabled.
        /// </summary>
        private static void Prefix(InteractableBossSpawner __instance) {
            if (!BossSpawnRedirect.ShouldArm(
                    CustomLevelState.IsActive, FromScratchGenerationPatch.ActiveLevel.HasValue,
                    FromScratchGenerationPatch.ActiveLevel?.BossRedirect == true) || __instance == null) {
                return;
            }

            // The count comes from the game's boss curses, treated as 0 when there is no
            // GameManager.
            _expectedMoves = BossSpawnRedirect.ExpectedMoves(GameManager.Instance != null ? GameManager.Instance.bossCurses : 0);
            _moveCount = 0;
            _taken.Clear();
            _movedBosses.Clear();
            Vector3 s = __instance.transform.position;
            _spawner = new Vec3(s.x, s.y, s.z);
            // A tick-based seed varies the candidate rings from one activation to the next.
            _seed = Environment.TickCount;
            // The frame is set last, because a non-null frame is what opens the window.
            _armedFrame = Time.frameCount;

            _logger?.Msg($"BossSpawnRedirect: armed at spawner ({s.x:0.###}, {s.y:0.###}, {s.z:0.###}), " +
                         $"expecting {_expectedMoves} boss(es) at frame {Time.frameCount}.");
        }
    }

    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnBoss))]
    private static class SpawnBossMovesTheBoss {
        /// <summary>
        /// pos is the spawn position the game asked for. __result can be null.
        /// </summary>
        private static void Postfix(Enemy? __result, Vector3 pos) {
            MoveIfArmed(__result, pos, "SpawnBoss");
        }
    }

    /// <summary>
    /// The overload is chosen by its exact parameter types, so other SpawnEnemy overloads are not
    /// patched.
    /// </summary>
    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnEnemy),
	    new Type[] { typeof(EnemyData), typeof(Vector3), typeof(int), typeof(bool), typeof(EEnemyFlag), typeof(bool), typeof(float) })]
    private static class SpawnEnemyMovesTheBoss {
        private static void Postfix(Enemy? __result, Vector3 pos) {
            MoveIfArmed(__result, pos, "SpawnEnemy");
        }
    }
}
