using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// The harness's player, run, enemy, view, dump and perf commands, each
/// on a custom run started by harness load-level, asserted on what the game then shows.
/// </summary>
public class CommandTests
{
    [Fact]
    public void DamageIsNonlethalUnlessLethalAndGodModeBlocksIt()
    {
        Runs.Start(301);
        Runs.Ok("""{"command":"invulnerable"}""");
        var blocked = Runs.Ok("""{"command":"damage","amount":50}""");
        Assert.Equal(blocked["hpBefore"]!.GetValue<int>(), blocked["hp"]!.GetValue<int>());
        Assert.Equal(0, blocked["applied"]!.GetValue<int>());
        Runs.Ok("""{"command":"vulnerable"}""");

        var hit = Runs.Ok("""{"command":"damage","amount":30}""");
        Assert.Equal(hit["hpBefore"]!.GetValue<int>() - 30, hit["hp"]!.GetValue<int>());
        // Nonlethal stops one hit point short of death, however large the amount.
        Runs.Frames(30);
        var spared = Runs.Ok("""{"command":"damage","amount":99}""");
        Assert.Equal(1, spared["hp"]!.GetValue<int>());
        Assert.False(spared["dead"]!.GetValue<bool>());
        Runs.Frames(30);
        var lethal = Runs.Ok("""{"command":"damage","amount":5,"nonlethal":false}""");
        Assert.Equal(0, lethal["hp"]!.GetValue<int>());
        Assert.True(lethal["dead"]!.GetValue<bool>());
        // Out of range amounts are refused at the parse.
        Assert.False(Game.Run("""{"command":"damage","amount":100}""")["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void PlayerAndRunCommandsDriveTheRunThroughDeathAndRetry()
    {
        Runs.Start(302);
        var moved = Runs.Ok("""{"command":"teleport","position":[30,12,-20]}""");
        Runs.Frames(2);
        var at = Runs.Position();
        Assert.Equal(30f, at[0], 0.5f);
        Assert.Equal(-20f, at[2], 0.5f);
        Assert.Equal(moved["position"]![0]!.GetValue<float>(), at[0], 0.5f);
        // A target below the kill floor is refused and the player stays.
        Assert.False(Game.Run("""{"command":"teleport","position":[0,-500,0]}""")["ok"]!.GetValue<bool>());
        Assert.Equal(30f, Runs.Position()[0], 0.5f);

        var item = Runs.Ok("""{"command":"item","name":"Key","amount":2}""");
        Assert.Equal(2, item["after"]!.GetValue<int>());
        Assert.Equal(2, Runs.Ok("""{"command":"item","name":"Key"}""")["before"]!.GetValue<int>());
        Assert.Equal(MyPlayer.Instance!.inventory!.playerHealth!.hp, Runs.Ok("""{"command":"fall-damage"}""")["hp"]!.GetValue<int>());

        Runs.Ok("""{"command":"freeze"}""");
        Assert.True(Runs.State()["frozen"]!.GetValue<bool>());
        Runs.Ok("""{"command":"resume"}""");
        Assert.False(Runs.State()["frozen"]!.GetValue<bool>());
        Runs.Ok("""{"command":"perf","action":"timescale","value":2}""");
        Runs.Frames(1);
        Assert.Equal(2f, UnityEngine.Time.timeScale);
        Runs.Ok("""{"command":"perf","action":"timescale"}""");
        Runs.Frames(1);
        Assert.Equal(1f, UnityEngine.Time.timeScale);

        // Kills pay experience; the level-up dialog that opens is dismissed by its first offer.
        Runs.Ok("""{"command":"perf","action":"spawn","count":12}""");
        Runs.Ok("""{"command":"kill-enemies","target":"all"}""");
        Runs.Frames(5);
        var levelup = Runs.Ok("""{"command":"dismiss-levelup"}""");
        Assert.True(levelup["dialogWasOpen"]!.GetValue<bool>(), levelup.ToJsonString());
        Assert.False(string.IsNullOrEmpty(levelup["chosen"]?.GetValue<string>()));
        while (Runs.Ok("""{"command":"dismiss-levelup"}""")["dialogWasOpen"]!.GetValue<bool>()) Runs.Frames(2);

        // A chest opens its reward window; dismiss-offers takes its offer.
        var chest = Runs.Ok("""{"command":"interact","type":"Chest","force":true}""");
        Assert.True(chest["interacted"]!.GetValue<bool>(), chest.ToJsonString());
        var offers = Runs.Ok("""{"command":"dismiss-offers","choice":0}""");
        Assert.StartsWith("ChestWindowUi", offers["window"]!.GetValue<string>());
        Assert.Equal("choose 0", offers["action"]!.GetValue<string>());
        Assert.True(offers["closed"]!.GetValue<bool>(), offers.ToJsonString());

        // Death, the death screen's confirm, then the summary's Retry starts the run again.
        Runs.Ok("""{"command":"kill"}""");
        Runs.Frames(3);
        Assert.True(MyPlayer.Instance!.inventory!.playerHealth!.IsDead());
        Assert.Equal("B_Confirm", Runs.Ok("""{"command":"press-death-confirm"}""")["button"]!.GetValue<string>());
        int from = Game.Log().Length;
        Assert.Equal("B_Restart", Runs.Ok("""{"command":"press-summary-restart"}""")["button"]!.GetValue<string>());
        Game.Until(from, "A_GenerationComplete");
        Runs.Frames(30);
        Assert.False(MyPlayer.Instance!.inventory!.playerHealth!.IsDead());

        // restart-run starts the same run again too.
        from = Game.Log().Length;
        Runs.Ok("""{"command":"restart-run"}""");
        Assert.Contains("debugSeed=302 ", Game.Until(from, "A_GenerationComplete"));
    }

    [Fact]
    public void EnemyCommandsKillNearestBossesAndAllAndSwitchSpawns()
    {
        Runs.Start(303);
        Runs.Ok("""{"command":"spawns","enabled":false}""");
        Assert.True(Runs.State()["spawnsOff"]!.GetValue<bool>());
        Runs.Ok("""{"command":"kill-enemies","target":"all"}""");
        Runs.Frames(400);
        Assert.Equal(0, EnemyManager.Instance!.numEnemies);
        // With spawns on again the waves come back.
        Runs.Ok("""{"command":"spawns","enabled":true}""");
        Assert.False(Runs.State()["spawnsOff"]!.GetValue<bool>());
        Runs.Frames(400);
        Assert.True(EnemyManager.Instance!.numEnemies > 0);
        Runs.Ok("""{"command":"spawns","enabled":false}""");

        Runs.Ok("""{"command":"perf","action":"spawn","count":5}""");
        var boss = Runs.Ok("""{"command":"interact","type":"BossSpawner","force":true}""");
        Assert.True(boss["interacted"]!.GetValue<bool>(), boss.ToJsonString());
        int live = EnemyManager.Instance!.numEnemies;

        var nearest = Runs.Ok("""{"command":"kill-enemies","target":"nearest"}""");
        Assert.Equal(1, nearest["killed"]!.GetValue<int>());
        var bosses = Runs.Ok("""{"command":"kill-enemies","target":"bosses"}""");
        Assert.True(bosses["killed"]!.GetValue<int>() >= 1, bosses.ToJsonString());
        Assert.True(bosses["stageBossDied"]!.GetValue<bool>(), bosses.ToJsonString());
        var all = Runs.Ok("""{"command":"kill-enemies","target":"all"}""");
        Assert.Equal(live - 1 - bosses["killed"]!.GetValue<int>(), all["killed"]!.GetValue<int>());
        Assert.Equal(0, EnemyManager.Instance!.numEnemies);
        Assert.False(Game.Run("""{"command":"kill-enemies","target":"some"}""")["ok"]!.GetValue<bool>());
        Runs.Ok("""{"command":"spawns","enabled":true}""");
    }

    [Fact]
    public void ViewCommandsHoldTheCameraHideTheHudAndShowCoordinates()
    {
        Runs.Start(304);
        Runs.Ok("""{"command":"camera","position":[5,40,-30],"rotation":[35,10,0]}""");
        Runs.Frames(3);
        var camera = UnityEngine.Camera.main!.transform;
        Assert.Equal(40f, camera.position.y, 0.01f);
        Assert.Equal(35f, camera.eulerAngles.x, 0.01f);
        Runs.Ok("""{"command":"camera-clear"}""");
        Runs.Frames(3);
        Assert.NotEqual(40f, UnityEngine.Camera.main!.transform.position.y, 0.01f);

        Runs.Ok("""{"command":"hud","enabled":false}""");
        Runs.Frames(2);
        Assert.Equal(0f, UiManager.Instance!.hudGroup!.alpha);
        Runs.Ok("""{"command":"hud","enabled":true}""");
        Runs.Frames(2);
        Assert.Equal(1f, UiManager.Instance!.hudGroup!.alpha);

        // F7 toggles the coordinates label; the cell log names each cell the player enters.
        bool shown = Runs.State()["coordinatesVisible"]!.GetValue<bool>();
        Runs.Ok("""{"command":"key","action":"tap","key":"F7"}""");
        Runs.Frames(4);
        Assert.Equal(!shown, Runs.State()["coordinatesVisible"]!.GetValue<bool>());
        Runs.Ok("""{"command":"coordinates","enabled":true}""");
        Runs.Ok("""{"command":"cells","enabled":true}""");
        int from = Game.Log().Length;
        Runs.Ok("""{"command":"teleport","position":[60,12,60]}""");
        Runs.Frames(10);
        Assert.True(Runs.State()["coordinatesVisible"]!.GetValue<bool>());
        Assert.Matches(@"PositionLabel: me cell \(8,8\) h\d+ pos \(60, \d+, 60\)", Game.Log()[from..]);
        Runs.Ok("""{"command":"cells","enabled":false}""");
        Runs.Ok("""{"command":"heartbeat","enabled":true}""");
        from = Game.Log().Length;
        Runs.Frames(200);
        Assert.Contains("KillFloor: watch enemies=", Game.Log()[from..]);
        Runs.Ok("""{"command":"heartbeat","enabled":false}""");
        Runs.Ok("""{"command":"coordinates","enabled":false}""");
    }

    [Fact]
    public void DebugDumpsWriteAScreenshotAndReportShadersMaterialsObjectsWidgetsAndPalette()
    {
        Runs.Start(305);
        string shot = Path.Combine(Game.Root, $"shot-{Guid.NewGuid():N}.png");
        Runs.Ok(new JsonObject { ["command"] = "screenshot", ["path"] = shot }.ToJsonString());
        Runs.Frames(2);
        byte[] png = File.ReadAllBytes(shot);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal((1920, 1080), (BigEndian(png, 16), BigEndian(png, 20)));
        // A relative name lands in MEGABONK_EVIDENCE_DIR and never overwrites what is there.
        string evidence = Path.Combine(Game.Root, $"evidence-{Guid.NewGuid():N}");
        string? outer = Environment.GetEnvironmentVariable("MEGABONK_EVIDENCE_DIR");
        Environment.SetEnvironmentVariable("MEGABONK_EVIDENCE_DIR", evidence);
        try
        {
            Runs.Ok("""{"command":"screenshot","path":"frame.png"}""");
            Runs.Frames(2);
            Assert.True(File.Exists(Path.Combine(evidence, "frame.png")));
            var again = Game.Run("""{"command":"screenshot","path":"frame.png"}""");
            Assert.False(again["ok"]!.GetValue<bool>());
            Assert.Contains("already exists", again["error"]!.GetValue<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MEGABONK_EVIDENCE_DIR", outer);
        }

        // The shaders of the tiles' materials are among those the report finds in the scene.
        var materials = Runs.Ok("""{"command":"material-dump","object":"ForestTileFlat"}""");
        Assert.True(materials["renderers"]!.GetValue<int>() > 0, materials.ToJsonString());
        var shaders = Runs.Ok("""{"command":"shader-report"}""");
        Assert.True(shaders["found"]!["Standard"]!.GetValue<bool>());
        Assert.All(materials["shaders"]!.AsObject(), s => Assert.True(shaders["inScene"]!.AsObject().ContainsKey(s.Key), s.Key));
        Assert.NotEmpty(materials["shaders"]!.AsObject());
        var query = Runs.Ok("""{"command":"query-objects","type":"MyPlayer","fields":["name"]}""");
        Assert.Equal(1, query["count"]!.GetValue<int>());
        Assert.False(Game.Run("""{"command":"query-objects","type":"NoSuchType"}""")["ok"]!.GetValue<bool>());

        // The widgets exist only in the editor (or the open console).
        int from = Game.Log().Length;
        Runs.Ok("""{"command":"editor","enabled":true}""");
        string built = System.Text.RegularExpressions.Regex.Match(Game.Until(from, "EditorPalette: built"), @"EditorPalette: built (\d+) entries").Groups[1].Value;
        Runs.Frames(3);
        var widgets = Runs.Ok("""{"command":"ui-tree"}""")["widgets"]!.AsArray();
        Assert.Contains(widgets, w => w!["name"]!.GetValue<string>() == "Tool:Raise");
        // The palette lists every catalogue entry the editor built, as [id, name, category, map].
        var palette = Runs.Ok("""{"command":"palette"}""");
        Assert.Equal(int.Parse(built), palette["count"]!.GetValue<int>());
        Assert.Contains(palette["entries"]!.AsArray(), e => e![1]!.GetValue<string>() == "ForestTileFlat" && e[2]!.GetValue<string>() == "FlatTile");
        Runs.Ok("""{"command":"editor","enabled":false}""");
        Assert.False(Game.Run("""{"command":"ui-tree"}""")["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void PerfActionsMeasureSpawnAndSwitchTheProfilerSettings()
    {
        Runs.Start(306);
        Runs.Ok("""{"command":"perf","action":"start"}""");
        Runs.Frames(30);
        // The runtime hands its GC events to listeners on its own thread, a little later.
        GC.Collect();
        Thread.Sleep(500);
        Runs.Frames(2);
        var report = Runs.Ok("""{"command":"perf","action":"report"}""");
        Assert.True(report["frames"]!.GetValue<int>() >= 30, report.ToJsonString());
        // The probes time the game's methods, the ticks the plugin's own work, and GC is counted.
        Assert.True(Probe(report, "EnemyManager.Update")["calls"]!.GetValue<int>() >= 30, report.ToJsonString());
        Assert.True(Named(report["ticks"]!, "DevHarnessPoll")["calls"]!.GetValue<int>() >= 30, report.ToJsonString());
        Assert.True(report["gcCollections"]!.GetValue<int>() >= 1, report.ToJsonString());
        // A probe switched off stops counting in the next window.
        Runs.Ok("""{"command":"perf","action":"toggle","target":"EnemyManager.Update","enabled":false}""");
        Runs.Ok("""{"command":"perf","action":"start"}""");
        Runs.Frames(10);
        Assert.Equal(0, Probe(Runs.Ok("""{"command":"perf","action":"report"}"""), "EnemyManager.Update")["calls"]!.GetValue<int>());

        int before = EnemyManager.Instance!.numEnemies;
        Runs.Ok("""{"command":"perf","action":"spawn","count":8}""");
        Assert.Equal(before + 8, EnemyManager.Instance!.numEnemies);
        var census = Runs.Ok("""{"command":"perf","action":"census"}""")["census"]!.AsArray();
        Assert.Equal(EnemyManager.Instance!.numEnemies, census.Single(c => c!["name"]!.GetValue<string>() == "Enemy")!["live"]!.GetValue<int>());

        Runs.Ok("""{"command":"perf","action":"vsync","enabled":false}""");
        Assert.Equal(0, UnityEngine.QualitySettings.vSyncCount);
        Runs.Ok("""{"command":"perf","action":"render","enabled":false}""");
        Runs.Ok("""{"command":"perf","action":"physics","enabled":false}""");
        Runs.Ok("""{"command":"perf","action":"animation","enabled":false}""");
        Runs.Ok("""{"command":"perf","action":"health","hp":5000}""");
        Runs.Frames(2);
        Assert.Equal(5000, MyPlayer.Instance!.inventory!.playerHealth!.hp);
        // The enemies are undrawn, their bodies kinematic, their animation stopped.
        var enemies = UnityEngine.Object.FindObjectsOfType<Assets.Scripts.Actors.Enemies.Enemy>();
        Assert.NotEmpty(enemies);
        Assert.All(enemies, e => Assert.NotEmpty(e.GetComponentsInChildren<UnityEngine.Renderer>(true)));
        Assert.All(enemies, e => Assert.NotEmpty(e.GetComponentsInChildren<Assets.Scripts.Actors.Enemies.AnimatedMesh>(true)));
        Assert.All(enemies, e => Assert.All(e.GetComponentsInChildren<UnityEngine.Renderer>(true), r => Assert.False(r.enabled)));
        Assert.All(enemies, e => Assert.True(e.rb.isKinematic));
        Assert.All(enemies, e => Assert.All(e.GetComponentsInChildren<Assets.Scripts.Actors.Enemies.AnimatedMesh>(true), a => Assert.False(a.enabled)));

        Runs.Ok("""{"command":"perf","action":"vsync","enabled":true}""");
        Assert.Equal(1, UnityEngine.QualitySettings.vSyncCount);
        // Reset gives everything back.
        Runs.Ok("""{"command":"perf","action":"reset"}""");
        Assert.All(enemies, e => Assert.All(e.GetComponentsInChildren<UnityEngine.Renderer>(true), r => Assert.True(r.enabled)));
        Assert.All(enemies, e => Assert.False(e.rb.isKinematic));
        Assert.True(Probe(Runs.Ok("""{"command":"perf","action":"status"}"""), "EnemyManager.Update")["enabled"]!.GetValue<bool>());
        Assert.False(Game.Run("""{"command":"perf","action":"spawn","count":0}""")["ok"]!.GetValue<bool>());
    }

    private static JsonNode Probe(JsonObject report, string name) => Named(report["probes"]!, name);

    private static JsonNode Named(JsonNode list, string name) =>
        list.AsArray().Single(p => p!["name"]!.GetValue<string>() == name)!;

    private static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
}

/// <summary>Starting a custom run and reading the harness's answers, for the command tests.</summary>
internal static class Runs
{
    /// <summary>Loads a generated level with this seed by harness load-level, waits until the player
    /// is up, and leaves the editor so the run plays.</summary>
    public static string Start(int seed, string buildId = "", JsonObject? packs = null, JsonObject? kits = null)
    {
        var level = Play.Level(seed);
        level["gameBuildId"] = buildId;
        if (packs != null) level["packs"] = packs;
        if (kits != null) level["packKitVersions"] = kits;
        return Start($"cmd-{seed}", level);
    }

    /// <summary>Writes a Forest stage 0 tier 0 level, loads it by harness load-level, waits until the
    /// player is up and the editor is left; returns the log from this load's start on.</summary>
    public static string Start(string name, JsonObject level)
    {
        int from = Game.Log().Length;
        Ok(new JsonObject { ["command"] = "load-level", ["path"] = Play.Write(name, level) }.ToJsonString());
        // Anchored on this load's start, so a late line of an earlier run does not count.
        Game.Until(from, $"LevelLoader: starting map=Forest stage=0 tier=0 seed={level["seed"]}", "A_GenerationComplete");
        // The player leaves the spawn portal a while after generation; the harness load also asks
        // for editor re-entry once the run is up.
        for (int i = 0; i < 900 && MyPlayer.Instance?.started != true; i++) Frames(1);
        Assert.True(MyPlayer.Instance!.started);
        Frames(10);
        if (State()["editor"]!.GetValue<bool>()) Ok("""{"command":"editor","enabled":false}""");
        if (State()["frozen"]!.GetValue<bool>()) Ok("""{"command":"resume"}""");
        Frames(10);
        return Game.Log()[from..];
    }

    public static void Frames(int n) => Game.Frames(n);

    /// <summary>Runs a harness command that must succeed and returns its result (or an empty object).</summary>
    public static JsonObject Ok(string json)
    {
        var answer = Game.Run(json);
        Assert.True(answer["ok"]!.GetValue<bool>(), answer.ToJsonString());
        return answer["result"]?.AsObject() ?? new JsonObject();
    }

    public static JsonObject State() => Ok("""{"command":"state"}""");

    public static float[] Position() =>
        State()["player"]!["position"]!.AsArray().Select(v => v!.GetValue<float>()).ToArray();
}
