using HarmonyLib;
using Assets.Scripts.Steam;

namespace MegabonkLevels;

/// <summary>
/// While a custom level is active, the mod must never write achievement, stat or leaderboard
/// state on the player's behalf. Each of these writes goes through a manager method, so
/// skipping that method stops the write. Outside a custom-level run every method runs
/// unchanged.
/// </summary>
public static class SteamWriteGuard
{
    private static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the patched method; returning true lets it run.
    /// </summary>
    private static bool ShouldRunOriginal(string callSite)
    {
        if (!CustomLevelState.IsActive)
        {
            return true;
        }
        // Logged on every suppressed call, so a frequently updated stat can produce one line each
        // time.
        _logger?.Msg($"SteamWriteGuard: suppressed {callSite} (custom-level run active)");
        return false;
    }

    [HarmonyPatch(typeof(SteamLeaderboardsManagerNew), nameof(SteamLeaderboardsManagerNew.QueueLeaderboardUpload))]
    private static class QueueLeaderboardUploadPrefix
    {
        /// <summary>
        /// Takes no parameters, so it matches any overload of the named method without reading its
        /// arguments.
        /// </summary>
        private static bool Prefix()
        {
            return ShouldRunOriginal("QueueLeaderboardUpload");
        }
    }

    [HarmonyPatch(typeof(SteamLeaderboardsManagerNew), nameof(SteamLeaderboardsManagerNew.UploadLeaderboardScore))]
    private static class UploadLeaderboardScorePrefix
    {
        private static bool Prefix()
        {
            return ShouldRunOriginal("UploadLeaderboardScore");
        }
    }

    [HarmonyPatch(typeof(SteamAchievementsManager), nameof(SteamAchievementsManager.TryUnlockAchievement))]
    private static class TryUnlockAchievementPrefix
    {
        private static bool Prefix()
        {
            return ShouldRunOriginal("TryUnlockAchievement");
        }
    }

    [HarmonyPatch(typeof(SteamStatsManager), nameof(SteamStatsManager.OnStatUpdated))]
    private static class OnStatUpdatedPrefix
    {
        private static bool Prefix()
        {
            return ShouldRunOriginal("SteamStatsManager.OnStatUpdated");
        }
    }
}
