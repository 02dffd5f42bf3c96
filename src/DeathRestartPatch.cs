using Assets.Scripts.Managers;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Keeps the death screen's restart working for a custom run: the retry
/// button is shown on a custom run, and restarting the run queues the level
/// edits again and raises the start-up cover.
/// </summary>
public static class DeathRestartPatch
{
    private static ModLogger _logger;

    /// <summary>
    /// Until Install runs, _logger is null and the patches log nothing.
    /// </summary>
    public static void Install(ModLogger logger) => _logger = logger;

    // Shows the retry button only on a custom run, so the base run the screen
    // also serves keeps the base game's buttons.
    [HarmonyPatch(typeof(DeathScreen), nameof(DeathScreen.StartDeathScreen))]
    private static class StartDeathScreenPostfix
    {
        private static void Postfix(DeathScreen __instance)
        {
            // The base run returns here untouched, and a screen without a retry button is left as
            // it is.
            if (!CustomLevelState.IsActive ||
                __instance.restartBtn == null)
            {
                return;
            }
            __instance.restartBtn.SetActive(true);
            _logger?.Msg("DeathRestart: retry button shown for the custom run");
        }
    }

    // On a custom run, restarting queues the level edits again for the next
    // load and the start-up cover hides the load. The restart itself still
    // runs.
    [HarmonyPatch(typeof(MapController), nameof(MapController.RestartRun))]
    private static class RestartRunPrefix
    {
        private static void Prefix()
        {
            if (!CustomLevelState.IsActive)
            {
                return;
            }
            // This runs as a prefix, so the edits are queued before RestartRun starts the next
            // load.
            LiveEditPatch.RearmLevelEdits();
            // Raised before the reload begins so the load is covered from its first frame.
            StartupCover.OnRunStarting(true);
            _logger?.Msg("DeathRestart: restarting the custom run, level edits queued again");
        }
    }
}
