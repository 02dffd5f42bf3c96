using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using TMPro;
using UnityEngine;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// The editor, driven as a user drives it:
/// harness key, mouse and click-widget on a blank from-scratch level that new-level starts in the
/// editor. Its 5 by 5 grid sits at cells (4..8, 4..8) of Forest's 13 by 13 tile grid (40 units a
/// cell, 8 a level), the spawn over cell (6,6) and the boss spawner over (8,6). Results are read
/// from `state`, `ui-tree`, the log, the saved file and the live scene.
/// </summary>
public class EditorTests
{
    [Fact]
    public void F8TheHarnessAndTheConsoleEnterAndLeaveTheEditorWhichPausesAndFliesTheCamera()
    {
        NewLevel("editor-mode");
        Key("F8");
        Assert.False(State()["editor"]!.GetValue<bool>());
        bool pausedBefore = State()["frozen"]!.GetValue<bool>();

        int from = Game.Log().Length;
        Key("F8");
        Game.Until(from, "EditorMode: entered");
        var state = State();
        Assert.True(state["editor"]!.GetValue<bool>());
        Assert.True(state["frozen"]!.GetValue<bool>());
        Assert.True(state["cursorVisible"]!.GetValue<bool>());
        Assert.Equal("Select", state["editorTool"]!.GetValue<string>());

        // W flies the camera forward at 60 units a second of unscaled time while the game is
        // paused; C frames the overview again.
        var camera = PlayerCamera.Instance.camera.transform;
        Vector3 overview = camera.position, forward = camera.forward;
        Game.Run("""{"command":"key","action":"down","key":"W"}""");
        Game.Frames(2);
        Vector3 held = camera.position;
        Game.Frames(30);
        Vector3 moved = camera.position - held;
        Game.Run("""{"command":"key","action":"up","key":"W"}""");
        Game.Frames(2);
        Assert.Equal(30f, moved.magnitude, 0.5f);
        Assert.True(Vector3.Dot(moved.normalized, forward) > 0.9f, $"moved {moved} facing {forward}");
        Key("C");
        Assert.True((camera.position - overview).magnitude < 0.01f, $"{camera.position} is not the overview {overview}");

        // The harness and the console switch it too; leaving restores the pause found on entry.
        Assert.True(Game.Run("""{"command":"editor","enabled":false}""")["ok"]!.GetValue<bool>());
        Game.Frames(2);
        state = State();
        Assert.False(state["editor"]!.GetValue<bool>());
        Assert.Equal(pausedBefore, state["frozen"]!.GetValue<bool>());
        Game.Console("editor on");
        Game.Frames(2);
        Assert.True(State()["editor"]!.GetValue<bool>());
        Game.Console("editor off");
        Game.Frames(2);
        Assert.False(State()["editor"]!.GetValue<bool>());
    }

    [Fact]
    public void EscapeBlursThenClearsTheSearchAndTheGameMenuStaysShutWhileTheEditorHoldsIt()
    {
        NewLevel("editor-escape");
        var pause = UnityEngine.Object.FindObjectOfType<PauseUi>()!;
        FirstPage("Tab:All");
        Click("PaletteSearch");
        Type("zzz");
        Assert.Empty(PaletteSlots());

        // The first Escape blurs the field; the search keeps its text, and the game's own Escape
        // (PauseUi.Toggle) is refused.
        Key("Escape");
        int from = Game.Log().Length;
        pause.Toggle();
        Assert.False(pause.main.activeSelf);
        Assert.Contains("EditorTextInput: consumed game menu toggle", Game.Log()[from..]);
        Assert.Empty(PaletteSlots());

        // The second clears it; then nothing holds Escape and the menu opens (and closes) as usual.
        Key("Escape");
        Assert.NotEmpty(PaletteSlots());
        pause.Toggle();
        Assert.True(pause.main.activeSelf);
        pause.Toggle();
        Assert.False(pause.main.activeSelf);
    }

    [Fact]
    public void TileToolsRaiseLowerSlopeAndRemoveTheCellUnderTheMouseWithUndoAndRedo()
    {
        NewLevel("editor-tiles");
        Key("Alpha1");
        Assert.Contains("EditorTileTools: Raise (5,5) -> tile.setHeight", ClickCell(5, 5, 0));
        Assert.Equal(8f, Tile(5, 5)!.transform.position.y, 0.01f);
        Key("Alpha2");
        Assert.Contains("EditorTileTools: Lower (5,5) -> tile.setHeight", ClickCell(5, 5, 1));
        Assert.Equal(0f, Tile(5, 5)!.transform.position.y, 0.01f);
        // Lower stops at the grid's lowest level.
        Assert.Contains("EditorTileTools: Lower (5,5) nothing to do at level 0", ClickCell(5, 5, 0));
        Key("Alpha3");
        Assert.Contains("EditorTileTools: Slope (5,5) -> tile.setSlope", ClickCell(5, 5, 0));
        Assert.False(Tile(5, 5)!.GetComponent<ProceduralTile>().isFlat);
        Key("Alpha4");
        Assert.Contains("EditorTileTools: Remove (5,5) -> tile.remove", ClickCell(5, 5, 0));
        Assert.Null(Tile(5, 5));
        Assert.Equal(4, State()["edits"]!["count"]!.GetValue<int>());

        // Ctrl+Z pressed with Ctrl is not an undo until Ctrl has been held a moment; then Ctrl+Z
        // brings the sloped tile back, Ctrl+Y removes it again.
        int from = Game.Log().Length;
        Game.Run("""{"command":"key","action":"tap","key":"Z","modifiers":["LeftControl"]}""");
        Game.Frames(5);
        Assert.DoesNotContain("EditorTileTools: undo", Game.Log()[from..]);
        Assert.Contains("EditorTileTools: undo", Chord("Z"));
        Assert.False(Tile(5, 5)!.GetComponent<ProceduralTile>().isFlat);
        Assert.Equal(3, State()["edits"]!["count"]!.GetValue<int>());
        Assert.Contains("EditorTileTools: redo", Chord("Y"));
        Assert.Null(Tile(5, 5));
        Assert.Equal(4, State()["edits"]!["count"]!.GetValue<int>());
    }

    [Fact]
    public void OnATerrainMapTheTileToolsAreRefusedWithAToastWhileTheObjectToolsStay()
    {
        // Desert is a terrain map: it has no tile grid.
        LoadInEditor("editor-terrain", 2, 12);
        Assert.True(State()["editor"]!.GetValue<bool>());

        Key("Alpha1");
        Assert.Equal("Select", State()["editorTool"]!.GetValue<string>());
        Assert.Equal("Raise is unavailable: this is a terrain map with no tile grid, only objects can be edited", Toast(0));
        Key("Alpha5");
        Assert.Equal("Place", State()["editorTool"]!.GetValue<string>());
    }

    [Fact]
    public void UiTreeListsTheEditorsWidgetsAClickOnAToolSlotSelectsItAndTheCellUnderTheMouseIsTheTarget()
    {
        NewLevel("editor-widgets");
        var widgets = Game.Run("""{"command":"ui-tree"}""")["result"]!["widgets"]!.AsArray();
        foreach (string name in new[] { "Tool:Raise", "Tool:Select", "Undo", "Validate", "Save", "Load", "SaveInput", "Toolbar",
                     "SettingInput", "UndoSetting", "PaletteSearch", "PaletteNext", "Tab:All" })
        {
            var widget = widgets.Single(w => w!["name"]!.GetValue<string>() == name)!;
            float x = widget["x"]!.GetValue<float>(), y = widget["y"]!.GetValue<float>();
            float width = widget["width"]!.GetValue<float>(), height = widget["height"]!.GetValue<float>();
            Assert.True(x >= 0 && y >= 0 && width > 0 && height > 0 && x + width <= 1920 && y + height <= 1080, widget.ToJsonString());
        }
        // Undo has nothing to undo yet.
        Assert.False(widgets.Single(w => w!["name"]!.GetValue<string>() == "Undo")!["enabled"]!.GetValue<bool>());

        var remove = Game.Run("""{"command":"click-widget","name":"Tool:Remove"}""")["result"]!;
        float cx = remove["x"]!.GetValue<float>() + remove["width"]!.GetValue<float>() / 2;
        float cy = remove["y"]!.GetValue<float>() + remove["height"]!.GetValue<float>() / 2;
        Game.Frames(3);
        Assert.Equal("Remove", State()["editorTool"]!.GetValue<string>());
        Assert.Equal("Tool:Remove", Game.Run(new JsonObject { ["command"] = "ui-tree", ["x"] = cx, ["y"] = cy }.ToJsonString())["result"]!["at"]!.GetValue<string>());

        MouseOver(7, 5, 0);
        Assert.Equal("[7,5]", State()["editorTarget"]!.ToJsonString());
        MouseOver(4, 8, 0);
        Assert.Equal("[4,8]", State()["editorTarget"]!.ToJsonString());
        // Over the toolbar no cell is targeted.
        Game.Run(new JsonObject { ["command"] = "mouse", ["action"] = "move", ["x"] = cx, ["y"] = cy }.ToJsonString());
        Game.Frames(2);
        Assert.Null(State()["editorTarget"]);
    }

    [Fact]
    public void APaletteEntryIsPlacedWhereItsPreviewShowsThenSelectedMovedRotatedDeletedAndUndone()
    {
        NewLevel("editor-objects");
        Pick("Tab:Random objects", "forest/stage0/randomMapObjects/1/0");
        Assert.Equal("Place", State()["editorTool"]!.GetValue<string>());
        MouseOver(5, 5, 0);
        var preview = Live("MegabonkLevelsPlacePreview").Single();
        Assert.True(preview.activeSelf);
        Assert.Equal(Centre(5, 5, 0).x, preview.transform.position.x, 1f);
        Assert.Equal(Centre(5, 5, 0).z, preview.transform.position.z, 1f);

        Assert.Contains("EditorObjectTools: place 'forest/stage0/randomMapObjects/1/0'", ClickCell(5, 5, 0));
        var rock = Live("ForestRock(Clone)").Single(r => Near(r, Centre(5, 5, 0)));
        Assert.Equal(1, State()["edits"]!["count"]!.GetValue<int>());

        // Select picks it; a held drag moves it to another cell.
        Key("Alpha6");
        Assert.DoesNotContain(Live("MegabonkLevelsPlacePreview"), g => g.activeSelf);
        ClickCell(5, 5, 0);
        Assert.NotNull(State()["selected"]);
        Mouse("down", 5, 5);
        Game.Frames(20);
        Mouse("move", 6, 5);
        Game.Frames(3);
        Mouse("move", 7, 5);
        Game.Frames(3);
        int from = Game.Log().Length;
        Mouse("up", 7, 5);
        Game.Frames(3);
        Assert.Matches(@"EditorObjectTools: move \S+ to \([\d.]+, [-\d.]+\) -> object.move", Game.Log()[from..]);
        Assert.True(Near(rock, Centre(7, 5, 0)), $"rock at {rock.transform.position}");

        // R turns it a quarter about its yaw, Delete removes it, and Ctrl+Z puts it back.
        float yaw = rock.transform.eulerAngles.y;
        from = Game.Log().Length;
        Key("R");
        Assert.Contains("Yaw positive -> object.move", Game.Log()[from..]);
        Assert.Equal(90f, Mathf.DeltaAngle(yaw, rock.transform.eulerAngles.y), 0.5f);
        from = Game.Log().Length;
        Key("Delete");
        Assert.Contains("-> object.remove", Game.Log()[from..]);
        Assert.False(rock.activeInHierarchy);
        Assert.Null(State()["selected"]);
        Chord("Z");
        Assert.True(rock.activeInHierarchy);
        Assert.True(Near(rock, Centre(7, 5, 0)));
        Assert.Equal(3, State()["edits"]!["count"]!.GetValue<int>());
    }

    [Fact]
    public void TheEyedropperPicksAPlacedObjectsEntryTheGhostTurnsBeforePlacingAndAStackedPlaceIsRefused()
    {
        NewLevel("editor-eyedropper");
        Pick("Tab:Shrines", "forest/shrines/1");
        ClickCell(5, 5, 0);
        Pick("Tab:Random objects", "forest/stage0/randomMapObjects/0/0");

        // A middle click on the shrine takes its entry back onto the Place tool.
        Key("Alpha6");
        int from = Game.Log().Length;
        Mouse("click", 5, 5, button: 2);
        Game.Frames(3);
        Assert.Contains("-> 'forest/shrines/1' (ShrineMagnet)", Game.Log()[from..]);
        Assert.Equal("Place", State()["editorTool"]!.GetValue<string>());

        // R turns the ghost; the next placement keeps that turn.
        MouseOver(7, 7, 0);
        var ghost = Live("MegabonkLevelsPlacePreview").Single();
        float facing = ghost.transform.eulerAngles.y;
        from = Game.Log().Length;
        Key("R");
        Assert.Contains("EditorObjectTools: preview 'forest/shrines/1' Yaw positive to", Game.Log()[from..]);
        Assert.Equal(90f, Mathf.DeltaAngle(facing, ghost.transform.eulerAngles.y), 0.5f);
        ClickCell(7, 7, 0);
        var placed = Live("ShrineMagnet(Clone)").Single(s => Near(s, Centre(7, 7, 0)));
        Assert.Equal(ghost.transform.eulerAngles.y, placed.transform.eulerAngles.y, 0.5f);

        // The same prefab on the same spot is refused.
        Assert.Contains("place ignored, 'ShrineMagnet' already stands at", ClickCell(7, 7, 0));
        Assert.Equal(2, State()["edits"]!["count"]!.GetValue<int>());
    }

    [Fact]
    public void PaletteThumbnailsTabsSearchPagesAndCompactModeChooseWhatTheSlotsShow()
    {
        NewLevel("editor-palette");
        // Each slot of the All tab's first page shows its prefab's 128 by 128 thumbnail once it is
        // rendered (a few a frame, kept from one editor session to the next).
        FirstPage("Tab:All");
        int thumbnails = 0;
        for (int i = 0; i < 120 && (thumbnails = Thumbnails()) < 24; i++) Game.Frames(1);
        Assert.Equal(24, thumbnails);
        var rows = Game.Run("""{"command":"palette"}""")["result"]!["entries"]!.AsArray()
            .Select(r => (Id: r![0]!.GetValue<string>(), Name: r[1]!.GetValue<string>(), Category: r[2]!.GetValue<string>())).ToList();
        Assert.Equal(rows.Take(24).Select(r => r.Id), PaletteSlots());
        Click("PaletteNext");
        Assert.Equal(rows.Skip(24).Take(24).Select(r => r.Id), PaletteSlots());
        Click("PalettePrevious");
        Assert.Equal(rows.Take(24).Select(r => r.Id), PaletteSlots());

        // A tab shows its category.
        Click("PaletteNext");
        FirstPage("Tab:Shrines");
        Assert.Equal(rows.Where(r => r.Category == "Shrine").Take(24).Select(r => r.Id), PaletteSlots());

        // The search matches names within the tab's category, and across all of them on All. A
        // click that starts editing again puts the caret at the end, wherever it was left.
        Click("PaletteSearch");
        Type("magne");
        Key("Home");
        Click("Tab:All");
        Click("PaletteSearch");
        Type("t");
        Assert.Equal(rows.Where(r => r.Name.Contains("Magnet", StringComparison.OrdinalIgnoreCase)
            || r.Id.Contains("magnet", StringComparison.OrdinalIgnoreCase)).Select(r => r.Id), PaletteSlots());
        Click("Tab:Shrines");
        Assert.Equal(rows.Where(r => r.Category == "Shrine" && r.Name.Contains("Magnet")).Select(r => r.Id), PaletteSlots());
        Click("Tab:All");

        // Escape in the search, twice, clears it. Compact mode shows one column of six, on the
        // page of the picked entry; the chevron opens it again.
        Click("PaletteSearch");
        Key("Escape");
        Key("Escape");
        FirstPage("Tab:All");
        Click($"Palette:{rows[7].Id}");
        Click("PaletteChevron");
        Assert.Equal(rows.Skip(6).Take(6).Select(r => r.Id), PaletteSlots());
        Click("PaletteChevron");
        Assert.Equal(24, PaletteSlots().Count);
    }

    [Fact]
    public void ASettingIsChangedAndUndoneByItsOwnHistoryAndABadValueIsRefused()
    {
        NewLevel("editor-settings");
        // The first setting is playerStart: Marker to camera writes the camera's position into it,
        // its cyan marker shows, and the panel's title marks the level changed.
        string before = Setting();
        Vector3 camera = PlayerCamera.Instance.camera.transform.position;
        string atCamera = System.Text.Json.JsonSerializer.Serialize(new[] { camera.x, camera.y, camera.z });
        int from = Game.Log().Length;
        Click("MoveMarkerToCamera");
        Assert.Contains($"EditorSettings: applied playerStart={atCamera}", Game.Log()[from..]);
        Assert.Equal(atCamera, Setting());
        Assert.True(Live("MegabonkLevelsStartMarker").First().GetComponent<LineRenderer>().enabled);
        Assert.EndsWith(" *", Labels().Single(t => t.text.StartsWith("Level: playerStart")).text);
        var edits = State()["edits"]!;
        Assert.Equal((0, true), (edits["count"]!.GetValue<int>(), edits["dirty"]!.GetValue<bool>()));

        // Its undo is its own: the object history stays empty, the setting goes back.
        Click("UndoSetting");
        Assert.Equal(before, Setting());
        Assert.False(State()["edits"]!["dirty"]!.GetValue<bool>());
        Click("RedoSetting");
        Assert.Equal(atCamera, Setting());
        // Locate marker frames it from 3 above and 6 behind.
        Click("LocateMarker");
        Assert.True((PlayerCamera.Instance.camera.transform.position - (camera + new Vector3(0f, 3f, 6f))).magnitude < 0.01f,
            $"camera at {PlayerCamera.Instance.camera.transform.position}");

        // killFloorY, two settings on: a value that isn't a number is refused, a number applies.
        Click("NextSetting");
        Click("NextSetting");
        Click("ClearSetting");
        from = Game.Log().Length;
        Type("low\n");
        Assert.Contains("[Warning:Megabonk Level Editor] EditorSettings:", Game.Log()[from..]);
        Assert.DoesNotContain("EditorSettings: applied", Game.Log()[from..]);
        // Escape drops typed text; the field shows the setting again.
        Click("ClearSetting");
        Type("12");
        Key("Escape");
        Assert.Equal("null", Setting());
        Click("ClearSetting");
        Type("-5\n");
        Assert.Contains("EditorSettings: applied killFloorY=-5", Game.Log()[from..]);

        var saved = Game.Run("""{"command":"save-level","path":"editor-settings-saved"}""")["result"]!["path"]!.GetValue<string>();
        var file = JsonNode.Parse(File.ReadAllText(saved))!;
        Assert.Equal(-5f, file["killFloorY"]!.GetValue<float>());
        Assert.Equal(camera.x, file["playerStart"]![0]!.GetValue<float>(), 0.01f);
        Assert.Equal(0, file["edits"]!.AsArray().Count);
    }

    [Fact]
    public void LoadOverUnsavedEditsAsksFirstAndLoadsOnTheSecondPressWithToastsAndTheStatusLine()
    {
        NewLevel("editor-guard");
        Key("Alpha1");
        ClickCell(5, 5, 0);
        // Save through the save field: the file is selected in the load list, a toast says so.
        Click("SaveInput");
        Type("editor-guard-saved\n");
        Assert.True(File.Exists(Path.Combine(Game.Levels, "editor-guard-saved.mblevel.json")));
        Assert.Contains("save: saved (1 edits)", Status());
        Assert.Equal("saved: editor-guard-saved.mblevel.json", Toast(0));
        Click("Toast0");
        Assert.DoesNotContain("Toast0", WidgetNames());

        ClickCell(6, 6, 0);
        Assert.Contains("save: dirty (2 edits)", Status());
        int from = Game.Log().Length;
        Click("Load");
        Assert.Contains("EditorTileTools: load: unsaved edits would be lost, load again to discard them", Game.Log()[from..]);
        Assert.Equal("load: unsaved edits would be lost, load again to discard them", Toast(0));
        Assert.Equal(8f, Tile(6, 6)!.transform.position.y, 0.01f);

        // The second press loads: the saved from-scratch file starts afresh with its grid, without the
        // unsaved raise, and the editor comes back on it.
        Click("Load");
        Game.Until(from, "EditorMode: entered");
        Assert.Equal(0f, Tile(6, 6)!.transform.position.y, 0.01f);
        Assert.Equal(8f, Tile(5, 5)!.transform.position.y, 0.01f);
        Assert.Contains("save: saved (0 edits)", Status());
    }

    [Fact]
    public void ValidateReportsTheBossSpawnerReachableOrNotAndGoesStaleOnAnEdit()
    {
        NewLevel("editor-validate");
        Assert.Contains("validate: not run", Status());
        Click("Validate");
        Assert.Contains("validate: 0 unreachable, boss spawner reachable", Status());

        // A raised boss cell has no edge at the height of its neighbours.
        Key("Alpha1");
        ClickCell(8, 6, 0);
        Assert.Contains("validate: stale (run validate)", Status());
        Click("Validate");
        Assert.Contains("validate: 1 unreachable, boss spawner unreachable", Status());
        Assert.Single(Live("MegabonkLevelsValidationOverlay"));
    }

    [Fact]
    public void ValidateOnAGeneratedLevelWalksFromTheSpawnPortalItFindsByName()
    {
        LoadInEditor("editor-validate-generated", 1, 5);
        Click("Validate");
        // Not "no spawn portal found". (The stand-in game keeps its boss portal hidden until the
        // boss falls, so the name search finds none to judge.)
        Assert.Matches(@"validate: \d+ unreachable, boss portal (reachable|unreachable|not found)", Status());
    }

    // --- helpers ---

    /// <summary>Starts a blank 5 by 5 from-scratch level by new-level and waits for the editor on it.</summary>
    private static void NewLevel(string name)
    {
        string path = Path.Combine(Game.Levels, name + ".mblevel.json");
        if (File.Exists(path)) File.Delete(path);
        int from = Game.Log().Length;
        var made = Game.Run(new JsonObject { ["command"] = "new-level", ["level"] = name, ["map"] = 1, ["size"] = 5 }.ToJsonString());
        Assert.True(made["ok"]!.GetValue<bool>(), made.ToJsonString());
        Game.Until(from, "EditorMode: entered");
    }

    /// <summary>Loads a generated level of the map by harness load-level and turns the editor on
    /// (the load brings it back only when it was on).</summary>
    private static void LoadInEditor(string name, int map, int seed)
    {
        var level = Play.Level(seed);
        level["map"] = map;
        string path = Play.Write(name, level);
        int from = Game.Log().Length;
        Assert.True(Game.Run(new JsonObject { ["command"] = "load-level", ["path"] = path }.ToJsonString())["ok"]!.GetValue<bool>());
        Game.Until(from, "A_GenerationComplete");
        Game.Frames(10);
        Assert.True(Game.Run("""{"command":"editor","enabled":true}""")["ok"]!.GetValue<bool>());
        Game.Frames(3);
    }

    private static JsonObject State() => Game.Run("""{"command":"state"}""")["result"]!.AsObject();

    private static void Key(string key)
    {
        Game.Run(new JsonObject { ["command"] = "key", ["action"] = "tap", ["key"] = key }.ToJsonString());
        Game.Frames(3);
    }

    /// <summary>Ctrl held past its 0.2 s chord delay, then the key; returns the log it wrote.</summary>
    private static string Chord(string key)
    {
        int from = Game.Log().Length;
        Game.Run("""{"command":"key","action":"down","key":"LeftControl"}""");
        Game.Frames(15);
        Key(key);
        Game.Run("""{"command":"key","action":"up","key":"LeftControl"}""");
        Game.Frames(2);
        return Game.Log()[from..];
    }

    /// <summary>Types text a character a frame, and waits until it is in.</summary>
    private static void Type(string text)
    {
        Game.Run(new JsonObject { ["command"] = "type", ["text"] = text }.ToJsonString());
        Game.Frames(text.Length + 3);
    }

    private static void Click(string widget)
    {
        var clicked = Game.Run(new JsonObject { ["command"] = "click-widget", ["name"] = widget }.ToJsonString());
        Assert.True(clicked["ok"]!.GetValue<bool>(), clicked.ToJsonString());
        Game.Frames(3);
    }

    /// <summary>The centre of a generator cell's top at a level, in world space.</summary>
    private static Vector3 Centre(int x, int z, int level) => new((x - 6) * 40f, level * 8f, (z - 6) * 40f);

    /// <summary>Where the editor's camera shows a cell, in the harness's top-left pixels.</summary>
    private static (float X, float Y) Screen(int x, int z, int level)
    {
        Vector3 point = PlayerCamera.Instance.camera.WorldToScreenPoint(Centre(x, z, level));
        return (point.x, 1080f - point.y);
    }

    private static void Mouse(string action, int x, int z, int level = 0, int button = 0)
    {
        var (sx, sy) = Screen(x, z, level);
        Game.Run(new JsonObject { ["command"] = "mouse", ["action"] = action, ["x"] = sx, ["y"] = sy, ["button"] = button }.ToJsonString());
    }

    private static void MouseOver(int x, int z, int level)
    {
        Mouse("move", x, z, level);
        Game.Frames(3);
    }

    /// <summary>Clicks a cell and returns the log the click wrote.</summary>
    private static string ClickCell(int x, int z, int level)
    {
        MouseOver(x, z, level);
        int from = Game.Log().Length;
        Mouse("click", x, z, level);
        Game.Frames(3);
        return Game.Log()[from..];
    }

    private static GameObject? Tile(int x, int z)
    {
        ProceduralTile tile = UnityEngine.Object.FindObjectOfType<MapGenerationController>()!.proceduralTileGeneration.proceduralTiles[x][z];
        return tile == null ? null : tile.gameObject;
    }

    private static List<GameObject> Live(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g != null && g.name == name && g.scene.IsValid()).ToList();

    private static bool Near(GameObject go, Vector3 centre) =>
        Mathf.Abs(go.transform.position.x - centre.x) < 20f && Mathf.Abs(go.transform.position.z - centre.z) < 20f;

    private static List<string> WidgetNames() =>
        Game.Run("""{"command":"ui-tree"}""")["result"]!["widgets"]!.AsArray().Select(w => w!["name"]!.GetValue<string>()).ToList();

    private static List<string> PaletteSlots() =>
        WidgetNames().Where(n => n.StartsWith("Palette:")).Select(n => n["Palette:".Length..]).ToList();

    private static IEnumerable<TextMeshProUGUI> Labels() =>
        Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(t => t != null && t.gameObject.activeInHierarchy);

    private static string Status() => Labels().Single(t => t.text.StartsWith("undo: ")).text;

    /// <summary>The palette keeps its layout, and a tab opens on the page of the last pick when
    /// it holds it: this opens the panel out and shows a tab from its first page.</summary>
    private static void FirstPage(string tab)
    {
        var panel = Game.Run("""{"command":"ui-tree"}""")["result"]!["widgets"]!.AsArray()
            .Single(w => w!["name"]!.GetValue<string>() == "PalettePanel")!;
        if (panel["width"]!.GetValue<float>() < 200f) Click("PaletteChevron");
        Click(tab);
        for (int i = 0; i < 4; i++) Click("PalettePrevious");
    }

    /// <summary>Clicks a palette entry on its tab, paging to it.</summary>
    private static void Pick(string tab, string id)
    {
        FirstPage(tab);
        for (int i = 0; i < 4 && !PaletteSlots().Contains(id); i++) Click("PaletteNext");
        Click("Palette:" + id);
    }

    /// <summary>The palette slots showing a thumbnail (the tab column's icons left out).</summary>
    private static int Thumbnails() =>
        Resources.FindObjectsOfTypeAll<UnityEngine.UI.RawImage>().Count(r => r != null && r.enabled && r.gameObject.activeInHierarchy
            && r.texture != null && r.texture.width == PrefabThumbnails.Size && r.transform.parent.parent.parent.name != "Tabs");

    /// <summary>The settings panel's field as it shows.</summary>
    private static string Setting() =>
        Labels().Single(t => t.transform.parent != null && t.transform.parent.name == "SettingInput").text;

    private static string Toast(int index) =>
        Labels().Single(t => t.transform.parent != null && t.transform.parent.name == $"Toast{index}").text;
}
