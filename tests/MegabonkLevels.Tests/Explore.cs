using System.Text.Json.Nodes;
using Xunit;

namespace MegabonkLevels.Tests;

public class ExploreTests
{
    [Fact]
    public void Explore()
    {
        if (Environment.GetEnvironmentVariable("TC_EXPLORE") != "1") return;
        var sb = new System.Text.StringBuilder();
        void R(string json) { sb.AppendLine(">> " + json); sb.AppendLine(Game.Run(json).ToJsonString()); }
        void C(string line) { sb.AppendLine("C> " + line); sb.AppendLine(Game.Console(line).ToJsonString()); }
        R("""{"command":"steam-ready"}""");
        Directory.CreateDirectory(Game.Levels);
        string path = Path.Combine(Game.Levels, "explore.mblevel.json");
        File.WriteAllText(path, """{"schemaVersion":4,"gameBuildId":"999","map":1,"stageIndex":0,"tier":0,"seed":5,"packs":{},"edits":[]}""");
        int from = Game.Log().Length;
        R(new JsonObject { ["command"] = "load-level", ["path"] = path }.ToJsonString());
        for (int i = 0; i < 600 && !Game.Log()[from..].Contains("StartupCover: player"); i++) Game.Frames(1);
        Game.Frames(30);
        R("""{"command":"state"}""");
        C("help");
        C("level.list");
        C("player.god on");
        R("""{"command":"damage","amount":50}""");
        C("player.god off");
        R("""{"command":"damage","amount":50}""");
        R("""{"command":"damage","amount":99}""");
        R("""{"command":"damage","amount":99,"nonlethal":false}""");
        R("""{"command":"state"}""");
        C("tp 10 5 10");
        C("player.add_item Key 2");
        C("player.fall_damage");
        C("run.freeze"); C("run.resume");
        C("time_scale 2"); C("time_scale");
        C("run.dismiss_levelup"); C("run.dismiss_offers");
        C("run.interact");
        C("enemies.kill all"); C("enemies.spawns off"); C("enemies.spawns on");
        C("camera.set 0 10 0 30 0 0"); C("camera.clear");
        C("ui.hud off"); C("ui.hud on"); C("ui.coordinates on");
        C("perf.status"); C("perf.report"); C("perf.census");
        C("debug.shader_report"); C("debug.query_objects MyPlayer name"); C("debug.ui_tree");
        C("debug.screenshot " + Path.Combine(Game.Root, "shot.png"));
        R("""{"command":"palette"}""");
        R("""{"command":"material-dump"}""");
        C("music.now");
        C("player.kill");
        Game.Frames(10);
        C("run.press_death_confirm");
        Game.Frames(10);
        C("run.press_summary_restart");
        Game.Frames(60);
        C("state");
        File.WriteAllText("/work/scratch/TEST-CONSOLE/explore.txt", sb.ToString() + "\n\n=== LOG ===\n" + Game.Log());
    }
}
