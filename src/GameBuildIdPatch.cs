using System.Globalization;

namespace MegabonkLevels;

/// <summary>
/// The running game's build id, read through the game's Steamworks API. Until Steamworks is
/// initialized the read throws "Steamworks is not initialized.", which SteamReadiness reads as not
/// ready; levels saved and loaded after that carry and check this id.
/// </summary>
public static class GameBuildIdPatch
{
    public static string CurrentBuildId() =>
        Steamworks.SteamApps.GetAppBuildId().ToString(CultureInfo.InvariantCulture);
}
