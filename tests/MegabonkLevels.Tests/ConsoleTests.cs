/*
 * Drives the console through harness key and type commands, then reads what it shows from the
 * TextMeshPro labels under the MegabonkLevelsConsole object. Other tests send a line straight
 * through Game.Console and check its printed lines and ok flag. The tests share one running game,
 * the static ConsoleOverlay.Open flag, god mode and the MEGABONK_DEV variable, so most restore
 * what they changed in a finally block. Key and Type wait a set number of frames after each
 * command so that the assertions read the settled state.
 */
using System.Text.Json.Nodes;
using TMPro;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// The in-game console: opened by an injected backquote, fed by injected
/// typing, keys and the wheel as a user would; its verbs reach their handlers, dev verbs need
/// MEGABONK_DEV, and what it shows persists in UserData/console_log.jsonl.
/// </summary>
public class ConsoleTests
{
    [Fact]
    public void BackquoteOpensTheConsoleAndATypedLineRunsOnEnter()
    {
        Runs.Start(400);
        // God mode is switched off first, so the check before Enter shows that typing alone does
        // not run the line.
        Runs.Ok("""{"command":"vulnerable"}""");
        try
        {
            // Anchored here so that an older "Console: opened" line in the log does not satisfy
            // the check.
            int from = Game.Log().Length;
            OpenConsole();
            Assert.Contains("Console: opened", Game.Log()[from..]);
            // The open console holds the live run.
            Assert.True(Runs.State()["frozen"]!.GetValue<bool>());

            // Type waits text.Length + 3 frames, here 13 + 3 = 16, so the field holds the whole
            // line before it is read.
            Type("player.god on");
            Assert.Equal("player.god on", InputText());
            Assert.False(Runs.State()["invulnerable"]!.GetValue<bool>());
            // A typed newline acts as Enter: the line runs, the field empties and the scrollback
            // echoes it after "> ".
            Type("\n");
            Assert.True(Runs.State()["invulnerable"]!.GetValue<bool>());
            Assert.Equal("", InputText());
            Assert.Contains("> player.god on", ScrollLines());

            // Tapped directly rather than through CloseConsole, so the test shows that the key
            // itself closes the console and unfreezes the run.
            Key("BackQuote");
            Assert.False(ConsoleOverlay.Open);
            Assert.Contains("Console: closed", Game.Log()[from..]);
            Assert.False(Runs.State()["frozen"]!.GetValue<bool>());
        }
        finally
        {
            // Taps only if the console is still open, so after a passing run it does nothing, and
            // after a failed assertion it closes the console for the next test.
            CloseConsole();
            Runs.Ok("""{"command":"vulnerable"}""");
        }
    }

    [Fact]
    public void HelpTabHistoryFinderAndScrollbackWorkAndPersistInTheConsoleLog()
    {
        string store = Path.Combine(Game.Root, "UserData", "console_log.jsonl");
        try
        {
            OpenConsole();
            // Tab completes the verb; Enter prints help, one row per verb.
            Type("hel");
            Key("Tab");
            Assert.Equal("help ", InputText());
            Type("\n");
            // Help prints one row per verb, so a row for music.now must be among the shown lines.
            Assert.Contains(ScrollLines(), l => l.StartsWith("music.now"));
            Type("level.list\n");

            // Up walks back through the history.
            Key("UpArrow");
            Assert.Equal("level.list", InputText());
            Key("UpArrow");
            // TrimEnd allows for the trailing space that Tab completion left on "help ".
            Assert.Equal("help", InputText().TrimEnd());
            // Ctrl+U empties the field, so the search below starts from a blank line.
            Key("U", "LeftControl");
            Assert.Equal("", InputText());

            // Ctrl+R finds an earlier line by a fuzzy query; Enter takes it into the field.
            Key("R", "LeftControl");
            Type("hlp");
            // Rows can carry rich-text tags, so everything between angle brackets is stripped
            // before the echoed "> help" is looked for.
            Assert.Contains("> help", ScrollLines().Select(l => System.Text.RegularExpressions.Regex.Replace(l, "<[^>]+>", "")));
            Type("\n");
            Assert.Equal("help", InputText().TrimEnd());
            Key("U", "LeftControl");

            // PageUp and the wheel over the panel scroll back; PageDown returns.
            string[] bottom = ScrollLines();
            Key("PageUp");
            string[] paged = ScrollLines();
            Assert.NotEqual(bottom, paged);
            Key("PageDown");
            Assert.Equal(bottom, ScrollLines());
            // After PageDown the view is back at the bottom, so any change seen now comes from the
            // wheel alone.
            Runs.Ok("""{"command":"mouse","action":"scroll","x":960,"y":1000,"delta":1}""");
            Game.Frames(3);
            Assert.NotEqual(bottom, ScrollLines());
        }
        finally
        {
            CloseConsole();
        }

        // Read after closing; each line of the file is one JSON object whose k is "in" or "out"
        // and whose v is the text. The whole file is read, so entries written by earlier sessions
        // also match.
        var entries = File.ReadAllLines(store).Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
        Assert.Contains(entries, e => e["k"]!.GetValue<string>() == "in" && e["v"]!.GetValue<string>() == "help");
        Assert.Contains(entries, e => e["k"]!.GetValue<string>() == "in" && e["v"]!.GetValue<string>() == "level.list");
        Assert.Contains(entries, e => e["k"]!.GetValue<string>() == "out" && e["v"]!.GetValue<string>().StartsWith("player.god, tgm"));
    }

    [Fact]
    public void DevVerbsAreRefusedWithoutMegabonkDev()
    {
        // God mode is off beforehand, so "invulnerable" staying false shows that the gate refused
        // the line.
        Runs.Ok("""{"command":"vulnerable"}""");
        // Setting the variable to null removes it for this process.
        Environment.SetEnvironmentVariable("MEGABONK_DEV", null);
        try
        {
            var refused = Game.Console("player.god on")["result"]!.AsObject();
            Assert.False(refused["ok"]!.GetValue<bool>());
            Assert.Contains(ConsoleCommandRegistry.GatedReply, refused["lines"]!.ToJsonString());
            Assert.False(Runs.State()["invulnerable"]!.GetValue<bool>());
            // Help leaves the dev verbs out; ungated verbs still run.
            Assert.DoesNotContain("player.god", Game.Console("help")["result"]!["lines"]!.ToJsonString());
            Assert.True(Game.Console("level.list")["result"]!["ok"]!.GetValue<bool>());
        }
        finally
        {
            // Set back to "1" so that the dev verbs the other tests use still run.
            Environment.SetEnvironmentVariable("MEGABONK_DEV", "1");
        }
        // The same line now succeeds, which shows that the variable alone caused the refusal.
        Assert.True(Game.Console("player.god on")["result"]!["ok"]!.GetValue<bool>());
        Assert.True(Runs.State()["invulnerable"]!.GetValue<bool>());
        Runs.Ok("""{"command":"vulnerable"}""");
    }

    [Fact]
    public void AConsoleLineOfEachVerbGroupReachesItsHandler()
    {
        // The level is written under the name cmd-401, which is why level.list is expected to show
        // cmd-401.mblevel.json.
        Runs.Start(401);
        try
        {
            Assert.Contains("\"levelLoaded\":true", Line("state"));
            Assert.Contains("cmd-401.mblevel.json", Line("level.list"));
            Line("player.god on");
            Assert.True(Runs.State()["invulnerable"]!.GetValue<bool>());
            Line("tp 20 12 20");
            Assert.Equal(20f, Runs.Position()[0], 0.5f);
            Line("enemies.spawns off");
            Assert.True(Runs.State()["spawnsOff"]!.GetValue<bool>());
            Line("run.freeze");
            Assert.True(Runs.State()["frozen"]!.GetValue<bool>());
            Line("run.resume");
            // Position 1, 50, 2 and rotation 30, 0, 0; only the height of 50 is checked.
            Line("camera.set 1 50 2 30 0 0");
            Game.Frames(2);
            Assert.Equal(50f, UnityEngine.Camera.main!.transform.position.y, 0.01f);
            Line("camera.clear");
            Line("ui.hud off");
            Game.Frames(2);
            Assert.Equal(0f, UiManager.Instance!.hudGroup!.alpha);
            Line("ui.hud on");
            // With a value the time scale is held; without one it is released.
            Assert.Contains("\"held\":true", Line("time_scale 2"));
            Assert.Contains("\"held\":false", Line("time_scale"));
            Assert.Contains("\"frames\":", Line("perf.report"));
            Assert.Contains("\"count\":1", Line("debug.query_objects MyPlayer name"));
            Assert.Contains("no custom playlist", Line("music.now"));
            Line("editor on");
            Assert.True(Runs.State()["editor"]!.GetValue<bool>());
            Line("editor off");
            Assert.False(Runs.State()["editor"]!.GetValue<bool>());
            // A typo names the verbs it is close to.
            var typo = Game.Console("stae")["result"]!.AsObject();
            Assert.False(typo["ok"]!.GetValue<bool>());
            Assert.Contains("did you mean state", typo["lines"]!.ToJsonString());
        }
        finally
        {
            // Runs even if an assertion fails, undoing god mode, spawns off, the freeze, the held
            // camera and the hidden HUD.
            Runs.Ok("""{"command":"vulnerable"}""");
            Runs.Ok("""{"command":"spawns","enabled":true}""");
            Runs.Ok("""{"command":"resume"}""");
            Runs.Ok("""{"command":"camera-clear"}""");
            Runs.Ok("""{"command":"hud","enabled":true}""");
        }
    }

    /// <summary>Runs a console line that must succeed; returns what it printed after the echo.</summary>
    private static string Line(string line)
    {
        var result = Game.Console(line)["result"]!.AsObject();
        Assert.True(result["ok"]!.GetValue<bool>(), line + ": " + result.ToJsonString());
        // The first printed line is the echo of the input, so Skip(1) returns only the verb's own
        // output.
        return string.Join("\n", result["lines"]!.AsArray().Skip(1).Select(l => l!.GetValue<string>()));
    }

    private static void OpenConsole()
    {
        // Taps only when the console is closed, because the same key would otherwise close it.
        if (!ConsoleOverlay.Open) Key("BackQuote");
        Assert.True(ConsoleOverlay.Open);
    }

    private static void CloseConsole()
    {
        if (ConsoleOverlay.Open) Key("BackQuote");
        Assert.False(ConsoleOverlay.Open);
    }

    private static void Key(string key, params string[] modifiers)
    {
        var command = new JsonObject { ["command"] = "key", ["action"] = "tap", ["key"] = key };
        // Each modifier name becomes a JsonNode through its implicit conversion from string.
        if (modifiers.Length > 0) command["modifiers"] = new JsonArray(modifiers.Select(m => (JsonNode)m).ToArray());
        Runs.Ok(command.ToJsonString());
        // Chords get 6 frames instead of 4, leaving time for the extra modifier keys to be pressed
        // and released.
        Game.Frames(modifiers.Length > 0 ? 6 : 4);
    }

    /// <summary>Types the text by harness type, one character a frame, and lets it land.</summary>
    private static void Type(string text)
    {
        Runs.Ok(new JsonObject { ["command"] = "type", ["text"] = text }.ToJsonString());
        Game.Frames(text.Length + 3);
    }

    /// <summary>
    /// The true argument includes inactive labels, so rows that are hidden at the moment are still
    /// found.
    /// </summary>
    private static IEnumerable<TextMeshProUGUI> Labels() =>
        UnityEngine.GameObject.Find("MegabonkLevelsConsole")!.GetComponentsInChildren<TextMeshProUGUI>(true);

    /// <summary>What the console's input line shows.</summary>
    private static string InputText() =>
        Labels().Single(l => l.gameObject.name == "Text" && l.transform.parent!.name == "Input").text ?? "";

    /// <summary>The scrollback rows as shown, top to bottom.</summary>
    private static string[] ScrollLines() =>
        Labels().Where(l => l.gameObject.name.StartsWith("Line"))
            .OrderBy(l => int.Parse(l.gameObject.name[4..])).Select(l => l.text ?? "").ToArray();
}
