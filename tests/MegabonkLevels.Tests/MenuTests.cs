using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Assets.Scripts.Managers;
using Assets.Scripts.Saves___Serialization.SaveFiles.Configs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MegabonkLevels.Tests;

/// <summary>
/// The game's menus with custom levels: saved levels with titles in the
/// map selection, their thumbnails, tier 0 only, Start playing the level; the character screen
/// pinning a level's allowed characters first and greying out the rest. Each test goes back to the
/// main menu and presses the stand-in game's own buttons.
/// </summary>
public class MenuTests
{
    [Fact]
    public void SavedLevelsWithTitlesAreListedInTheMapSelectionAndStartPlaysOneAtTierZero()
    {
        var level = Play.Level(6301);
        level["title"] = "Zz Menu Marsh";
        level["description"] = "Wet ground";
        level["tier"] = 2;
        Play.Write("menu-marsh", level);
        Png("menu-marsh.png", 64, 32);
        Png("menu-marsh.biome.png", 16, 16);
        Play.Write("menu-untitled", Play.Level(6302));
        File.WriteAllText(Path.Combine(Game.Levels, "menu-broken.mblevel.json"), "{ not json");

        int from = Game.Log().Length;
        var maps = OpenMaps();
        string log = Game.Log()[from..];
        Assert.Contains("MapSelection: listed 'Zz Menu Marsh' (menu-marsh.mblevel.json)", log);
        Assert.Contains("MapSelection: skipped '", log);
        Assert.Contains("menu-broken.mblevel.json", log);
        // Titled levels only; the thumbnail is sized from its PNG sidecar.
        Assert.DoesNotContain("(menu-untitled.mblevel.json)", log);
        var entry = Assert.Single(maps.mapSelectionWindow.selectionGroup.GetComponentsInChildren<MapEntry>(true), e => e.t_name.text == "Zz Menu Marsh");
        Assert.Equal("Wet ground", entry.t_description.text);
        Assert.Equal((64, 32), (entry.mapIcon.texture.width, entry.mapIcon.texture.height));

        // Selected: tier 0 only, and the stats show the level's title and biome icon.
        Press(entry.gameObject);
        var stats = maps.mapStatsWindow;
        Assert.Equal([true, false, false], stats.tierButtons.Select(b => b.gameObject.activeSelf).ToArray());
        Assert.Equal("Zz Menu Marsh", stats.statsInfo.t_mapName.text);
        Assert.Equal(16, stats.statsInfo.mapIcon.texture.width);
        Assert.Equal("", stats.statsInfo.t_mapRuns.text);

        // A stock map picked after it has its tiers back and its own stats; the level picked again is limited again.
        var stock = Button(maps.mapSelectionWindow.gameObject, "MapEntry Forest");
        Press(stock);
        Assert.Equal([true, true, true], stats.tierButtons.Select(b => b.gameObject.activeSelf).ToArray());
        Assert.Equal(stock.GetComponent<MapEntry>().t_name.text, stats.statsInfo.t_mapName.text);
        Press(entry.gameObject);
        Assert.Equal([true, false, false], stats.tierButtons.Select(b => b.gameObject.activeSelf).ToArray());

        from = Game.Log().Length;
        Press(maps.b_start.gameObject);
        log = Game.Until(from, "LevelLoader: starting map=Forest stage=0 tier=2 seed=6301", "A_GenerationComplete");
        Assert.Contains("LevelLoader: tier 2 capped to 0", log);
        Assert.Contains("debugSeed=6301 ", log);
        Assert.Equal(0, MapController.runConfig.mapTierIndex);

        // A level on a stage its map lacks is dropped at the start, and the stock map plays.
        level = Play.Level(6304);
        level["title"] = "Zz Menu Nowhere";
        level["stageIndex"] = 9;
        Play.Write("menu-nowhere", level);
        maps = OpenMaps();
        Press(Assert.Single(maps.mapSelectionWindow.selectionGroup.GetComponentsInChildren<MapEntry>(true), e => e.t_name.text == "Zz Menu Nowhere").gameObject);
        from = Game.Log().Length;
        Press(maps.b_start.gameObject);
        log = Game.Until(from, "LevelLoader: held load dropped: stageIndex 9 out of range for Forest", "A_GenerationComplete");
        Assert.DoesNotContain("LevelLoader: starting", log);
    }

    [Fact]
    public void MapSelectionRefusesAStartForACharacterTheLevelDoesNotAllowAndShowsThePlaceholderForAnOversizedThumbnail()
    {
        var level = Play.Level(6303);
        level["title"] = "Zz Bones Only";
        level["allowedCharacters"] = new JsonArray("calcium");
        Play.Write("menu-bones", level);
        Png("menu-bones.png", 5000, 10);

        // Knight is picked on the character screen, then the maps tab opened from there.
        ToMainMenu();
        int from = Game.Log().Length;
        Press(Button(GameUiStandIn.mainMenu.root, "B_Characters"));
        Press(Button(GameUiStandIn.mainMenu.tabCharacters, "Character Knight"));
        Assert.Equal(ECharacter.Knight, CharacterMenu.selectedCharacter);
        Press(Button(GameUiStandIn.mainMenu.tabCharacters, "B_Maps"));
        var maps = GameUiStandIn.mainMenu.tabMaps.GetComponent<MapSelectionUi>();
        Assert.Contains("MapSelection: thumbnail 'menu-bones.png' is not a png/jpg within 4096px per side; using the placeholder.", Game.Log()[from..]);
        var entry = Assert.Single(maps.mapSelectionWindow.selectionGroup.GetComponentsInChildren<MapEntry>(true), e => e.t_name.text == "Zz Bones Only");
        Assert.Equal((2, 2), (entry.mapIcon.texture.width, entry.mapIcon.texture.height));

        Press(entry.gameObject);
        from = Game.Log().Length;
        Press(maps.b_start.gameObject);
        Game.Frames(30);
        string log = Game.Log()[from..];
        Assert.Contains("MapSelection: 'Zz Bones Only' refused, Knight is selected: Pick Calcium for Zz Bones Only", log);
        Assert.DoesNotContain("LevelLoader: starting", log);
        Assert.True(maps.gameObject.activeInHierarchy);
        Assert.Null(MapController.currentMap);
    }

    [Fact]
    public void LevelsAllowedCharactersArePinnedFirstAndTheRestGreyedOutUntilOneIsConfirmed()
    {
        var menu = HoldLevel(6401, "tony", "calcium");
        var buttons = Grid(menu);
        Assert.Equal(["Calcium", "TonyMcZoom", "Knight", "Ranger"], buttons.Take(4).Select(b => b.characterData.eCharacter.ToString()));
        Assert.All(buttons.Skip(2), b => Assert.True(!b.canUseCharacter && b.unavailableOverlay.activeSelf && b.i_icon.color == Color.black));
        Assert.All(buttons.Take(2), b => Assert.True(b.canUseCharacter && !b.unavailableOverlay.activeSelf));
        // The game's navigation follows the new order.
        Assert.Equal("Character TonyMcZoom", menu.characterButtons[0].GetComponent<Selectable>().navigation.selectOnRight.gameObject.name);

        // A greyed character can't be picked.
        Press(Button(menu.gameObject, "Character Knight"));
        Assert.Equal("Pick Tony McZoom or Calcium for this level", menu.t_notice.text);

        int from = Game.Log().Length;
        Press(Button(menu.gameObject, "Character TonyMcZoom"));
        Press(menu.b_confirm.gameObject);
        string log = Game.Until(from, "LevelLoader: starting map=Forest stage=0 tier=0 seed=6401", "A_GenerationComplete");
        // The run is Tony's; the player's saved choice from before the hold is put back.
        Assert.Equal(ECharacter.TonyMcZoom, CharacterMenu.selectedCharacter);
        Assert.False(CharacterScreenPatch.Restricted);
        Assert.Contains("CharacterScreen: saved character restored to Knight", log);
        Assert.Equal(ECharacter.Knight, SaveManager.Instance!.config.preferences.selectedCharacter);

        // A level that allows one character pins that one alone, also when it replaces a held level
        // that greyed that character.
        HoldLevel(6404, "calcium");
        menu = Hold(6403, "tony");
        buttons = Grid(menu);
        Assert.Equal("TonyMcZoom", buttons[0].characterData.eCharacter.ToString());
        Assert.True(buttons[0].canUseCharacter);
        Assert.All(buttons.Skip(1), b => Assert.False(b.canUseCharacter));
        from = Game.Log().Length;
        Press(Button(menu.gameObject, "Character TonyMcZoom"));
        Press(menu.b_confirm.gameObject);
        Game.Until(from, "LevelLoader: starting map=Forest stage=0 tier=0 seed=6403", "A_GenerationComplete");
    }

    [Fact]
    public void GoingOnToTheMapsKeepsTheHeldLevelAndBackingOutCancelsItAndRestoresTheGrid()
    {
        var menu = HoldLevel(6402, "tony", "calcium");
        int from = Game.Log().Length;
        Press(Button(menu.gameObject, "B_Maps"));
        Assert.True(CharacterScreenPatch.Restricted);
        Assert.DoesNotContain("cancelled held load", Game.Log()[from..]);
        Press(Button(GameUiStandIn.mainMenu.tabMaps, "B_Back"));
        Assert.Contains("LevelLoader: cancelled held load", Game.Log()[from..]);
        var buttons = Grid(menu);
        Assert.Equal("Knight", buttons[0].characterData.eCharacter.ToString());
        Assert.All(buttons, b => Assert.True(b.canUseCharacter && !b.unavailableOverlay.activeSelf && b.i_icon.color != Color.black));

        // A later start of a stock map plays that map, not the cancelled level.
        Press(Button(GameUiStandIn.mainMenu.root, "B_Characters"));
        Press(menu.b_confirm.gameObject);
        Game.Frames(30);
        Assert.DoesNotContain("seed=6402", Game.Log()[from..]);
        Assert.NotNull(MapController.currentMap);
    }

    // --- helpers ---

    /// <summary>With Knight picked, loads a level allowing these characters as a player would
    /// without the dev switch (which picks the character itself), and opens the character screen.</summary>
    private static CharacterMenu HoldLevel(int seed, params string[] allowed)
    {
        ToMainMenu();
        Press(Button(GameUiStandIn.mainMenu.root, "B_Characters"));
        Press(Button(GameUiStandIn.mainMenu.tabCharacters, "Character Knight"));
        Press(Button(GameUiStandIn.mainMenu.tabCharacters, "B_Back"));
        return Hold(seed, allowed);
    }

    /// <summary>Loads the level as HoldLevel does, from wherever the menu is.</summary>
    private static CharacterMenu Hold(int seed, params string[] allowed)
    {
        var level = Play.Level(seed);
        level["allowedCharacters"] = new JsonArray(allowed.Select(name => (JsonNode)name).ToArray());
        int from = Game.Log().Length;
        Environment.SetEnvironmentVariable("MEGABONK_DEV", null);
        try
        {
            Game.Run(new JsonObject { ["command"] = "load-level", ["path"] = Play.Write($"menu-held-{seed}", level) }.ToJsonString());
            Game.Until(from, "LevelLoader: waiting for a character to be confirmed on the character screen for map=Forest");
        }
        finally
        {
            Environment.SetEnvironmentVariable("MEGABONK_DEV", "1");
        }
        Press(Button(GameUiStandIn.mainMenu.root, "B_Characters"));
        return GameUiStandIn.mainMenu.tabCharacters.GetComponent<CharacterMenu>();
    }

    private static MyButtonCharacter[] Grid(CharacterMenu menu) =>
        menu.characterGridParent.GetComponentsInChildren<MyButtonCharacter>(true)
            .OrderBy(b => b.transform.GetSiblingIndex()).ToArray();

    /// <summary>Ends any run and opens the main menu's Maps tab.</summary>
    private static MapSelectionUi OpenMaps()
    {
        ToMainMenu();
        Press(Button(GameUiStandIn.mainMenu.root, "B_Maps"));
        return GameUiStandIn.mainMenu.tabMaps.GetComponent<MapSelectionUi>();
    }

    private static void ToMainMenu()
    {
        MapController.GoToMainMenu();
        Game.Frames(5);
    }

    private static GameObject Button(GameObject root, string name) =>
        root.GetComponentsInChildren<Button>(true).Single(b => b.gameObject.name == name).gameObject;

    private static void Press(GameObject button)
    {
        button.GetComponent<Button>().onClick.Invoke();
        Game.Frames(2);
    }

    /// <summary>A PNG beside the levels with only its signature and IHDR header.</summary>
    private static void Png(string name, int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        bytes[24] = 8;
        bytes[25] = 6;
        File.WriteAllBytes(Path.Combine(Game.Levels, name), bytes);
    }
}
