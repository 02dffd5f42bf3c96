using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using TMPro;
using MegabonkLevels;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

/// <summary>
/// Level editor toolbar: a row along the top of the game window while editor
/// mode is on. It holds the tool picker, undo/redo, validate, and a save name
/// field with Save, Load and New. A level-file list sits in the top-right corner
/// and messages stack as toasts under the toolbar. Tile tools act on the tile
/// under the mouse; object tools are handed to EditorObjectTools.
/// </summary>
public static class EditorTileTools
{
    // -- toolbar --
    private const float ToolbarMargin = 8f;    // horizontal padding inside the toolbar
    private const float ToastSeconds = 3f;
    private const float ToastGap = 4f;
    private const int MaxToasts = 5;
    private const float ToolbarHeight = 116f;

    // The editor overlays share one type scale.
    private const float FontSize = 18f;
    private const float OverlayFontSize = 16f;

    // Toolbar spacing inside its panel. ToolGap separates tool slots.
    private const float ToolGap = 8f;

    // Highlight. RayLength is way past any arena diagonal.
    // WallNudge pulls the hit back along its surface normal so a face, never
    // the border between two tiles, picks the tile on one side. OutlineLift
    // then re-raises the drawn border above the surface.
    private const float RayLength = 5000f;
    private const float WallNudge = 0.01f;
    private const float OutlineLift = 0.5f;
    private const float OutlineWidth = 0.8f;

    // Shared overlay metrics.
    private const float OverlayWidth = 300f;
    private const float OverlayRowHeight = 30f;
    private const float OverlayPadding = 8f;
    private const int ListedLevels = 4;

    // Level-file list.
    private const float ListTitleHeight = 24f;
    private const float ListRowHeight = 19f;
    private const float ListRowTextOverhang = 4f;
    private const float ListPagerButtonWidth = 28f;
    private const float ListPageLabelWidth = 48f;

    // Ctrl must be held this long before Z/Y undo or redo.
    private const float UndoRedoCtrlHoldSeconds = 0.2f;
    private const int SaveNameMaxChars = 80;

    private static ModLogger? _logger;
    private static GameObject? _root;
    private static TextMeshProUGUI? _status;
    private static TextMeshProUGUI? _loadPageLabel;
    private static EditorTooltip? _hint;   // tool descriptions on hover
    private static TextMeshProUGUI? _saveInputText;
    private static TextMeshProUGUI? _savePlaceholderText;
    private static RectTransform? _saveInputRect;
    private static Image? _saveInputFill;
    private static Image? _undoButtonBg;
    private static Image? _redoButtonBg;

    // One slot per tool, in EditorTools.All order.
    private static readonly List<ToolSlot> _toolSlots = [];

    // The cell-footprint marker.
    private static LineRenderer? _outline;
    private static readonly Color PanelColor = new(0f, 0f, 0f, 0.75f);        // readable over any level
    private static readonly Color HighlightColor = new(1f, 0.85f, 0.3f, 1f);    // gold, stands out on any surface
    private static readonly Color WarnColor = new(1f, 0.7f, 0.2f, 1f);          // warnings and stale validation
    private static readonly Color ErrorColor = new(1f, 0.4f, 0.4f, 1f);          // failures

    // -- live state --
    private static EditorTool _tool = EditorTool.Select;
    private static (int x, int z, TileState state)? _target; // last cell under the cursor, with the tile's state
    private static Vector3 _targetPoint;            // last world hit, for the object tools
    private static bool _terrainHit;                // whether _targetPoint came off the terrain collider
    private static readonly ToastStack _toasts = new(ToastSeconds, MaxToasts);
    private static readonly List<ToastSlot> _toastSlots = [];
    private static RectTransform? _toolbarRect;
    private static RectTransform? _loadRect;

    // The edit history of the current run.
    private static EditorEditSession? _session;
    private static int _sessionRunGeneration = -1;
    private static ReachabilityResult? _reachability;
    private static readonly List<LineRenderer> _unreachable = [];
    private static string _validateSummary = "validate: not run";
    private static readonly List<LoadRow> _loadRows = [];
    private static readonly List<ClickRegion> _clickRegions = [];
    private static readonly List<string> _levelFiles = [];
    private static int _selectedLevel;
    private static int _loadPage;
    private static float _ctrlHeldSince = -1f;
    private static readonly HoverDelay _hintDelay = EditorTooltip.NewHoverDelay();
    private static bool _saveInputFocused;
    private static bool _textInputCaptured;
    private static readonly TextFieldModel _saveField = new(SaveNameMaxChars);
    private static TextFieldView? _saveView;
    private static readonly EditorCaretInput _saveCaretInput = new();

    /// <summary>
    /// The edit count and file name of the last save or load. The dirty indicator
    /// compares against these.
    /// </summary>
    private static int _lastSavedEditCount;
    private static string? _lastSavedName;
    private static bool _loadConfirmArmed;          // a load over unsaved edits has warned once
    private static string _saveStatus = "none";

    private sealed class ToastSlot
    {
        public RectTransform Rect = null!;
        public Image Background = null!;
        public TextMeshProUGUI Text = null!;
    }

    /// <summary>Tool slot and its fixed-width label.</summary>
    private sealed class ToolSlot
    {
        public RectTransform Rect = null!;
        public TextMeshProUGUI Text = null!;
    }

    /// <summary>One level-file row.</summary>
    private sealed class LoadRow
    {
        public RectTransform Rect = null!;
        public Image Fill = null!;
        public TextMeshProUGUI Text = null!;
    }

    private sealed class ClickRegion
    {
        public string Name = null!;
        public RectTransform Rect = null!;
        public Action OnClick = null!;
        public Func<bool>? Enabled;
        public bool OmitWhenDisabled;
    }

    /// <summary>
    /// True while the pointer sits over the toolbar, the settings panel, a toast
    /// or the level-file list, so a click there is not applied to the level.
    /// </summary>
    public static bool PointerOverEditorOverlay => PointerOverOverlay();

    /// <summary>
    /// The editor save field is holding keyboard input. Edit-time level actions
    /// use this to leave Backspace and other keys as text affordances.
    /// </summary>
    public static bool TextInputFocused =>
        _saveInputFocused
        || _textInputCaptured
        || EditorPalette.TextInputCaptured
        || EditorEscapeInput.CapturedThisFrame
        || EditorSettingsPanel.Focused
        || EditorSettingsPanel.CapturedThisFrame;

    public static bool SaveInputFocused => _saveInputFocused;

    public static bool SaveInputHasText => _saveField.Text.Length > 0;

    /// <summary>
    /// Remove the editor save field's focus. The game's ESC/cancel action handler
    /// consults this so the same keypress does not reach both the editor field
    /// and vanilla cancel behaviour.
    /// </summary>
    public static void BlurSaveInput()
    {
        _saveInputFocused = false;
    }

    /// <summary>
    /// Clear the editor save field's pending text without disturbing vanilla text.
    /// The game's ESC/cancel action handler consults this when the editor field
    /// has visible unsaved text.
    /// </summary>
    public static void ClearSaveInput()
    {
        _saveField.Clear();
    }

    public static void OnEditorEntered(ModLogger logger)
    {
        _logger = logger;
        // The tool goes back to Select on every entry, and starting on Place would stamp
        // alarmingly.
        _tool = EditorTool.Select;    // resets on every entry; starting on Place would stamp alarmingly
        SynchronizeSession();
        _reachability = null;
        _validateSummary = "validate: not run";
        EditorObjectTools.OnEditorEntered(logger);
        BuildToolbar();
        EditorSettingsPanel.Enter(logger);
        BuildOutline();
        _target = null;
        RefreshLoadList();
        Refresh();
    }

    public static void OnEditorExited()
    {
        EditorSettingsPanel.Exit();
        EditorObjectTools.OnEditorExited();
        // DontDestroyOnLoad, so without this the panels would outlive the editor.
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }
        if (_outline != null) { UnityEngine.Object.Destroy(_outline.gameObject); }
        _root = null;
        _toolSlots.Clear();
        _status = null;
        _loadPageLabel = null;
        _loadRows.Clear();
        _hint = null;
        _saveInputFill = null;
        _saveInputText = null;
        _saveView = null;
        _savePlaceholderText = null;
        _saveInputRect = null;
        _undoButtonBg = null;
        _redoButtonBg = null;
        _outline = null;
        _toasts.Clear();
        _toastSlots.Clear();
        _target = null;
        _toolbarRect = null;
        _loadRect = null;
        _reachability = null;
        _levelFiles.Clear();
        _selectedLevel = 0;
        _loadPage = 0;
        _ctrlHeldSince = -1f;
        _saveInputFocused = false;
        _textInputCaptured = false;
        _saveField.Clear();
        _clickRegions.Clear();
        ClearUnreachable();
    }

    public static void Tick()
    {
        // A new run brings a new session and new tiles, so an old reachability result no longer
        // applies to them.
        if (SynchronizeSession())
        {
            InvalidateValidation();
        }
        if (_toolbarRect != null)
        {
            CentreToolbar();
        }
        EditorSettingsPanel.Tick();
        // Captured before key handling: overlay typing must not fall through to tool hotkeys.
        _textInputCaptured = _saveInputFocused || EditorPalette.TextInputCaptured;
        HandleOverlayInput();
        // HandleOverlayInput may have focused the save field this frame; that
        // counts as captured too.
        _textInputCaptured |= _saveInputFocused;
        if (TextInputFocused)
        {
            // Typing a save/load name on the keyboard is not editing the level
            // by keypress: no Ctrl+Z through a name, no Backspace on a Delete
            // tool either.
            _ctrlHeldSince = -1f;
            // Clearing the target hides the outline and keeps a click from editing the level while
            // a name is being typed.
            _target = null;
            EditorObjectTools.HidePlacePreview();
            // Refresh still runs on this early return, so the caret, toasts and undo state keep
            // redrawing while typing.
            Refresh();
            return;
        }

        HandleUndoRedoHotkeys();

        // Hotkeys 1-9 pick tools directly, even without the toolbar on screen.
        for (var digit = 1; digit <= 9; digit++)
        {
            if (EditorInput.GetKeyDown(KeyCode.Alpha0 + digit))
            {
                var hotkeyTool = EditorTools.FromHotkey(digit);
                if (hotkeyTool != null)
                {
                    SetTool(hotkeyTool.Value);
                }
            }
        }

        // This is computed once per frame, and the same value gates both targeting and object
        // tools.
        var overToolbar = PointerOverOverlay();

        // While the cursor is over editor chrome, no tool may paint what sits behind it.
        _target = EditorPalette.PointerOverPanel || overToolbar ? null : FindTarget();
        // Object tools are not ticked over the overlay; in that case the else branch runs and
        // hides the place preview.
        if (EditorTools.IsObjectTool(_tool) && !overToolbar)
        {
            var requestedTool = EditorObjectTools.Tick(_tool, _target, _terrainHit, _targetPoint);
            if (requestedTool != null)
            {
                SetTool(requestedTool.Value);
            }
        }
        else
        {
            var used = false;
            if (_target != null)
            {
                var (x, z, state) = _target.Value;
                if (EditorInput.GetMouseButtonDown(0))
                {
                    Use(x, z, state);
                    // Re-target right away so the outline follows the changed tile.
                    _target = FindTarget();
                    used = true;
                }
            }
            if (!used)
            {
                EditorObjectTools.HidePlacePreview();
            }
        }
        Refresh();
    }

    private static void SetTool(EditorTool tool)
    {
        // The tile tools need cell geometry, which a terrain map lacks; Place and
        // Select work with no grid context at all.
        if (!EditorTools.IsAvailable(tool, tileTools: !LiveEditPatch.IsTerrainMap))
        {
            Warn(EditorTools.UnavailableMessage(tool));
            return;
        }
        // Object tools are told only about real changes, so choosing the active tool again keeps
        // their state.
        if (tool != _tool)
        {
            EditorObjectTools.OnToolChanged(tool);
        }
        _tool = tool;
    }
    /// <summary>Select a tool from outside the toolbar.</summary>
    public static void SelectTool(EditorTool tool) => SetTool(tool);

    /// <summary>
    /// The tile under the cursor, with its current state. A hit off the grid's
    /// footprint, or on a cell without a tile, resolves to no tile at all.
    /// </summary>
    private static (int x, int z, TileState state)? FindTarget()
    {
        // This is reset at the start so every early return reports no terrain hit.
        _terrainHit = false;
        var camera = PlayerCamera.Instance?.camera;
        var collider = LiveEditPatch.GroundCollider();
        if (camera == null || collider == null)
        {
            return null;
        }
        var ray = camera.ScreenPointToRay(EditorInput.MousePosition);
        if (!collider.Raycast(ray, out var hit, RayLength))
        {
            return null;
        }
        // Without a tile grid, _targetPoint is the raw hit point with no nudge, and no tile is
        // returned.
        if (LiveEditPatch.Grid is not LiveGrid grid)
        {
            // Terrain maps have no tile grid, but an object tool still needs
            // where the cursor is aiming.
            _targetPoint = hit.point;
            _terrainHit = LiveEditPatch.IsTerrainMap;
            return null;
        }
        // A floor collider's face is flat and full-width, so its surface normal
        // is the grid's vertical axis and this leaves x and z untouched. A
        // wall's is horizontal: it pulls the hit back to the wall's own plane,
        // so a click on the inward face resolves to the edge tile whose wall it
        // is instead of the first tile past the border.
        var reference = hit.point - hit.normal * WallNudge;
        _targetPoint = reference;
        var cell = PositionReadout.CellOf(reference.x, reference.z, grid.Width, grid.Depth, grid.Spacing);
        // A cell outside the grid, or one with no tile, gives null; that way a click there never
        // builds an edit.
        if (!cell.InGrid || LiveEditPatch.TileAt(cell.X, cell.Z) is not TileState state)
        {
            return null;
        }
        return (cell.X, cell.Z, state);
    }

    private static void Use(int x, int z, TileState state)
    {
        var lowestLevel = LiveEditPatch.Grid?.LowestLevel ?? 0;
        if (TileTools.Build(_tool, x, z, state, lowestLevel) is not EditOp op)
        {
            _logger!.Msg($"EditorTileTools: {_tool} ({x},{z}) nothing to do at level {state.Height}");
            return;
        }
        ApplyFromTool(op, $"{_tool} ({x},{z})");
    }

    private static void Refresh()
    {
        for (var index = 0; index < _toolSlots.Count; index++)
        {
            _toolSlots[index].Text.text = EditorTools.ToolLabel(EditorTools.All[index], _tool);
        }
        if (_hint != null)
        {
            RefreshHint();
        }
        if (_status != null)
        {
            // The status line reads "ready"/"empty" instead of a count, so a missing session shows
            // as "empty".
            var undoAvailable = _session?.CanUndo == true ? "ready" : "empty";
            var redoAvailable = _session?.CanRedo == true ? "ready" : "empty";
            var editCount = _session?.CurrentEdits.Count ?? 0;
            var saveState = IsDirty() ? "dirty" : "saved";
            _status.text = $"undo: {undoAvailable}  redo: {redoAvailable}  save: {saveState} ({editCount} edits)\n{_validateSummary}";
            // The line is drawn in the warning colour until a validation result exists, so an old
            // or never-run check stands out.
            _status.color = _reachability == null
                ? WarnColor
                : Color.white;
        }
        if (_loadPageLabel != null)
        {
            RenderLoadList();
        }
        if (_undoButtonBg != null)
        {
            _undoButtonBg.color = _session?.CanUndo == true ? EditorUi.SlotFill : EditorUi.SearchFill;
        }
        if (_redoButtonBg != null)
        {
            _redoButtonBg.color = _session?.CanRedo == true ? EditorUi.SlotFill : EditorUi.SearchFill;
        }
        if (_saveInputText != null)
        {
            // The model may have loaded, undone, saved or newed since the caret moved;
            // the view renders straight from the model every frame.
            _saveView?.Render(_saveField, _saveInputFocused, null);
            _saveInputText.color = _saveInputFocused
                ? Color.white
                : new Color(0.85f, 0.85f, 0.85f, 1f);
            _saveInputFill!.color = _saveInputFocused ? EditorUi.SelectedFill : EditorUi.SearchFill;
        }
        if (_savePlaceholderText != null)
        {
            _savePlaceholderText.enabled = EditorInputModel.PlaceholderVisible(_saveField.Text);
        }
        if (_toastSlots.Count > 0)
        {
            // Toasts expire on unscaled time, so they still time out while the game is paused.
            _toasts.Expire(Time.unscaledTime);
            RenderToasts();
        }
        if (_outline == null)
        {
            return;
        }
        // The outline is hidden when there is no target or no grid, which also covers terrain
        // maps.
        if (_target is not (var x, var z, var state) || LiveEditPatch.Grid is not LiveGrid grid)
        {
            _outline.enabled = false;
            return;
        }
        var corners = TileOutline.Corners(x, z, state, grid.Width, grid.Depth, grid.Spacing,
            grid.TileHeight, OutlineLift);
        // The outline has four points; this loop expects Corners to return exactly four.
        for (var index = 0; index < corners.Count; index++)
        {
            _outline.SetPosition(index, new UnityEngine.Vector3(corners[index].X, corners[index].Y, corners[index].Z));
        }
        _outline.enabled = true;
    }

    private static void RefreshHint()
    {
        var mouse = EditorInput.MousePosition;
        int? hovered = null;
        for (var index = 0; index < _toolSlots.Count; index++)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(_toolSlots[index].Rect, mouse, null))
            {
                hovered = index;
                break;
            }
        }
        // Update is always called, even when nothing is hovered, so the delay timer resets
        // whenever the pointer leaves a slot.
        if (!_hintDelay.Update(hovered, Time.unscaledTime) || hovered == null)
        {
            _hint!.Hide();
            return;
        }
        // The y value puts the tooltip just under the toolbar. That toolbar hangs 33 units below
        // the top edge and is ToolbarHeight tall.
        _hint!.Show(EditorTools.Description(EditorTools.All[hovered.Value]),
            new Vector2(mouse.x, Screen.height - EditorUi.TopInset - ToolbarHeight));
    }

    /// <summary>
    /// Keep the toolbar centred in the span between the palette column and the
    /// level-file list. Runs every frame so a resize or a palette change follows.
    /// </summary>
    private static void CentreToolbar()
    {
        // The span is the width left between the palette and the list. The toolbar is anchored at
        // screen centre, so half the screen width is subtracted. For example, width 1920, palette
        // 300 and list 300 give a span of 1320; the centre is at 960 and the offset is 0.
        var span = Screen.width - EditorPalette.ExpandedWidth - OverlayWidth;
        _toolbarRect!.anchoredPosition = new Vector2(EditorPalette.ExpandedWidth + span / 2f - Screen.width / 2f,
            -EditorUi.TopInset);
    }

    private static void BuildToolbar()
    {
        _root = EditorUi.NewCanvas("MegabonkLevelsTileTools");
        var font = PositionLabel.FindFontAsset("RobotoMono");
        var (rect, _, _) = EditorUi.Bordered("Toolbar", _root.transform, EditorUi.PanelBorder, EditorUi.PanelFill);
        _toolbarRect = rect;
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        CentreToolbar();

        var toolWidths = new List<float>();
        foreach (var tool in EditorTools.All)
        {
            var slot = EditorUi.NewRect($"Tool{tool}", rect);
            var text = EditorUi.NewLabel(slot, font, TextAlignmentOptions.Center, FontSize);
            // Each label is measured with its own tool selected, which is taken to be the widest
            // form, so switching tools does not overflow a slot.
            text.text = EditorTools.ToolLabel(tool, tool);
            text.ForceMeshUpdate();
            toolWidths.Add(text.preferredWidth);
            _toolSlots.Add(new ToolSlot { Rect = slot, Text = text });
            _clickRegions.Add(new ClickRegion
            {
                Name = EditorTools.WidgetName(tool),
                Rect = slot,
                OnClick = () => SetTool(tool)
            });
        }
        // The actions sit in their own row under the tools.
        var actions = EditorUi.NewRect("Actions", rect);
        actions.anchorMin = new Vector2(0f, 1f);
        actions.anchorMax = new Vector2(1f, 1f);
        actions.pivot = new Vector2(0f, 1f);
        actions.offsetMin = new Vector2(OverlayPadding, -68f);
        actions.offsetMax = new Vector2(-OverlayPadding, -38f);

        _undoButtonBg = NewButton(actions, "Undo", "Undo", 0, 88f,
            new Action(Undo), () => _session?.CanUndo == true, 0f, OverlayRowHeight);
        _redoButtonBg = NewButton(actions, "Redo", "Redo", 94f,
            88f, new Action(Redo), () => _session?.CanRedo == true, 0f, OverlayRowHeight);
        NewButton(actions, "Validate", "Validate",
            188f,
            110f, new Action(Validate), y: 0f, height: OverlayRowHeight);

        // The save group starts at x = 304, just past the Validate button, which ends at 188 + 110
        // = 298. Each button then sits 6 units after the previous one ends.
        var x = 304f;
        NewInput(actions, "SaveInput", x, 200f, "level");
        NewButton(actions, "Save", "Save", x + 206f,
            70f, new Action(() => Save()), y: 0f, height: OverlayRowHeight);
        NewButton(actions, "Load", "Load", x + 282f,
            70f, new Action(LoadSelected), y: 0f, height: OverlayRowHeight);
        NewButton(actions, "New", "New", x + 358f,
            70f, new Action(StartNewLevel), y: 0f, height: OverlayRowHeight);
        // 304 + 358 + 70 = 732 is the right edge of New, the last action.
        var actionsWidth = x + 358f + 70f;

        // The toolbar is as wide as the wider of the tool row and the action row,
        // plus padding on both sides.
        var toolRow = toolWidths.Sum() + ToolGap * (toolWidths.Count - 1);
        var rowWidth = Mathf.Max(actionsWidth, toolRow) + ToolbarMargin * 2f;
        rect.sizeDelta = new Vector2(rowWidth, ToolbarHeight);
        // The tool row is centred in the toolbar.
        var cursor = (rowWidth - toolRow) / 2f;
        for (var index = 0; index < _toolSlots.Count; index++)
        {
            // Each slot extends 4 units on either side of its text. The slot height borrows
            // ListPagerButtonWidth (28).
            EditorUi.PlaceTopLeft(_toolSlots[index].Rect, cursor - 4f, 6f, toolWidths[index] + 8f,
                ListPagerButtonWidth);
            cursor += toolWidths[index] + ToolGap;
        }

        var status = EditorUi.NewRect("Status", rect);
        status.anchorMin = new Vector2(0f, 1f);
        status.anchorMax = new Vector2(1f, 1f);
        status.pivot = new Vector2(0f, 1f);
        status.offsetMin = new Vector2(OverlayPadding, -110f);
        status.offsetMax = new Vector2(-OverlayPadding, -72f);
        _status = EditorUi.NewLabel(status, font, TextAlignmentOptions.Left, OverlayFontSize);

        BuildLoadList(font);

        // One slot per simultaneously alive bubble, parked below the
        // toolbar, the gap its stack grows down into.
        for (var index = 0; index < MaxToasts; index++)
        {
            // The toast slots take the toolbar's width and x offset from when it was built;
            // CentreToolbar later moves only the toolbar.
            _toastSlots.Add(BuildToastSlot(index, rowWidth, rect.anchoredPosition.x));
        }

        _hint = new EditorTooltip(_root.transform, font, OverlayFontSize);
    }

    /// <summary>
    /// Level files under levels/UserData in the top-right corner: a title, a
    /// pager and one row per listed level.
    /// </summary>
    private static void BuildLoadList(TMP_FontAsset? font)
    {
        var (panel, _, _) = EditorUi.Bordered("LoadList", _root!.transform, EditorUi.PanelBorder, EditorUi.PanelFill);
        _loadRect = panel;
        panel.anchorMin = new Vector2(1f, 1f);
        panel.anchorMax = new Vector2(1f, 1f);
        panel.pivot = new Vector2(1f, 1f);
        panel.sizeDelta = new Vector2(OverlayWidth, ToolbarHeight);
        panel.anchoredPosition = new Vector2(0f, -EditorUi.TopInset);

        // The pager is aligned to the right edge: "<", the page label and ">" take 28 + 48 + 28 =
        // 104. That puts it at 300 - 8 - 104 = 188.
        var pagerX = OverlayWidth - OverlayPadding
            - (ListPagerButtonWidth + ListPageLabelWidth + ListPagerButtonWidth);

        var title = EditorUi.NewRect("LoadTitle", panel);
        EditorUi.PlaceTopLeft(title, OverlayPadding, OverlayPadding, pagerX - OverlayPadding, ListTitleHeight);
        EditorUi.NewLabel(title, font, TextAlignmentOptions.MidlineLeft, OverlayFontSize).text = "levels/UserData";

        NewButton(panel, "PreviousLevels", "<", pagerX, ListPagerButtonWidth,
            () => StepLoadPage(-1), y: OverlayPadding, height: ListTitleHeight);
        var pageLabel = EditorUi.NewRect("LoadPage", panel);
        EditorUi.PlaceTopLeft(pageLabel, pagerX + ListPagerButtonWidth, OverlayPadding, ListPageLabelWidth,
            ListTitleHeight);
        _loadPageLabel = EditorUi.NewLabel(pageLabel, font, TextAlignmentOptions.Center, OverlayFontSize);
        NewButton(panel, "NextLevels", ">", pagerX + ListPagerButtonWidth + ListPageLabelWidth,
            ListPagerButtonWidth, () => StepLoadPage(1), y: OverlayPadding, height: ListTitleHeight);

        for (var index = 0; index < ListedLevels; index++)
        {
            var slot = EditorUi.NewRect($"LoadRow{index}", panel);
            // The rows stack under the title: row i starts at 8 + 24 + 19·i.
            EditorUi.PlaceTopLeft(slot, OverlayPadding, OverlayPadding + ListTitleHeight + index * ListRowHeight,
                OverlayWidth - OverlayPadding * 2f, ListRowHeight);
            var fill = slot.gameObject.AddComponent<Image>();
            fill.color = Color.clear;

            var text = EditorUi.NewRect("Text", slot);
            text.anchorMin = Vector2.zero;
            text.anchorMax = Vector2.one;
            // The text overhangs the 19-unit row by 4 units above and below, so a 16-point font is
            // not clipped.
            text.offsetMin = new Vector2(4f, -ListRowTextOverhang);
            text.offsetMax = new Vector2(-4f, ListRowTextOverhang);
            var label = EditorUi.NewLabel(text, font, TextAlignmentOptions.MidlineLeft, OverlayFontSize);
            _loadRows.Add(new LoadRow { Rect = slot, Fill = fill, Text = label });
        }
    }

    /// <summary>One rectangular message slot, hidden while its index is unused.</summary>
    private static ToastSlot BuildToastSlot(int index, float width, float x)
    {
        var rect = EditorUi.NewRect($"Toast{index}", _root!.transform);
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(width, OverlayRowHeight);
        // Slot i sits ToastGap below the toolbar plus i·(30 + 4) further down. So slot 0 is at
        // -153 and slot 1 at -187.
        rect.anchoredPosition = new Vector2(x,
            -(EditorUi.TopInset + ToolbarHeight + ToastGap + index * (OverlayRowHeight + ToastGap)));
        _clickRegions.Add(new ClickRegion
        {
            Name = $"Toast{index}",
            Rect = rect,
            OnClick = () => _toasts.Dismiss(index),
            Enabled = () => index < _toasts.Items.Count,
            OmitWhenDisabled = true
        });
        var background = rect.gameObject.AddComponent<Image>();
        background.color = PanelColor;
        background.enabled = false;

        var textRect = EditorUi.NewRect($"Toast{index}Text", rect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(OverlayPadding, 0f);
        textRect.offsetMax = new Vector2(-OverlayPadding, 0f);
        var text = EditorUi.NewLabel(textRect, PositionLabel.FindFontAsset("RobotoMono"),
            TextAlignmentOptions.Center, OverlayFontSize);
        text.text = "";

        return new ToastSlot { Rect = rect, Background = background, Text = text };
    }

    private static void RenderToasts()
    {
        for (var index = 0; index < _toastSlots.Count; index++)
        {
            var slot = _toastSlots[index];
            var present = index < _toasts.Items.Count;
            slot.Background.enabled = present;
            slot.Text.text = present ? _toasts.Items[index].Text : "";
            if (present)
            {
                slot.Text.color = _toasts.Items[index].IsError ? ErrorColor : WarnColor;
            }
        }
    }

    /// <summary>
    /// Build the line renderer up front and only move its points on Refresh.
    /// </summary>
    private static void BuildOutline()
    {
        var outlineGo = new GameObject("MegabonkLevelsTileHighlight");
        // The outline lives outside any scene, so OnEditorExited has to destroy it itself.
        UnityEngine.Object.DontDestroyOnLoad(outlineGo);
        _outline = outlineGo.AddComponent<LineRenderer>();
        _outline.loop = true;
        _outline.useWorldSpace = true;
        _outline.positionCount = 4;
        _outline.startWidth = OutlineWidth;
        _outline.endWidth = OutlineWidth;
        _outline.startColor = HighlightColor;
        _outline.endColor = HighlightColor;
        _outline.enabled = false;

        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            _logger!.Warning("EditorTileTools: no line shader found, the highlight may not render");
            return;
        }
        _outline.material = new Material(shader) { color = HighlightColor };
        _logger!.Msg($"EditorTileTools: highlight shader '{shader.name}'");
    }


    /// <summary>Current tool, for the palette to reveal that tool's group.</summary>
    public static EditorTool CurrentTool => _tool;

    /// <summary>The cell under the cursor that a tile tool would edit, for the harness state.</summary>
    public static (int X, int Z)? TargetCell => _target is { } target ? (target.x, target.z) : null;

    /// <summary>
    /// Apply an internally-built op through the same route the toolbar uses.
    /// A false return means it was not applied, so the caller's history stays untouched.
    /// </summary>
    public static bool ApplyFromObjectTools(EditOp op, string what)
    {
        var applied = ApplyFromTool(op, what);
        if (!applied)
        {
            _logger!.Msg($"EditorObjectTools: {what} -> {op.OpType} not applied");
        }
        return applied;
    }

    private static bool ApplyFromTool(EditOp op, string what)
    {
        // If no session exists or no plan can be built, false is returned without logging here;
        // ApplyFromObjectTools logs that case for its callers.
        if (_session == null || !LiveEditPatch.TryBuildPlan(op, out var plan))
        {
            return false;
        }
        var applied = _session.Apply(plan, LiveEditPatch.ApplyLive);
        _logger!.Msg($"EditorTileTools: {what} -> {op.OpType}{(applied ? "" : " not applied")}");
        if (applied)
        {
            InvalidateValidation();
        }
        return applied;
    }

    /// <summary>
    /// Take over the session that belongs to the current run. True when it changed.
    /// </summary>
    private static bool SynchronizeSession()
    {
        // Pick decides whether a new run replaced the session; it also returns the saved-edit
        // baseline that goes with the new session.
        if (!EditorSessionPick.Pick(LiveEditPatch.RunGeneration, _session, _sessionRunGeneration,
                _lastSavedEditCount, LiveEditPatch.SeedEdits,
                out var session, out var runGeneration, out var savedEditCount))
        {
            return false;
        }
        _session = session;
        _sessionRunGeneration = runGeneration;
        _lastSavedEditCount = savedEditCount;
        // Passing false here, unlike the load path, is meant to keep the current settings
        // baseline.
        EditorSettingsPanel.Synchronize(session.CurrentEdits, false);
        return true;
    }

    private static void HandleUndoRedoHotkeys()
    {
        // Releasing Ctrl resets the hold timer, so every chord has to wait the full hold again.
        if (!(EditorInput.GetKey(KeyCode.LeftControl) || EditorInput.GetKey(KeyCode.RightControl)))
        {
            _ctrlHeldSince = -1f;
            return;
        }
        if (_ctrlHeldSince < 0f)
        {
            _ctrlHeldSince = Time.unscaledTime;
        }
        // Z or Y is only read once Ctrl has been held for UndoRedoCtrlHoldSeconds.
        if (!EditorHotkeys.CtrlChordReady(_ctrlHeldSince, Time.unscaledTime, UndoRedoCtrlHoldSeconds))
        {
            return;
        }
        // Z is checked first, so pressing both in the same frame only undoes.
        if (EditorInput.GetKeyDown(KeyCode.Z))
        {
            Undo();
        }
        else if (EditorInput.GetKeyDown(KeyCode.Y))
        {
            Redo();
        }
    }

    private static void Undo()
    {
        var applied = _session?.Undo(LiveEditPatch.ApplyLive) == true;
        _logger!.Msg("EditorTileTools: undo" + (applied ? "" : " not applied"));
        if (applied)
        {
            InvalidateValidation();
        }
    }

    private static void Redo()
    {
        var applied = _session?.Redo(LiveEditPatch.ApplyLive) == true;
        _logger!.Msg("EditorTileTools: redo" + (applied ? "" : " not applied"));
        if (applied)
        {
            InvalidateValidation();
        }
    }

    /// <summary>
    /// Run the reachability validation over the current level: walk from the
    /// spawn, outline every unreachable cell and report whether the boss cell
    /// is reachable. A level started from a file takes its start and boss from
    /// that file; otherwise they are searched among the live objects.
    /// </summary>
    private static void Validate()
    {
        if (LiveEditPatch.CurrentState() is not LevelState state
            || LiveEditPatch.Grid is not LiveGrid grid)
        {
            Fail("validate: no live level");
            _reachability = null;
            ClearUnreachable();
            return;
        }
        // A level started from a file takes its targets from that file; otherwise the spawn and
        // boss are found by object name.
        var targets = FromScratchGenerationPatch.ActiveLevel is LevelFile active
            ? ValidationTargetSelector.Select(active, state, grid.Width, grid.Depth, grid.Spacing)
            : new ValidationTargets(ValidationTargetSource.NameSearch, null, null, null);
        var nameSearch = targets.Source == ValidationTargetSource.NameSearch;
        var start = nameSearch ? SpawnCell(grid) : targets.Start;
        if (start == null)
        {
            Fail(nameSearch
                ? "validate: no spawn portal found"
                : "validate: authored spawn is not on the grid");
            _reachability = null;
            ClearUnreachable();
            return;
        }
        try
        {
            // The validator's ArgumentException is turned into a toast; any other exception type
            // is not caught here.
            _reachability = ReachabilityValidator.Validate(state, start.Value);
        }
        catch (ArgumentException exception)
        {
            Fail($"validate failed: {exception.Message}");
            _reachability = null;
            ClearUnreachable();
            return;
        }
        RenderUnreachable(_reachability.Unreachable, grid, state);
        var boss = nameSearch ? LiveEditPatch.BossPortalCell() : targets.Boss;
        // A boss that was not found is reported as "not found", not as unreachable.
        var bossState = boss != null ? _reachability.IsReachable(boss.Value) ? "reachable" : "unreachable" : "not found";
        var bossKind = nameSearch ? "boss portal" : "boss spawner";
        _validateSummary = $"validate: {_reachability.Unreachable.Count} unreachable, {bossKind} {bossState}";
        if (targets.Warning != null)
        {
            _validateSummary += "; " + targets.Warning;
        }
    }

    /// <summary>
    /// Spawn portal cell found by object name. Returns null (not a wrong guess)
    /// when no spawn-named object resolves to a grid cell.
    /// </summary>
    private static (int x, int z)? SpawnCell(LiveGrid grid)
    {
        foreach (var (_, raw) in LiveEditPatch.PickableObjects())
        {
            if (raw == null)
            {
                continue;
            }
            // Names are compared in lower case. Requiring "portal" and "spawn" but not "boss"
            // excludes a boss spawn portal.
            if (raw.name.ToLowerInvariant().Contains("portal") && raw.name.ToLowerInvariant().Contains("spawn")
                && !raw.name.ToLowerInvariant().Contains("boss"))
            {
                // Each candidate is only taken if it lies in the grid; the first such object wins.
                var cell = PositionReadout.CellOf(raw.transform.position.x, raw.transform.position.z, grid.Width, grid.Depth, grid.Spacing);
                if (cell.InGrid)
                {
                    return (cell.X, cell.Z);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// True once the level's edits, or its settings, differ from what the last
    /// save or load left.
    /// </summary>
    private static bool IsDirty() =>
        _session != null &&
        (_session.CurrentEdits.Count != _lastSavedEditCount || EditorSettingsPanel.Dirty);

    /// <summary>The edit count, dirty state and last save, for outside readers.</summary>
    public static EditsSnapshot ReadEdits() =>
        new(_session?.CurrentEdits.Count ?? 0, IsDirty(), _lastSavedName, _saveStatus);

    /// <summary>
    /// Save as <paramref name="rawName"/> when given, otherwise under the name in
    /// the save field, through the same path as the Save button. Throws with a
    /// reason on any failure.
    /// </summary>
    public static JsonObject SaveLevel(string? rawName)
    {
        if (!EditorMode.Active)
        {
            throw new InvalidOperationException("editor mode is off");
        }
        // A given name overwrites the field first, so the following save and the name shown on
        // screen stay the same.
        if (rawName != null)
        {
            _saveField.Set(rawName);
        }
        if (!Save())
        {
            // Save's failures go through Fail, which writes the reason into _validateSummary, so
            // the exception carries that reason.
            throw new InvalidOperationException(_validateSummary ?? "save failed");
        }
        return new JsonObject
        {
            ["name"] = _lastSavedName,
            ["path"] = Path.Combine(LiveEditPatch.LevelsDirectoryPath(), _lastSavedName!),
            ["edits"] = _lastSavedEditCount
        };
    }

    private static bool Save()
    {
        if (_session == null)
        {
            return false;
        }
        if (LiveEditPatch.SnapshotLevelFile(_session.CurrentEdits) is not LevelFile snapshot)
        {
            Fail("save failed: no active run");
            return false;
        }
        var name = EditorFileNaming.NormalizeLevelFileName(_saveField.Text);
        var path = Path.Combine(LiveEditPatch.LevelsDirectoryPath(), name);
        try
        {
            var toWrite = EditorSettingsPanel.ForSave(snapshot);
            // The settings are applied first and the scratch level folded in afterwards, so this
            // order decides which data wins when both are present.
            if (FromScratchGenerationPatch.ActiveLevel is LevelFile scratch)
            {
                // A run started from a level file keeps that file's own data.
                toWrite = LiveEditPatch.FoldFromScratch(toWrite, scratch);
            }
            File.WriteAllText(path, LevelFileSerializer.Serialize(toWrite));
        }
        catch (Exception exception)
        {
            _saveStatus = "failed";
            Fail($"save failed: {exception.Message}");
            return false;
        }
        // The baseline is only updated after the write succeeds, so a failed save still shows the
        // level as dirty.
        _lastSavedEditCount = _session.CurrentEdits.Count;
        EditorSettingsPanel.MarkSaved();
        _lastSavedName = name;
        _saveStatus = "saved";
        _validateSummary = $"saved {name}";
        ShowTransientStatus($"saved: {name}");
        // NormalizeLevelFileName is relied on to end every name in ".mblevel.json"; the slice
        // removes that suffix, so "arena.mblevel.json" puts "arena" back in the field.
        _saveField.Set(name[..^".mblevel.json".Length]);   // the stem, ready for the next save
        RefreshLoadList(name);
        return true;
    }

    private static void StartNewLevel()
    {
        // Starting a new level would throw away unsaved edits, so it is refused while the level is
        // dirty.
        if (IsDirty())
        {
            Fail("new level: save or undo the unsaved edits first");
            return;
        }
        // A new level starts from the current level's map, stage and tier.
        var from = FromScratchGenerationPatch.ActiveLevel
            ?? LiveEditPatch.SnapshotLevelFile(_session?.CurrentEdits ?? LiveEditPatch.SeedEdits);
        // A missing source level falls back to map 1, stage 0 and tier 0.
        var args = new NewLevelArgs(from is { Map: var map } ? (int)map : 1,
            StageIndex: from?.StageIndex ?? 0, Tier: from?.Tier ?? 0, Size: BlankLevel.DefaultSize);
        try
        {
            var info = NewLevel.Create(requestedName: null, args, _logger);
            ShowTransientStatus($"new level: {info["name"]}");
        }
        catch (Exception exception)
        {
            Fail($"new level failed: {exception.Message}");
        }
    }

    private static void LoadSelected()
    {
        // An empty list is refused here, because the clamp below would index -1 on an empty list.
        if (_levelFiles.Count == 0) { Fail("load failed: no files"); return; }
        // The clamp keeps a stale selection in range if the file list shrank since it was made.
        TryLoad(_levelFiles[Mathf.Clamp(_selectedLevel, 0, _levelFiles.Count - 1)], out _);
    }

    /// <summary>Load by name for tools and the RPC handler; throws on failure.</summary>
    public static JsonObject LoadLevel(string name)
    {
        if (!EditorMode.Active)
        {
            throw new InvalidOperationException("editor mode is off");
        }
        if (!TryLoad(name, out var message))
        {
            throw new InvalidOperationException(message);
        }
        return new JsonObject { ["name"] = name, ["message"] = message };
    }

    private static bool TryLoad(string name, out string message)
    {
        var directory = LiveEditPatch.LevelsDirectoryPath();
        var path = Path.Combine(directory, name);
        LevelFile file;
        try
        {
            // The check sits inside the try so a rejected name is reported through the same "load
            // failed" toast and message as a read or parse error.
            if (!IsInsideDirectory(directory, path))
            {
                throw new InvalidOperationException($"'{name}' is not a file in the levels folder");
            }
            file = LevelFileSerializer.DeserializeWithMigration(File.ReadAllText(path));
            LevelSettings.Validate(file);
        }
        catch (Exception exception)
        {
            message = $"load failed: {exception.Message}";
            Fail(message);
            return false;
        }
        // A file from a different game build still loads; the mismatch is only logged.
        var buildWarning = GameBuildIdCheck.MismatchWarning(file.GameBuildId, GameBuildIdPatch.CurrentBuildId());
        if (buildWarning != null)
        {
            _logger!.Warning(buildWarning);
        }
        // And the same for each pack the level was built from.
        foreach (var (pack, savedVersion) in file.Packs)
        {
            var packWarning = GamePackVersionCheck.MismatchWarning(pack, savedVersion, PackPrefabs.ManifestVersion(pack));
            if (packWarning != null)
            {
                _logger!.Warning(packWarning);
            }
        }
        // A pack's kit version is checked separately.
        foreach (var (pack, savedVersion) in file.PackKitVersions ?? new Dictionary<string, string>())
        {
            var kitWarning = GamePackVersionCheck.KitMismatchWarning(pack, savedVersion, PackPrefabs.KitVersion(pack));
            if (kitWarning != null)
            {
                _logger!.Warning(kitWarning);
            }
        }
        // A file that fits the current run is applied in place; otherwise the level
        // is started fresh, or the load is refused.
        var currentLevel = FromScratchGenerationPatch.ActiveLevel
            ?? LiveEditPatch.SnapshotLevelFile(_session?.CurrentEdits ?? LiveEditPatch.SeedEdits);
        var action = EditorLoadPlan.Decide(currentLevel, file);
        // A load that goes ahead drops unsaved edits, so the first request over them only warns.
        var guard = EditorLoadGuard.NextPrompt(_session?.CurrentEdits.Count ?? _lastSavedEditCount, _lastSavedEditCount, _loadConfirmArmed, requireConfirm: action != EditorLoadAction.Refuse);
        _loadConfirmArmed = guard.Armed;
        if (guard.Action == EditorLoadGuardAction.Warn)
        {
            message = "load: unsaved edits would be lost, load again to discard them";
            _logger!.Warning($"EditorTileTools: {message}");
            Warn(message);
            return false;
        }
        // Only FreshRun and Refuse leave here; any other decision falls through to the in-place
        // apply below.
        switch (action)
        {
            case EditorLoadAction.FreshRun:
                if (!LevelLoaderPatch.LoadAndStart(path, _logger!))
                {
                    message = "load failed: could not start the level";
                    Fail(message);
                    return false;
                }
                // Starting a fresh run tears down the current level, so editor mode has to be
                // entered again on top of it.
                EditorMode.RequestReenter(_logger!);
                message = $"loading: {name}";
                ShowTransientStatus(message);
                return true;
            case EditorLoadAction.Refuse:
                message = "load requires a fresh run: map, stage, tier or seed differs";
                Fail(message);
                return false;
        }
        // The run is reset to the file's edits before the session is replaced, so the session
        // never holds edits that are missing from the live level.
        if (!LiveEditPatch.ResetAndApplyEdits(file.Edits, _logger!))
        {
            message = "load failed: no active run";
            Fail(message);
            return false;
        }
        // The history starts at the file's edits, so undo cannot reach past what was loaded.
        _session = new EditorEditSession(file.Edits);
        LiveEditPatch.ApplySettings(file, _logger!);
        // Passing true takes the file's settings as the saved baseline, so a freshly loaded level
        // is not reported dirty.
        EditorSettingsPanel.Synchronize(file.Edits, true);   // the file's own stance
        // Recording the current generation stops the next Tick's SynchronizeSession from swapping
        // this session out again.
        _sessionRunGeneration = LiveEditPatch.RunGeneration;
        // Equal edit count and clean settings make IsDirty false right after a load.
        _lastSavedEditCount = file.Edits.Count;
        _lastSavedName = name;
        InvalidateValidation();
        _validateSummary = $"loaded {name}";
        message = $"loaded: {name}";
        ShowTransientStatus(message);
        return true;
    }

    /// <summary>True when <paramref name="path"/> resolves to a location under <paramref name="directory"/>.</summary>
    private static bool IsInsideDirectory(string directory, string path)
    {
        // An empty directory falls back to the working directory, so the prefix test still
        // compares two full paths.
        var root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
        // Without the trailing separator, "levels" would also prefix "levelsOld/x".
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }
        // Both sides are full paths and the root ends in a separator, so a sibling folder whose
        // name only starts with the levels folder's name does not count as inside. A name with
        // "..", or an absolute path that Path.Combine would prefer, fails this test before any
        // read.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static void RefreshLoadList(string? selectName = null)
    {
        _levelFiles.Clear();
        _levelFiles.AddRange(LiveEditPatch.ListLevelFiles());
        if (_levelFiles.Count == 0)
        {
            _selectedLevel = 0;
            _loadPage = 0;
            return;
        }
        if (selectName != null)
        {
            // Names are compared case-insensitively, matching how IsInsideDirectory treats paths.
            var found = _levelFiles.FindIndex(name => name.Equals(selectName, StringComparison.OrdinalIgnoreCase));
            // If the saved file is not listed, the selection falls back to the first row.
            _selectedLevel = found >= 0 ? found : 0;
            _loadPage = PalettePager.PageOf(_selectedLevel, ListedLevels);
            return;
        }
        _selectedLevel = Mathf.Clamp(_selectedLevel, 0, _levelFiles.Count - 1);
        _loadPage = PalettePager.Clamp(_loadPage, _levelFiles.Count, ListedLevels);
    }

    private static int LoadPageCount
        => PalettePager.PageCount(_levelFiles.Count, ListedLevels);

    private static void StepLoadPage(float notches) =>
        _loadPage = PalettePager.Step(_loadPage, notches, LoadPageCount);

    /// <summary>
    /// Level-file rows for the current page; tinted the same way the palette's
    /// match list marks its committed pick, with a hover tint of its own.
    /// </summary>
    private static void RenderLoadList()
    {
        // The page is clamped again each frame, because the file list can shrink between
        // refreshes.
        _loadPage = PalettePager.Clamp(_loadPage, _levelFiles.Count, ListedLevels);
        _loadPageLabel!.text = $"{_loadPage + 1}/{LoadPageCount}";
        var mouse = EditorInput.MousePosition;
        for (var row = 0; row < _loadRows.Count; row++)
        {
            var slot = _loadRows[row];
            var index = PalettePager.IndexAt(_loadPage, row, ListedLevels, _levelFiles.Count);
            // The empty-list hint only goes in row 0; the other rows stay blank.
            slot.Text.text = index is { } found ? _levelFiles[found]
                : row == 0 && _levelFiles.Count == 0 ? "(no .mblevel.json files)"
                : "";
            var selected = index != null && index == _selectedLevel;
            slot.Text.color = selected ? HighlightColor : Color.white;
            var hovered = index != null && RectTransformUtility.RectangleContainsScreenPoint(slot.Rect, mouse, null);
            slot.Fill.color = selected ? EditorUi.SelectedFill : hovered ? EditorUi.HoverFill : Color.clear;
        }
    }

    private static void InvalidateValidation()
    {
        _reachability = null;
        _validateSummary = "validate: stale (run validate)";
        ClearUnreachable();
    }

    /// <summary>
    /// One red outline per unreachable cell, so a tester sees *where* the
    /// walk couldn't reach, not just the count.
    /// </summary>
    private static void RenderUnreachable(IReadOnlyList<(int x, int z)> cells, LiveGrid grid, LevelState state)
    {
        ClearUnreachable();
        foreach (var (x, z) in cells)
        {
            // Cells with no tile in the state get no outline, since there are no corners to draw.
            if (state.GetTile(x, z) is not TileState tile)
            {
                continue;
            }
            // The unreachable outlines are lifted 0.65, above the 0.5 of the hover outline, so
            // both stay visible where they overlap.
            var line = NewOverlayLine(new Color(1f, 0.3f, 0.3f, 1f), width: 0.5f, loop: true, points: 4);
            var corners = TileOutline.Corners(x, z, tile, grid.Width, grid.Depth, grid.Spacing,
                grid.TileHeight, lift: 0.65f);
            for (var index = 0; index < corners.Count; index++)
            {
                line.SetPosition(index, new UnityEngine.Vector3(corners[index].X, corners[index].Y, corners[index].Z));
            }
            line.enabled = true;
            _unreachable.Add(line);
        }
    }

    private static void ClearUnreachable()
    {
        foreach (var line in _unreachable)
        {
            if (line != null)
            {
                UnityEngine.Object.Destroy(line.gameObject);
            }
        }
        _unreachable.Clear();
    }

    /// <summary>An error shown in the status line and as an error toast.</summary>
    private static void Fail(string message)
    {
        _validateSummary = message;
        _toasts.Push(message, isError: true, Time.unscaledTime);
    }

    /// <summary>A toast that leaves the status line untouched.</summary>
    public static void Warn(string message)
    {
        // Warnings use the error style but leave _validateSummary as it is.
        _toasts.Push(message, isError: true, Time.unscaledTime);
    }

    /// <summary>
    /// Non-error progress message so load/save/new are visible while the tester
    /// reads the toolbar after pressing them.
    /// </summary>
    private static void ShowTransientStatus(string text) =>
        _toasts.Push(text, isError: false, Time.unscaledTime);

    /// <summary>
    /// Every on-screen piece of the editor with its bounds, disabled controls
    /// included with Enabled false unless they are hidden while disabled.
    /// </summary>
    public static IEnumerable<UiWidget> ListWidgets()
    {
        var widgets = new List<UiWidget?>();
        foreach (var region in _clickRegions)
        {
            // A region with no Enabled callback counts as enabled.
            var enabled = region.Enabled?.Invoke() != false;
            if (!enabled && region.OmitWhenDisabled)
            {
                continue;
            }
            widgets.Add(EditorUi.ToWidget(region.Name, region.Rect, enabled));
        }

        widgets.Add(EditorUi.ToWidget("SaveInput", _saveInputRect, true));
        for (var index = 0; index < _loadRows.Count; index++)
        {
            widgets.Add(EditorUi.ToWidget($"LoadRow{index}", _loadRows[index].Rect, true));
        }

        widgets.Add(EditorUi.ToWidget("Toolbar", _toolbarRect, true));
        widgets.Add(EditorUi.ToWidget("LoadPanel", _loadRect, true));
        // Rects that are not built yet give null widgets; those are dropped rather than listed.
        return widgets.Where(widget => widget != null)
            .Select(widget => widget!.Value)
            .Concat(EditorSettingsPanel.Widgets());
    }

    /// <summary>
    /// The pointer is over the settings panel, the toolbar, a visible toast or
    /// the level-file list.
    /// </summary>
    private static bool PointerOverOverlay() =>
        EditorSettingsPanel.PointerOver
        || (_toolbarRect != null && RectTransformUtility.RectangleContainsScreenPoint(
            _toolbarRect, EditorInput.MousePosition, null))
        || PointerOverToast()
        || (_loadRect != null && RectTransformUtility.RectangleContainsScreenPoint(
            _loadRect, EditorInput.MousePosition, null));

    /// <summary>One full-width plaque per message still on screen.</summary>
    private static bool PointerOverToast()
    {
        // The loop is limited by both counts, because there can be more messages than slots.
        for (var index = 0; index < _toasts.Items.Count && index < _toastSlots.Count; index++)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(
                    _toastSlots[index].Rect, EditorInput.MousePosition, null))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Typing into the focused save field, wheel paging over the level-file list,
    /// and clicks: a control runs, a level-file row is selected, and a click on
    /// the save field focuses it while a click elsewhere drops its focus.
    /// </summary>
    private static void HandleOverlayInput()
    {
        if (_saveInputFocused)
        {
            HandleSaveTyping();
        }
        ScrollLoadList();
        if (!EditorInput.GetMouseButtonDown(0)) { return; }
        var mouse = EditorInput.MousePosition;
        var clickConsumed = false;
        // Only the first enabled region under the pointer runs, so overlapping regions never fire
        // twice.
        foreach (var region in _clickRegions)
        {
            if (region.Rect == null)
            {
                continue;
            }
            if (RectTransformUtility.RectangleContainsScreenPoint(region.Rect, mouse, null)
                && region.Enabled?.Invoke() != false)
            {
                region.OnClick();
                clickConsumed = true;
                break;
            }
        }
        // A click on no control may still pick a level-file row.
        if (!clickConsumed)
        {
            clickConsumed = TrySelectLoadRow(mouse);
        }
        var wasFocused = _saveInputFocused;
        // Focus goes to the field on a click inside it and is dropped on a click anywhere else,
        // including on a button.
        _saveInputFocused = _saveInputRect != null
            && RectTransformUtility.RectangleContainsScreenPoint(_saveInputRect, mouse, null);
        if (_saveInputFocused && !wasFocused)
        {
            // On a new focus this sends a single caret key, so the field starts from a set caret
            // position.
            _saveField.Navigate(new CaretKeys(0, 0, 0, false, true, 0, 0));
        }
    }

    private static void ScrollLoadList()
    {
        if (_loadRect == null || !RectTransformUtility.RectangleContainsScreenPoint(
                _loadRect, EditorInput.MousePosition, null))
        {
            return;
        }
        // The wheel delta is negated, so scrolling up goes to an earlier page.
        StepLoadPage(-EditorInput.MouseScrollDelta.y);
    }

    /// <summary>
    /// Typing into the save field - never with Ctrl held, where the undo/redo
    /// chord owns the keyboard. Escape only defocuses the field.
    /// </summary>
    private static void HandleSaveTyping()
    {
        // While Ctrl is held the field reads no keys at all, so Ctrl+Z never types or edits the
        // name.
        if (EditorInput.GetKey(KeyCode.RightControl) || EditorInput.GetKey(KeyCode.LeftControl))
        {
            return;
        }
        // When Type returns true, the text just typed is used to save.
        if (_saveField.Type(EditorInput.InputString))
        {
            Save();
        }
        _saveField.Navigate(_saveCaretInput.Read());
        // Escape only removes focus here; the text is left as it is.
        if (EditorInput.GetKeyDown(KeyCode.Escape))
        {
            _saveInputFocused = false;
        }
    }

    private static bool TrySelectLoadRow(Vector2 mouse)
    {
        for (var row = 0; row < _loadRows.Count; row++)
        {
            var slot = _loadRows[row];
            if (!RectTransformUtility.RectangleContainsScreenPoint(slot.Rect, mouse, null))
            {
                continue;
            }
            // A click on an empty row on the last page is consumed by nothing, so focus handling
            // goes on as normal.
            if (PalettePager.IndexAt(_loadPage, row, ListedLevels, _levelFiles.Count) is not { } index)
            {
                return false;
            }
            _selectedLevel = index;
            // Name the save field after the picked file, ready for a follow-up save
            // without writing anything yet.
            _saveField.Set(EditorFileNaming.StemForForm(_levelFiles[index], SaveNameMaxChars));
            return true;
        }
        return false;
    }

    /// <summary>
    /// One clickable toolbar button; <paramref name="enabled"/> is read on each
    /// click, so a disabled button can't be clicked even with a Rect present.
    /// </summary>
    private static Image NewButton(RectTransform parent, string name, string text, float x, float width,
        Action onClick, Func<bool>? enabled = null, float y = 0f, float height = OverlayRowHeight)
    {
        var (buttonRect, _, bg) = EditorUi.Bordered(name, parent, EditorUi.SlotBorder, EditorUi.SlotFill);
        EditorUi.PlaceTopLeft(buttonRect, x, y, width, height);
        _clickRegions.Add(new ClickRegion { Name = name, Rect = buttonRect, OnClick = onClick, Enabled = enabled });

        var textRect = EditorUi.NewRect("Text", buttonRect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        EditorUi.NewLabel(textRect, PositionLabel.FindFontAsset("RobotoMono"), TextAlignmentOptions.Center, OverlayFontSize).text = text;
        return bg;
    }

    /// <summary>
    /// The save filename input: a dark box with an editable text view over it
    /// and a faint placeholder shown while the name is empty. Typing goes
    /// through HandleOverlayInput.
    /// </summary>
    private static void NewInput(RectTransform parent, string name, float x, float width, string placeholder)
    {
        var (inputRect, _, background) = EditorUi.Bordered(name, parent, EditorUi.SlotBorder, EditorUi.SearchFill);
        _saveInputRect = inputRect;
        _saveInputFill = background;
        EditorUi.PlaceTopLeft(inputRect, x, 0, width, OverlayRowHeight);

        var textRect = EditorUi.NewRect("Text", inputRect);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(OverlayPadding, 0f);
        textRect.offsetMax = new Vector2(-OverlayPadding, 0f);
        _saveInputText = EditorUi.NewLabel(textRect, PositionLabel.FindFontAsset("RobotoMono"), TextAlignmentOptions.MidlineLeft, OverlayFontSize);
        EditorUi.FixInputBaseline(_saveInputText);
        _saveView = new TextFieldView(_saveInputText, blockCaret: false);
        // This text is only there until the first Render, which draws from the model.
        _saveInputText.text = placeholder;

        var placeholderRect = EditorUi.NewRect("Placeholder", inputRect);
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = new Vector2(OverlayPadding, 0f);
        placeholderRect.offsetMax = new Vector2(-OverlayPadding, 0f);
        _savePlaceholderText = EditorUi.NewLabel(placeholderRect, PositionLabel.FindFontAsset("RobotoMono"), TextAlignmentOptions.MidlineLeft, OverlayFontSize);
        EditorUi.FixInputBaseline(_savePlaceholderText);
        _savePlaceholderText.text = placeholder;
        _savePlaceholderText.color = new Color(0.6f, 0.6f, 0.6f, 1f);

        // Every editor session starts with an empty name.
        _saveField.Clear();
    }

    private static LineRenderer NewOverlayLine(Color color, float width, bool loop, int points)
    {
        var go = new GameObject("MegabonkLevelsValidationOverlay");
        // These outlines live outside any scene; ClearUnreachable is the only place they are
        // destroyed.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var line = go.AddComponent<LineRenderer>();
        line.loop = loop;
        line.useWorldSpace = true;
        line.positionCount = points;
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = color;
        line.endColor = color;
        line.enabled = false;
        // The first of these two shaders that is found is used. With neither found, the line keeps
        // Unity's default material and may not show.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            _logger?.Warning("EditorTileTools: no line shader found for validation overlay");
            return line;
        }
        line.material = new UnityEngine.Material(shader) { color = color };
        return line;
    }
}
