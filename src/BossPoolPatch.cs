/*
 * A Harmony prefix on EnemyManager.SpawnBoss that, while a custom level is active, can swap the
 * requested enemy for a name drawn from the level's boss or miniboss pool. Install stores the
 * logger. Without it the swap still happens but nothing is logged.
 */
using HarmonyLib;
using Actors.Enemies;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
namespace MegabonkLevels;

// Reassigning SpawnBoss's eEnemy argument before it runs makes the spawn the game already
// performs carry the foe drawn from the level's pool.
public static class BossPoolPatch
{
    private static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Static, so each unknown enemy name is warned about only once for the life of the process.
    /// </summary>
    private static readonly HashSet<string> s_unknown = new();

    [HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnBoss))]
    private static class SpawnBossDrawsFromThePool
    {
        private static void Prefix(ref EEnemy eEnemy, EEnemyFlag enemyFlag)
        {
            if (!CustomLevelState.IsActive) return;
            LevelFile settings = LiveEditPatch.CurrentSettings;
            BossPoolKind kind = BossPools.Classify((int)enemyFlag);
            IReadOnlyList<string>? pool = kind switch
            {
                BossPoolKind.Boss => settings.BossPool,
                BossPoolKind.Miniboss => settings.MinibossPool,
                _ => null,
            };
            // A null pick leaves the game's own enemy in place. Only a pool that has entries is
            // reported as exhausted.
            string? chosen = LiveEditPatch.RunRandom.PickBoss(pool);
            if (chosen == null)
            {
                if (pool is { Count: > 0 }) _logger?.Msg($"BossPool: {kind} pool exhausted; keeping {eEnemy} (flags {enemyFlag})");
                return;
            }
            if (!Enum.TryParse<EEnemy>(chosen, ignoreCase: true, out EEnemy foe))
            {
                if (s_unknown.Add(chosen)) _logger?.Warning($"BossPool: unknown enemy '{chosen}' ignored");
                return;
            }
            _logger?.Msg($"BossPool: {kind} spawn of {eEnemy} (flags {enemyFlag}) replaced by {foe}");
            eEnemy = foe;
        }
    }
}
