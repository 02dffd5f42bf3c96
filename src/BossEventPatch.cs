/*
 * Subscribes logging handlers to the game's boss spawn, defeat and death events, and formats each
 * line through BossEventLog.
 */
using UnityEngine;
using Assets.Scripts.Managers;
namespace MegabonkLevels;
public static class BossEventPatch
{
    public static void Install(ModLogger logger)
    {
        // Each call adds another handler to these static events, so calling Install twice logs
        // every event twice. The managed lambdas are converted to Il2Cpp delegates so they can
        // subscribe.
        InteractableBossSpawner.A_BossSpawned += (Il2CppSystem.Action)new System.Action(() => logger.Msg(BossEventLog.Format(nameof(InteractableBossSpawner.A_BossSpawned))));
        InteractableBossSpawner.A_BossDefeated += (Il2CppSystem.Action<bool>)new System.Action<bool>(flag => logger.Msg(BossEventLog.Format(nameof(InteractableBossSpawner.A_BossDefeated), flag)));
        InteractableBossSpawner.A_NumBossesDefeated += (Il2CppSystem.Action<int>)new System.Action<int>(count => logger.Msg(BossEventLog.Format(nameof(InteractableBossSpawner.A_NumBossesDefeated), count)));
        GraveyardBossRoom.A_BossDied += (Il2CppSystem.Action)new System.Action(() => logger.Msg(BossEventLog.Format(nameof(GraveyardBossRoom.A_BossDied))));
        EnemyManager.A_StageBossDied += (Il2CppSystem.Action)new System.Action(() => logger.Msg(BossEventLog.Format(nameof(EnemyManager.A_StageBossDied))));
    }
}
