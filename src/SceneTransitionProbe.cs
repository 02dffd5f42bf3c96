namespace MegabonkLevels;

using HarmonyLib;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;

/// <summary>
/// Evidence-only: logs map starts and loading-screen transitions.
/// </summary>
public static class SceneTransitionProbe
{
    private static ModLogger? _logger;

    /// <summary>
    /// Until Install is called the patches run but log nothing.
    /// </summary>
    public static void Install(ModLogger logger) => _logger = logger;

    /// <summary>Logs each new map with its internal name.</summary>
    [HarmonyPatch(typeof(MapController), nameof(MapController.StartNewMap))]
    private static class StartNewMapPostfix
    {
        /// <summary>
        /// A null config or map data is logged as "null" rather than skipping the entry.
        /// </summary>
        private static void Postfix(RunConfig? newRunConfig) =>
            _logger?.Msg("SceneTransitionProbe: MapController.StartNewMap map=" + (newRunConfig?.mapData?.GetInternalName() ?? "null"));
    }

    /// <summary>Logs each instant load through the loading screen.</summary>
    [HarmonyPatch(typeof(LoadingScreen), nameof(LoadingScreen.LoadInstant))]
    private static class LoadInstantPostfix
    {
        private static void Postfix() => _logger?.Msg("SceneTransitionProbe: LoadingScreen.LoadInstant");
    }
}
