// Stand-in for the game's main menu screens: MainMenu (the Characters and Maps tabs), the map
// selection (MapSelectionUi with its MapSelectionWindow list of MapEntry buttons, MapStatsWindow
// with the tier buttons and MapStatsInfoUi), the character menu (CharacterMenu and its
// MyButtonCharacter grid) and the buttons under them (MyButton, SelectionGroupToggleSingle and
// its buttons, ButtonManager). The maps tab's Start and the character menu's Confirm start a run
// through MapController.StartNewMap.
using System.Runtime.CompilerServices;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu_UI.PartyEditor;
using Assets.Scripts.Saves___Serialization.SaveFiles.Configs;
using Assets.Scripts.SaveSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A game button: the Button on its object calls OnClick; a clone answers its own clicks.
public class MyButton : MonoBehaviour
{
    public Button button;
    public bool canSelect = true;

    public MyButton() { }
    public MyButton(IntPtr ptr) : base(ptr) { }

    protected virtual void Awake()
    {
        button = GetComponent<Button>();
        if (button == null) return;
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(OnClick);
    }

    public void CanSelect(bool value)
    {
        var me = GameCanon.Of(this);
        me.canSelect = value;
        if (me.button != null) me.button.interactable = value;
    }

    public virtual void OnClick() { }
}

public class CharacterMenu : MonoBehaviour
{
    public const int Columns = 5;

    public static ECharacter selectedCharacter = ECharacter.Knight;

    public Transform characterGridParent;
    public MainMenu mainMenu;
    public TextMeshProUGUI t_characterName;
    public TextMeshProUGUI t_notice;
    public Button b_confirm;
    public Button b_back;
    private Il2CppSystem.Collections.Generic.List<MyButtonCharacter> _characterButtons;

    public CharacterMenu() { }
    public CharacterMenu(IntPtr ptr) : base(ptr) { }

    public Il2CppSystem.Collections.Generic.List<MyButtonCharacter> characterButtons => GameCanon.Of(this)._characterButtons;

    // One button per character the game has data for, in the characters' order.
    internal void Build()
    {
        _characterButtons = new Il2CppSystem.Collections.Generic.List<MyButtonCharacter>();
        var data = DataManager.Instance;
        foreach (ECharacter character in Enum.GetValues<ECharacter>())
        {
            var characterData = data != null ? data.GetCharacterData(character) : null;
            if (characterData == null) continue;
            int index = _characterButtons.Count;
            var button = GameUiKit.Button("Character " + character, characterGridParent, character.ToString(), null);
            GameUiKit.Place(button.gameObject, -400f + 200f * (index % Columns), 200f - 200f * (index / Columns), 180f, 180f);
            var icon = GameUiKit.Node("Icon", button.transform).AddComponent<Image>();
            var overlay = GameUiKit.Node("Unavailable", button.transform, active: false);
            overlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var script = button.gameObject.AddComponent<MyButtonCharacter>();
            script.characterData = characterData;
            script.i_icon = icon;
            script.unavailableOverlay = overlay;
            script.menu = this;
            _characterButtons.Add(script);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        if (_characterButtons == null) return;
        SetupButtonNavigation();
        var current = ButtonFor(selectedCharacter);
        if (current != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(current.gameObject);
        if (t_characterName != null) t_characterName.text = selectedCharacter.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (t_notice != null) t_notice.text = string.Empty;
    }

    // Links the buttons as a grid in list order.
    private void SetupButtonNavigation()
    {
        var list = _characterButtons;
        for (int i = 0; i < list.Count; i++)
        {
            var selectable = list[i].GetComponent<Selectable>();
            if (selectable == null) continue;
            selectable.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = i % Columns > 0 ? list[i - 1].GetComponent<Selectable>() : null,
                selectOnRight = i % Columns < Columns - 1 && i + 1 < list.Count ? list[i + 1].GetComponent<Selectable>() : null,
                selectOnUp = i - Columns >= 0 ? list[i - Columns].GetComponent<Selectable>() : null,
                selectOnDown = i + Columns < list.Count ? list[i + Columns].GetComponent<Selectable>() : null,
            };
        }
    }

    private MyButtonCharacter ButtonFor(ECharacter character)
    {
        var list = GameCanon.Of(this)._characterButtons;
        for (int i = 0; list != null && i < list.Count; i++)
        {
            if (list[i].characterData != null && list[i].characterData.eCharacter == character) return list[i];
        }
        return null;
    }

    // A press on a character: selected and saved, unless it can't be used.
    public bool SelectCharacter(MyButtonCharacter button)
    {
        var me = GameCanon.Of(this);
        if (!button.canUseCharacter || button.characterData == null)
        {
            if (me.t_notice != null) me.t_notice.text = button.cantUseCharacterReason ?? "This character is locked.";
            return false;
        }
        selectedCharacter = button.characterData.eCharacter;
        var save = SaveManager.Instance;
        if (save != null)
        {
            save.config.preferences.selectedCharacter = selectedCharacter;
            save.SaveConfig();
        }
        if (me.t_characterName != null) me.t_characterName.text = selectedCharacter.ToString();
        if (me.t_notice != null) me.t_notice.text = string.Empty;
        return true;
    }

    // Confirm: the run starts with the selected character on the map chosen in the maps tab.
    public void Confirm()
    {
        var me = GameCanon.Of(this);
        var current = me.ButtonFor(selectedCharacter);
        if (current == null || !current.canUseCharacter)
        {
            if (me.t_notice != null) me.t_notice.text = current?.cantUseCharacterReason ?? "Pick a character first.";
            return;
        }
        var runConfig = MapSelectionUi.PendingRunConfig();
        if (runConfig == null)
        {
            if (me.t_notice != null) me.t_notice.text = "No map to play.";
            return;
        }
        MapController.StartNewMap(runConfig);
    }
}

namespace Assets.Scripts.Menu_UI.PartyEditor
{
    // The game's main menu: the root panel and the Characters and Maps tabs.
    public class MainMenu : MonoBehaviour
    {
        public GameObject root;
        public GameObject tabMaps;
        public GameObject tabCharacters;

        public MainMenu() { }
        public MainMenu(IntPtr ptr) : base(ptr) { }

        // The maps tab opens before the characters tab closes, so the character menu sees it.
        public void OpenMaps()
        {
            var me = GameCanon.Of(this);
            me.tabMaps.SetActive(true);
            me.tabCharacters.SetActive(false);
            me.root.SetActive(false);
        }

        public void OpenCharacters()
        {
            var me = GameCanon.Of(this);
            me.tabCharacters.SetActive(true);
            me.tabMaps.SetActive(false);
            me.root.SetActive(false);
        }

        public void Back()
        {
            var me = GameCanon.Of(this);
            me.tabMaps.SetActive(false);
            me.tabCharacters.SetActive(false);
            me.root.SetActive(true);
        }
    }
}

namespace Assets.Scripts.Saves___Serialization.SaveFiles.Configs
{
    public class MyButtonCharacter : MyButton
    {
        public CharacterData characterData;
        public bool canUseCharacter = true;
        public string cantUseCharacterReason;
        public Image i_icon;
        public GameObject unavailableOverlay;
        public CharacterMenu menu;

        public MyButtonCharacter() { }
        public MyButtonCharacter(IntPtr ptr) : base(ptr) { }

        public override void OnClick()
        {
            if (menu != null) menu.SelectCharacter(this);
        }
    }
}

namespace Assets.Scripts.Managers
{
    public static class ButtonManager
    {
        public static MyButton hoveredButton;

        public static void ForceHoverButton(MyButton button)
        {
            hoveredButton = button;
            if (button != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(button.gameObject);
        }
    }

    // A group of toggle buttons of which one is selected.
    public class SelectionGroupToggleSingle : MonoBehaviour
    {
        public List<SelectionGroupToggleSingleButton> buttons = new List<SelectionGroupToggleSingleButton>();
        public int selectedIndex = -1;
        public System.Action<SelectionGroupToggleSingleButton> onSelected;

        public SelectionGroupToggleSingle() { }
        public SelectionGroupToggleSingle(IntPtr ptr) : base(ptr) { }

        // Collects the group's buttons from its children, in hierarchy order.
        public void FindButtons()
        {
            var me = GameCanon.Of(this);
            me.buttons.Clear();
            foreach (var button in me.GetComponentsInChildren<SelectionGroupToggleSingleButton>(true))
            {
                if (button == null) continue;
                button.group = me;
                me.buttons.Add(button);
            }
            if (me.selectedIndex >= me.buttons.Count) me.selectedIndex = -1;
        }

        public SelectionGroupToggleSingleButton GetButton(int index)
        {
            var me = GameCanon.Of(this);
            me.buttons.RemoveAll(b => b == null);
            return me.buttons[index];
        }

        public SelectionGroupToggleSingleButton Selected
        {
            get
            {
                var me = GameCanon.Of(this);
                return me.selectedIndex >= 0 && me.selectedIndex < me.buttons.Count ? me.buttons[me.selectedIndex] : null;
            }
        }

        public void Select(SelectionGroupToggleSingleButton btn)
        {
            var me = GameCanon.Of(this);
            me.buttons.RemoveAll(b => b == null);
            me.selectedIndex = -1;
            for (int i = 0; i < me.buttons.Count; i++)
            {
                bool selected = me.buttons[i] == btn;
                me.buttons[i].isSelected = selected;
                if (selected) me.selectedIndex = i;
            }
            if (me.selectedIndex >= 0) me.onSelected?.Invoke(me.buttons[me.selectedIndex]);
        }

        public void ForceSelect(int index) => Select(GetButton(index));
    }

    public class SelectionGroupToggleSingleButton : MyButton
    {
        public SelectionGroupToggleSingle group;
        public bool isSelected;

        public SelectionGroupToggleSingleButton() { }
        public SelectionGroupToggleSingleButton(IntPtr ptr) : base(ptr) { }

        public override void OnClick()
        {
            if (canSelect && group != null) group.Select(this);
        }
    }

    // One map in the selection list.
    public class MapEntry : MonoBehaviour
    {
        public TextMeshProUGUI t_name;
        public TextMeshProUGUI t_description;
        public RawImage mapIcon;
        public SelectionGroupToggleSingleButton buttonScript;
        public MapData mapData;

        public MapEntry() { }
        public MapEntry(IntPtr ptr) : base(ptr) { }

        public void Set(MapData data)
        {
            var me = GameCanon.Of(this);
            me.mapData = data;
            me.t_name.text = data.name;
            me.t_description.text = data.stages != null && data.stages.Length > 0 ? data.stages[0].GetDescription() : string.Empty;
            me.mapIcon.texture = MapIcons.For(data);
        }
    }

    public class MapSelectionWindow : MonoBehaviour
    {
        public GameObject mapEntryPrefab;
        public SelectionGroupToggleSingle selectionGroup;
        public List<GameObject> stockEntries = new List<GameObject>();

        public MapSelectionWindow() { }
        public MapSelectionWindow(IntPtr ptr) : base(ptr) { }

        // One entry per map of the game, in map order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitButtons()
        {
            var me = GameCanon.Of(this);
            foreach (var entry in me.stockEntries)
            {
                if (entry != null) DestroyImmediate(entry);
            }
            me.stockEntries.Clear();
            var maps = Resources.FindObjectsOfTypeAll<MapData>()
                .Where(m => m != null && m.eMap != MegabonkLevels.EMap.None)
                .OrderBy(m => (int)m.eMap);
            foreach (var map in maps)
            {
                var clone = Instantiate(me.mapEntryPrefab, me.selectionGroup.transform);
                clone.name = "MapEntry " + map.name;
                clone.GetComponent<MapEntry>().Set(map);
                me.stockEntries.Add(clone);
            }
            me.selectionGroup.FindButtons();
        }
    }

    public class MapStatsWindow : MonoBehaviour
    {
        public const int TierCount = 3;

        public Il2CppReferenceArray<MyButton> tierButtons;
        public SelectionGroupToggleSingle tierSelection;
        public MyButton btnChallenges;
        public MapStatsInfoUi statsInfo;
        public MapData mapData;
        public int selectedTier;

        public MapStatsWindow() { }
        public MapStatsWindow(IntPtr ptr) : base(ptr) { }

        public void SetMap(MapData data)
        {
            var me = GameCanon.Of(this);
            me.mapData = data;
            me.RefreshTiers();
            me.tierSelection.ForceSelect(0);
        }

        // Every tier is open on every map.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshTiers()
        {
            var me = GameCanon.Of(this);
            for (int i = 0; i < me.tierButtons.Length; i++)
            {
                me.tierButtons[i].gameObject.SetActive(true);
                me.tierButtons[i].CanSelect(true);
            }
            if (me.selectedTier >= me.tierButtons.Length) me.selectedTier = 0;
        }

        internal void OnTierSelected(SelectionGroupToggleSingleButton btn)
        {
            var me = GameCanon.Of(this);
            me.selectedTier = Math.Max(0, me.tierSelection.selectedIndex);
            if (me.mapData != null) me.statsInfo.SetConfig(me.mapData, me.selectedTier);
        }
    }

    // The selected map's name, icon, runs, best score and fastest time.
    public class MapStatsInfoUi : MonoBehaviour
    {
        public TextMeshProUGUI t_mapName;
        public RawImage mapIcon;
        public TextMeshProUGUI t_mapRuns;
        public TextMeshProUGUI t_highscore;
        public TextMeshProUGUI t_fastestTime;
        public TextMeshProUGUI t_tier;

        public MapStatsInfoUi() { }
        public MapStatsInfoUi(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConfig(MapData mapData, int tierIndex)
        {
            var me = GameCanon.Of(this);
            var record = SaveManager.Instance != null ? SaveManager.Instance.config.RecordFor((int)mapData.eMap) : new MapRecord();
            me.t_mapName.text = mapData.name;
            me.mapIcon.texture = MapIcons.For(mapData);
            me.t_mapRuns.text = $"Runs: {record.runs}";
            me.t_highscore.text = $"Highscore: {record.highscore}";
            me.t_fastestTime.text = record.fastestTime > 0f ? $"Fastest: {TimeSpan.FromSeconds(record.fastestTime):mm\\:ss}" : "Fastest: -";
            me.t_tier.text = $"Tier {tierIndex + 1}";
        }
    }

    public class MapSelectionUi : MonoBehaviour
    {
        private static RunConfig s_lastRunConfig;

        public MapSelectionWindow mapSelectionWindow;
        public MapStatsWindow mapStatsWindow;
        public Button b_start;
        public Button b_back;
        public MapData selectedMap;

        public MapSelectionUi() { }
        public MapSelectionUi(IntPtr ptr) : base(ptr) { }

        // The run the character menu's Confirm starts: the last map started or selected here, else
        // the first map, stage 1, tier 1.
        public static RunConfig PendingRunConfig()
        {
            if (s_lastRunConfig != null && s_lastRunConfig.mapData != null) return s_lastRunConfig;
            var map = Resources.FindObjectsOfTypeAll<MapData>()
                .Where(m => m != null && m.eMap != MegabonkLevels.EMap.None && m.stages != null && m.stages.Length > 0)
                .OrderBy(m => (int)m.eMap)
                .FirstOrDefault();
            return map == null ? null : new RunConfig { mapData = map, stageData = map.stages[0], mapTierIndex = 0 };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            if (mapSelectionWindow == null) return;
            mapSelectionWindow.InitButtons();
            var group = mapSelectionWindow.selectionGroup;
            if (group.buttons.Count > 0) group.ForceSelect(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
            ButtonManager.hoveredButton = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMapSelected(SelectionGroupToggleSingleButton btn)
        {
            var me = GameCanon.Of(this);
            var entry = btn != null ? btn.GetComponent<MapEntry>() : null;
            me.selectedMap = entry != null ? entry.mapData : null;
            if (me.selectedMap == null) return;
            me.mapStatsWindow.SetMap(me.selectedMap);
            if (me.selectedMap.stages != null && me.selectedMap.stages.Length > 0)
                s_lastRunConfig = new RunConfig { mapData = me.selectedMap, stageData = me.selectedMap.stages[0], mapTierIndex = me.mapStatsWindow.selectedTier };
        }

        // Start: a run on the selected map's first stage at the selected tier.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMap()
        {
            var me = GameCanon.Of(this);
            var map = me.selectedMap;
            if (map == null || map.stages == null || map.stages.Length == 0) return;
            var runConfig = new RunConfig { mapData = map, stageData = map.stages[0], mapTierIndex = me.mapStatsWindow.selectedTier };
            s_lastRunConfig = runConfig;
            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.config.RecordFor((int)map.eMap).runs++;
                SaveManager.Instance.SaveConfig();
            }
            MapController.StartNewMap(runConfig);
        }
    }

    // One flat icon per map, made once.
    internal static class MapIcons
    {
        private static readonly Dictionary<int, Texture2D> s_icons = new Dictionary<int, Texture2D>();

        public static Texture2D For(MapData map)
        {
            int key = (int)map.eMap;
            if (s_icons.TryGetValue(key, out var icon) && icon != null) return icon;
            var rng = new System.Random(key);
            icon = GameUiKit.Swatch(new Color((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble(), 1f));
            icon.name = "MapIcon " + map.name;
            icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s_icons[key] = icon;
            return icon;
        }
    }
}
