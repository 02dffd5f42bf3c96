using System.Text.Json.Nodes;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// Steam: the steam-ready probe before and after Steam starts, the build-id and
/// pack-version warnings on load, and no leaderboard, achievement or stat writes in a custom run.
/// </summary>
public class SteamTests
{
    [Fact]
    public void SteamReadyIsNotReadyBeforeSteamStartsAndGivesTheBuildIdAfter()
    {
        // The game started Steam before the plugin loaded; shut it down to see the probe before.
        Steamworks.SteamAPI.Shutdown();
        try
        {
            var before = Runs.Ok("""{"command":"steam-ready"}""");
            Assert.False(before["ready"]!.GetValue<bool>());
            Assert.False(before.ContainsKey("buildId"));
        }
        finally
        {
            Steamworks.SteamAPI.Init();
        }
        var after = Runs.Ok("""{"command":"steam-ready"}""");
        Assert.True(after["ready"]!.GetValue<bool>());
        Assert.Equal(Steamworks.SteamApps.GetAppBuildId().ToString(), after["buildId"]!.GetValue<string>());
    }

    [Fact]
    public void LevelFromAnotherBuildOrPackVersionWarnsOnLoadAndStillLoads()
    {
        string pack = Path.Combine(Game.Root, "UserData", "LevelPacks", "steamcheck");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "manifest.json"), """
            {"id":"steamcheck","name":"Steam check","author":"tests","version":"2.0",
             "assets":["kit_wall"],"kitVersion":"k2","kitAssetPrefixes":["kit_"]}
            """);
        try
        {
            string build = Steamworks.SteamApps.GetAppBuildId().ToString();
            string log = Runs.Start(501, buildId: "12345", packs: new JsonObject { ["steamcheck"] = "1.0" },
                kits: new JsonObject { ["steamcheck"] = "k1" });
            Assert.Contains($"Level was saved on game build 12345, this is build {build}", log);
            Assert.Contains("Level was saved with pack 'steamcheck' version 1.0, installed is 2.0", log);
            Assert.Contains("Level was saved with kit version k1 of pack 'steamcheck', installed is k2", log);
            Assert.Contains("LevelLoader: starting map=Forest stage=0 tier=0 seed=501", log);

            // Matching ids and versions load without a warning.
            log = Runs.Start(502, buildId: build, packs: new JsonObject { ["steamcheck"] = "2.0" },
                kits: new JsonObject { ["steamcheck"] = "k2" });
            Assert.DoesNotContain("Level was saved", log);
        }
        finally
        {
            Directory.Delete(pack, true);
        }
    }

    [Fact]
    public void CustomRunMakesNoLeaderboardAchievementOrStatWrites()
    {
        Runs.Start(503);
        int writes = SteamStandIn.Writes.Count;
        int from = Game.Log().Length;
        // Kills count a stat, the stage boss's death an achievement, the player's death a score.
        Runs.Ok("""{"command":"perf","action":"spawn","count":3}""");
        Runs.Ok("""{"command":"interact","type":"BossSpawner","force":true}""");
        Assert.True(Runs.Ok("""{"command":"kill-enemies","target":"all"}""")["stageBossDied"]!.GetValue<bool>());
        Runs.Ok("""{"command":"kill"}""");
        Runs.Frames(60);

        string log = Game.Log()[from..];
        Assert.Contains("SteamWriteGuard: suppressed SteamStatsManager.OnStatUpdated", log);
        Assert.Contains("SteamWriteGuard: suppressed TryUnlockAchievement", log);
        Assert.Contains("SteamWriteGuard: suppressed QueueLeaderboardUpload", log);
        Assert.Equal(writes, SteamStandIn.Writes.Count);
    }
}
