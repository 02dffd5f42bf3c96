using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Assets.Scripts.Managers;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// Level files: loads through the harness, the console and F6,
/// from-scratch grids, new-level and editor New, save, list and in-place load, size refusal,
/// migration and validation, seeds and the generation hash line. Each test writes its own level
/// files and reads the log from where it began. A load reaches its generation in about 30 frames
/// and the player's placement at the level start in about 120 (the spawn portal's pace).
/// </summary>
public class LevelTests
{
    [Fact]
    public void GeneratedLevelLoadsWithItsSeedForcedAndItsEditsAppliedAfterGeneration()
    {
        string path = Play.Write("gen-seeded", Generated(4242, title: "Seeded Woods", playerStart: [40f, 12f, -40f],
            edits: [Play.Edit("tile.setHeight", """{"x":6,"z":6,"height":2}""")]));
        string log = Load(path, "StartupCover: player");

        Assert.Contains("SeedForcePatch mode -> LevelSeed (levelSeed=4242)", log);
        Assert.Contains("LevelLoader: starting map=Forest stage=0 tier=0 seed=4242", log);
        int generated = log.IndexOf("A_GenerationComplete: map=Forest mapType=0", StringComparison.Ordinal);
        Assert.True(generated >= 0, log);
        Assert.Contains("debugSeed=4242 ", log[generated..]);
        // The generation diagnostics: scene transition, navmesh build and the tile grid's shape.
        Assert.Contains("SceneTransitionProbe: MapController.StartNewMap map=Forest", log);
        Assert.Contains("SceneTransitionProbe: LoadingScreen.LoadInstant", log);
        Assert.Contains("NavMesh: BuildNavMesh() called", log);
        Assert.Contains("GridShape: MapParameters size=13 scale=2 tileWidth=20", log);
        // The edit is replayed on the generated tiles, after generation.
        int edited = log.IndexOf("LiveEdit: tile (6,6) height", StringComparison.Ordinal);
        Assert.True(edited > generated, log);
        Assert.Contains("LiveEdit: applied 1 edit(s)", log);
        // The title shows in the run's HUD, and the player stands at the level's start.
        Assert.Equal("Seeded Woods", UnityEngine.Object.FindObjectOfType<MapTitle>()!.t_title.text);
        var position = State()["player"]!["position"]!.AsArray().Select(v => v!.GetValue<float>()).ToArray();
        Assert.Equal(40f, position[0], 0.01f);
        Assert.Equal(-40f, position[2], 0.01f);
    }

    [Fact]
    public void ConsoleLoadAppliesItsOverridesAndTheGenerationHashFollowsTheSeed()
    {
        Play.Write("console-gen", Generated(11));
        string first = ConsoleLoad("level.load console-gen map 8 stage 1 tier 2 seed 99");
        Assert.Contains("LevelLoader: starting map=Graveyard stage=1 tier=2 seed=99", first);
        string hash = Hash(first, "Graveyard", 99);
        // The same seed builds the same map; another seed another one.
        Assert.Equal(hash, Hash(ConsoleLoad("level.load console-gen map 8 stage 1 tier 2 seed 99"), "Graveyard", 99));
        Assert.NotEqual(hash, Hash(ConsoleLoad("level.load console-gen map 8 stage 1 tier 2 seed 100"), "Graveyard", 100));
    }

    [Fact]
    public void F6LoadsTheTestLevelBesideThePlugin()
    {
        int from = Game.Log().Length;
        Game.Run("""{"command":"key","action":"tap","key":"F6"}""");
        string log = Game.Until(from, "A_GenerationComplete");
        Assert.Contains("LevelLoader: starting map=Forest stage=0 tier=0 seed=1", log);
    }

    [Fact]
    public void FromScratchLevelLoadsWithItsGridsTilesSpawnAndBossSpawner()
    {
        var level = Scratch(5, 5);
        level["bossSpawner"]!["hiddenChildren"] = new JsonArray("BossSpawner_Model");
        string log = Load(Play.Write("scratch-load", level), "StartupCover: player");

        // The 5x5 grid is centred in Forest stage 0's 13x13 tile grid, in place of its own layout.
        Assert.Contains("FromScratch: built 25 tile(s) of the 5x5 grid at (4,4) in the 13x13 tile grid", log);
        Assert.Matches(@"A_GenerationComplete: map=Forest mapType=0 mapSeed=-?\d+ debugSeed=7 tiles=25 flatTiles=24 ", log);
        // Each cell stands at its height (8 units a level) in its generator cell; none outside the grid.
        var tiles = UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.proceduralTiles;
        Assert.Equal(8f, tiles[8][6].transform.position.y, 0.01f);
        Assert.Equal(0f, tiles[4][6].transform.position.y, 0.01f);
        Assert.Null(tiles[3][6]);
        Assert.Contains("FromScratch: placed 'SpawnPlatform(Clone)' at (40.00, 0.08, -40.00)", log);
        Assert.Contains("FromScratch: placed 'BossSpawner(Clone)' at (80.00, 0.00, 40.00) euler (-0.00, 90.00, 0.00)", log);
        Assert.Contains("LiveEdit: hid child 'BossSpawner_Model' of 'BossSpawner(Clone)'", log);
        var spawner = UnityEngine.Object.FindObjectOfType<InteractableBossSpawner>()!;
        Assert.Equal(2f, spawner.transform.localScale.y, 0.001f);
        var position = State()["player"]!["position"]!.AsArray().Select(v => v!.GetValue<float>()).ToArray();
        Assert.Equal(40f, position[0], 0.01f);
        Assert.Equal(-40f, position[2], 0.01f);

        // A restart of the run builds the same grid again.
        int from = Game.Log().Length;
        Game.Run("""{"command":"restart-run"}""");
        string restarted = Game.Until(from, "A_GenerationComplete");
        Assert.Contains("FromScratch: built 25 tile(s) of the 5x5 grid at (4,4)", restarted);
        Assert.Equal(Hash(log, "Forest", 7), Hash(restarted, "Forest", 7));
    }

    [Fact]
    public void FromScratchLevelOnATerrainMapKeepsTheMapsTerrainWithAWarning()
    {
        var level = Scratch(5, 5);
        level["map"] = (int)EMap.Desert;
        string log = Load(Play.Write("scratch-desert", level), "A_GenerationComplete");
        Assert.Contains("FromScratch: the map has no tile grid; a from-scratch level needs a tile map, its own terrain stays", log);
        Assert.DoesNotContain("FromScratch: built", log);
    }

    [Fact]
    public void NewLevelWritesABlankFromScratchFileAndStartsItInTheEditor()
    {
        int from = Game.Log().Length;
        var result = Game.Run("""{"command":"new-level","level":"fresh plain","map":1,"size":5}""");
        Assert.True(result["ok"]!.GetValue<bool>(), result.ToJsonString());
        string path = result["result"]!["path"]!.GetValue<string>();
        var written = LevelFileSerializer.DeserializeWithMigration(File.ReadAllText(path));
        Assert.True(written.IsFromScratch);
        Assert.Equal((5, 5, 25), (written.Grid!.Value.Width, written.Grid.Value.Depth, written.Grid.Value.Cells.Count));
        Assert.Contains(Path.GetFileName(path), Game.Run("""{"command":"list-levels"}""")["result"]!["levels"]!.ToJsonString());

        string log = Game.Until(from, "EditorMode: entered");
        Assert.Contains("FromScratch: built 25 tile(s) of the 5x5 grid", log);
        Assert.True(State()["editor"]!.GetValue<bool>());

        // A name already taken is refused, and the file is left as it was.
        string before = File.ReadAllText(path);
        var again = Game.Run("""{"command":"new-level","level":"fresh plain","map":1,"size":7}""");
        Assert.False(again["ok"]!.GetValue<bool>());
        Assert.Contains("already exists", again["error"]!.GetValue<string>());
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void EditorNewStartsABlankLevelOnTheCurrentStageAndIsRefusedOverUnsavedEdits()
    {
        var level = Generated(21);
        level["map"] = (int)EMap.Graveyard;
        level["stageIndex"] = 1;
        Load(Play.Write("editor-new-base", level), "EditorMode: entered");
        int from = Game.Log().Length;
        Game.Run("""{"command":"click-widget","name":"New"}""");
        string log = Game.Until(from, "EditorMode: entered");
        Assert.Matches(@"NewLevel: wrote untitled-\d+\.mblevel\.json \(7x7 Graveyard stage 1 tier 0\) and started it", log);
        Assert.Contains("FromScratch: built 49 tile(s) of the 7x7 grid", log);

        // With an unsaved raise, New writes nothing.
        Game.Run("""{"command":"key","action":"tap","key":"Alpha1"}""");
        Game.Run("""{"command":"mouse","action":"move","x":960,"y":540}""");
        Game.Frames(2);
        Game.Run("""{"command":"mouse","action":"click"}""");
        Game.Frames(2);
        Assert.True(State()["edits"]!["dirty"]!.GetValue<bool>());
        int files = Directory.GetFiles(Game.Levels).Length;
        from = Game.Log().Length;
        Game.Run("""{"command":"click-widget","name":"New"}""");
        Game.Frames(30);
        Assert.DoesNotContain("NewLevel: wrote", Game.Log()[from..]);
        Assert.Equal(files, Directory.GetFiles(Game.Levels).Length);
    }

    [Fact]
    public void SaveOfAFromScratchRunFoldsItsTilesBackIntoTheGridAndLoadsBackToTheSameGrid()
    {
        var level = Scratch(5, 5);
        string log = Load(Play.Write("scratch-save", level), "StartupCover: player");
        Assert.Contains("FromScratch: built 25 tile(s)", log);
        // Raise the cell under the screen's centre with the editor's Raise tool (hotkey 1).
        Game.Run("""{"command":"key","action":"tap","key":"Alpha1"}""");
        Game.Run("""{"command":"mouse","action":"move","x":960,"y":540}""");
        Game.Frames(2);
        int from = Game.Log().Length;
        Game.Run("""{"command":"mouse","action":"click"}""");
        var raised = Regex.Match(Game.Until(from, "EditorTileTools: Raise"), @"EditorTileTools: Raise \((\d+),(\d+)\)");
        Assert.True(raised.Success);

        var saved = Game.Console("level.save scratch-saved");
        Assert.True(saved["result"]!["ok"]!.GetValue<bool>(), saved.ToJsonString());
        string savedPath = Path.Combine(Game.Levels, "scratch-saved.mblevel.json");
        var file = LevelFileSerializer.DeserializeWithMigration(File.ReadAllText(savedPath));
        // The raise is folded into the grid (generator cell minus the grid's offset (4,4)), not kept as a tile edit.
        int x = int.Parse(raised.Groups[1].Value) - 4, z = int.Parse(raised.Groups[2].Value) - 4;
        var cell = level["grid"]!["cells"]!.AsArray().Single(c => (int)c!["x"]! == x && (int)c!["z"]! == z)!;
        cell["height"] = (int)cell["height"]! + 1;
        var expected = LevelFileSerializer.DeserializeWithMigration(level.ToJsonString()).Grid!.Value;
        Assert.True(file.IsFromScratch);
        Assert.Equal((expected.Width, expected.Depth), (file.Grid!.Value.Width, file.Grid.Value.Depth));
        Assert.Equal(expected.Cells.OrderBy(c => (c.X, c.Z)), file.Grid.Value.Cells.OrderBy(c => (c.X, c.Z)));
        Assert.Empty(file.Edits);
        Assert.Contains("scratch-saved.mblevel.json", Game.Console("level.list")["result"]!["lines"]!.ToJsonString());

        // Loaded back, the saved file builds the same tiles as a hand-written level of that grid.
        string reloaded = Hash(Load(savedPath, "A_GenerationComplete"), "Forest", 7);
        Assert.Equal(Hash(Load(Play.Write("scratch-expected", level), "A_GenerationComplete"), "Forest", 7), reloaded);
    }

    [Fact]
    public void EditorLoadOfAFileOfTheSameRunResetsItsTilesInPlaceAndAppliesTheFilesEdits()
    {
        string log = Load(Play.Write("inplace-a", Generated(77, edits: [Play.Edit("tile.remove", """{"x":5,"z":5}""")])), "EditorMode: entered");
        Assert.Contains("LiveEdit: removed tile (5,5)", log);
        Play.Write("inplace-b", Generated(77, edits: [Play.Edit("tile.setHeight", """{"x":7,"z":7,"height":2}""")]));

        int from = Game.Log().Length;
        var loaded = Game.Console("level.load inplace-b");
        Assert.True(loaded["result"]!["ok"]!.GetValue<bool>(), loaded.ToJsonString());
        log = Game.Until(from, "LiveEdit: in-place load applied");
        Assert.Contains("LiveEdit: in-place load applied 1 edit(s) after baseline reset", log);
        // The tile the first file removed is rebuilt from the generation, then the second file's edit applies.
        Assert.Matches(@"LiveEdit: \w+ at \(5,5\)", log);
        Assert.Contains("LiveEdit: tile (7,7) height", log);
        Assert.DoesNotContain("A_GenerationComplete", log);
    }

    [Fact]
    public void GridThatCannotBeCentredOnTheStagesTileGridIsRefusedWithItsReason()
    {
        // Larger than Forest stage 0's 13 by 13 tile grid: the load is refused and nothing starts.
        string log = Load(Play.Write("scratch-huge", Scratch(15, 15)), "LevelLoader: load refused");
        Assert.Contains("LevelLoader: load refused: the 15 by 15 grid does not fit the stage's 13 by 13 tile grid", log);
        Assert.DoesNotContain("LevelLoader: starting", log);

        // An even grid on the odd tile grid would sit half a cell off the positions the level gives
        // (its boss spawner over the grid's edge): new-level refuses it before writing a file.
        int files = Directory.GetFiles(Game.Levels).Length;
        var made = Game.Run("""{"command":"new-level","level":"even","map":1,"size":4}""");
        Assert.False(made["ok"]!.GetValue<bool>());
        Assert.Contains("the 4 by 4 grid cannot be centred on the stage's 13 by 13 tile grid", made["error"]!.GetValue<string>());
        Assert.Equal(files, Directory.GetFiles(Game.Levels).Length);
    }

    [Fact]
    public void OldSchemaIsMigratedAndMisshapenLevelsAreRefusedWithTheirReason()
    {
        var old = Generated(31);
        old["schemaVersion"] = 1;
        old.Remove("packs");
        Assert.Contains("LevelLoader: starting map=Forest stage=0 tier=0 seed=31", Load(Play.Write("schema-one", old), "A_GenerationComplete"));

        var gridOnGenerated = Generated(32);
        gridOnGenerated["grid"] = Scratch(3, 3)["grid"]!.DeepClone();
        AssertRefused(Play.Write("bad-grid", gridOnGenerated), "cannot have a grid");
        var tileOpOnScratch = Scratch(5, 5);
        tileOpOnScratch["edits"] = new JsonArray(Play.Edit("tile.setHeight", """{"x":1,"z":1,"height":2}"""));
        AssertRefused(Play.Write("bad-tile-op", tileOpOnScratch), "cannot have the tile edit 'tile.setHeight'");
    }

    [Fact]
    public void F9CyclesTheSeedModeAndAForcedModeSeedsTheNextGeneration()
    {
        Load(Play.Write("f9-base", Generated(5)), "A_GenerationComplete");
        int from = Game.Log().Length;
        // From the level's own seed mode F9 drops to Off, then forces the fixed debug seed.
        Game.Run("""{"command":"key","action":"tap","key":"F9"}""");
        Game.Run("""{"command":"key","action":"tap","key":"F9"}""");
        Game.Run("""{"command":"restart-run"}""");
        string log = Game.Until(from, "A_GenerationComplete");
        Assert.Contains("SeedForcePatch mode -> Off (fixedSeed=20261007)", log);
        Assert.Contains("SeedForcePatch mode -> DebugSeed (fixedSeed=20261007)", log);
        Assert.Contains("debugSeed=20261007 ", log);

        from = Game.Log().Length;
        Game.Run("""{"command":"key","action":"tap","key":"F9"}""");
        Game.Run("""{"command":"restart-run"}""");
        log = Game.Until(from, "A_GenerationComplete");
        Assert.Contains("SeedForcePatch mode -> MapSeedOnly (fixedSeed=20261007)", log);
        Assert.Contains("mapSeed=20261007 ", log);
        from = Game.Log().Length;
        Game.Run("""{"command":"key","action":"tap","key":"F9"}""");
        Assert.Contains("SeedForcePatch mode -> Off (fixedSeed=20261007)", Game.Until(from, "SeedForcePatch mode"));
    }

    [Fact]
    public void DevTerrainSeedMeasurementPinsTheLevelSeedAndReadsTheSameHeightMapForIt()
    {
        var level = Generated(555);
        level["map"] = (int)EMap.Desert;
        string path = Play.Write("terrain-seed", level);
        Environment.SetEnvironmentVariable("MEGABONK_DEV_TERRAIN_SEED", "1");
        try
        {
            string first = Load(path, "A_GenerationComplete");
            Assert.Contains("TerrainSeed: pinned seed=555 ", first);
            // The height map is copied out of its native array (TerrainGrid) and checked cell by cell.
            var heightMap = new Regex(@"TerrainSeed: heightMap hash=(\w+) cells=1681 read=cells@");
            Assert.Matches(heightMap, first);
            Assert.Equal(heightMap.Match(first).Groups[1].Value, heightMap.Match(Load(path, "A_GenerationComplete")).Groups[1].Value);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MEGABONK_DEV_TERRAIN_SEED", null);
        }
    }

    // --- helpers ---

    private static JsonObject Generated(int seed, string? title = null, float[]? playerStart = null, JsonObject[]? edits = null)
    {
        var level = Play.Level(seed, edits ?? []);
        if (title != null) level["title"] = title;
        if (playerStart != null) level["playerStart"] = new JsonArray(playerStart.Select(v => (JsonNode)v).ToArray());
        return level;
    }

    /// <summary>A from-scratch level: flat but for a raised, north-sloped cell (1,3) and a raised row x=4;
    /// spawn over cell (3,1), boss spawner over (4,3), turned, scaled.</summary>
    private static JsonObject Scratch(int width, int depth)
    {
        var cells = new JsonArray();
        for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                var cell = new JsonObject { ["x"] = x, ["z"] = z, ["height"] = x == 4 ? 1 : 0 };
                if (x == 1 && z == 3) { cell["height"] = 2; cell["slope"] = "north"; }
                cells.Add(cell);
            }
        return new JsonObject
        {
            ["schemaVersion"] = LevelFile.CurrentSchemaVersion, ["gameBuildId"] = "", ["map"] = 1, ["stageIndex"] = 0, ["tier"] = 0, ["seed"] = 7,
            ["packs"] = new JsonObject(), ["edits"] = new JsonArray(), ["baseline"] = "none",
            ["grid"] = new JsonObject { ["width"] = width, ["depth"] = depth, ["cells"] = cells },
            ["spawn"] = new JsonObject { ["position"] = new JsonArray(40f, 2f, -40f), ["rotation"] = new JsonArray(0f, 0f, 0f) },
            ["bossSpawner"] = new JsonObject
            {
                ["position"] = new JsonArray(80f, 0f, 40f), ["rotation"] = new JsonArray(0f, 90f, 0f), ["scale"] = new JsonArray(2f, 2f, 2f),
            },
        };
    }

    /// <summary>Loads by harness load-level and returns the log written until the marker.</summary>
    private static string Load(string path, string marker)
    {
        int from = Game.Log().Length;
        Assert.True(Game.Run(new JsonObject { ["command"] = "load-level", ["path"] = path }.ToJsonString())["ok"]!.GetValue<bool>());
        return Game.Until(from, marker);
    }

    private static string ConsoleLoad(string line)
    {
        int from = Game.Log().Length;
        Assert.True(Game.Console(line)["result"]!["ok"]!.GetValue<bool>(), line);
        return Game.Until(from, "A_GenerationComplete");
    }

    private static void AssertRefused(string path, string reason)
    {
        int from = Game.Log().Length;
        Assert.Contains(reason, Load(path, "LevelLoader: failed to read"));
        Game.Frames(5);
        Assert.DoesNotContain("LevelLoader: starting", Game.Log()[from..]);
    }

    private static string Hash(string log, string map, int seed)
    {
        var line = Regex.Match(log, $@"A_GenerationComplete: map={map} .* debugSeed={seed} .* hash=(\w+) ");
        Assert.True(line.Success, log);
        return line.Groups[1].Value;
    }

    private static JsonObject State() => Game.Run("""{"command":"state"}""")["result"]!.AsObject();
}
