// Stand-in for the game's Steam managers (Assets.Scripts.Steam): the leaderboard, achievement and
// stat managers through which every Steam write of the game goes. SteamWriteGuard patches their
// methods by name; each write that does run lands in SteamStandIn.Writes.
using System.Runtime.CompilerServices;
using Steamworks;

namespace Assets.Scripts.Steam
{
    public static class SteamLeaderboardsManagerNew
    {
        private static readonly Queue<(string Board, int Score)> s_queue = new Queue<(string, int)>();

        public static int QueuedCount => s_queue.Count;

        // Queues a run's score; AlwaysManager uploads the queue while Steam is up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QueueLeaderboardUpload(string leaderboardName, int score)
        {
            s_queue.Enqueue((leaderboardName, score));
        }

        // Uploads every queued score; returns how many went out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int UploadLeaderboardScore()
        {
            int uploaded = 0;
            while (s_queue.Count > 0 && SteamStandIn.IsInitialized)
            {
                var (board, score) = s_queue.Dequeue();
                SteamUserStats.UploadLeaderboardScore(board, score);
                uploaded++;
            }
            return uploaded;
        }
    }

    public static class SteamAchievementsManager
    {
        // True when the achievement was newly unlocked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryUnlockAchievement(string achievementName)
        {
            if (!SteamStandIn.IsInitialized) return false;
            SteamUserStats.GetAchievement(achievementName, out bool achieved);
            if (achieved) return false;
            SteamUserStats.SetAchievement(achievementName);
            SteamUserStats.StoreStats();
            return true;
        }
    }

    public static class SteamStatsManager
    {
        // Adds to a stat and writes the new value.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnStatUpdated(string statName, int amount)
        {
            if (!SteamStandIn.IsInitialized) return;
            SteamUserStats.GetStat(statName, out int value);
            SteamUserStats.SetStat(statName, value + amount);
            SteamUserStats.StoreStats();
        }
    }
}
