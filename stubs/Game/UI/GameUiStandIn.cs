// Stand-in for the game's UI scenes: builds the main menu (Characters and Maps tabs), the
// in-run UI (HUD, reward windows, pause menu, death screen, the EnemyManager) and the managers
// that live for the whole session (SaveManager, WindowManager, AlwaysManager, DebugConsole, an
// EventSystem). The stand-in game's boot calls BuildMainMenu and BuildGameUi once; each map
// generation (MapGenerationController.A_PreGeneration) starts the run's UI state afresh.
//
// Buttons a test can press (GameObject names; Button.onClick.Invoke() or a pointer click):
// main menu B_Characters, B_Maps; Characters tab: a "Character <ECharacter>" button per
// character, B_Confirm (starts the run on the map chosen in the Maps tab, else the first map),
// B_Maps, B_Back; Maps tab: one "MapEntry <map>" per map (and the plugin's custom entries),
// B_Tier1..3, B_Start, B_Characters, B_Back; in a run: B_Upgrade1..3 and B_Skip (level-up),
// B_Offer1..3 and B_Close (chest, encounter, microwave), B_Resume and B_Quit (pause), B_Confirm,
// B_Restart and B_Menu (death screen and run summary).
using Assets.Scripts.Managers;
using Assets.Scripts.Menu_UI.PartyEditor;
using Assets.Scripts.UI.Debug;
using Assets.Scripts.UI.InGame.Levelup;
using Assets.Scripts.UI.InGame.Rewards;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds each screen as a tree of GameUiKit nodes, wires its buttons straight to methods of the
/// components added beside them, and keeps the pieces a run needs (pause menu, encounter windows,
/// HUD, death screen) in static fields. Later calls read those fields, so BuildGameUi has to run
/// first: until then ResetForRun stops before rebuilding the run HUD, and AnyWindowOpen sees no
/// open window. BuildGameUi subscribes ResetForRun to A_PreGeneration only once, guarded by
/// s_subscribed, so building the UI a second time does not reset each generation twice.
/// EnsureManagers does nothing once SaveManager.Instance is set, and it adds an EventSystem only
/// when none is current. ResetForRun destroys the previous RunHud and builds a new one under the
/// HUD, with a fresh map title and run config labels. UnpauseIfClear restarts time only when no
/// pause menu, encounter window or death screen is still showing.
/// </summary>
public static class GameUiStandIn
{
    public static MainMenu mainMenu;
    public static DeathScreen deathScreen;
    public static float runStartedAt;
    private static PauseUi s_pause;
    private static EncounterWindows s_windows;
    private static Transform s_hud;
    private static GameObject s_runHud;
    private static bool s_subscribed;

    public static void BuildMainMenu(GameObject menuRoot)
    {
        EnsureManagers();
        var canvas = GameUiKit.Canvas("MainMenuCanvas", menuRoot.transform, 0);
        var menu = canvas.AddComponent<MainMenu>();
        mainMenu = menu;
        var root = GameUiKit.Node("Root", canvas.transform);
        var tabCharacters = GameUiKit.Node("TabCharacters", canvas.transform, active: false);
        var tabMaps = GameUiKit.Node("TabMaps", canvas.transform, active: false);
        menu.root = root;
        menu.tabCharacters = tabCharacters;
        menu.tabMaps = tabMaps;
        GameUiKit.Place(GameUiKit.Button("B_Characters", root.transform, "Play", menu.OpenCharacters).gameObject, 0f, 60f, 300f, 80f);
        GameUiKit.Place(GameUiKit.Button("B_Maps", root.transform, "Maps", menu.OpenMaps).gameObject, 0f, -60f, 300f, 80f);

        var characters = tabCharacters.AddComponent<CharacterMenu>();
        characters.mainMenu = menu;
        characters.characterGridParent = GameUiKit.Node("CharacterGrid", tabCharacters.transform).transform;
        characters.t_characterName = GameUiKit.Text("SelectedName", tabCharacters.transform, string.Empty, 36f);
        GameUiKit.Place(characters.t_characterName.gameObject, 0f, 420f, 600f, 60f);
        characters.t_notice = GameUiKit.Text("Notice", tabCharacters.transform, string.Empty);
        GameUiKit.Place(characters.t_notice.gameObject, 0f, -300f, 900f, 60f);
        characters.b_confirm = GameUiKit.Button("B_Confirm", tabCharacters.transform, "Confirm", characters.Confirm);
        GameUiKit.Place(characters.b_confirm.gameObject, 700f, -420f, 260f, 80f);
        GameUiKit.Place(GameUiKit.Button("B_Maps", tabCharacters.transform, "Maps", menu.OpenMaps).gameObject, 400f, -420f, 260f, 80f);
        characters.b_back = GameUiKit.Button("B_Back", tabCharacters.transform, "Back", menu.Back);
        GameUiKit.Place(characters.b_back.gameObject, -700f, -420f, 260f, 80f);
        characters.Build();
        if (SaveManager.Instance != null) CharacterMenu.selectedCharacter = SaveManager.Instance.config.preferences.selectedCharacter;

        BuildMaps(menu, tabMaps);
    }

    private static void BuildMaps(MainMenu menu, GameObject tabMaps)
    {
        var ui = tabMaps.AddComponent<MapSelectionUi>();
        var windowObject = GameUiKit.Node("MapSelectionWindow", tabMaps.transform);
        GameUiKit.Place(windowObject, -500f, 0f, 700f, 900f);
        var window = windowObject.AddComponent<MapSelectionWindow>();
        var list = GameUiKit.Node("MapList", windowObject.transform);
        var group = list.AddComponent<SelectionGroupToggleSingle>();
        group.onSelected = btn => ui.OnMapSelected(btn);
        window.selectionGroup = group;
        var prefabs = GameUiKit.Node("Prefabs", windowObject.transform, active: false);
        window.mapEntryPrefab = MapEntryPrefab(prefabs.transform);

        var statsObject = GameUiKit.Node("MapStatsWindow", tabMaps.transform);
        GameUiKit.Place(statsObject, 400f, 0f, 800f, 900f);
        var stats = statsObject.AddComponent<MapStatsWindow>();
        var infoObject = GameUiKit.Node("MapStatsInfo", statsObject.transform);
        var info = infoObject.AddComponent<MapStatsInfoUi>();
        info.t_mapName = GameUiKit.Text("MapName", infoObject.transform, string.Empty, 36f);
        info.mapIcon = GameUiKit.Node("MapIcon", infoObject.transform).AddComponent<RawImage>();
        info.t_mapRuns = GameUiKit.Text("Runs", infoObject.transform, string.Empty);
        info.t_highscore = GameUiKit.Text("Highscore", infoObject.transform, string.Empty);
        info.t_fastestTime = GameUiKit.Text("FastestTime", infoObject.transform, string.Empty);
        info.t_tier = GameUiKit.Text("Tier", infoObject.transform, string.Empty);
        stats.statsInfo = info;

        var tiersObject = GameUiKit.Node("Tiers", statsObject.transform);
        var tierGroup = tiersObject.AddComponent<SelectionGroupToggleSingle>();
        var tiers = new MyButton[MapStatsWindow.TierCount];
        for (int i = 0; i < tiers.Length; i++)
        {
            var button = GameUiKit.Button($"B_Tier{i + 1}", tiersObject.transform, $"Tier {i + 1}", null);
            GameUiKit.Place(button.gameObject, -200f + 200f * i, -200f, 180f, 80f);
            tiers[i] = button.gameObject.AddComponent<SelectionGroupToggleSingleButton>();
        }
        tierGroup.FindButtons();
        tierGroup.onSelected = btn => stats.OnTierSelected(btn);
        stats.tierButtons = new Il2CppReferenceArray<MyButton>(tiers);
        stats.tierSelection = tierGroup;
        var challenges = GameUiKit.Button("B_Challenges", statsObject.transform, "Challenges", null);
        GameUiKit.Place(challenges.gameObject, 0f, -300f, 300f, 80f);
        stats.btnChallenges = challenges.gameObject.AddComponent<MyButton>();

        ui.mapSelectionWindow = window;
        ui.mapStatsWindow = stats;
        ui.b_start = GameUiKit.Button("B_Start", tabMaps.transform, "Start", ui.StartMap);
        GameUiKit.Place(ui.b_start.gameObject, 700f, -420f, 260f, 80f);
        GameUiKit.Place(GameUiKit.Button("B_Characters", tabMaps.transform, "Characters", menu.OpenCharacters).gameObject, 400f, -420f, 260f, 80f);
        ui.b_back = GameUiKit.Button("B_Back", tabMaps.transform, "Back", menu.Back);
        GameUiKit.Place(ui.b_back.gameObject, -700f, -420f, 260f, 80f);
    }

    private static GameObject MapEntryPrefab(Transform parent)
    {
        var go = GameUiKit.Node("MapEntry", parent);
        GameUiKit.Place(go, 0f, 0f, 650f, 120f);
        go.AddComponent<Image>();
        go.AddComponent<Button>();
        var entry = go.AddComponent<MapEntry>();
        entry.t_name = GameUiKit.Text("Name", go.transform, string.Empty, 32f);
        entry.t_description = GameUiKit.Text("Description", go.transform, string.Empty, 20f);
        entry.mapIcon = GameUiKit.Node("Icon", go.transform).AddComponent<RawImage>();
        entry.buttonScript = go.AddComponent<SelectionGroupToggleSingleButton>();
        return go;
    }

    public static void BuildGameUi(GameObject hudRoot)
    {
        EnsureManagers();
        var canvas = GameUiKit.Canvas("GameUiCanvas", hudRoot.transform, 10);
        var hud = GameUiKit.Node("Hud", canvas.transform);
        var uiManager = canvas.AddComponent<UiManager>();
        uiManager.hudGroup = hud.AddComponent<CanvasGroup>();
        uiManager.hudGroup.alpha = 1f;
        s_hud = hud.transform;

        var healthObject = GameUiKit.Node("HealthBar", hud.transform);
        GameUiKit.Place(healthObject, -760f, -480f, 360f, 60f);
        var health = healthObject.AddComponent<HealthUI>();
        health.t_hp = GameUiKit.Text("Hp", healthObject.transform, string.Empty);
        var followObject = GameUiKit.Node("PlayerHealthBar", canvas.transform);
        var follow = followObject.AddComponent<HealthUI>();
        follow.followPlayer = true;
        follow.canvasGroup = followObject.AddComponent<CanvasGroup>();
        follow.t_hp = GameUiKit.Text("Hp", followObject.transform, string.Empty, 16f);

        var minimapObject = GameUiKit.Node("Minimap", hud.transform);
        GameUiKit.Place(minimapObject, 780f, 360f, 300f, 300f);
        var minimap = minimapObject.AddComponent<MinimapUi>();
        var letters = new[] { "N", "E", "S", "W" }.Select(l => GameUiKit.Text("Direction" + l, minimapObject.transform, l)).ToArray();
        minimap.directionLetters = new Il2CppReferenceArray<TextMeshProUGUI>(letters);

        var managers = new GameObject("RunManagers");
        managers.transform.SetParent(hudRoot.transform, false);
        managers.AddComponent<EnemyManager>();

        var windowsObject = GameUiKit.Node("EncounterWindows", canvas.transform);
        var windows = windowsObject.AddComponent<EncounterWindows>();
        windows.levelupScreen = LevelupScreenObject(windowsObject.transform);
        windows.encounterUi = Window<EncounterUi>("EncounterUi", windowsObject.transform);
        windows.chestWindow = Window<ChestWindowUi>("ChestWindowUi", windowsObject.transform);
        windows.microwaveUi = Window<MicrowaveUi>("MicrowaveUi", windowsObject.transform);
        s_windows = windows;

        var pauseObject = GameUiKit.Node("PauseUi", canvas.transform);
        var pause = pauseObject.AddComponent<PauseUi>();
        pause.main = GameUiKit.Node("Main", pauseObject.transform, active: false);
        GameUiKit.Place(GameUiKit.Button("B_Resume", pause.main.transform, "Resume", pause.Toggle).gameObject, 0f, 60f, 300f, 80f);
        GameUiKit.Place(GameUiKit.Button("B_Quit", pause.main.transform, "Quit to menu", () =>
        {
            pause.Toggle();
            MapController.GoToMainMenu();
        }).gameObject, 0f, -60f, 300f, 80f);
        s_pause = pause;

        deathScreen = DeathScreenObject(canvas.transform);

        if (!s_subscribed)
        {
            s_subscribed = true;
            MapGenerationController.A_PreGeneration += (Il2CppSystem.Action)new System.Action(ResetForRun);
        }
    }

    private static LevelupScreen LevelupScreenObject(Transform parent)
    {
        var go = GameUiKit.Node("LevelupScreen", parent, active: false);
        var screen = go.AddComponent<LevelupScreen>();
        screen.t_title = GameUiKit.Text("Title", go.transform, string.Empty, 40f);
        GameUiKit.Place(screen.t_title.gameObject, 0f, 300f, 600f, 60f);
        var pickerObject = GameUiKit.Node("UpgradePicker", go.transform);
        var picker = pickerObject.AddComponent<UpgradePicker>();
        var buttons = new UpgradeButton[3];
        for (int i = 0; i < buttons.Length; i++)
        {
            var button = GameUiKit.Button($"B_Upgrade{i + 1}", pickerObject.transform, string.Empty, null);
            GameUiKit.Place(button.gameObject, 0f, 150f - 150f * i, 600f, 120f);
            buttons[i] = button.gameObject.AddComponent<UpgradeButton>();
            buttons[i].screen = screen;
            screen.offerButtons.Add(button);
        }
        picker.buttons = new Il2CppReferenceArray<UpgradeButton>(buttons);
        screen.upgradePicker = picker;
        screen.b_close = GameUiKit.Button("B_Skip", go.transform, "Skip", screen.Skip);
        GameUiKit.Place(screen.b_close.gameObject, 0f, -320f, 300f, 80f);
        return screen;
    }

    private static T Window<T>(string name, Transform parent) where T : BaseEncounterWindow
    {
        var go = GameUiKit.Node(name, parent, active: false);
        var window = go.AddComponent<T>();
        window.t_title = GameUiKit.Text("Title", go.transform, string.Empty, 40f);
        GameUiKit.Place(window.t_title.gameObject, 0f, 300f, 600f, 60f);
        for (int i = 0; i < 3; i++)
        {
            int index = i;
            var button = GameUiKit.Button($"B_Offer{i + 1}", go.transform, string.Empty, () => window.ChooseOffer(index));
            GameUiKit.Place(button.gameObject, 0f, 150f - 150f * i, 600f, 120f);
            window.offerButtons.Add(button);
        }
        window.b_close = GameUiKit.Button("B_Close", go.transform, "Close", window.OnClose);
        GameUiKit.Place(window.b_close.gameObject, 0f, -320f, 300f, 80f);
        return window;
    }

    private static DeathScreen DeathScreenObject(Transform parent)
    {
        var go = GameUiKit.Node("DeathScreen", parent, active: false);
        var screen = go.AddComponent<DeathScreen>();
        GameUiKit.Place(GameUiKit.Text("Title", go.transform, "You died", 48f).gameObject, 0f, 300f, 600f, 80f);
        screen.b_continue = GameUiKit.Button("B_Confirm", go.transform, "Confirm", screen.Continue).gameObject;
        GameUiKit.Place(screen.b_continue, 0f, -320f, 300f, 80f);
        screen.statsWindow = GameUiKit.Node("RunSummary", go.transform, active: false);
        screen.t_stats = GameUiKit.Text("Stats", screen.statsWindow.transform, string.Empty);
        screen.restartBtn = GameUiKit.Button("B_Restart", screen.statsWindow.transform, "Retry", screen.Restart).gameObject;
        GameUiKit.Place(screen.restartBtn, -200f, -320f, 300f, 80f);
        screen.restartBtn.SetActive(false);
        screen.b_menu = GameUiKit.Button("B_Menu", screen.statsWindow.transform, "Main Menu", screen.ToMainMenu).gameObject;
        GameUiKit.Place(screen.b_menu, 200f, -320f, 300f, 80f);
        return screen;
    }

    // The managers that live for the whole session, made once.
    private static void EnsureManagers()
    {
        if (SaveManager.Instance != null) return;
        var go = new GameObject("GameUiManagers");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<SaveManager>();
        go.AddComponent<WindowManager>();
        go.AddComponent<AlwaysManager>();
        var console = go.AddComponent<DebugConsole>();
        var consoleCanvas = GameUiKit.Canvas("DebugConsoleCanvas", go.transform, 100);
        console.panel = GameUiKit.Node("Panel", consoleCanvas.transform, active: false);
        GameUiKit.Text("Log", console.panel.transform, string.Empty, 18f);
        if (EventSystem.current == null)
        {
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            UnityEngine.Object.DontDestroyOnLoad(events);
        }
    }

    // A new generation: no enemies, no window open, a fresh title; a new run (no player yet: it
    // comes with the run's first stage) also starts experience, levels and skips again.
    public static void ResetForRun()
    {
        runStartedAt = Time.time;
        if (EnemyManager.Instance != null) EnemyManager.Instance.ResetForRun();
        if (s_windows != null) s_windows.CloseAll();
        if (Assets.Scripts.Actors.Player.MyPlayer.Instance == null) LevelupScreen.ResetForRun();
        if (deathScreen != null) deathScreen.gameObject.SetActive(false);
        if (s_pause != null && s_pause.main != null) s_pause.main.SetActive(false);
        if (s_hud == null) return;
        if (s_runHud != null) UnityEngine.Object.Destroy(s_runHud);
        s_runHud = GameUiKit.Node("RunHud", s_hud);
        var title = s_runHud.AddComponent<MapTitle>();
        title.t_title = GameUiKit.Text("MapTitle", s_runHud.transform, string.Empty, 40f);
        title.t_description = GameUiKit.Text("MapDescription", s_runHud.transform, string.Empty, 20f);
        var config = s_runHud.AddComponent<RunConfigUi>();
        config.t_mapName = GameUiKit.Text("RunMapName", s_runHud.transform, string.Empty);
        config.t_tier = GameUiKit.Text("RunTier", s_runHud.transform, string.Empty);
    }

    public static bool AnyWindowOpen() =>
        (s_pause != null && s_pause.main != null && s_pause.main.activeSelf)
        || (s_windows != null && s_windows.AnyOpen())
        || (deathScreen != null && deathScreen.gameObject.activeSelf);

    internal static void UnpauseIfClear()
    {
        if (!AnyWindowOpen()) MyTime.Unpause();
    }

    internal static void RefreshCursor()
    {
        if (WindowManager.Instance != null) WindowManager.Instance.RefreshCursor();
    }
}
