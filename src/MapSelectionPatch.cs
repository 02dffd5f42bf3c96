using System.Text.Json;
using Assets.Scripts.Managers;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

// --- Map selection UI ---

/// <summary>
/// Puts saved .mblevel.json files in the stock map list. InitButtons is
/// postfixed to add one entry per saved file, built from the window's own
/// entry prefab and the MapData of the level's base map; the stats window,
/// the tier buttons and StartMap are patched to treat a selected custom
/// entry accordingly.
/// </summary>
public static class MapSelectionPatch
{
    private static ModLogger _logger;
    private static Texture2D _placeholder;
    private static CustomMapEntry? _selectedEntry;
    private static readonly Color PlaceholderColor = new(0.35f, 0.2f, 0.55f, 1f);
    private static readonly List<GameObject> _spawned = new();
    private static readonly List<Texture2D> _thumbnails = new();
    /// <summary>
    /// instanceID of each added entry's button mapped to its entry, so the
    /// OnMapSelected prefix can recover which custom entry was picked.
    /// Cleared on every InitButtons call so stale instanceIDs from a
    /// destroyed entry can't accidentally match a new one.
    /// </summary>
    private static readonly Dictionary<int, CustomMapEntry> _entryByButton = new();
    /// <summary>
    /// Per-entry biome icon shown in place of the stats window's stock map
    /// icon. The author supplies it as a <c>&lt;stem&gt;.biome.png</c> next to
    /// the level file. Cleared with the rest in <see cref="DestroySpawned"/>;
    /// the textures themselves are tracked in <see cref="_thumbnails"/>.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _biomeIcons = new();
    /// <summary>
    /// Navigation of the selectables rewired by <see cref="TierMenu.RebuildNavigation"/>,
    /// saved by instanceID so <see cref="RestoreNavigation"/> can put it back
    /// at the next map selection or rebuild.
    /// </summary>
    private static readonly Dictionary<int, (Selectable Selectable, Navigation Nav)> _navigation = new();

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads every saved level file; a file that can't be read or parsed is
    /// logged and skipped.
    /// </summary>
    private static IReadOnlyList<CustomMapEntry> ReadEntries()
    {
        var levels = new List<(string, LevelFile)>();
        foreach (var path in Directory.GetFiles(LiveEditPatch.LevelsDirectoryPath(), "*.mblevel.json"))
        {
            try
            {
                levels.Add((path, LevelFileSerializer.DeserializeWithMigration(File.ReadAllText(path))));
            }
            catch (Exception e)
            {
                _logger?.Warning($"MapSelection: skipped '{path}': {e.Message}");
            }
        }

        return CustomMapEntries.From(levels);
    }

    /// <summary>
    /// Adds one list entry for a custom level: instantiates the window's entry
    /// prefab, fills it from the base map's MapData, then overrides title,
    /// description and icon with the level's own.
    /// </summary>
    private static void AddEntry(MapSelectionWindow window, CustomMapEntry entry)
    {
        var mapData = LevelLoaderPatch.FindMapData(entry.Map);
        if (mapData == null)
        {
            _logger?.Warning(
                $"MapSelection: no MapData for map={entry.Map}, '{entry.Title}' not listed");
            return;
        }

        // Parenting the clone under selectionGroup is what lets FindButtons in the InitButtons
        // postfix pick it up as a group member.
        var clone = UnityEngine.Object.Instantiate(window.mapEntryPrefab, window.selectionGroup.transform);
        var entryComponent = clone.GetComponent<MapEntry>();
        // Set fills every field from the base map first; the title, description and icon lines
        // below must follow it, or Set would overwrite them.
        entryComponent.Set(mapData);

        entryComponent.t_name.text = entry.Title;
        entryComponent.t_description.text = entry.Description;

        // Every entry without a readable thumbnail shares one placeholder texture, which
        // DestroySpawned never destroys because it is not in _thumbnails.
        entryComponent.mapIcon.texture = LoadThumbnail(entry.Path) ?? PlaceholderTexture();

        var biomeIcon = LoadBiomeIcon(entry.Path);
        // An entry without a usable biome icon gets no key here, so the stats window keeps the
        // stock icon for it.
        if (biomeIcon != null) _biomeIcons[entry.Path] = biomeIcon;

        _spawned.Add(clone);
        // Keyed by the button's instanceID, not the entry object, because the OnMapSelected prefix
        // only receives the pressed button.
        _entryByButton[entryComponent.buttonScript.GetInstanceID()] = entry;
        _logger?.Msg(
            $"MapSelection: listed '{entry.Title}' ({Path.GetFileName(entry.Path)})");
    }

    /// <summary>
    /// Drops the previous pass's entries, textures and lookups before
    /// InitButtons adds fresh ones.
    /// </summary>
    private static void DestroySpawned()
    {
        // Navigation must be restored before the entries are destroyed, since saved records may
        // point at selectables under them.
        RestoreNavigation();

        foreach (var go in _spawned)
            if (go != null) UnityEngine.Object.Destroy(go);

        _spawned.Clear();

        foreach (var tex in _thumbnails)
            if (tex != null) UnityEngine.Object.Destroy(tex);

        _thumbnails.Clear();
        _entryByButton.Clear();

        _biomeIcons.Clear();

        // A selection left pointing at a destroyed entry would keep tier limits and stats
        // overrides active for whatever map is picked next.
        _selectedEntry = null;
    }

    /// <summary>
    /// Chains the group's buttons Up/Down in order so the added custom
    /// entries are reachable by keyboard and controller. Stops at the first
    /// missing button.
    /// </summary>
    private static void LinkNavigation(SelectionGroupToggleSingle group)
    {
        Selectable previous = null;
        // The loop has no bound; it ends at the first null button or the first index GetButton
        // throws on, whichever comes first.
        for (var i = 0; ; i++)
        {
            Selectable current;
            try
            {
                current = group.GetButton(i)?.GetComponent<Selectable>();
            }
            catch (Exception)
            {
                break;
            }

            // A null here ends the chain, so any buttons after a gap are left unlinked.
            if (current == null) return;

            if (previous != null)
            {
                // Navigation is a struct, so it is copied, changed and assigned back; editing
                // previous.navigation in place would have no effect.
                var downNav = previous.navigation;
                downNav.selectOnDown = current;
                previous.navigation = downNav;

                var upNav = current.navigation;
                upNav.selectOnUp = previous;
                current.navigation = upNav;
            }

            previous = current;
        }
    }

    /// <summary>
    /// Returns a placeholder texture cached on the class and reused across
    /// entries. Each entry references the same texture object rather than
    /// allocating one per entry; the lifetime is the mod's.
    /// </summary>
    private static Texture2D PlaceholderTexture()
    {
            if (_placeholder == null)
            {
                // A 2x2 texture of one colour; the mipmap flag is false because it is only ever
                // shown as a flat icon.
                _placeholder = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                for (var x = 0; x < 2; x++)
                    for (var y = 0; y < 2; y++)
                        _placeholder.SetPixel(x, y, PlaceholderColor);
                _placeholder.Apply();
            }

            return _placeholder;
    }

    /// <summary>
    /// The level's thumbnail image, or null when it has none or it can't be
    /// loaded.
    /// </summary>
    private static Texture2D LoadThumbnail(string levelPath)
        => LoadSidecarImage(levelPath, "", "thumbnail", "the placeholder");

    /// <summary>
    /// Biome icon for the stats window, from a <c>&lt;stem&gt;.biome.png</c>
    /// next to the level file.
    /// </summary>
    private static Texture2D LoadBiomeIcon(string levelPath)
        => LoadSidecarImage(levelPath, ".biome", "biome icon", "the stock biome icon");

    /// <summary>
    /// Shared loader for the level's sidecar images. Images whose header can't
    /// be read or whose size exceeds the limit are skipped, as are ones that
    /// fail to decode; decoded textures are tracked in <see cref="_thumbnails"/>
    /// and destroyed with the added entries.
    /// </summary>
    private static Texture2D LoadSidecarImage(
        string levelPath, string stemSuffix, string kind, string fallback)
    {
        var sidecar = LevelThumbnailSidecar.Find(levelPath, stemSuffix);
        if (sidecar.Warning != null)
            _logger?.Warning($"MapSelection: {sidecar.Warning}; using {fallback}.");

        // A sidecar can carry a warning and still have a path, so the warning is logged without
        // returning early.
        if (sidecar.Path == null) return null;

        var name = Path.GetFileName(sidecar.Path);
        try
        {
            var bytes = File.ReadAllBytes(sidecar.Path);
            // The header is checked before decoding so an oversized image is refused without
            // allocating a texture for it.
            if (!LevelThumbnailSidecar.TryReadDimensions(bytes, out var width, out var height)
                || !LevelThumbnailSidecar.DimensionsWithinLimit(width, height))
            {
                _logger?.Warning(
                    $"MapSelection: {kind} '{name}' is not a png/jpg within 4096px per side; using {fallback}.");
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!NativeImageLoader.LoadImage(texture, bytes))
            {
                // A texture that failed to decode is destroyed here because it never reaches
                // _thumbnails, which is the only other place textures are freed.
                UnityEngine.Object.Destroy(texture);
                _logger?.Warning($"MapSelection: could not decode {kind} '{name}'; using {fallback}.");
                return null;
            }

            _thumbnails.Add(texture);
            return texture;
        }
        catch (Exception e)
        {
            _logger?.Warning($"MapSelection: could not load {kind} '{name}': {e.Message}; using {fallback}.");
            return null;
        }
    }

    [HarmonyPatch(typeof(MapSelectionWindow), nameof(MapSelectionWindow.InitButtons))]
    private static class InitButtonsPostfix
    {
        /// <summary>
        /// Replaces the previous pass's custom entries with one per saved
        /// level file, then re-collects the group's buttons and links their
        /// navigation.
        /// </summary>
        private static void Postfix(MapSelectionWindow __instance)
        {
            try
            {
                // Each InitButtons pass starts from nothing, so calling it again never duplicates
                // the custom entries.
                DestroySpawned();

                foreach (var entry in ReadEntries())
                    AddEntry(__instance, entry);

                // Re-collect so the group knows the added entries.
                __instance.selectionGroup.FindButtons();
                // Linking happens after FindButtons so the chain includes the freshly added
                // entries in group order.
                LinkNavigation(__instance.selectionGroup);
            }
            catch (Exception e) { _logger?.Error($"MapSelection: could not add custom entries: {e}"); }
        }
    }

    /// <summary>
    /// <see cref="ICustomTierMenu"/> over the stats window's tier buttons.
    /// </summary>
    private sealed class TierMenu : ICustomTierMenu
    {
        private readonly MapStatsWindow _window;

        public TierMenu(MapStatsWindow window) => _window = window;

        public int TierCount => _window.tierButtons.Length;

        public void SetAvailable(int index, bool available)
        {
            var button = _window.tierButtons[index];
            button.gameObject.SetActive(available);
            // Hiding the object alone could still leave the button selectable by navigation, so
            // both are switched.
            button.CanSelect(available);
        }

        /// <summary>
        /// Navigation that targets any tier past the first is pointed at the
        /// first tier instead.
        /// </summary>
        private Selectable Redirect(Selectable target)
        {
            // Starts at 1: references to the first tier pass through unchanged, as it is the
            // redirection target.
            for (var i = 1; i < TierCount; i++)
            {
                if (target == _window.tierButtons[i].GetComponent<Selectable>())
                    return _window.tierButtons[0].GetComponent<Selectable>();
            }

            return target;
        }

        /// <summary>
        /// Rewires every selectable under the window's root away from the
        /// later tiers and links the first tier and the challenges button to
        /// each other. Each change is recorded in <see cref="_navigation"/>
        /// first, so <see cref="RestoreNavigation"/> can undo it.
        /// </summary>
        public void RebuildNavigation()
        {
            foreach (var s in _window.transform.root.GetComponentsInChildren<Selectable>(true))
            {
                // before is an unmodified copy kept for the restore record; nav is the copy being
                // edited.
                var before = s.navigation;
                var nav = s.navigation;
                nav.selectOnUp = Redirect(nav.selectOnUp);
                nav.selectOnDown = Redirect(nav.selectOnDown);
                nav.selectOnLeft = Redirect(nav.selectOnLeft);
                nav.selectOnRight = Redirect(nav.selectOnRight);

                // TryAdd keeps the first recorded state, so a restore
                // returns to the original navigation.
                if (nav.selectOnUp != before.selectOnUp ||
                    nav.selectOnDown != before.selectOnDown ||
                    nav.selectOnLeft != before.selectOnLeft ||
                    nav.selectOnRight != before.selectOnRight)
                {
                    // Recorded only when something changed, so untouched selectables are never
                    // written back on restore.
                    _navigation.TryAdd(s.GetInstanceID(), (s, before));
                    s.navigation = nav;
                }
            }

            // Down from the first tier goes to the challenges button...
            var tier0 = _window.tierButtons[0].GetComponent<Selectable>();
            // Recorded before the write below so the restore gets tier 0's navigation as it was
            // before this link.
            _navigation.TryAdd(tier0.GetInstanceID(), (tier0, tier0.navigation));
            var tier0Nav = tier0.navigation;
            tier0Nav.selectOnDown = _window.btnChallenges.GetComponent<Selectable>();
            tier0.navigation = tier0Nav;

            // ...and Up from the challenges button comes back to it.
            var challenge = _window.btnChallenges.GetComponent<Selectable>();
            _navigation.TryAdd(challenge.GetInstanceID(), (challenge, challenge.navigation));
            var challengeNav = challenge.navigation;
            challengeNav.selectOnUp = tier0;
            challenge.navigation = challengeNav;
        }

        public void SelectFirst()
        {
            _window.tierSelection.ForceSelect(0);
            ButtonManager.ForceHoverButton(_window.tierButtons[0]);
        }
    }

    /// <summary>
    /// Reapplies a custom entry's tier limits after the game's RefreshTiers
    /// has set the buttons' state.
    /// </summary>
    [HarmonyPatch(typeof(MapStatsWindow), nameof(MapStatsWindow.RefreshTiers))]
    private static class RefreshTiersPostfix
    {
        private static void Postfix(MapStatsWindow __instance)
        {
            // Runs only for a custom entry; native maps keep whatever RefreshTiers set.
            if (_selectedEntry != null) LimitTiers(__instance);
        }
    }

    /// <summary>
    /// Limits the tier buttons through <see cref="CustomTierSelection.Repair"/>;
    /// <paramref name="select"/> is passed on to it. Failures are logged, not
    /// thrown.
    /// </summary>
    private static void LimitTiers(MapStatsWindow window, bool select = false)
    {
        try
        {
            CustomTierSelection.Repair(new TierMenu(window), select);
        }
        catch (Exception e)
        {
            _logger?.Warning($"MapSelection: could not limit the tier buttons: {e.Message}");
        }
    }

    [HarmonyPatch(typeof(MapSelectionUi), nameof(MapSelectionUi.OnMapSelected))]
    private static class MapSelectedPatch
    {
        /// <summary>
        /// Records which custom entry, if any, the pressed button belongs to;
        /// a native map's button yields null.
        /// </summary>
        private static void Prefix(SelectionGroupToggleSingleButton btn)
        {
            // Undo the previous selection's navigation changes.
            RestoreNavigation();
            // The previous navigation is undone before the new selection is recorded, because the
            // restore must not depend on which entry was picked.
            _selectedEntry = _entryByButton.TryGetValue(btn.GetInstanceID(), out var e) ? e : null;
        }

        /// <summary>
        /// Limits the tiers for a custom entry, selecting among the available
        /// ones, and logs the selection.
        /// </summary>
        private static void Postfix(MapSelectionUi __instance)
        {
            // select is true only here, on a fresh map pick; the RefreshTiers postfix reapplies
            // limits without changing the selection.
            if (_selectedEntry != null) LimitTiers(__instance.mapStatsWindow, true);

            _logger?.Msg(
                $"MapSelection: selected " +
                $"{(_selectedEntry is { } e ? Path.GetFileName(e.Path) : "native map")}");
        }
    }

    /// <summary>
    /// Puts back every navigation recorded in <see cref="_navigation"/> and
    /// forgets them.
    /// </summary>
    private static void RestoreNavigation()
    {
        foreach (var saved in _navigation.Values)
            if (saved.Selectable != null) saved.Selectable.navigation = saved.Nav;

        // Clearing after restoring lets the next RebuildNavigation record fresh originals through
        // TryAdd.
        _navigation.Clear();
    }

    [HarmonyPatch(typeof(MapStatsInfoUi), nameof(MapStatsInfoUi.SetConfig))]
    private static class StatsConfigPostfix
    {
        /// <summary>
        /// For a custom entry, shows the level's title and biome icon and
        /// blanks the stock run count, highscore and fastest time, which
        /// belong to the base map.
        /// </summary>
        private static void Postfix(MapStatsInfoUi __instance)
        {
            if (_selectedEntry is not { } entry) return;

            __instance.t_mapName.text = entry.Title;
            // Without a biome icon for this entry, the base map's stock icon set by SetConfig
            // stays.
            if (_biomeIcons.TryGetValue(entry.Path, out var biomeIcon) && biomeIcon != null)
                __instance.mapIcon.texture = biomeIcon;
            __instance.t_mapRuns.text = string.Empty;
            __instance.t_highscore.text = string.Empty;
            __instance.t_fastestTime.text = string.Empty;
        }
    }

    [HarmonyPatch(typeof(MapSelectionUi), nameof(MapSelectionUi.OnDisable))]
    private static class OnDisablePostfix
    {
        private static void Postfix() => LevelLoaderPatch.OnMenuDisabled(movingToMaps: false);
    }

    [HarmonyPatch(typeof(MapSelectionUi), nameof(MapSelectionUi.StartMap))]
    private static class StartMapPrefix
    {
        /// <summary>
        /// A native start clears any pending custom-level state and runs as
        /// usual. A custom start is refused when the selected character isn't
        /// allowed; otherwise LevelLoaderPatch holds the level for the start.
        /// </summary>
        private static bool Prefix()
        {
            if (_selectedEntry is not { } e)
            {
                LevelLoaderPatch.CancelAwaitingCharacter();
                CharacterScreenPatch.SetRestricted(false);
                return true;
            }

            // Returning false skips StartMap, so the map selection stays open
            // behind the notice.
            var allowed = CharacterPolicy.AllowedIds(e.AllowedCharacters);
            // selectedCharacter is cast to int to match the allowed ID set, and back to ECharacter
            // only for the log text.
            var selected = (int)CharacterMenu.selectedCharacter;
            if (!CharacterPolicy.Permits(allowed, selected))
            {
                var message = CharacterPolicy.Refusal(allowed, e.Title);
                _logger?.Warning(
                    $"MapSelection: '{e.Title}' refused, {(ECharacter)selected} is selected: {message}");
                MenuNotice.Show(message);
                return false;
            }

            // The result decides whether StartMap runs; a false from HoldForNextStart blocks the
            // start too.
            return LevelLoaderPatch.HoldForNextStart(e.Path, _logger);
        }
    }
}
