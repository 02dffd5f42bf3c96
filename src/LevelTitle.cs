using HarmonyLib;
using System;
using TMPro;

namespace MegabonkLevels;

/// <summary>
/// The active custom level's display name and description. While a level
/// is active, the game's title and description lookups answer with these,
/// and the run-config screen's map name is set to the title.
/// </summary>
public static class LevelTitle
{
    private static ModLogger _logger;

    public static string Title { get; private set; }
    public static string Description { get; private set; }

    /// <summary>
    /// Only assigns; a null title or description leaves that game lookup unchanged even while the
    /// level is active.
    /// </summary>
    public static void Prepare(string title, string description, ModLogger logger)
    {
        _logger = logger;
        Title = title;
        Description = description;
    }

    [HarmonyPatch(typeof(MapTitle), nameof(MapTitle.GetTitle))]
    private static class GetTitlePostfix
    {
        private static void Postfix(ref string __result)
        {
            // Title stays set after a level ends, so the active flag also gates each override and
            // the game's own title returns.
            if (LevelTitle.Title != null && CustomLevelState.IsActive)
            {
                __result = LevelTitle.Title;
            }
        }
    }

    [HarmonyPatch(typeof(MapTitle), nameof(MapTitle.GetDescription))]
    private static class GetDescriptionPostfix
    {
        private static void Postfix(ref string __result)
        {
            if (LevelTitle.Description != null && CustomLevelState.IsActive)
            {
                __result = LevelTitle.Description;
            }
        }
    }

    // The stage answers for its description separately from the MapTitle,
    // so it is patched as well.
    [HarmonyPatch(typeof(StageData), nameof(StageData.GetDescription))]
    private static class StageDescriptionPostfix
    {
        private static void Postfix(ref string __result)
        {
            if (LevelTitle.Description != null && CustomLevelState.IsActive)
            {
                __result = LevelTitle.Description;
            }
        }
    }

    // Once RunConfigUi has started, its map name text is replaced with the
    // level's title.
    [HarmonyPatch(typeof(RunConfigUi), nameof(RunConfigUi.Start))]
    private static class RunConfigUiStartPostfix
    {
        private static void Postfix(RunConfigUi __instance)
        {
            if (LevelTitle.Title == null || !CustomLevelState.IsActive)
            {
                return;
            }

            // A failure here is logged as a warning instead of thrown, so the rest of
            // RunConfigUi.Start's postfix chain and the screen keep running.
            try
            {
                __instance.t_mapName.text = LevelTitle.Title;
            }
            catch (Exception e)
            {
                // The logger is null until Prepare has run, so the call is guarded.
                LevelTitle._logger?.Warning($"Title: could not set the run-config map name: {e.Message}.");
            }
        }
    }
}
