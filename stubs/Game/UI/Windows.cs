// Stand-in for the game's reward windows: the level-up screen (LevelupScreen with its
// UpgradePicker of UpgradeButtons, skips and their price), the encounter, chest and microwave
// windows (BaseEncounterWindow; EncounterUi, ChestWindowUi derived from it, MicrowaveUi from
// that: a title and offers, ChooseOffer and OnClose) and EncounterWindows, which holds them and
// says whether an encounter is in progress. Killed enemies give experience; a level gained opens
// the level-up screen. A window pauses the game while it is open.
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.UI.InGame.Levelup;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI.InGame.Rewards
{
    // One choice a window offers: its name and what choosing it does.
    public sealed class EncounterOffer
    {
        public EncounterOffer(string name, System.Action onChosen)
        {
            this.name = name;
            this.onChosen = onChosen;
        }

        public string name { get; }

        public System.Action onChosen { get; }
    }

    public class EncounterWindows : MonoBehaviour
    {
        private static EncounterWindows s_instance;

        public static EncounterWindows Instance => s_instance != null ? s_instance : null;

        public bool encounterInProgress;
        public LevelupScreen levelupScreen;
        public EncounterUi encounterUi;
        public ChestWindowUi chestWindow;
        public MicrowaveUi microwaveUi;

        public EncounterWindows() { }
        public EncounterWindows(IntPtr ptr) : base(ptr) { }

        private void Awake() => s_instance = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(s_instance, this)) s_instance = null;
        }

        private void Update() => TryOpenPending();

        internal bool AnyOpen()
        {
            var me = GameCanon.Of(this);
            return IsOpen(me.levelupScreen) || IsOpen(me.encounterUi) || IsOpen(me.chestWindow) || IsOpen(me.microwaveUi);
        }

        private static bool IsOpen(BaseEncounterWindow window) => window != null && window.gameObject.activeSelf;

        // A level gained while nothing else is open brings up the level-up screen.
        internal void TryOpenPending()
        {
            var me = GameCanon.Of(this);
            if (LevelupScreen.pendingLevelups <= 0 || me.encounterInProgress || me.levelupScreen == null) return;
            var player = MyPlayer.Instance;
            if (player == null || player.inventory?.playerHealth == null || player.inventory.playerHealth.IsDead()) return;
            if (GameUiStandIn.deathScreen != null && GameUiStandIn.deathScreen.gameObject.activeSelf) return;
            me.levelupScreen.StartLevelup();
        }

        // Closes every window without choosing; the next run starts with none open.
        internal void CloseAll()
        {
            var me = GameCanon.Of(this);
            foreach (var window in new BaseEncounterWindow[] { me.levelupScreen, me.encounterUi, me.chestWindow, me.microwaveUi })
            {
                if (window != null) window.gameObject.SetActive(false);
            }
            LevelupScreen.isLevelingUp = false;
            me.encounterInProgress = false;
        }
    }

    public class BaseEncounterWindow : MonoBehaviour
    {
        public TextMeshProUGUI t_title;
        public List<Button> offerButtons = new List<Button>();
        public List<EncounterOffer> offers = new List<EncounterOffer>();
        public Button b_close;

        public BaseEncounterWindow() { }
        public BaseEncounterWindow(IntPtr ptr) : base(ptr) { }

        // Opens the window on these offers; false when another window is open.
        protected bool Show(string title, IEnumerable<EncounterOffer> choices)
        {
            var me = GameCanon.Of(this);
            var windows = EncounterWindows.Instance;
            if (windows == null || windows.encounterInProgress) return false;
            me.offers = choices?.ToList() ?? new List<EncounterOffer>();
            if (me.t_title != null) me.t_title.text = title;
            for (int i = 0; i < me.offerButtons.Count; i++)
            {
                bool used = i < me.offers.Count;
                me.offerButtons[i].gameObject.SetActive(used);
                var label = me.offerButtons[i].GetComponentInChildren<TextMeshProUGUI>();
                if (label != null) label.text = used ? me.offers[i].name : string.Empty;
            }
            me.gameObject.SetActive(true);
            windows.encounterInProgress = true;
            MyTime.Pause();
            GameUiStandIn.RefreshCursor();
            return true;
        }

        public virtual void ChooseOffer(int index)
        {
            var me = GameCanon.Of(this);
            if (!me.gameObject.activeSelf) throw new InvalidOperationException($"{me.name} is not open");
            if (index < 0 || index >= me.offers.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"offer {index} is out of range; the window offers {me.offers.Count}");
            var offer = me.offers[index];
            me.Hide();
            offer.onChosen?.Invoke();
        }

        // The window's own close: nothing is chosen.
        public virtual void OnClose() => GameCanon.Of(this).Hide();

        protected void Hide()
        {
            var me = GameCanon.Of(this);
            me.gameObject.SetActive(false);
            var windows = EncounterWindows.Instance;
            if (windows != null) windows.encounterInProgress = windows.AnyOpen();
            GameUiStandIn.UnpauseIfClear();
        }
    }

    // A shrine or stranger's offer.
    public class EncounterUi : BaseEncounterWindow
    {
        public EncounterUi() { }
        public EncounterUi(IntPtr ptr) : base(ptr) { }

        public static bool Open(string title, params EncounterOffer[] offers)
        {
            var window = EncounterWindows.Instance?.encounterUi;
            return window != null && window.Show(title, offers);
        }
    }

    // An opened chest's item: an encounter window of its own kind.
    public class ChestWindowUi : EncounterUi
    {
        public ChestWindowUi() { }
        public ChestWindowUi(IntPtr ptr) : base(ptr) { }

        public static new bool Open(string title, params EncounterOffer[] offers)
        {
            var window = EncounterWindows.Instance?.chestWindow;
            return window != null && window.Show(title, offers);
        }
    }

    // The microwave's upgrade of an item: a chest window of its own kind.
    public class MicrowaveUi : ChestWindowUi
    {
        public MicrowaveUi() { }
        public MicrowaveUi(IntPtr ptr) : base(ptr) { }

        public static new bool Open(string title, params EncounterOffer[] offers)
        {
            var window = EncounterWindows.Instance?.microwaveUi;
            return window != null && window.Show(title, offers);
        }
    }
}

namespace Assets.Scripts.UI.InGame.Levelup
{
    using Assets.Scripts.UI.InGame.Rewards;

    // An upgrade the level-up screen offers, with the level the run has taken it to.
    public class Upgradable
    {
        private readonly System.Action _apply;

        public Upgradable(string name, System.Action apply = null)
        {
            this.name = name;
            _apply = apply;
        }

        public string name { get; }

        public int level { get; private set; }

        public string GetName() => name;

        public void Upgrade()
        {
            level++;
            _apply?.Invoke();
        }
    }

    public class LevelupScreen : BaseEncounterWindow
    {
        public const int MaxSkips = 3;

        public static bool isLevelingUp;
        public static bool hasSkips = true;
        public static float xp;
        public static int level = 1;
        public static int pendingLevelups;
        private static int s_skipsUsed;
        private static List<Upgradable> s_upgrades;

        public UpgradePicker upgradePicker;

        public LevelupScreen() { }
        public LevelupScreen(IntPtr ptr) : base(ptr) { }

        public static float XpToNextLevel => 5f * level;

        public static IReadOnlyList<Upgradable> Upgrades => s_upgrades ??= NewUpgrades();

        // Experience from a kill; each level gained queues one level-up screen.
        public static void AddXp(float amount)
        {
            xp += amount;
            while (xp >= XpToNextLevel)
            {
                xp -= XpToNextLevel;
                level++;
                pendingLevelups++;
            }
            EncounterWindows.Instance?.TryOpenPending();
        }

        internal static void ResetForRun()
        {
            isLevelingUp = false;
            hasSkips = true;
            xp = 0f;
            level = 1;
            pendingLevelups = 0;
            s_skipsUsed = 0;
            s_upgrades = NewUpgrades();
        }

        private static List<Upgradable> NewUpgrades() => new List<Upgradable>
        {
            new Upgradable("Max Health", () =>
            {
                var health = MyPlayer.Instance?.inventory?.playerHealth;
                if (health == null) return;
                health.maxHp += 10;
                health.hp += 10;
            }),
            new Upgradable("Damage"),
            new Upgradable("Attack Speed"),
            new Upgradable("Move Speed"),
            new Upgradable("Luck"),
            new Upgradable("Pickup Range"),
        };

        // Offers three upgrades, a different three each level.
        public void StartLevelup()
        {
            var me = GameCanon.Of(this);
            var pool = Upgrades;
            var buttons = me.upgradePicker.buttons;
            var choices = new List<EncounterOffer>();
            for (int i = 0; i < buttons.Length; i++)
            {
                var upgrade = pool[(level + i * 2) % pool.Count];
                buttons[i].upgradable = upgrade;
                buttons[i].screen = me;
                choices.Add(new EncounterOffer(upgrade.GetName() + " (level " + (upgrade.level + 1) + ")", null));
            }
            if (!me.Show("Level " + level, choices)) return;
            pendingLevelups--;
            isLevelingUp = true;
        }

        public override void ChooseOffer(int index)
        {
            var me = GameCanon.Of(this);
            me.upgradePicker.buttons[index].SelectUpgrade();
        }

        public override void OnClose() => GameCanon.Of(this).CloseLevelupScreen();

        // Skipping takes no upgrade; a run has MaxSkips.
        public void Skip()
        {
            var me = GameCanon.Of(this);
            if (!isLevelingUp || !hasSkips) return;
            s_skipsUsed++;
            hasSkips = s_skipsUsed < MaxSkips;
            me.CloseLevelupScreen();
        }

        public int GetSkipsUsed() => s_skipsUsed;

        public int GetShopToolPrice(int timesUsed) => Assets.Scripts.Menu.Shop.ShopPrices.ToolPrice(timesUsed);

        public void CloseLevelupScreen()
        {
            var me = GameCanon.Of(this);
            isLevelingUp = false;
            foreach (var button in me.upgradePicker.buttons) button.upgradable = null;
            me.Hide();
        }
    }

    public class UpgradePicker : MonoBehaviour
    {
        public Il2CppReferenceArray<UpgradeButton> buttons;

        public UpgradePicker() { }
        public UpgradePicker(IntPtr ptr) : base(ptr) { }
    }

    public class UpgradeButton : MyButton
    {
        public Upgradable upgradable;
        public LevelupScreen screen;

        public UpgradeButton() { }
        public UpgradeButton(IntPtr ptr) : base(ptr) { }

        public override void OnClick() => SelectUpgrade();

        // Takes this button's upgrade and closes the level-up screen.
        public void SelectUpgrade()
        {
            var me = GameCanon.Of(this);
            if (me.upgradable == null || !LevelupScreen.isLevelingUp || me.screen == null) return;
            me.upgradable.Upgrade();
            me.screen.CloseLevelupScreen();
        }
    }
}
