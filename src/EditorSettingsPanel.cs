/*
 * Holds a single static settings panel that edits one level-settings field at a time as text.
 * Enter builds the canvas, buttons, input box and two world-space line markers, and Exit destroys
 * them. Synchronize builds a LevelSettingsHistory from a snapshot of the live level and tags it
 * with the run generation. Tick, called each frame, returns until both panel and history exist; it
 * then routes typing and clicks, commits values through the history and LiveEditPatch, and redraws
 * the markers. _index picks the field, _field holds uncommitted text and _history holds committed
 * values; ForSave and MarkSaved let the save path take those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels;

/// Edits top-level level settings through a text field, with undo/redo and
/// markers for the player start and boss spawn positions.
public static class EditorSettingsPanel
{
    /// True while the settings text field owns keyboard input.
    public static bool Focused { get; private set; }
    /// <summary>
    /// Compares against Time.frameCount, so it turns false on the next frame by itself; it is set
    /// by Tick while focused and by Cancel.
    /// </summary>
    public static bool CapturedThisFrame => _capturedFrame == Time.frameCount;
    /// <summary>
    /// With no history yet, nothing counts as unsaved.
    /// </summary>
    public static bool Dirty => _history?.Dirty ?? false;
    /// <summary>
    /// A null camera in RectangleContainsScreenPoint means the rect is tested as a screen-space
    /// overlay.
    /// </summary>
    public static bool PointerOver => _panel != null && RectTransformUtility.RectangleContainsScreenPoint(_panel, EditorInput.MousePosition, null);

    private static GameObject _root;
    private static RectTransform _panel;
    private static RectTransform _input;
    private static TextMeshProUGUI _title;
    private static TextMeshProUGUI _message;
    private static TextFieldView _view;
    /// <summary>
    /// Static and reused across Enter/Exit; ResetInput reloads its text from the history rather
    /// than keeping leftovers.
    /// </summary>
    private static readonly TextFieldModel _field = new(2048);
    private static readonly EditorCaretInput _caret = new();
    private static LevelSettingsHistory _history;
    /// <summary>
    /// _generation is the RunGeneration the history was built for; _capturedFrame starts at -1 so
    /// CapturedThisFrame is false before any capture.
    /// </summary>
    private static int _index, _generation = -1, _capturedFrame = -1;
    /// Clickable panel buttons: name, rectangle and click action.
    private static readonly List<(string Name, RectTransform Rect, Action Click)> _buttons = [];
    /// <summary>
    /// Index 0 is the player start (cyan), index 1 the boss spawn (magenta), matching the
    /// DrawMarker calls in Tick.
    /// </summary>
    private static readonly List<LineRenderer> _markers = [];
    private static ModLogger _logger;

    /// Rebuilds the settings history from the live level file, unless it already
    /// belongs to the current run and force is not set.
    public static void Synchronize(IReadOnlyList<EditOp> edits, bool force = false)
    {
        // Skips the rebuild only when the history exists and already belongs to this run; force
        // rebuilds it anyway.
        if (!force && _generation == LiveEditPatch.RunGeneration && _history != null)
        {
            return;
        }

        // A null snapshot leaves any existing history and generation untouched.
        if (LiveEditPatch.SnapshotLevelFile(edits) is not { } snapshot)
        {
            return;
        }

        _history = new LevelSettingsHistory(snapshot);
        _generation = LiveEditPatch.RunGeneration;
        // Reloads the text for the selected field from the new history and drops focus.
        ResetInput();
    }

    /// <summary>
    /// Without a history the level passes through unchanged; otherwise the committed settings are
    /// copied onto it.
    /// </summary>
    public static LevelFile ForSave(LevelFile level) => _history == null ? level : LevelSettings.CopyTo(_history.Current, level);
    public static void MarkSaved() => _history?.MarkSaved();

    public static void Enter(ModLogger logger)
    {
        _logger = logger;
        // Enter adds to _buttons and _markers; Exit clears them, so the two must be called in
        // pairs.
        _root = EditorUi.NewCanvas("MegabonkLevelsSettings");
        // Right-anchored panel.
        _panel = EditorUi.Bordered("LevelSettings", _root.transform, EditorUi.PanelBorder, EditorUi.PanelFill).Item1;
        _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 1f);
        _panel.pivot = new Vector2(1f, 1f);
        // Pins the panel's top-right corner 160 pixels below the screen's top-right corner.
        _panel.anchoredPosition = new Vector2(0f, -160f);
        _panel.sizeDelta = new Vector2(450f, 238f);
        _title = Label("SettingName", 8f, 8f, 434f, 28f);
        Button("PreviousSetting", "<", 8f, 40f, 32f, () => Step(-1));
        Button("NextSetting", ">", 408f, 40f, 32f, () => Step(1));
        _input = EditorUi.Bordered("SettingInput", _panel, EditorUi.SlotBorder, EditorUi.SearchFill).Item1;
        EditorUi.PlaceTopLeft(_input, 46f, 40f, 356f, 32f);
        RectTransform text = EditorUi.NewRect("Text", _input);
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = new Vector2(8f, 0f);
        text.offsetMax = new Vector2(-8f, 0f);
        TextMeshProUGUI label = EditorUi.NewLabel(text, PositionLabel.FindFontAsset("RobotoMono"),
            TextAlignmentOptions.Left, 16f);
        EditorUi.FixInputBaseline(label);
        _view = new TextFieldView(label, false);
        Button("ApplySetting", "Apply", 8f, 80f, 80f, Apply);
        Button("CancelSetting", "Cancel", 94f, 80f, 80f, ResetInput);
        Button("ClearSetting", "Clear", 180f, 80f, 80f, () => { _field.Clear(); Focused = true; });
        Button("UndoSetting", "Undo", 266f, 80f, 80f, () => History(false));
        Button("RedoSetting", "Redo", 352f, 80f, 88f, () => History(true));
        Button("LocateMarker", "Locate marker", 8f, 120f, 208f, Locate);
        Button("MoveMarkerToCamera", "Marker to camera", 222f, 120f, 218f, MoveToCamera);
        _message = Label("SettingsHelp", 8f, 158f, 434f, 74f);
        _message.enableWordWrapping = true;
        _message.text = "Vectors [x,y,z]; flags true/false; null=default.\n" +
                         "Player Y=body; boss Y=floor.\nSettings Undo/Redo is separate from objects.";
        // Creates exactly two markers, in the index order DrawMarker relies on.
        for (var i = 0; i < 2; i++)
        {
            _markers.Add(NewMarker(i == 0 ? Color.cyan : Color.magenta));
        }

        ResetInput();
    }

    public static void Exit()
    {
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }
        // Materials made with new Material are not destroyed with their GameObject, so each is
        // destroyed explicitly.
        foreach (var marker in _markers)
        {
            if (marker != null)
            {
                if (marker.material != null)
                {
                    UnityEngine.Object.Destroy(marker.material);
                }
                UnityEngine.Object.Destroy(marker.gameObject);
            }
        }
        _markers.Clear();
        // Cleared so the next Enter does not hit-test buttons whose objects were destroyed.
        _buttons.Clear();
        _input = null;
        _panel = null;
        _root = null;
        _message = null;
        _title = null;
        _view = null;
        Focused = false;
    }

    /// Marks input as captured this frame and discards the typed text.
    public static void Cancel()
    {
        _capturedFrame = Time.frameCount;
        ResetInput();
    }

    public static void Tick()
    {
        // Nothing to edit without a panel and a settings history.
        if (_panel == null || _history == null)
        {
            return;
        }

        if (Focused)
        {
            _capturedFrame = Time.frameCount;
            // While Ctrl is held, typed characters and caret keys are not passed to the field.
            if (!EditorInput.GetKey(KeyCode.LeftControl) && !EditorInput.GetKey(KeyCode.RightControl))
            {
                // A true result from Type commits the text through Apply on the same frame.
                if (_field.Type(EditorInput.InputString))
                {
                    Apply();
                }
                _field.Navigate(_caret.Read());
            }
        }
        if (EditorInput.GetMouseButtonDown(0))
        {
            var wasFocused = Focused;
            // Focus depends only on whether this click lands inside the input box, so any other
            // click, including on a button, drops it; Clear then sets it back.
            Focused = RectTransformUtility.RectangleContainsScreenPoint(_input, EditorInput.MousePosition, null);
            if (Focused)
            {
                // Blurs the other editor text inputs so only this field takes keystrokes.
                EditorTileTools.BlurSaveInput();
                EditorPalette.BlurSearch();
                if (!wasFocused)
                {
                    // A fixed navigation is sent only on the edge into focus, not on clicks while
                    // already focused.
                    _field.Navigate(new CaretKeys(0, 0, 0, false, true, 0, 0));
                }
            }
            // Buttons are hit-tested in creation order, and only the first one under the pointer
            // fires.
            foreach (var (_, rect, click) in _buttons)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(rect, EditorInput.MousePosition, null))
                {
                    click();
                    break;
                }
            }
        }
        // For example, with index 0 of 10 fields and unsaved changes the title reads "Level:
        // <field> (1/10) *".
        _title.text = $"Level: {Field} ({_index + 1}/{LevelSettings.Fields.Length}){(Dirty ? " *" : "")}";
        _view.Render(_field, Focused, null);
        // Markers follow the committed history values, not the text being typed.
        DrawMarker(0, _history.Current.PlayerStart);
        DrawMarker(1, _history.Current.BossSpawnPosition);
    }

    private static string Field => LevelSettings.Fields[_index];

    private static void Step(int direction)
    {
        // Adding the length keeps the result non-negative: with 5 fields, index 0 stepping -1
        // gives (0 - 1 + 5) % 5 = 4.
        _index = (_index + direction + LevelSettings.Fields.Length) % LevelSettings.Fields.Length;
        ResetInput();
    }

    /// Cancel and field selection discard typed-but-unapplied text by dropping
    /// Focused before copying the committed value back in.
    private static void ResetInput()
    {
        Focused = false;
        if (_history != null)
        {
            _field.Set(LevelSettings.Read(_history.Current, Field));
        }
    }

    /// Apply adds history on success only; an invalid value leaves Current
    /// unchanged, logs, and writes the message to the panel.
    private static void Apply()
    {
        try
        {
            // If CurrentState() is null the comparison is null > 0, which is false, so the flag
            // then depends only on SeedEdits.
            _history.Apply(Field, _field.Text, LiveEditPatch.CurrentState()?.Objects.Count > 0 || LiveEditPatch.SeedEdits.Count > 0);
            // Pushes the new settings into the game at once; saving is still needed to keep them.
            LiveEditPatch.ApplySettings(_history.Current, _logger);
            _message.text = Field.StartsWith("randomize", StringComparison.Ordinal) ||
                             Field.StartsWith("extra", StringComparison.Ordinal)
                ? $"Applied {Field}. Takes effect next run; save to keep it."
                : $"Applied {Field}. Save to keep it across relaunch.";
            _logger.Msg($"EditorSettings: applied {Field}={_field.Text}");
            // After a successful apply the field shows the committed value and loses focus.
            ResetInput();
        }
        catch (ArgumentException exception)
        {
            // On failure ResetInput is not called, so the typed text and focus stay for
            // correction.
            _message.text = exception.Message;
            _logger.Warning($"EditorSettings: {exception.Message}");
        }
    }

    /// Undo/Redo applies live immediately; a false return (empty stack) changes
    /// nothing.
    private static void History(bool redo)
    {
        // The stack operation runs first; when it returns false nothing is applied live and the
        // message stays.
        if (_history == null || !(redo ? _history.Redo() : _history.Undo()))
        {
            return;
        }

        LiveEditPatch.ApplySettings(_history.Current, _logger);
        ResetInput();
        _message.text = redo ? "Settings redone." : "Settings undone.";
    }

    /// <summary>
    /// Null for every field other than the two position fields.
    /// </summary>
    private static IReadOnlyList<float> SelectedMarker =>
        Field == "playerStart" ? _history.Current.PlayerStart :
        Field == "bossSpawnPosition" ? _history.Current.BossSpawnPosition : null;

    private static void Locate()
    {
        // A marker value must have exactly three components, or Locate does nothing.
        if (SelectedMarker is not { Count: 3 } marker)
        {
            return;
        }
        EditorMode.LocateMarker(marker[0], marker[1], marker[2]);
    }

    private static void MoveToCamera()
    {
        // Does nothing when another field is selected or no player camera exists.
        if (Field is not ("playerStart" or "bossSpawnPosition") ||
            PlayerCamera.Instance?.camera is not { } camera)
        {
            return;
        }

        var position = camera.transform.position;
        // The camera position goes through the same Apply path as typed text, for example
        // "[1.5,2,3]", so it is validated and recorded in history.
        _field.Set(JsonSerializer.Serialize(new[] { position.x, position.y, position.z }));
        Apply();
    }

    /// <summary>
    /// Buttons come first, then the input box and panel; entries for which ToWidget has no value
    /// are dropped.
    /// </summary>
    public static IEnumerable<UiWidget> Widgets() =>
        _buttons.Select(button => EditorUi.ToWidget(button.Name, button.Rect, true))
            .Concat([
                EditorUi.ToWidget("SettingInput", _input, true),
                EditorUi.ToWidget("LevelSettings", _panel, true)
            ])
            .Where(widget => widget.HasValue)
            .Select(widget => widget.Value);

    private static TextMeshProUGUI Label(string name, float x, float y, float width, float height)
    {
        var rect = EditorUi.NewRect(name, _panel);
        EditorUi.PlaceTopLeft(rect, x, y, width, height);
        return EditorUi.NewLabel(rect, PositionLabel.FindFontAsset("RobotoMono"),
            TextAlignmentOptions.TopLeft, 15f);
    }

    /// <summary>
    /// Every button is 30 pixels tall; registration order is also the click priority order.
    /// </summary>
    private static void Button(string name, string text, float x, float y, float width, Action click)
    {
        var rect = EditorUi.Bordered(name, _panel, EditorUi.SlotBorder, EditorUi.SlotFill).Item1;
        EditorUi.PlaceTopLeft(rect, x, y, width, 30f);
        var label = EditorUi.NewRect("Text", rect);
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.offsetMin = label.offsetMax = Vector2.zero;
        EditorUi.NewLabel(label, PositionLabel.FindFontAsset("RobotoMono"),
            TextAlignmentOptions.Center, 14f).text = text;
        _buttons.Add((name, rect, click));
    }

    private static LineRenderer NewMarker(Color color)
    {
        var gameObject = new GameObject("MegabonkLevelsStartMarker");
        // Kept across scene loads; only Exit destroys them.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        var renderer = gameObject.AddComponent<LineRenderer>();
        renderer.useWorldSpace = true;
        // A LineRenderer joins its points as one strip: a 4-unit horizontal bar, back to the
        // centre, a 4-unit vertical post, back down, then a 2-unit forward tick.
        renderer.positionCount = 6;
        renderer.startWidth = renderer.endWidth = 0.2f;
        renderer.startColor = renderer.endColor = color;
        renderer.material = new Material(Shader.Find("Sprites/Default")) { color = color };
        return renderer;
    }

    private static void DrawMarker(int index, IReadOnlyList<float> position)
    {
        var renderer = _markers[index];
        // Hidden when the value is null or does not have exactly three components.
        renderer.enabled = position is { Count: 3 };
        if (!renderer.enabled)
        {
            return;
        }

        var origin = new Vector3(position[0], position[1], position[2]);
        Vector3[] points =
        [
            Vector3.left * 2f, Vector3.right * 2f,
            Vector3.zero, Vector3.up * 4f,
            Vector3.zero, Vector3.forward * 2f
        ];
        for (var i = 0; i < points.Length; i++)
        {
            renderer.SetPosition(i, origin + points[i]);
        }
    }
}
