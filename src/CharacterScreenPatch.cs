using Assets.Scripts.Saves___Serialization.SaveFiles.Configs;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MegabonkLevels;

/// <summary>Greys out every character a custom level does not permit and
/// moves the allowed ones to the front, restoring the roster when the
/// level ends. Only MyButtonCharacter children are touched.</summary>
public static class CharacterScreenPatch
{
    private readonly record struct ButtonSnapshot(
        int SiblingIndex, bool CanUse, Color IconColor, bool OverlayActive, string? Reason);

    /// <summary>Stands in for a button without characterData; matches no
    /// character.</summary>
    private const int PlaceholderId = -1;

    /// <summary>
    /// Keyed by Unity instance id and filled once per button, so the stock layout is recorded
    /// before any restriction moves it.
    /// </summary>
    private static readonly Dictionary<int, ButtonSnapshot> _stock = new();
    private static readonly int[] DefaultAllowedIds = [CharacterOverride.CalciumId, CharacterOverride.TonyMcZoomId];

    /// <summary>Replaced per level by SetRestricted; the default covers a
    /// screen opened before any custom level has loaded.</summary>
    private static IReadOnlyList<int> _allowedIds = DefaultAllowedIds;

    private static ModLogger? _logger;

    /// <summary>The selection saved when the restriction starts, written
    /// back when it lifts.</summary>
    private static ECharacter? _savedCharacter;

    public static bool Restricted { get; private set; }

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The allowed list is replaced on every call, but the saved character is captured or restored
    /// only when the restricted flag actually flips.
    /// </summary>
    public static void SetRestricted(bool restricted, IReadOnlyList<int>? allowedIds = null)
    {
        _allowedIds = allowedIds ?? DefaultAllowedIds;
        if (restricted && !Restricted)
        {
            // Captured once on entry, so a second restricted call does not overwrite the player's
            // real choice with a pinned one.
            _savedCharacter = SavedPreferences()?.selectedCharacter;
        }
        else if (!restricted && Restricted)
        {
            RestoreSavedCharacter();
        }

        Restricted = restricted;
        foreach (var menu in Resources.FindObjectsOfTypeAll<CharacterMenu>())
        {
            Apply(menu);
        }
    }

    /// <summary>The same test as CharacterPolicy.Permits.</summary>
    private static bool IsAllowed(int id) => CharacterPolicy.Permits(_allowedIds, id);

    private static Preferences? SavedPreferences() => SaveManager.Instance?.config?.preferences;

    /// <summary>Writes the saved character back to the preferences if it
    /// changed while restricted.</summary>
    private static void RestoreSavedCharacter()
    {
        var preferences = SavedPreferences();
        if (_savedCharacter is { } character && preferences != null
            && preferences.selectedCharacter != character)
        {
            preferences.selectedCharacter = character;
            // Non-null here because preferences was read through SaveManager.Instance just above.
            SaveManager.Instance!.SaveConfig();
            _logger?.Msg($"CharacterScreen: saved character restored to {character}");
        }
        _savedCharacter = null;
    }

    private static void Apply(CharacterMenu? menu)
    {
        if (menu == null || menu.characterGridParent == null)
        {
            return;
        }
        var buttons = menu.characterGridParent.GetComponentsInChildren<MyButtonCharacter>(true);
        // Fewer than two buttons means the grid is still being built; a snapshot taken now would
        // record a partial layout.
        if (buttons.Length < 2)
        {
            return; // screen not built yet, OnEnable fires again once it is
        }

        foreach (var button in buttons)
        {
            // Only the first sighting is stored, so a button already moved by Restrict keeps its
            // original sibling index.
            if (!_stock.ContainsKey(button.GetInstanceID()))
            {
                _stock[button.GetInstanceID()] = Snapshot(button);
            }
        }

        if (Restricted)
        {
            Restrict(menu, buttons);
        }
        else
        {
            RestoreStock(buttons);
        }
        // Runs for both branches because both reorder siblings and the game's navigation links
        // would otherwise point across the old layout.
        RebuildNavigation(menu);

        // Focus moves only while the menu is shown.
        if (Restricted && menu.gameObject.activeInHierarchy)
        {
            FocusFirstAllowed(buttons);
        }
    }

    private static void FocusFirstAllowed(MyButtonCharacter[] buttons)
    {
        // The lowest sibling index is the leftmost slot after Restrict has reordered the grid.
        MyButtonCharacter? first = null;
        foreach (var button in buttons)
        {
            if (!IsAllowed(IdOf(button)))
            {
                continue;
            }
            if (first == null || button.transform.GetSiblingIndex() < first.transform.GetSiblingIndex())
            {
                first = button;
            }
        }
        if (first != null && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(first.gameObject);
        }
    }

    /// <summary>Sorts the menu's button list into grid order and re-runs
    /// the game's navigation setup, so navigation follows the new order.</summary>
    private static void RebuildNavigation(CharacterMenu menu)
    {
        try
        {
            // The list is reordered in place, so the menu's own reference sees the new order when
            // SetupButtonNavigation runs.
            var list = Traverse.Create(menu).Property("characterButtons").GetValue<Il2CppSystem.Collections.Generic.List<MyButtonCharacter>>();
            if (list != null)
            {
                var managed = new List<MyButtonCharacter>();
                foreach (var button in list)
                {
                    managed.Add(button);
                }
                managed.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
                list.Clear();
                foreach (var button in managed)
                {
                    list.Add(button);
                }
            }
            // Failures here are logged and swallowed, leaving the restriction in place with stale
            // navigation.
            AccessTools.Method(typeof(CharacterMenu), "SetupButtonNavigation").Invoke(menu, null);
        }
        catch (Exception ex)
        {
            _logger?.Warning($"CharacterScreen: could not rebuild navigation: {ex.Message}");
        }
    }

    private static ButtonSnapshot Snapshot(MyButtonCharacter button) => new(
        button.transform.GetSiblingIndex(), button.canUseCharacter,
        button.i_icon != null ? button.i_icon.color : Color.white,
        button.unavailableOverlay != null && button.unavailableOverlay.activeSelf,
        button.cantUseCharacterReason);

    private static int IdOf(MyButtonCharacter button) =>
        button.characterData != null ? (int)button.characterData.eCharacter : PlaceholderId;

    private static void Restrict(CharacterMenu menu, MyButtonCharacter[] buttons)
    {
        // An earlier level may have greyed a button this one allows, so every button starts from
        // its stock state.
        RestoreStock(buttons);
        // Buttons in their recorded stock order.
        var managed = new List<MyButtonCharacter>(buttons);
        // Sorting on the stock index gives the same starting order on every apply, whatever the
        // current sibling layout.
        managed.Sort((a, b) => _stock[a.GetInstanceID()].SiblingIndex
            .CompareTo(_stock[b.GetInstanceID()].SiblingIndex));
        var ids = managed.ConvertAll(IdOf);
        // Several buttons may share an id, such as placeholders, so each id keeps a queue and
        // Pin's repeated ids consume them in stock order.
        var queues = new Dictionary<int, Queue<MyButtonCharacter>>();
        for (int i = 0; i < managed.Count; i++)
        {
            if (!queues.TryGetValue(ids[i], out var queue))
            {
                queues[ids[i]] = queue = new Queue<MyButtonCharacter>();
            }
            queue.Enqueue(managed[i]);
        }
        // Each id's buttons take the slots in the order CharacterGridOrder.Pin gives.
        int slot = 0;
        foreach (var id in CharacterGridOrder.Pin(ids, IsAllowed))
        {
            // Expects Pin to return a permutation of ids; an id it returns more times than there
            // are buttons would dequeue from an empty queue.
            queues[id].Dequeue().transform.SetSiblingIndex(slot++);
        }

        foreach (var button in buttons)
        {
            // Placeholder buttons are moved but never greyed.
            if (button.characterData == null || IsAllowed(IdOf(button)))
            {
                continue;
            }
            button.canUseCharacter = false;
            button.cantUseCharacterReason = CharacterPolicy.Refusal(_allowedIds, null);
            if (button.i_icon != null)
            {
                button.i_icon.color = Color.black;
            }
            if (button.unavailableOverlay != null)
            {
                button.unavailableOverlay.SetActive(true);
            }
        }
        _logger?.Msg($"CharacterScreen: restricted to {string.Join(", ", _allowedIds)}, {buttons.Length} buttons");
    }

    private static void RestoreStock(MyButtonCharacter[] buttons)
    {
        foreach (var button in buttons)
        {
            // Every button reaching here was snapshotted earlier in Apply, so the lookup cannot
            // miss.
            var snapshot = _stock[button.GetInstanceID()];
            button.transform.SetSiblingIndex(snapshot.SiblingIndex);
            button.canUseCharacter = snapshot.CanUse;
            button.cantUseCharacterReason = snapshot.Reason;
            if (button.i_icon != null)
            {
                button.i_icon.color = snapshot.IconColor;
            }
            if (button.unavailableOverlay != null)
            {
                button.unavailableOverlay.SetActive(snapshot.OverlayActive);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterMenu), nameof(CharacterMenu.OnEnable))]
    private static class OnEnablePostfix
    {
        private static void Postfix(CharacterMenu __instance)
        {
            // When unrestricted the stock layout was already restored by SetRestricted, so nothing
            // is reapplied on open.
            if (Restricted)
            {
                Apply(__instance);
            }
        }
    }

    /// <summary>Tells LevelLoaderPatch the character menu closed and
    /// whether the maps tab is showing.</summary>
    [HarmonyPatch(typeof(CharacterMenu), nameof(CharacterMenu.OnDisable))]
    private static class OnDisablePostfix
    {
        private static void Postfix(CharacterMenu __instance)
        {
            var tabMaps = __instance.mainMenu?.tabMaps;
            LevelLoaderPatch.OnMenuDisabled(tabMaps != null && tabMaps.activeInHierarchy);
        }
    }
}
