using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// Asset packs: a pack folder under UserData/LevelPacks with its
/// manifest, attachments and stand-in bundles gives palette entries and resolves bundle ids in a
/// level, a missing asset or pack gives a placeholder, and harness load-bundle. The plugin keeps a
/// pack loaded for the process, so each test has packs of its own names.
/// </summary>
public class PackTests
{
    [Fact]
    public void PackGivesPaletteEntriesAndALevelPlacingItsAssetsLoadsThem()
    {
        Pack("crates", Manifest("crates", "Crate", "Barrel", "Ghost"),
            ("crates", "GameObject Crate\nGameObject Barrel\nGameObject Stray\nAudioClip Theme"),
            ("attachments.json", """{"schema":"pack-attachments/1","assets":{"Crate":[{"name":"Lid","catalogId":"bundle:crates/Barrel","localTransform":{"position":{"x":0,"y":1,"z":0},"rotation":{"x":0,"y":0,"z":0},"scale":{"x":1,"y":1,"z":1}}}]}}"""));
        int from = Game.Log().Length;
        string log = Play.Load("pack-crates", Play.Level(6201,
            Place("bundle:crates/Crate", 30f), Place("bundle:crates/Ghost", 50f), Place("bundle:nopack/Rock", 70f)));

        Assert.Contains("Packs: loaded pack 'crates' with 3 prefab(s) and 1 clip(s).", log);
        Assert.Contains("LiveEdit: spawned 'bundle:crates/Crate' (prefab 'Crate')", log);
        // Its authoring material is moved onto the game's toon shader.
        var crate = GameObject.Find("Crate(Clone)")!;
        Assert.Equal(ShaderRemap.TargetShader, crate.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
        // An asset the manifest lists but the bundle lacks, and a pack that isn't installed, stand as placeholders.
        Assert.Contains("Packs: 'bundle:crates/Ghost': asset not found in its pack; using a placeholder.", log);
        Assert.Contains("LiveEdit: spawned 'bundle:crates/Ghost' (prefab 'Missing:bundle:crates/Ghost')", log);
        Assert.Contains("Packs: 'bundle:nopack/Rock': pack 'nopack' is not installed; using a placeholder.", log);
        Assert.Contains("LiveEdit: spawned 'bundle:nopack/Rock' (prefab 'Missing:bundle:nopack/Rock')", log);

        // The palette offers the manifest's assets that the bundle holds, as Pack entries.
        var pack = PackRows(Game.Run("""{"command":"palette"}"""), "crates");
        Assert.Equal(["bundle:crates/Barrel|Barrel|Pack", "bundle:crates/Crate|Crate|Pack"], pack);
        Assert.Contains("Packs: manifest of 'crates' lists 'Ghost' but its bundle does not hold it", Game.Log()[from..]);

        // Placed from the palette in the editor, the asset brings the attachments its pack gives it.
        Game.Run("""{"command":"editor","enabled":true}""");
        Game.Until(from, "EditorMode: entered");
        Game.Run("""{"command":"click-widget","name":"Tab:Packs"}""");
        Game.Frames(2);
        Game.Run("""{"command":"click-widget","name":"Palette:bundle:crates/Crate"}""");
        Game.Frames(2);
        Game.Run("""{"command":"mouse","action":"move","x":960,"y":540}""");
        Game.Frames(2);
        from = Game.Log().Length;
        Game.Run("""{"command":"mouse","action":"click"}""");
        string placed = Game.Until(from, "LiveEdit: spawned 'bundle:crates/Crate'");
        Assert.Matches(@"LiveEdit: attached 'Lid' as placement:\d+ to placement:\d+", placed);

        // Saved, the level records the version of each installed pack it places from.
        Assert.True(Game.Console("level.save pack-crates-saved")["result"]!["ok"]!.GetValue<bool>());
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Game.Levels, "pack-crates-saved.mblevel.json")))!;
        Assert.Equal("""{"crates":"1.0"}""", saved["packs"]!.ToJsonString());
    }

    [Fact]
    public void PackWithoutAUsableManifestListsEveryAssetOfItsBundlesAndABadAttachmentsFileOnlyDropsAttachments()
    {
        // The manifest names another folder: it is ignored, so every bundle's assets are offered;
        // files without an extension or with .bundle are bundles, others not.
        Pack("loose", Manifest("elsewhere", "Only"),
            ("a.bundle", "GameObject Post\nGameObject Fence"), ("b", "GameObject Gate"), ("notes.txt", "GameObject Sign"),
            ("attachments.json", """{"schema":"pack-attachments/2","assets":{}}"""));
        int from = Game.Log().Length;
        Play.Load("pack-loose", Play.Level(6202));
        var pack = PackRows(Game.Run("""{"command":"palette"}"""), "loose");
        Assert.Equal(["bundle:loose/Fence|Fence|Pack", "bundle:loose/Gate|Gate|Pack", "bundle:loose/Post|Post|Pack"], pack);
        string log = Game.Log()[from..];
        Assert.Contains("Packs: ignoring manifest for 'loose': manifest id 'elsewhere' does not match its pack folder 'loose'.", log);
        Assert.Contains("Packs: invalid attachments for 'loose': Expected pack-attachments/1 with an assets object.", log);
        Assert.Contains("Packs: loaded pack 'loose' with 3 prefab(s) and 0 clip(s).", log);
    }

    [Fact]
    public void LoadBundleReportsItsAssetsAndUnloadsThemAndRefusesWhatIsNoPrefabBundle()
    {
        string dir = Path.Combine(Game.Root, "bundles");
        Directory.CreateDirectory(dir);
        string props = Path.Combine(dir, "props");
        File.WriteAllText(props, "AudioClip Hum\nGameObject Lamp\nGameObject Desk\n");
        var result = Game.Run(LoadBundle(props));
        Assert.True(result["ok"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Equal("""["Hum:AudioClip","Lamp:GameObject","Desk:GameObject"]""", result["result"]!["assets"]!.ToJsonString());
        Assert.Equal("Lamp", result["result"]!["prefab"]!.GetValue<string>());
        // Unloaded again, so the same file loads a second time.
        Assert.True(Game.Run(LoadBundle(props))["ok"]!.GetValue<bool>());

        string sounds = Path.Combine(dir, "sounds");
        File.WriteAllText(sounds, "AudioClip Hum\n");
        AssertRefused(sounds, "holds no GameObject asset");
        // A refused bundle is unloaded too: a second try gets the same answer.
        AssertRefused(sounds, "holds no GameObject asset");
        string text = Path.Combine(dir, "readme");
        File.WriteAllText(text, "not a bundle\n");
        AssertRefused(text, "no AssetBundle loaded from");
        AssertRefused(Path.Combine(dir, "absent"), "no AssetBundle loaded from");
    }

    // --- helpers ---

    private static void AssertRefused(string path, string error)
    {
        var result = Game.Run(LoadBundle(path));
        Assert.False(result["ok"]!.GetValue<bool>());
        Assert.Contains(error, result["error"]!.GetValue<string>());
    }

    private static string LoadBundle(string path) => new JsonObject { ["command"] = "load-bundle", ["path"] = path }.ToJsonString();

    /// <summary>The palette's rows of one pack as "id|name|category".</summary>
    private static string[] PackRows(JsonObject palette, string pack) =>
        palette["result"]!["entries"]!.AsArray()
            .Select(row => $"{row![0]}|{row[1]}|{row[2]}")
            .Where(row => row.StartsWith($"bundle:{pack}/", StringComparison.Ordinal))
            .ToArray();

    private static JsonObject Manifest(string id, params string[] assets) => new()
    {
        ["id"] = id, ["name"] = id, ["author"] = "tests", ["version"] = "1.0",
        ["assets"] = new JsonArray(assets.Select(a => (JsonNode)a).ToArray()),
    };

    /// <summary>Writes UserData/LevelPacks/&lt;name&gt;/ with its manifest and files.</summary>
    private static void Pack(string name, JsonObject manifest, params (string File, string Text)[] files)
    {
        string dir = Path.Combine(Game.Root, "UserData", "LevelPacks", name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest.ToJsonString());
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(dir, file), text);
    }

    internal static JsonObject Place(string catalogId, float x) => new()
    {
        ["opType"] = "object.place", ["target"] = "",
        ["payload"] = new JsonObject
        {
            ["catalogId"] = catalogId,
            ["position"] = new JsonObject { ["x"] = x, ["y"] = 5f, ["z"] = -30f },
            ["rotation"] = new JsonObject { ["x"] = 0f, ["y"] = 0f, ["z"] = 0f },
            ["scale"] = new JsonObject { ["x"] = 1f, ["y"] = 1f, ["z"] = 1f },
        }.ToJsonString(),
    };
}

/// <summary>Level files and loads for the tests.</summary>
internal static class Play
{
    public static JsonObject Edit(string opType, string payload) =>
        new() { ["opType"] = opType, ["target"] = "", ["payload"] = payload };

    public static JsonObject Level(int seed, params JsonObject[] edits) => new()
    {
        ["schemaVersion"] = LevelFile.CurrentSchemaVersion, ["gameBuildId"] = "", ["map"] = 1, ["stageIndex"] = 0, ["tier"] = 0, ["seed"] = seed,
        ["packs"] = new JsonObject(), ["edits"] = new JsonArray(edits.Select(e => (JsonNode)e).ToArray()),
    };

    public static string Write(string name, JsonObject level)
    {
        Directory.CreateDirectory(Game.Levels);
        string path = Path.Combine(Game.Levels, name + ".mblevel.json");
        File.WriteAllText(path, level.ToJsonString());
        return path;
    }

    /// <summary>Writes and loads a level by harness load-level; returns the log until its generation and a few frames on.</summary>
    public static string Load(string name, JsonObject level)
    {
        int from = Game.Log().Length;
        var result = Game.Run(new JsonObject { ["command"] = "load-level", ["path"] = Write(name, level) }.ToJsonString());
        Assert.True(result["ok"]!.GetValue<bool>(), result.ToJsonString());
        Game.Until(from, $"tier={level["tier"]} seed={level["seed"]}", "A_GenerationComplete");
        Game.Frames(10);
        return Game.Log()[from..];
    }
}
