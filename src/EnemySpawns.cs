using Assets.Scripts.Managers;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// The harness's enemy-population switch.
///
/// The reference mod parks enemies under the Title while its level renders, and the game spawns
/// them from <c>EnemyManager.Update</c> through <c>SpawnController.SpawnEnemies</c>, which
/// consults only <c>enabledWaves</c> and the prefab pool. Every spawn path funnels through
/// <c>instantiateEnemy</c>, including summons, so lowering that one flag is the whole switch.
/// It is reversible: the cached system and the level world re-enable the flag on exit, as does a
/// new game, so nothing needs saving and restoring.
///
/// This is a population switch by design, chosen because the harness asks "what does the world
/// cost with nothing but the world in it", and an empty EnemyMap is that question's control. It
/// does not isolate physics from rendering or game logic: a present enemy still pays for all
/// three, and the result files must say whether physics was live during the measurement, which
/// the EnemyMap count carries.
/// </summary>
public static class EnemySpawns
{
    /// <summary>
    /// Held so Off can check that the manager switched off is still EnemyManager.Instance after a
    /// restart.
    /// </summary>
    static EnemyManager _disabledManager;

    /// <summary>True while a manager this class switched off is still the live one, i.e. the game has not restarted underneath it.</summary>
    public static bool Off =>
        _disabledManager != null
        && ReferenceEquals(_disabledManager, EnemyManager.Instance)
        && !_disabledManager.enabledWaves;

    public static void Set(bool enabled, ModLogger logger)
    {
        EnemyManager manager = EnemyManager.Instance;
        // With no manager nothing changes, including _disabledManager, so Off keeps its previous
        // answer.
        if (manager == null)
        {
            logger.Warning("DevHarness: spawns " + (enabled ? "on" : "off") + " ignored, no EnemyManager in the scene.");
            return;
        }

        // Only future waves stop. Enemies already alive stay, so numEnemies in the log can be
        // non-zero right after "off".
        manager.enabledWaves = enabled;
        // Turning spawns on forgets the manager, so Off stays false afterwards even if something
        // else lowers enabledWaves.
        _disabledManager = enabled ? null : manager;
        logger.Msg($"DevHarness: enemy spawns {(enabled ? "on" : "off")}, enabledWaves={manager.enabledWaves}, numEnemies={manager.numEnemies}.");
    }
}
