/*
 * Builds and runs an on-screen palette of placeable entries for the current map plus pack entries,
 * filtered by search text and a category tab and paged across a fixed grid of reusable slots.
 * OnEditorEntered calls Rebuild, which throws away any earlier canvas, resets search, category,
 * page and layout, hands the gathered entries to Selection, builds the canvas and queues
 * thumbnails. Tick then runs each frame while open: it drains part of the thumbnail queue, feeds
 * the search input, pages on scroll and routes clicks. ApplyFilter, SetPage, SetCompact and
 * selection changes all work on the shared _filtered, _page and _layout state and end in Rebind,
 * which binds slots to the current page. OnEditorExited hides the canvas and restores the cursor
 * state captured on entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assets.Scripts.MapGeneration;
using Assets.Scripts.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

// Canvas palette on top of the game world, built when the editor is entered
// and hidden when it is left.
public static class EditorPalette
{
    private const float Margin = 8f;
    private const float LabelMargin = 8f;
    private const float TitleHeight = 48f;
    private const float ControlHeight = 30f;
    private const float FontSize = 16f;
    private const float SlotFontSize = 12f;
    private const float SlotSize = 61.6f;
    private const float SlotGap = 4f;
    /// <summary>
    /// Also the panel's x offset, since the tab column occupies the strip from x = 0 to its left.
    /// </summary>
    private const float TabWidth = 56f;
    private const float TabHeight = 48f;
    private const float ButtonWidth = 40f;
    /// <summary>
    /// Added to Width beyond the panel, because the chevron is placed starting at the panel's right
    /// edge.
    /// </summary>
    private const float ChevronWidth = 28f;
    private const float ChevronHeight = 48f;
    // The collapsed panel shows a magnifier icon in place of the search field.
    private const int MagnifierPixels = 24;
    /// <summary>
    /// Tooltip hover ids: slots use their own index, tabs this base plus their index, the chevron
    /// and magnifier fixed values, so each target gets its own id while slots and tabs each number
    /// under 1000.
    /// </summary>
    private const int TabTargetBase = 1000;
    private const int ChevronTarget = 2000;
    private const int MagnifierTarget = 2001;
    // The expanded list is four slots wide.
    private const float ExpandedInnerWidth = SlotSize * PaletteLayout.ExpandedColumns + SlotGap * (PaletteLayout.ExpandedColumns - 1);
    /// <summary>
    /// In compact mode this is also the side of each slot, and the text width (PanelWidth minus
    /// FontSize) comes out to exactly 84.
    /// </summary>
    private const float CompactInnerWidth = 84f;

    private static readonly Color SelectedBorder = EditorUi.Gray(1f, 1f);
    private static readonly Color TabFill = EditorUi.Gray(0.28f, 1f);
    private static readonly Color ActiveTabBorder = EditorUi.Gray(0.8f, 1f);
    private static readonly Color ActiveTabFill = EditorUi.Gray(95f / 255f, 1f);

    /// <summary>
    /// One reusable grid cell; Entry is null when the current page holds fewer entries than there
    /// are slots, and Rebind hides such slots.
    /// </summary>
    private sealed class Slot
    {
        public RectTransform Rect;
        public Image Border;
        public Image Fill;
        public RawImage Thumb;
        public TextMeshProUGUI Name;
        public PaletteEntry? Entry;
    }

    private static readonly List<Slot> _slots = new();
    /// <summary>
    /// A null Category is the All tab; Label is the full name used for the tooltip and the widget
    /// id, while the tab face shows an icon or a short label.
    /// </summary>
    private sealed class Tab
    {
        public RectTransform Rect;
        public Image Border;
        public Image Fill;
        public Image Seam;
        public PaletteCategory? Category;
        public string Label;
    }

    private static readonly List<Tab> _tabs = new();
    private static readonly PaletteLayout _layout = new();
    private static readonly PaletteSearchInput _search = new();
    private static readonly EditorCaretInput _caretInput = new();
    private static TextFieldView _searchView;
    /// <summary>
    /// Result of the last ApplyFilter; paging, Rebind and RevealSelection all work on this list,
    /// not on Selection.Entries.
    /// </summary>
    private static IReadOnlyList<PaletteEntry> _filtered = new List<PaletteEntry>();
    // Null stands for every category, like the All tab.
    private static PaletteCategory? _category;
    /// <summary>
    /// Zero-based page into _filtered.
    /// </summary>
    private static int _page;
    private static RectTransform _searchRect;
    private static TextMeshProUGUI _searchLabel;
    private static Image _searchFill;
    private static RectTransform _titleRect;
    private static RectTransform _pageRect;
    private static RectTransform _emptyRect;
    private static RectTransform _chevronRect;
    private static TextMeshProUGUI _chevronLabel;
    private static RectTransform _magnifierRect;
    private static Texture2D _magnifierTexture;
    private static RectTransform _previousRect;
    private static RectTransform _nextRect;
    private static TextMeshProUGUI _pageLabel;
    private static TextMeshProUGUI _emptyLabel;
    private static EditorTooltip _tooltip;
    private static readonly HoverDelay _tooltipDelay = EditorTooltip.NewHoverDelay();
    private static ModLogger _logger;
    private static GameObject _root;
    private static RectTransform _panel;
    private static RectTransform _tabColumn;
    private static TextMeshProUGUI _title;
    /// <summary>
    /// Display name shown in the title, found by RefreshSelection.
    /// </summary>
    private static string _selectedName = "none";
    private static string _mapLabel = "";
    private static string _mapSummary = "";
    /// <summary>
    /// Filled by RequestThumbnails and drained one Step per frame from Tick, so thumbnails do not
    /// all render during Rebuild.
    /// </summary>
    private static readonly PaletteThumbnailQueue _thumbnails = new(budget: 4);
    private static readonly Stopwatch _thumbnailWatch = new();
    private static readonly Stopwatch _buildWatch = new();
    private static SpawnInteractables _interactables;
    private static RandomObjectPlacer _placer;
    // Map the palette was built for.
    private static EMap _loadedMap = EMap.None;
    /// <summary>
    /// Cache size when thumbnails started and count rendered since, used only for the completion
    /// log line.
    /// </summary>
    private static int _thumbnailBaseCount;
    private static int _thumbnailRendered;

    // Capture the cursor state on enter, restore it on exit.
    private static CursorLockMode _cursorLockBefore;
    private static bool _cursorVisibleBefore;
    /// <summary>
    /// Set only after a canvas was built and the cursor captured, so exit never restores values
    /// that were not captured.
    /// </summary>
    private static bool _open;

    public static PaletteSelection Selection { get; } = new();

    /// <summary>
    /// Every Changed event re-runs RefreshSelection, which returns early until slots exist.
    /// </summary>
    static EditorPalette()
    {
        Selection.Changed += _ => RefreshSelection();
    }

    public static bool PointerOverPanel { get; private set; }
    public static EMap LoadedMap => _loadedMap;
    public static float Width { get; private set; }
    /// <summary>
    /// 56 + (16 + 258.4) + 28 = 358.4, the same value Width takes when the panel is not compact.
    /// </summary>
    public static float ExpandedWidth => TabWidth + ExpandedInnerWidth + FontSize + ChevronWidth;
    public static bool TextInputCaptured => _search.CapturesKeyboard;
    public static bool SearchFocused => _search.Focused;
    public static bool SearchHasText => _search.Query.Length > 0;

    public static void BlurSearch() => _search.Blur();

    /// <summary>
    /// Refiltering afterwards returns the list to the whole current category and to page 0.
    /// </summary>
    public static void ClearSearch()
    {
        _search.Reset();
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds on every entry so the palette matches whatever map is loaded now; with no map there
    /// is no root, and neither the cursor nor _open is touched.
    /// </summary>
    public static void OnEditorEntered(ModLogger logger)
    {
        _logger = logger;
        Rebuild();
        if (_root == null)
        {
            return;
        }
        _root.SetActive(true);
        // Captured before the cursor is freed so exit can put it back.
        _cursorLockBefore = Cursor.lockState;
        _cursorVisibleBefore = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        _open = true;
    }

    /// <summary>
    /// Category, page and layout are left as they are; the next Rebuild resets them.
    /// </summary>
    public static void OnEditorExited()
    {
        if (!_open)
        {
            return;
        }
        _open = false;
        _search.Reset();
        PointerOverPanel = false;
        if (_root != null)
        {
            _root.SetActive(false);
        }
        Cursor.lockState = _cursorLockBefore;
        Cursor.visible = _cursorVisibleBefore;
    }

    // Runs every frame while the editor screen is up.
    public static void Tick()
    {
        if (!_open || _root == null)
        {
            PointerOverPanel = false;
            return;
        }
        // Drained before hover and colors are updated, so a texture rendered this frame shows at
        // once.
        DrainThumbnails();
        Vector2 mouse = EditorInput.MousePosition;
        // The chevron hangs off the panel's right edge, so it is tested on its own.
        PointerOverPanel = Contains(_panel, mouse)
            || Contains(_tabColumn, mouse)
            || Contains(_chevronRect, mouse);
        bool click = EditorInput.GetMouseButtonDown(0);
        // The compact panel has no field, so its magnifier button stands in
        // for it: clicking it expands the panel and lands in the search box.
        string before = _search.Query;
        // In compact mode the magnifier plays the field's part for focus, so a click on it reaches
        // the search input before the click routing below expands the panel.
        bool overField = _layout.Compact
            ? Contains(_magnifierRect, mouse)
            : Contains(_searchRect, mouse);
        _search.Step(
            click,
            overField,
            EditorInput.GetKeyDown(KeyCode.Escape),
            EditorInput.InputString,
            EditorInput.GetKey(KeyCode.LeftControl) || EditorInput.GetKey(KeyCode.RightControl),
            _caretInput.Read());
        // Comparing with the query from before Step refilters only when the text changed, because
        // refiltering sends the page back to 0.
        if (_search.Query != before)
        {
            ApplyFilter();
        }
        // The query drawn with a caret, while the field has focus.
        _searchView.Render(_search.Field, _search.Focused,
            "Search name or id...");
        _searchLabel.color = Color.white;
        _searchFill.color = _search.Focused ? EditorUi.SelectedFill : EditorUi.SearchFill;
        // SlotAt matches only slots bound to an entry, so hidden slots give no hover.
        Slot hoverSlot = SlotAt(mouse);
        UpdateSlotColors(hoverSlot);
        UpdateTooltip(mouse, hoverSlot);

        if (!PointerOverPanel)
        {
            return;
        }
        // Only the panel pages; scrolling over the tabs does nothing.
        if (Contains(_panel, mouse))
        {
            // Negated because Unity reports wheel-down as negative y, so wheel-down moves to the
            // next page.
            SetPage(PalettePager.Step(_page, -EditorInput.MouseScrollDelta.y, PageCount));
        }
        // Click targets are tested in a fixed order and the first hit wins: chevron or magnifier,
        // previous, next, a slot, then a tab.
        if (!click)
        {
            return;
        }
        if (Contains(_chevronRect, mouse) || (_layout.Compact && Contains(_magnifierRect, mouse)))
        {
            SetCompact(!_layout.Compact);
            return;
        }
        if (Contains(_previousRect, mouse))
        {
            SetPage(PalettePager.Step(_page, -1f, PageCount));
            return;
        }
        if (Contains(_nextRect, mouse))
        {
            SetPage(PalettePager.Step(_page, 1f, PageCount));
            return;
        }
        // Picking an entry also switches to the Place tool so the next click in the world places
        // it.
        if (hoverSlot?.Entry is { } picked)
        {
            Selection.Select(picked.Id);
            EditorTileTools.SelectTool(EditorTool.Place);
            return;
        }
        if (TabAt(mouse) is { } tab)
        {
            // ApplyFilter resets the page to 0 for the new category.
            _category = tab.Category;
            ApplyFilter();
        }
    }

    // What is laid out right now, in the shape the external test driver reads.
    public static IEnumerable<UiWidget> ListWidgets()
    {
        if (!_open || _root == null)
        {
            return System.Linq.Enumerable.Empty<UiWidget>();
        }
        var widgets = new List<UiWidget?>();
        // A slot with no entry is left out, so the driver never sees an
        // empty button.
        foreach (Slot slot in _slots.Where(slot => slot.Entry.HasValue))
        {
            widgets.Add(EditorUi.ToWidget(
                "Palette:" + slot.Entry.Value.Id.Serialize(), slot.Rect));
        }
        foreach (Tab tab in _tabs)
        {
            widgets.Add(EditorUi.ToWidget("Tab:" + tab.Label, tab.Rect));
        }
        widgets.Add(EditorUi.ToWidget("PaletteChevron", _chevronRect));
        widgets.Add(EditorUi.ToWidget("PalettePrevious", _previousRect));
        widgets.Add(EditorUi.ToWidget("PaletteNext", _nextRect));
        // The one PaletteSearch id points at whichever control is visible, the magnifier in
        // compact mode.
        widgets.Add(EditorUi.ToWidget("PaletteSearch", _layout.Compact ? _magnifierRect : _searchRect));
        widgets.Add(EditorUi.ToWidget("PalettePanel", _panel));
        return widgets.Where(widget => widget.HasValue).Select(widget => widget.Value);
    }

    private static int PerPage => _layout.PerPage;
    private static int PageCount => PalettePager.PageCount(_filtered.Count, PerPage);

    /// <summary>
    /// 16 + 258.4 = 274.4 expanded, 16 + 84 = 100 compact.
    /// </summary>
    private static float PanelWidth => FontSize + (_layout.Compact ? CompactInnerWidth : ExpandedInnerWidth);

    /// <summary>
    /// Resets all per-canvas state before building, so calling it again while open leaves one
    /// canvas, not two.
    /// </summary>
    private static void Rebuild()
    {
        _buildWatch.Restart();
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }
        _root = null;
        _slots.Clear();
        _tabs.Clear();
        _search.Reset();
        _category = null;
        _page = 0;
        _layout.Reset();
        // With no map the selection is emptied and _root stays null, which makes OnEditorEntered
        // return before opening; _loadedMap keeps its earlier value.
        MapData map = MapController.currentMap;
        if (map == null)
        {
            _logger.Warning("EditorPalette: no current map, palette not built");
            Selection.Replace(new List<PaletteEntry>());
            return;
        }

        // Without a generation controller the spawner and placer stay null and are passed on as
        // null to DescribeAll and Resolve.
        MapGenerationController controller =
            UnityEngine.Object.FindObjectOfType<MapGenerationController>();
        _interactables = controller?.interactablesSpawner;
        _placer = controller?.randomObjectPlacer;

        _loadedMap = map.eMap;
        IReadOnlyList<PaletteMapCatalog> maps = CatalogPrefabs.DescribeAll(
            map, _interactables, _placer);
        // Names are looked up by resolving each prefab, and PrefabName gives null for any id that
        // fails to resolve.
        var entries = PaletteCatalogBuilder.BuildAll(
                maps, id => PrefabName(id))
            .Concat(PackPrefabs.ListEntries())
            .ToList();
        // Replaced before BuildCanvas, so a selection refresh at this point stops at the empty
        // slot list; BuildCanvas ends with ApplyFilter, which does the refresh.
        Selection.Replace(entries);
        _mapLabel = _loadedMap.ToString();
        // Only more than one map adds a suffix, e.g. three maps give " (3 maps)".
        _mapSummary = maps.Count > 1 ? $" ({maps.Count} maps)" : "";
        BuildCanvas(entries);
        // Read before thumbnails start, so the logged time covers catalog and canvas only.
        long built = _buildWatch.ElapsedMilliseconds;
        StartThumbnails();
        // Entry counts per map, with pack entries counted as "packs".
        string breakdown = string.Join(", ", entries
            .GroupBy(entry => entry.Map)
            .Select(group => $"{(group.Key == EMap.None ? "packs" : group.Key.ToString())} {group.Count()}"));
        _logger.Msg($"EditorPalette: built {entries.Count} entries for {_mapLabel} ({breakdown}) in {built} ms");
    }

    /// <summary>
    /// Records the cache size first so the completion log can tell freshly rendered thumbnails from
    /// ones already cached.
    /// </summary>
    private static void StartThumbnails()
    {
        _thumbnailBaseCount = PrefabThumbnails.Cache.Count;
        _thumbnailRendered = 0;
        _thumbnailWatch.Restart();
        RequestThumbnails();
    }

    /// <summary>
    /// Ids go in three groups: the current page, then the whole filtered list, then every entry;
    /// the three groups overlap, so ids repeat in the array as passed.
    /// </summary>
    private static void RequestThumbnails()
    {
        if (_root == null)
        {
            return;
        }
        IEnumerable<CatalogId> visible = PalettePager.Slice(_filtered, _page, PerPage)
            .Select(entry => entry.Id);
        _thumbnails.Request(visible
            .Concat(_filtered.Select(entry => entry.Id))
            .Concat(Selection.Entries.Select(entry => entry.Id))
            .ToArray());
    }

    /// <summary>
    /// A zero result from Step skips Rebind; otherwise Rebind picks up the new textures, and the
    /// completion line is logged once the queue has emptied.
    /// </summary>
    private static void DrainThumbnails()
    {
        if (_thumbnails.IsEmpty)
        {
            return;
        }
        if (_thumbnails.Step(RenderThumbnail) == 0)
        {
            return;
        }
        Rebind();
        if (_thumbnails.IsEmpty)
        {
            _logger.Msg($"EditorPalette: rendered {_thumbnailRendered} thumbnails in {_thumbnailWatch.ElapsedMilliseconds} ms (cached {_thumbnailBaseCount})");
        }
    }

    /// <summary>
    /// Cached ids return false and are not counted; any other id is rendered and counted, even when
    /// no prefab resolves and the render yields null.
    /// </summary>
    private static bool RenderThumbnail(CatalogId id)
    {
        if (PrefabThumbnails.Cache.TryGet(id, out _))
        {
            return false;
        }
        PrefabThumbnails.Cache.GetOrRender(id, key =>
        {
            GameObject prefab = PrefabFor(key);
            return prefab == null ? null : PrefabThumbnails.Render(prefab);
        });
        _thumbnailRendered++;
        return true;
    }

    /// <summary>
    /// Renders at once on a cache miss; BuildTabs uses it for tab icons while the canvas is being
    /// built.
    /// </summary>
    private static Texture2D TextureFor(CatalogId id) =>
        PrefabThumbnails.Cache.GetOrRender(id, key =>
        {
            GameObject prefab = PrefabFor(key);
            return prefab == null ? null : PrefabThumbnails.Render(prefab);
        });

    // Bundle items resolve through PackPrefabs, catalog items through
    // CatalogPrefabs.
    private static GameObject PrefabFor(CatalogId id)
    {
        try
        {
            if (id.Namespace == CatalogNamespace.Bundle)
            {
                return PackPrefabs.Resolve(id);
            }
            return CatalogPrefabs.Resolve(
                CatalogRoute.Parse(id), _interactables, _placer);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string PrefabName(CatalogId id) => PrefabFor(id)?.name;

    /// <summary>
    /// Builds the same entry list as Rebuild without touching the canvas or Selection, though it
    /// does overwrite the stored spawner and placer.
    /// </summary>
    public static IReadOnlyList<PaletteEntry> CatalogEntries()
    {
        MapData map = MapController.currentMap;
        if (map == null)
        {
            return new List<PaletteEntry>();
        }
        MapGenerationController controller =
            UnityEngine.Object.FindObjectOfType<MapGenerationController>();
        _interactables = controller?.interactablesSpawner;
        _placer = controller?.randomObjectPlacer;
        return PaletteCatalogBuilder.BuildAll(
                CatalogPrefabs.DescribeAll(map, _interactables, _placer),
                id => PrefabName(id))
            .Concat(PackPrefabs.ListEntries())
            .ToList();
    }

    // The thumbnail stretches to the slot's full inset rect, so a strongly
    // non-square sprite or prefab is squeezed.
    private static RawImage AddThumb(RectTransform parent)
    {
        RectTransform rect = EditorUi.NewRect("Thumb", parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Two px inset per side, which doubles as the gap between the
        // colored outline and the thumbnail.
        rect.offsetMin = new Vector2(2f, 2f);
        rect.offsetMax = new Vector2(-2f, -2f);
        var raw = rect.gameObject.AddComponent<RawImage>();
        // Starts hidden and outside UI raycasts; Rebind shows it once a cached texture exists.
        raw.raycastTarget = false;
        raw.enabled = false;
        return raw;
    }

    // Stretches like the thumbnail so the label follows a resized slot, and
    // wraps long names.
    private static TextMeshProUGUI CenteredLabel(
        RectTransform parent, TMP_FontAsset font, float size)
    {
        RectTransform rect = EditorUi.NewRect("Label", parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(2f, 2f);
        rect.offsetMax = new Vector2(-2f, -2f);
        TextMeshProUGUI label = EditorUi.NewLabel(rect, font,
            TextAlignmentOptions.Center, size);
        // Rich text is off so names with angle brackets show as typed.
        label.richText = false;
        label.enableWordWrapping = true;
        return label;
    }

    /// <summary>
    /// Built top to bottom in the order Rebind and ApplyLayout rely on; nothing is positioned until
    /// ApplyLayout runs near the end.
    /// </summary>
    private static void BuildCanvas(IReadOnlyList<PaletteEntry> entries)
    {
        _root = EditorUi.NewCanvas("MegabonkLevelsPalette");
        TMP_FontAsset font = PositionLabel.FindFontAsset("RobotoMono");
        // Title, search row and margin, the slot rows, then the footer row and margin; ApplyLayout
        // later recomputes this with the current slot size.
        float panelHeight = TitleHeight + ControlHeight + Margin
            + PaletteLayout.Rows * (SlotSize + SlotGap) + ControlHeight + Margin;

        (_panel, _, _) = EditorUi.Bordered("Panel", _root.transform,
            EditorUi.PanelBorder, EditorUi.PanelFill);
        _panel.anchorMin = new Vector2(0f, 1f);
        _panel.anchorMax = new Vector2(0f, 1f);
        _panel.pivot = new Vector2(0f, 1f);
        // Anchored to the top-left corner, TabWidth right of the screen edge and TopInset below
        // the top.
        _panel.anchoredPosition = new Vector2(TabWidth, -EditorUi.TopInset);
        _panel.sizeDelta = new Vector2(0f, panelHeight);

        _titleRect = EditorUi.NewRect("Title", _panel);
        _title = EditorUi.NewLabel(_titleRect, font, TextAlignmentOptions.TopLeft, FontSize);

        (_searchRect, _, _searchFill) = EditorUi.Bordered("Search", _panel,
            EditorUi.SlotBorder, EditorUi.SearchFill);
        _searchLabel = ControlLabel(_searchRect, font, "Search name or id...");
        EditorUi.FixInputBaseline(_searchLabel);
        _searchView = new TextFieldView(_searchLabel, blockCaret: false);

        (_magnifierRect, _, Image magnifierFill) = EditorUi.Bordered(
            "Magnifier", _panel, EditorUi.SlotBorder, EditorUi.SearchFill);
        // Reuses AddThumb for its inset image, then re-anchors it to a fixed 24 × 24 square at the
        // center so the icon is not stretched.
        RawImage magnifier = AddThumb(magnifierFill.rectTransform);
        magnifier.texture = MagnifierTexture();
        magnifier.enabled = true;
        RectTransform glyphRect = magnifier.rectTransform;
        glyphRect.pivot = glyphRect.anchorMax = glyphRect.anchorMin = new Vector2(0.5f, 0.5f);
        glyphRect.anchoredPosition = Vector2.zero;
        glyphRect.sizeDelta = new Vector2(MagnifierPixels, MagnifierPixels);

        _chevronRect = BuildButton("Chevron", "<<", font);
        _chevronLabel = _chevronRect.GetComponentInChildren<TextMeshProUGUI>();

        BuildTabs(entries, font);

        // Enough slots for the expanded grid; compact mode reuses the same objects and Rebind
        // hides the extras.
        for (int i = 0; i < PaletteLayout.ExpandedColumns * PaletteLayout.Rows; i++)
        {
            BuildSlot(font);
        }
        _previousRect = BuildButton("PreviousPage", "<", font);
        _nextRect = BuildButton("NextPage", ">", font);
        _pageRect = EditorUi.NewRect("Page", _panel);
        _pageLabel = ControlLabel(_pageRect, font, "1/1");
        _pageLabel.alignment = TextAlignmentOptions.Center;
        _emptyRect = EditorUi.NewRect("NoResults", _panel);
        _emptyLabel = ControlLabel(_emptyRect, font, "No matching entries");
        _tooltip = new EditorTooltip(_root.transform, font, FontSize);
        // Layout comes first, then ApplyFilter, which needs the slots, page label and empty label
        // made above.
        ApplyLayout();
        ApplyFilter();
    }

    // The search icon: white where the mask is set, clear elsewhere.
    private static Texture2D MagnifierTexture()
    {
        if (_magnifierTexture != null)
        {
            return _magnifierTexture;
        }
        bool[,] mask = MagnifierIcon.Mask(MagnifierPixels);
        var texture = new Texture2D(MagnifierPixels, MagnifierPixels, TextureFormat.RGBA32, false);
        // Point filtering keeps the mask's hard pixel edges.
        texture.filterMode = FilterMode.Point;
        for (int row = 0; row < MagnifierPixels; row++)
        {
            for (int column = 0; column < MagnifierPixels; column++)
            {
                // Flipped vertically because mask row 0 is the top while texture y 0 is the
                // bottom.
                texture.SetPixel(column, MagnifierPixels - 1 - row,
                    mask[row, column] ? Color.white : Color.clear);
            }
        }
        texture.Apply();
        _magnifierTexture = texture;
        return texture;
    }

    // Compact resizes the whole inner column, not just the search strip, so
    // the list, navigation and chevron all follow the narrower panel.
    private static void ApplyLayout()
    {
        bool compact = _layout.Compact;
        float innerWidth = PanelWidth;
        float text = innerWidth - FontSize;
        float slotTop = TitleHeight + ControlHeight + Margin;
        float slot = compact ? CompactInnerWidth : SlotSize;
        float footerTop = slotTop + PaletteLayout.Rows * (slot + SlotGap);

        // 56 + 274.4 + 28 = 358.4 expanded, 56 + 100 + 28 = 184 compact.
        Width = TabWidth + innerWidth + ChevronWidth;
        _panel.sizeDelta = new Vector2(innerWidth, footerTop + ControlHeight + Margin);

        EditorUi.PlaceTopLeft(_titleRect, Margin, 4f, text, TitleHeight - 4f);

        _searchRect.gameObject.SetActive(!compact);
        EditorUi.PlaceTopLeft(_searchRect, Margin, TitleHeight, text, ControlHeight);

        _magnifierRect.gameObject.SetActive(compact);
        // Centered over the text width; in compact mode text and slot are both 84, so it starts at
        // Margin.
        EditorUi.PlaceTopLeft(_magnifierRect, Margin + (text - slot) / 2f,
            TitleHeight, slot, ControlHeight);

        // Vertically centered on the panel's right edge.
        EditorUi.PlaceTopLeft(_chevronRect, innerWidth,
            (_panel.sizeDelta.y - ChevronHeight) / 2f, ChevronWidth, ChevronHeight);
        _chevronLabel.text = compact ? ">>" : "<<";

        int columns = _layout.Columns;
        float rowWidth = columns * slot + (columns - 1) * SlotGap;
        // Centers the row in the text width; four expanded columns give rowWidth 258.4 equal to
        // text, so indent is just Margin.
        float indent = Margin + (text - rowWidth) / 2f;
        for (int i = 0; i < _slots.Count; i++)
        {
            // Slot i goes to column i % columns and row i / columns, e.g. slot 5 in four columns
            // sits in column 1, row 1.
            EditorUi.PlaceTopLeft(_slots[i].Rect,
                indent + (i % columns) * (slot + SlotGap),
                slotTop + (i / columns) * (slot + SlotGap), slot, slot);
        }

        EditorUi.PlaceTopLeft(_previousRect, Margin, footerTop, ButtonWidth, ControlHeight);
        EditorUi.PlaceTopLeft(_nextRect, innerWidth - Margin - ButtonWidth, footerTop,
            ButtonWidth, ControlHeight);
        _pageRect.gameObject.SetActive(!compact);
        // 52 is Margin + ButtonWidth + 4 and 88 is twice ButtonWidth + 4, so the label fills the
        // span between the two buttons: expanded it ends at 222.4 and the next button starts at
        // 226.4.
        EditorUi.PlaceTopLeft(_pageRect, 52f, footerTop, text - 88f, ControlHeight);
        EditorUi.PlaceTopLeft(_emptyRect, Margin, slotTop, text, ControlHeight);
        _emptyLabel.text = compact ? "None" : "No matching entries";
        _title.text = TitleText();
    }

    /// <summary>
    /// Toggling to the current mode does nothing.
    /// </summary>
    private static void SetCompact(bool compact)
    {
        if (compact == _layout.Compact)
        {
            return;
        }
        if (compact)
        {
            // The compact panel has no field, so focus cannot outlive it.
            _search.Blur();
        }
        // The layout maps the current page to one valid under the new per-page count.
        _page = _layout.SetCompact(compact, _page);
        ApplyLayout();
        // RefreshSelection may move the page to the selected entry before thumbnails are requested
        // for it.
        RefreshSelection();
        RequestThumbnails();
    }

    // One tab for all entries, then one per category that has entries.
    private static void BuildTabs(IReadOnlyList<PaletteEntry> entries, TMP_FontAsset font)
    {
        // Null first, so the All tab sits at the top.
        var categories = new List<PaletteCategory?> { null };
        categories.AddRange(PaletteFilter.Categories(entries).Select(category =>
            (PaletteCategory?)category));

        _tabColumn = EditorUi.NewRect("Tabs", _root.transform);
        EditorUi.PlaceTopLeft(_tabColumn, 0f, EditorUi.TopInset,
            TabWidth, categories.Count * TabHeight);

        for (int i = 0; i < categories.Count; i++)
        {
            PaletteCategory? category = categories[i];
            (RectTransform rect, Image border, Image fill) = EditorUi.Bordered(
                "Tab", _tabColumn, EditorUi.PanelBorder, TabFill);
            // Two px wider than TabWidth so each tab overlaps the panel's left border; the height
            // leaves a 4 px gap between tabs.
            EditorUi.PlaceTopLeft(rect, 0f, i * TabHeight, TabWidth + 2f, TabHeight - 4f);
            // A 4 px seam on the right edge, inset 2 px top and bottom.
            fill.rectTransform.offsetMax = new Vector2(-4f, -2f);

            RectTransform seamRect = EditorUi.NewRect("Seam", rect);
            seamRect.anchorMin = new Vector2(1f, 0f);
            seamRect.anchorMax = Vector2.one;
            seamRect.offsetMin = new Vector2(-4f, 2f);
            seamRect.offsetMax = new Vector2(0f, -2f);
            Image seam = seamRect.gameObject.AddComponent<Image>();
            seam.raycastTarget = false;

            // The first entry in that category supplies the tab's icon.
            PaletteEntry? tabEntry = category == null ? null
                : entries.First(entry => entry.Category == category.Value);
            RawImage tabThumb = AddThumb(fill.rectTransform);
            // Falls back to the short text label when there is no entry or the render gives no
            // texture.
            if (tabEntry != null && TextureFor(tabEntry.Value.Id) is { } tabTexture)
            {
                tabThumb.texture = tabTexture;
                tabThumb.enabled = true;
            }
            else
            {
                TextMeshProUGUI tabName = CenteredLabel(fill.rectTransform, font, FontSize);
                tabName.text = category?.ShortLabel() ?? "All";
            }

            _tabs.Add(new Tab { Rect = rect, Border = border, Fill = fill, Seam = seam,
                Category = category, Label = category?.Label() ?? "All" });
        }
    }

    private static void BuildSlot(TMP_FontAsset font)
    {
        (RectTransform rect, Image border, Image fill) = EditorUi.Bordered("Slot", _panel,
            EditorUi.SlotBorder, EditorUi.SlotFill);
        var slot = new Slot
        {
            Rect = rect,
            Border = border,
            Fill = fill,
            Thumb = AddThumb(fill.rectTransform),
            Name = CenteredLabel(fill.rectTransform, font, SlotFontSize),
        };
        _slots.Add(slot);
    }

    // A labelled slot-style button.
    private static RectTransform BuildButton(string name, string text, TMP_FontAsset font)
    {
        (RectTransform rect, _, Image fill) = EditorUi.Bordered(name, _panel,
            EditorUi.SlotBorder, EditorUi.SlotFill);
        TextMeshProUGUI label = CenteredLabel(fill.rectTransform, font, FontSize);
        label.text = text;
        return rect;
    }

    /// <summary>
    /// Stretches across the panel width less the left and right insets, ControlHeight tall,
    /// starting top px below the panel's top edge.
    /// </summary>
    private static RectTransform ControlRect(string name, float top,
        float left, float right)
    {
        RectTransform rect = EditorUi.NewRect(name, _panel);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.offsetMin = new Vector2(left, -(top + ControlHeight));
        rect.offsetMax = new Vector2(-right, -top);
        return rect;
    }

    private static TextMeshProUGUI ControlLabel(
        RectTransform parent, TMP_FontAsset font, string text)
    {
        RectTransform rect = EditorUi.NewRect("Label", parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(LabelMargin, 0f);
        rect.offsetMax = new Vector2(-LabelMargin, 0f);
        TextMeshProUGUI label = EditorUi.NewLabel(rect, font,
            TextAlignmentOptions.MidlineLeft, FontSize);
        label.richText = false;
        label.text = text;
        return label;
    }

    /// <summary>
    /// Expanded gives e.g. the map label, the map-count suffix, " palette", then "selected: none"
    /// on a second line; compact drops the suffix and the prefixes.
    /// </summary>
    private static string TitleText() =>
        _layout.Compact
            ? _mapLabel + "\n" + _selectedName
            : _mapLabel + _mapSummary + " palette\nselected: " + _selectedName;

    /// <summary>
    /// Null rects count as missed, so checks on controls not yet built are harmless.
    /// </summary>
    private static bool Contains(RectTransform rect, Vector2 mouse) =>
        rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, mouse);

    private static Slot SlotAt(Vector2 mouse) =>
        _slots.FirstOrDefault(slot => slot.Entry.HasValue && Contains(slot.Rect, mouse));

    private static Tab TabAt(Vector2 mouse) =>
        _tabs.FirstOrDefault(tab => Contains(tab.Rect, mouse));

    /// <summary>
    /// Page 0 first, then RefreshSelection may jump to the page holding the selection before Rebind
    /// and thumbnail requests.
    /// </summary>
    private static void ApplyFilter()
    {
        _filtered = PaletteFilter.Apply(Selection.Entries, _search.Query, _category);
        _page = 0;
        _emptyLabel.gameObject.SetActive(_filtered.Count == 0);
        RefreshSelection();
        Rebind();
        RequestThumbnails();
    }

    private static void SetPage(int page)
    {
        if (page == _page)
        {
            return;
        }
        _page = page;
        Rebind();
        RequestThumbnails();
    }

    // The open panel follows to wherever the selected prop sits.
    private static void RevealSelection()
    {
        if (Selection.Current is not { } id)
        {
            return;
        }
        for (int i = 0; i < _filtered.Count; i++)
        {
            if (_filtered[i].Id.Equals(id))
            {
                _page = PalettePager.PageOf(i, PerPage);
                RequestThumbnails();
                return;
            }
        }
    }

    // Cheap when only colours change; builds nothing.
    private static void Rebind()
    {
        IReadOnlyList<PaletteEntry> visible = PalettePager.Slice(_filtered, _page, PerPage);
        for (int i = 0; i < _slots.Count; i++)
        {
            Slot slot = _slots[i];
            slot.Entry = i < visible.Count ? visible[i] : null;
            slot.Rect.gameObject.SetActive(slot.Entry.HasValue);
            if (slot.Entry == null)
            {
                continue;
            }
            // The name stays up until the texture is ready.
            bool hasTexture = PrefabThumbnails.Cache.TryGet(slot.Entry.Value.Id, out Texture2D texture)
                && texture != null;
            slot.Thumb.texture = hasTexture ? texture : null;
            slot.Thumb.enabled = hasTexture;
            slot.Name.gameObject.SetActive(!hasTexture);
            slot.Name.text = slot.Entry.Value.DisplayName;
        }
        // Shown one-based, e.g. _page 0 of 3 pages reads "1/3".
        _pageLabel.text = $"{_page + 1}/{PageCount}";
        foreach (Tab tab in _tabs)
        {
            bool active = tab.Category == _category;
            tab.Border.color = active ? ActiveTabBorder : EditorUi.PanelBorder;
            tab.Fill.color = active ? ActiveTabFill : TabFill;
            // The active seam takes the fill color so the active tab opens into the panel, while
            // inactive seams take the border color.
            tab.Seam.color = active ? ActiveTabFill : EditorUi.PanelBorder;
        }
        UpdateSlotColors(null);
    }

    /// <summary>
    /// Selection outranks hover, so a hovered selected slot keeps the selected fill.
    /// </summary>
    private static void UpdateSlotColors(Slot hover)
    {
        CatalogId? current = Selection.Current;
        foreach (Slot slot in _slots)
        {
            if (slot.Entry == null)
            {
                continue;
            }
            bool selected = current.HasValue && slot.Entry.Value.Id.Equals(current.Value);
            slot.Border.color = selected ? SelectedBorder : EditorUi.SlotBorder;
            slot.Fill.color = selected ? EditorUi.SelectedFill
                : ReferenceEquals(slot, hover) ? EditorUi.HoverFill : EditorUi.SlotFill;
        }
    }

    // Hover text shows only once it has held for the hover delay.
    private static void UpdateTooltip(Vector2 mouse, Slot hover)
    {
        string text = null;
        int? id = null;
        // A slot's tooltip has three lines: display name, serialized id, then the group label for
        // the loaded map.
        if (hover?.Entry is { } entry)
        {
            text = entry.DisplayName + "\n" + entry.Id.Serialize() + "\n"
                + PaletteGroup.Of(entry).LabelFor(_loadedMap);
            id = _slots.IndexOf(hover);
        }
        else if (TabAt(mouse) is { } tab)
        {
            text = tab.Label;
            id = TabTargetBase + _tabs.IndexOf(tab);
        }
        else if (Contains(_chevronRect, mouse))
        {
            text = _layout.Compact ? "Expand palette" : "Collapse palette";
            id = ChevronTarget;
        }
        else if (_layout.Compact && Contains(_magnifierRect, mouse))
        {
            text = "Search";
            id = MagnifierTarget;
        }
        // Each target passes its own id to the hover delay, and the tooltip stays hidden until
        // that delay reports it has held.
        if (text == null || !_tooltipDelay.Update(id, Time.unscaledTime))
        {
            _tooltip.Hide();
            return;
        }
        _tooltip.Show(text, mouse);
    }

    /// <summary>
    /// Runs on every selection change as well as on filter and layout changes.
    /// </summary>
    private static void RefreshSelection()
    {
        if (_slots.Count == 0)
        {
            return; // still building; Rebuild refreshes once slots exist.
        }
        RevealSelection();
        Rebind();
        // Looks the display name up in all entries, not just the filtered ones, so a selection
        // hidden by the filter still names itself in the title.
        if (_title != null)
        {
            _selectedName = "none";
            if (Selection.Current is { } current)
            {
                foreach (PaletteEntry entry in Selection.Entries)
                {
                    if (entry.Id.Equals(current))
                    {
                        _selectedName = entry.DisplayName;
                    }
                }
            }
            _title.text = TitleText();
        }
    }
}
