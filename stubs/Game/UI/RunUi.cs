// Stand-in for the game's in-run UI and its persistent managers: UiManager (the HUD's canvas
// group), HealthUI (the player's health bars), MinimapUi (the minimap's direction letters),
// MapTitle and RunConfigUi (the run's map title, description and config line), PauseUi (the
// pause menu Escape toggles), DeathScreen (death, run summary, Retry and Menu), WindowManager
// (the cursor follows open windows), AlwaysManager (uploads queued leaderboard scores) and the
// game's DebugConsole.
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using Assets.Scripts.Steam;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UiManager : MonoBehaviour
{
    private static UiManager s_instance;

    public static UiManager Instance => s_instance != null ? s_instance : null;

    public CanvasGroup hudGroup;

    public UiManager() { }
    public UiManager(IntPtr ptr) : base(ptr) { }

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(s_instance, this)) s_instance = null;
    }
}

// A health bar: the HUD's, or one that follows the player with its own canvas group.
public class HealthUI : MonoBehaviour
{
    public bool followPlayer;
    public CanvasGroup canvasGroup;
    public TextMeshProUGUI t_hp;

    public HealthUI() { }
    public HealthUI(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        var health = MyPlayer.Instance?.inventory?.playerHealth;
        if (t_hp != null) t_hp.text = health == null ? string.Empty : $"{health.hp}/{health.maxHp}";
    }
}

public class MapTitle : MonoBehaviour
{
    public TextMeshProUGUI t_title;
    public TextMeshProUGUI t_description;

    public MapTitle() { }
    public MapTitle(IntPtr ptr) : base(ptr) { }

    private void Start()
    {
        if (t_title != null) t_title.text = GetTitle();
        if (t_description != null) t_description.text = GetDescription();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTitle()
    {
        var map = MapController.currentMap;
        return map != null ? map.name : string.Empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDescription()
    {
        var stage = MapController.currentStage;
        return stage != null ? stage.GetDescription() : string.Empty;
    }
}

// The run's config line: map and tier.
public class RunConfigUi : MonoBehaviour
{
    public TextMeshProUGUI t_mapName;
    public TextMeshProUGUI t_tier;

    public RunConfigUi() { }
    public RunConfigUi(IntPtr ptr) : base(ptr) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var config = MapController.runConfig;
        if (t_mapName != null) t_mapName.text = config?.mapData != null ? config.mapData.name : string.Empty;
        if (t_tier != null) t_tier.text = config != null ? $"Tier {config.mapTierIndex + 1}" : string.Empty;
    }
}

public class PauseUi : MonoBehaviour
{
    public GameObject main;

    public PauseUi() { }
    public PauseUi(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (Assets.Scripts.Inputs.GameInput.PausePressed()) Toggle();
    }

    // Opens or closes the pause menu during a run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Toggle()
    {
        var me = GameCanon.Of(this);
        if (me.main == null) return;
        if (me.main.activeSelf)
        {
            me.main.SetActive(false);
            GameUiStandIn.UnpauseIfClear();
        }
        else
        {
            if (MyPlayer.Instance == null) return;
            me.main.SetActive(true);
            MyTime.Pause();
        }
        GameUiStandIn.RefreshCursor();
    }
}

// Keeps the cursor free while a menu or window is open and locked during play.
public class WindowManager : MonoBehaviour
{
    private static WindowManager s_instance;

    public static WindowManager Instance => s_instance != null ? s_instance : null;

    public WindowManager() { }
    public WindowManager(IntPtr ptr) : base(ptr) { }

    private bool? _lastFree;

    private void Awake() => s_instance = this;

    private static bool CursorFree() => MyPlayer.Instance == null || GameUiStandIn.AnyWindowOpen();

    // A run starting or ending also changes what the cursor should do.
    private void Update()
    {
        bool free = CursorFree();
        if (_lastFree == free) return;
        _lastFree = free;
        RefreshCursor();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCursor()
    {
        bool free = CursorFree();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class DeathScreen : MonoBehaviour
{
    public GameObject b_continue;
    public GameObject statsWindow;
    public GameObject restartBtn;
    public GameObject b_menu;
    public TextMeshProUGUI t_stats;
    public int score;
    public float runTime;

    public DeathScreen() { }
    public DeathScreen(IntPtr ptr) : base(ptr) { }

    // The player died: the death screen of the game's UI opens. False when there is none.
    public static bool Open()
    {
        var screen = GameUiStandIn.deathScreen;
        if (screen == null) return false;
        screen.StartDeathScreen();
        return true;
    }

    // Shows the death screen with its Confirm; the run summary (Retry, Menu) comes after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDeathScreen()
    {
        var me = GameCanon.Of(this);
        var enemies = EnemyManager.Instance;
        me.score = enemies != null ? enemies.numEnemiesKilled : 0;
        // Death ends whatever window was open.
        Assets.Scripts.UI.InGame.Rewards.EncounterWindows.Instance?.CloseAll();
        me.runTime = Time.time - GameUiStandIn.runStartedAt;
        me.gameObject.SetActive(true);
        me.statsWindow.SetActive(false);
        me.b_continue.SetActive(true);
        // Retry is not offered on a death by default.
        me.restartBtn.SetActive(false);
        var map = MapController.currentMap;
        if (map != null)
        {
            if (SaveManager.Instance != null)
            {
                var record = SaveManager.Instance.config.RecordFor((int)map.eMap);
                record.highscore = Math.Max(record.highscore, me.score);
                SaveManager.Instance.SaveConfig();
            }
            SteamLeaderboardsManagerNew.QueueLeaderboardUpload(map.name, me.score);
        }
        MyTime.Pause();
        GameUiStandIn.RefreshCursor();
    }

    // Confirm: on to the run summary.
    public void Continue()
    {
        var me = GameCanon.Of(this);
        me.b_continue.SetActive(false);
        me.statsWindow.SetActive(true);
        if (me.t_stats != null)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0f, me.runTime));
            me.t_stats.text = $"Kills: {me.score}\nTime: {time:mm\\:ss}\nLevel: {Assets.Scripts.UI.InGame.Levelup.LevelupScreen.level}";
        }
    }

    public void Restart()
    {
        var me = GameCanon.Of(this);
        me.Close();
        MapController.RestartRun();
    }

    public void ToMainMenu()
    {
        var me = GameCanon.Of(this);
        me.Close();
        MapController.GoToMainMenu();
    }

    internal void Close()
    {
        gameObject.SetActive(false);
        GameUiStandIn.UnpauseIfClear();
        GameUiStandIn.RefreshCursor();
    }
}

namespace Assets.Scripts.Managers
{
    public class MinimapUi : MonoBehaviour
    {
        public const float LetterRadius = 110f;

        public Il2CppReferenceArray<TextMeshProUGUI> directionLetters;
        public float yaw;

        public MinimapUi() { }
        public MinimapUi(IntPtr ptr) : base(ptr) { }

        // The N/E/S/W letters circle the minimap as the camera turns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            var camera = PlayerCamera.Instance;
            if (camera == null || directionLetters == null) return;
            yaw = camera.transform.eulerAngles.y;
            for (int i = 0; i < directionLetters.Length; i++)
            {
                var letter = directionLetters[i];
                if (letter == null) continue;
                float angle = (i * 90f - yaw) * Mathf.Deg2Rad;
                letter.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(angle) * LetterRadius, Mathf.Cos(angle) * LetterRadius);
            }
        }
    }

    // The manager that lives for the whole session: Steam upkeep each frame.
    public class AlwaysManager : MonoBehaviour
    {
        public int uploads;

        public AlwaysManager() { }
        public AlwaysManager(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (SteamStandIn.IsInitialized && SteamLeaderboardsManagerNew.QueuedCount > 0)
                uploads += SteamLeaderboardsManagerNew.UploadLeaderboardScore();
        }
    }
}

namespace Assets.Scripts.UI.Debug
{
    public class DebugConsole : MonoBehaviour
    {
        private static DebugConsole s_instance;

        public static DebugConsole Instance => s_instance != null ? s_instance : null;

        public GameObject panel;

        public DebugConsole() { }
        public DebugConsole(IntPtr ptr) : base(ptr) { }

        private void Awake() => s_instance = this;

        public bool IsActive()
        {
            var me = GameCanon.Of(this);
            return me.panel != null && me.panel.activeSelf;
        }

        public void Toggle()
        {
            var me = GameCanon.Of(this);
            if (me.panel != null) me.panel.SetActive(!me.panel.activeSelf);
        }
    }
}
