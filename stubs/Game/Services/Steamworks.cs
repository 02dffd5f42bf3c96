// Stand-in for Steamworks (the Steam client API the game calls) and the game's start of it.
// Every Steamworks call throws InvalidOperationException("Steamworks is not initialized.") until
// the stand-in game's boot has called SteamStandIn.Initialize(). Steam's backend is not rebuilt:
// the writes the game makes (achievements, stats, leaderboard scores) are kept in
// SteamStandIn.Writes so a guard's effect can be seen.
//
// Setting: STANDIN_BUILD_ID (environment variable) is the build id of the stand-in install that
// SteamApps.GetAppBuildId() answers once Steam is up; unset or not a number gives 1000.
using System.Globalization;

public static class SteamStandIn
{
    public const string BuildIdVariable = "STANDIN_BUILD_ID";
    public const int DefaultBuildId = 1000;

    private static readonly List<string> s_writes = new List<string>();
    private static readonly Dictionary<string, int> s_stats = new Dictionary<string, int>();
    private static readonly HashSet<string> s_achievements = new HashSet<string>();
    private static readonly Dictionary<string, int> s_leaderboards = new Dictionary<string, int>();

    public static bool IsInitialized { get; private set; }

    public static int BuildId { get; private set; }

    // Every write made through Steamworks, oldest first, e.g. "stat kills=3".
    public static IReadOnlyList<string> Writes => s_writes;

    public static void Initialize()
    {
        string raw = Environment.GetEnvironmentVariable(BuildIdVariable);
        BuildId = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : DefaultBuildId;
        IsInitialized = true;
    }

    // Steam goes down (as at the game's exit); Initialize starts it again.
    public static void Shutdown() => IsInitialized = false;

    internal static void Require()
    {
        if (!IsInitialized) throw new InvalidOperationException("Steamworks is not initialized.");
    }

    internal static void Record(string write) => s_writes.Add(write);

    internal static Dictionary<string, int> Stats => s_stats;
    internal static HashSet<string> Achievements => s_achievements;
    internal static Dictionary<string, int> Leaderboards => s_leaderboards;
}

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init()
        {
            SteamStandIn.Initialize();
            return true;
        }

        public static bool IsSteamRunning() => SteamStandIn.IsInitialized;

        public static void Shutdown() => SteamStandIn.Shutdown();
    }

    public static class SteamApps
    {
        public static int GetAppBuildId()
        {
            SteamStandIn.Require();
            return SteamStandIn.BuildId;
        }
    }

    public static class SteamUserStats
    {
        public static bool SetAchievement(string pchName)
        {
            SteamStandIn.Require();
            SteamStandIn.Achievements.Add(pchName);
            SteamStandIn.Record("achievement " + pchName);
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            SteamStandIn.Require();
            pbAchieved = SteamStandIn.Achievements.Contains(pchName);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            SteamStandIn.Require();
            SteamStandIn.Stats[pchName] = nData;
            SteamStandIn.Record($"stat {pchName}={nData}");
            return true;
        }

        public static bool GetStat(string pchName, out int pData)
        {
            SteamStandIn.Require();
            return SteamStandIn.Stats.TryGetValue(pchName, out pData);
        }

        public static bool StoreStats()
        {
            SteamStandIn.Require();
            return true;
        }

        // Keeps the best score per board, as a "keep best" upload does.
        public static bool UploadLeaderboardScore(string leaderboardName, int score)
        {
            SteamStandIn.Require();
            if (!SteamStandIn.Leaderboards.TryGetValue(leaderboardName, out int best) || score > best)
                SteamStandIn.Leaderboards[leaderboardName] = score;
            SteamStandIn.Record($"leaderboard {leaderboardName}={score}");
            return true;
        }
    }
}
