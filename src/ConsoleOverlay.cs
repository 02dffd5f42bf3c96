/*
 * Runs an in-game command console drawn as a panel anchored to the bottom of the screen. Toggle
 * weighs the game's own debug console and pause menu to decide whether to open or close, and Tick,
 * called every frame, steps the slide animation and, while open, reads keys, edits the input line
 * and redraws. Opening saves the pause and cursor state in _entry so closing can put them back,
 * and the first open runs Build to create the UI. Submitted lines go through PlanLine, and the
 * returned plan drives the scrollback, the history and the on-disk log in _store. A history search
 * (_finder) takes over the input line and the scrollback rows while it is active.
 */
using System.Text.Json;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inputs;
using Assets.Scripts.Utility;
using BepInEx;
using Il2CppInterop.Runtime;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MegabonkLevels;

public static class ConsoleOverlay
{
    static readonly Color PanelFill = new(0.08f, 0.08f, 0.08f, 0.72f);

    /// <summary>
    /// Panel height as a fraction of screen height; ReadWheel uses the same fraction to decide
    /// whether the pointer is over the panel.
    /// </summary>
    const float PanelHeightFraction = 0.4f;
    const float SideMargin = 16f;
    const float Padding = 10f;
    const float LineHeight = 22f;
    const float FontSize = 16f;
    /// <summary>
    /// Caps the scrollback lines kept in memory and also bounds log compaction and loading.
    /// </summary>
    const int MaxScrollbackLines = 400;
    const int WheelLinesPerNotch = 3;
    const float ScrollbarWidth = 6f;
    const float ScrollbarMinThumb = 16f;
    static readonly Color ScrollbarColor = new(0.85f, 0.85f, 0.85f, 0.55f);
    const string PromptText = ">";
    const int InputMaxLength = 512;
    const int HistoryLimit = 200;
    static readonly Color PlaceholderColor = new(0.65f, 0.65f, 0.65f, 1f);
    const string PlaceholderText = "type a command, ~ to close";
    const KeyCode ToggleKey = KeyCode.BackQuote;

    static ModLogger _logger;
    static GameObject _root;
    static RectTransform _panel;
    static RectTransform _scrollRect;
    static RectTransform _inputRect;
    static RectTransform _thumb;
    static readonly TextFieldModel _field = new(InputMaxLength);
    static readonly ConsoleHistory _history = new(HistoryLimit);
    /// <summary>
    /// Starts with a one-line viewport and no wrapping; Build replaces it with the measured
    /// viewport and wrap width and re-appends whatever it already holds.
    /// </summary>
    static ConsoleScrollback _scrollback = new(MaxScrollbackLines, 1);
    static readonly EditorCaretInput _caret = new();
    static readonly ConsoleScrollbar _scrollbar = new();
    /// <summary>
    /// The log file sits under UserData in the game root; LogFileName is a constant, so declaring
    /// it further down is fine.
    /// </summary>
    static readonly ConsoleLogStore _store = new(
        System.IO.Path.Combine(ModPaths.GameRootDirectory, "UserData", LogFileName));
    static TextFieldView _inputView;
    static float _promptWidth;
    static TextMeshProUGUI[] _scrollLabels = System.Array.Empty<TextMeshProUGUI>();
    static int _viewportLines = 1;
    /// <summary>
    /// Stays at int.MaxValue, which means no wrapping, until Build measures the font.
    /// </summary>
    static int _wrapColumns = int.MaxValue;

    static TextMeshProUGUI _placeholder;
    /// <summary>
    /// Set once the user types or opens the finder and reset on each open, so the hint shows only
    /// on a fresh, empty prompt.
    /// </summary>
    static bool _placeholderDismissed;
    /// <summary>
    /// Pause and cursor state captured when the console opens; null while it is closed.
    /// </summary>
    static ConsoleEntryState? _entry;

    static ConsoleSlide _slide = ConsoleSlide.Parked;

    const string LogFileName = "console_log.jsonl";

    static readonly ConsoleCompleter _completer = new(ConsoleCommandRegistry.Default);

    static ConsoleFinder _finder;
    /// <summary>
    /// Input text and caret saved when the finder opens, put back if the finder is cancelled.
    /// </summary>
    static string _finderSavedText = "";
    static int _finderSavedCaret;

    public static bool Open { get; private set; }

    public static bool Focused => Open;

    public static bool CapturesKeyboard => Open;

    /// <summary>
    /// Only stores the logger; the UI is built lazily on the first open.
    /// </summary>
    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    public static void Toggle(ModLogger logger)
    {
        _logger = logger;
        // The logger is stored first because OpenConsole and CloseConsole log through it. If
        // ConsoleState.Toggle returns neither Open nor Close, nothing changes.
        ConsoleToggle action = ConsoleState.Toggle(Open, DebugConsoleActive(), GameMenuOpen());
        if (action == ConsoleToggle.Open)
        {
            OpenConsole();
            return;
        }
        if (action == ConsoleToggle.Close)
        {
            CloseConsole();
        }
    }

    public static void Tick()
    {
        // Stepped with unscaled time, so the slide keeps animating while the game is paused.
        _slide = ConsoleState.StepSlide(_slide, Open, Time.unscaledDeltaTime);
        if (!Open)
        {
            // The canvas is hidden only after the slide stops moving, so the closing animation
            // stays visible; the null check covers ticks before the first Build.
            if (_root != null && !_slide.Moving) _root.SetActive(false);
            return;
        }
        // Open becomes true only after Build has run, so _root exists here.
        _root.SetActive(true);
        ApplySlide();
        ReadInput();
        Render();
    }

    static void OpenConsole()
    {
        // Entry state is captured before pausing and changing the cursor, so CloseConsole restores
        // the game's settings and not the console's own.
        bool runInProgress = RunInProgress();
        _entry = new ConsoleEntryState(
            runInProgress,
            MyTime.paused,
            Cursor.visible,
            Cursor.lockState != CursorLockMode.None);
        if (ConsoleState.ShouldPauseOnOpen(runInProgress))
        {
            MyTime.Pause();
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Build();
        _field.Clear();
        _placeholderDismissed = false;
        _history.Reset();
        _scrollback.Follow();
        _scrollbar.Hide();
        Open = true;
        // A zero-length step right after Open is set lets the slide state take the open target
        // this frame.
        _slide = ConsoleState.StepSlide(_slide, true, 0f);
        _logger.Msg($"Console: opened, MyTime.paused={MyTime.paused}.");
    }

    static void CloseConsole()
    {
        if (ConsoleState.ShouldUnpauseOnClose(_entry))
        {
            MyTime.Unpause();
        }
        if (ConsoleState.ShouldRestoreCursor(_entry) && _entry is { } entry)
        {
            Cursor.visible = entry.CursorVisible;
            Cursor.lockState = entry.CursorLocked ? CursorLockMode.Locked : CursorLockMode.None;
        }
        // Cancelling puts the saved text back in the field; the next open clears it anyway.
        if (_finder != null)
        {
            CancelFinder();
        }
        _entry = null;
        Open = false;
        _logger.Msg($"Console: closed, MyTime.paused={MyTime.paused}.");
    }

    static void ReadInput()
    {
        // Escape backs out one level: an active finder is cancelled first, and only a second
        // Escape closes the console.
        if (EditorInput.GetKeyDown(KeyCode.Escape))
        {
            if (_finder != null)
            {
                CancelFinder();
                return;
            }
            CloseConsole();
            return;
        }

        string typed = EditorInput.InputString;
        // The toggle key's character arrives in the same frame's input string, so dropping a
        // leading backquote or tilde keeps the opening keystroke out of the field; only the first
        // character is checked.
        if (typed.Length > 0 && (typed[0] == '`' || typed[0] == '~'))
        {
            typed = typed.Substring(1);
        }
        // While Ctrl is held the letters are chord keys, so none of them reach the field.
        if (CtrlHeld())
        {
            typed = "";
        }
        ReadWheel();
        // Caret navigation runs before the mode split so it also works on the finder's query;
        // ReadWheel does nothing while the finder is open.
        _field.Navigate(_caret.Read());
        _placeholderDismissed |= typed.Length > 0;
        if (_finder != null)
        {
            ReadFinderInput(typed);
            return;
        }
        // Chords are checked before the arrow keys, Tab and paging, and each branch returns, so at
        // most one action runs per frame and the typed text is dropped when one fires.
        if (CtrlHeld() && EditorInput.GetKeyDown(KeyCode.R))
        {
            OpenFinder();
            return;
        }
        if (CtrlHeld() && EditorInput.GetKeyDown(KeyCode.L))
        {
            ClearScrollbackChord();
            return;
        }
        if (LineEditChordDown())
        {
            ReadLineEditChords();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.UpArrow))
        {
            _field.Set(_history.Previous());
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.DownArrow))
        {
            _field.Set(_history.Next());
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.Tab))
        {
            Complete();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.PageUp))
        {
            _scrollback.PageUp();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.PageDown))
        {
            _scrollback.PageDown();
            return;
        }
        // Type applies this frame's characters; a true result submits the line.
        if (_field.Type(typed))
        {
            Submit();
        }
    }

    static void ReadWheel()
    {
        float scroll = EditorInput.MouseScrollDelta.y;
        // The wheel is ignored unless the pointer is within the panel's height of the bottom edge,
        // for example at or below y=432 on a 1080-pixel-tall screen.
        if (_finder != null
            || scroll == 0f
            || EditorInput.MousePosition.y > Screen.height * PanelHeightFraction)
        {
            return;
        }
        // One unit of delta scrolls three lines, and a positive delta raises the offset toward
        // older lines; each wheel event also restarts the scrollbar's visibility timer.
        _scrollback.ScrollBy(Mathf.RoundToInt(scroll * WheelLinesPerNotch));
        _scrollbar.OnWheel(Time.unscaledTimeAsDouble);
    }

    static bool CtrlHeld()
    {
        return EditorInput.GetKey(KeyCode.LeftControl) || EditorInput.GetKey(KeyCode.RightControl);
    }

    static void OpenFinder()
    {
        // The current line and caret are saved so CancelFinder can restore them, then the emptied
        // field becomes the search query.
        _finder = new ConsoleFinder(_history.Entries);
        _finderSavedText = _field.Text;
        _finderSavedCaret = _field.Caret;
        _placeholderDismissed = true;
        _field.Clear();
    }

    static void CancelFinder()
    {
        _finder = null;
        _field.Set(_finderSavedText, _finderSavedCaret);
    }

    static void ReadFinderInput(string input)
    {
        // Up or Ctrl+P moves the selection by +1, Down or Ctrl+N by -1; what each sign selects is
        // up to ConsoleFinder.
        if (EditorInput.GetKeyDown(KeyCode.UpArrow)
            || (CtrlHeld() && EditorInput.GetKeyDown(KeyCode.P)))
        {
            _finder.Move(1);
        }
        else if (EditorInput.GetKeyDown(KeyCode.DownArrow)
            || (CtrlHeld() && EditorInput.GetKeyDown(KeyCode.N)))
        {
            _finder.Move(-1);
        }
        if (LineEditChordDown())
        {
            ReadLineEditChords();
        }
        // The query is refreshed from the field every frame, so typing and chords take effect at
        // once. On submit with a selection, the finder closes and the picked entry replaces the
        // line without being run; with no selection the finder stays open.
        bool submitted = _field.Type(input);
        _finder.SetQuery(_field.Text);
        if (submitted && _finder.SelectedEntry is { } picked)
        {
            _finder = null;
            _field.Set(picked);
        }
    }

    /// <summary>
    /// True only when Ctrl is held and one of the five edit keys went down this frame;
    /// ReadLineEditChords then handles the first match in W, U, K, A, E order.
    /// </summary>
    static bool LineEditChordDown()
    {
        return CtrlHeld()
            && (EditorInput.GetKeyDown(KeyCode.W)
                || EditorInput.GetKeyDown(KeyCode.U)
                || EditorInput.GetKeyDown(KeyCode.K)
                || EditorInput.GetKeyDown(KeyCode.A)
                || EditorInput.GetKeyDown(KeyCode.E));
    }

    static void ReadLineEditChords()
    {
        if (EditorInput.GetKeyDown(KeyCode.W))
        {
            _field.DeleteWordLeft();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.U))
        {
            _field.DeleteToStart();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.K))
        {
            _field.DeleteToEnd();
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.A))
        {
            // Ctrl+A and Ctrl+E reuse caret navigation as a Home or End press.
            _field.Navigate(new CaretKeys(Home: true));
            return;
        }
        if (EditorInput.GetKeyDown(KeyCode.E))
        {
            _field.Navigate(new CaretKeys(End: true));
        }
    }

    static void Complete()
    {
        // Level file names are passed in as candidates; a null result means there is nothing to
        // complete, and the field is left unchanged.
        string completed = _completer.Tab(_field.Text, _field.Caret, SafeLevelList());
        if (completed != null)
        {
            _field.Set(completed);
        }
    }

    static ConsoleLinePlan PlanLine(string line)
    {
        // Loading the persisted log first puts earlier sessions' history in place before the
        // command runs, even when SubmitLine is called before the console was ever opened.
        RestorePersistedLog();
        // Dev state is read from process environment variables through the lookup passed in.
        ConsoleDevState dev = ConsoleState.DevState(System.Environment.GetEnvironmentVariable);
        return ConsoleState.Execute(line, dev, CurrentToggles(), DevHarness.Run,
            _history.Entries, SafeLevelList());
    }

    static void ClearScrollbackAndStore()
    {
        _scrollback.Clear();
        _store.AppendClear();
    }

    static void ClearScrollbackChord()
    {
        // Ctrl+L plans a "clear" command so it follows the same rules as typing it, but it prints
        // nothing and records no history.
        if (PlanLine("clear").ClearScrollback)
        {
            ClearScrollbackAndStore();
        }
    }

    static void Submit()
    {
        SubmitLine(_field.Text);
        _field.Clear();
    }

    /// <summary>
    /// Runs a line without the UI: plan it, then apply the plan to the scrollback, the store and
    /// the history, and return it to the caller.
    /// </summary>
    public static ConsoleLinePlan SubmitLine(string line)
    {
        ConsoleLinePlan plan = PlanLine(line);
        if (plan.ClearScrollback)
        {
            // Clearing happens before printing, so a single plan can wipe old output and still
            // show new lines.
            ClearScrollbackAndStore();
        }
        foreach (string output in plan.PrintLines)
        {
            _scrollback.Append(output);
            // The scrollback splits and wraps on its own; the store gets split but unwrapped
            // lines, so the log can be re-wrapped at any width when it is restored.
            foreach (string splitLine in ConsoleScrollback.Split(output))
            {
                _store.AppendOutput(splitLine);
            }
        }
        if (plan.RememberHistory)
        {
            // History keeps the line as typed, while the log stores it trimmed.
            _history.Add(line);
            _store.AppendInput(line.Trim());
        }
        // Every submission jumps back to the newest line, even if the user had scrolled up.
        _scrollback.ScrollToBottom();
        return plan;
    }

    static void Build()
    {
        // Build runs on every open but creates the UI only once.
        if (_root != null) return;

        _root = EditorUi.NewCanvas("MegabonkLevelsConsole");
        var font = PositionLabel.FindFontAsset("RobotoMono");

        _panel = EditorUi.NewRect("Console", _root.transform);
        _panel.gameObject.AddComponent<Image>().color = PanelFill;
        // Anchors span the bottom edge and the pivot is bottom-centre, so the panel stretches
        // across the width and grows upward from the screen bottom.
        _panel.anchorMin = new Vector2(0f, 0f);
        _panel.anchorMax = new Vector2(1f, 0f);
        _panel.pivot = new Vector2(0.5f, 0f);

        _scrollRect = EditorUi.NewRect("Scrollback", _panel);

        // Layout must run before the labels are made, because it sets _viewportLines, which sizes
        // the label array.
        Layout();

        _scrollLabels = new TextMeshProUGUI[_viewportLines];
        for (int i = 0; i < _viewportLines; i++)
        {
            var rect = EditorUi.NewRect($"Line{i}", _scrollRect);
            EditorUi.PlaceTopLeft(rect, Padding, i * LineHeight, PanelWidth() - 2 * Padding, LineHeight);
            _scrollLabels[i] = EditorUi.NewLabel(rect, font, TextAlignmentOptions.Left, FontSize);
            _scrollLabels[i].parseCtrlCharacters = false;
            _scrollLabels[i].overflowMode = TextOverflowModes.Overflow;
        }
        // Ten zeros are measured and divided by ten to get one character's advance in the
        // monospace font. Example: a 96-pixel measurement gives 9.6; on a 1920-wide screen the
        // panel is 1888 wide, and taking off 20 of padding and 6 of scrollbar leaves 1862, which
        // floors to 193 wrap columns.
        float advance = _scrollLabels[0].GetPreferredValues("0000000000").x / 10f;
        if (advance > 0f)
        {
            _wrapColumns = System.Math.Max(1,
                Mathf.FloorToInt((PanelWidth() - 2 * Padding - ScrollbarWidth) / advance));
        }
        // The prompt slot is the prompt text plus one character wide (19.2 in that example), with
        // 18 as a fallback when the measurement fails.
        _promptWidth = advance > 0f ? advance * (PromptText.Length + 1) : 18f;

        _thumb = EditorUi.NewRect("ScrollbarThumb", _scrollRect);
        _thumb.gameObject.AddComponent<Image>().color = ScrollbarColor;
        _thumb.gameObject.SetActive(false);

        // The input row is a child of the scrollback area, so RenderInput can move it to any row
        // just below the output.
        _inputRect = EditorUi.NewRect("Input", _scrollRect);

        var promptRect = EditorUi.NewRect("Prompt", _inputRect);
        promptRect.anchorMin = Vector2.zero;
        promptRect.anchorMax = new Vector2(0f, 1f);
        promptRect.offsetMin = Vector2.zero;
        promptRect.offsetMax = new Vector2(_promptWidth, 0f);
        var prompt = EditorUi.NewLabel(promptRect, font, TextAlignmentOptions.Left, FontSize);
        EditorUi.FixInputBaseline(prompt);
        prompt.text = PromptText;

        var inputTextRect = EditorUi.NewRect("Text", _inputRect);
        inputTextRect.anchorMin = Vector2.zero;
        inputTextRect.anchorMax = Vector2.one;
        inputTextRect.offsetMin = new Vector2(_promptWidth, 0f);
        inputTextRect.offsetMax = new Vector2(-8f, 0f);
        var inputText = EditorUi.NewLabel(inputTextRect, font, TextAlignmentOptions.Left, FontSize);
        inputText.parseCtrlCharacters = false;
        EditorUi.FixInputBaseline(inputText);
        _inputView = new TextFieldView(inputText);

        // The placeholder uses the same offsets as the input text, so the hint starts exactly
        // where typed text would.
        var placeholderRect = EditorUi.NewRect("Placeholder", _inputRect);
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = new Vector2(_promptWidth, 0f);
        placeholderRect.offsetMax = new Vector2(-8f, 0f);
        _placeholder = EditorUi.NewLabel(placeholderRect, font, TextAlignmentOptions.Left, FontSize);
        EditorUi.FixInputBaseline(_placeholder);
        _placeholder.color = PlaceholderColor;
        _placeholder.text = PlaceholderText;

        // Lines restored before this point were stored unwrapped; re-appending them wraps them to
        // the measured width. The new viewport is one row short of the label count to leave room
        // for the prompt: at 1080 pixels tall the panel is 432, which gives 18 rows and a 17-line
        // viewport.
        RestorePersistedLog();
        var restored = _scrollback.Lines;
        _scrollback = new ConsoleScrollback(MaxScrollbackLines,
            System.Math.Max(1, _viewportLines - 1), _wrapColumns);
        foreach (string line in restored)
        {
            _scrollback.Append(line);
        }
    }

    /// <summary>
    /// Guards the one-time load of the on-disk log for the life of the process.
    /// </summary>
    static bool _logLoaded;

    static void RestorePersistedLog()
    {
        if (_logLoaded)
        {
            return;
        }
        _logLoaded = true;
        // The file is compacted to the same history and scrollback caps before it is read, and the
        // loaded history is replayed through Add.
        _store.Compact(HistoryLimit, MaxScrollbackLines);
        ConsoleLogSnapshot snapshot = _store.Load(HistoryLimit, MaxScrollbackLines);
        foreach (string line in snapshot.History)
        {
            _history.Add(line);
        }
        foreach (string line in snapshot.Scrollback)
        {
            _scrollback.Append(line);
        }
    }

    static void Layout()
    {
        float height = Screen.height * PanelHeightFraction;
        // A negative width delta on a full-width anchor leaves SideMargin on each side.
        _panel.sizeDelta = new Vector2(-2 * SideMargin, height);
        _panel.anchoredPosition = new Vector2(0f, 0f);

        // Counts the whole rows that fit between the top and bottom padding, with a minimum of
        // one; a partial row is dropped.
        _viewportLines = System.Math.Max(1, Mathf.FloorToInt((height - 2 * Padding) / LineHeight));
        EditorUi.PlaceTopLeft(_scrollRect, 0f, Padding, PanelWidth(), height - 2 * Padding);
    }

    static float PanelWidth()
    {
        return Screen.width - 2 * SideMargin;
    }

    static void ApplySlide()
    {
        float height = Screen.height * PanelHeightFraction;
        // Progress 1 puts the panel at the screen bottom; 0 moves it a full panel height below the
        // edge, out of view.
        _panel.anchoredPosition = new Vector2(0f, -(1f - _slide.Progress) * height);
    }

    static void RenderFinder()
    {
        // ConsoleLayout maps rows to result indexes for this viewport; a row with a valid index
        // shows that result's highlighted text, the info row otherwise shows the finder's summary,
        // and other rows are blanked.
        int window = _finder.Window(ConsoleLayout.FinderListRows(_viewportLines));
        int infoRow = ConsoleLayout.FinderInfoRow(_viewportLines);
        for (int row = 0; row < _viewportLines; row++)
        {
            string text = row == infoRow ? "  " + _finder.Info : "";
            int index = ConsoleLayout.FinderIndex(row, _viewportLines, window);
            if (index >= 0 && index < _finder.Rows.Count)
            {
                text = ConsoleFinder.RowMarkup(
                    _finder.RowText(index),
                    _finder.Rows[index].Positions,
                    index == _finder.Selected);
            }
            SetScrollLabel(row, text);
        }
    }

    static void SetScrollLabel(int row, string text)
    {
        // Text is assigned only when it changes, so unchanged rows are not reset every frame.
        if (_scrollLabels[row].text != text)
        {
            _scrollLabels[row].text = text;
        }
    }

    static void Render()
    {
        if (_finder != null)
        {
            RenderFinder();
            // In finder mode the query line sits on the last row and the scrollbar is hidden.
            RenderInput(_viewportLines - 1);
            _thumb.gameObject.SetActive(false);
            return;
        }
        IReadOnlyList<string> visible = _scrollback.VisibleLines;
        for (int row = 0; row < _viewportLines; row++)
        {
            // Rows past the visible lines are blanked so text from an earlier, longer view does
            // not linger.
            SetScrollLabel(row, row < visible.Count ? visible[row] : "");
        }
        // ConsoleLayout picks the prompt row from the number of visible lines, the row count and
        // the scroll offset.
        RenderInput(ConsoleLayout.PromptRow(visible.Count, _viewportLines, _scrollback.Offset));
        RenderScrollbar();
    }

    static void RenderScrollbar()
    {
        // The thumb shows only briefly after the wheel is used, and only when there are more lines
        // than fit.
        bool show = _scrollbar.Visible(Time.unscaledTimeAsDouble, _scrollback.Count, _scrollback.Viewport);
        _thumb.gameObject.SetActive(show);
        if (!show)
        {
            return;
        }
        // The track is the scrollback area's height; the thumb sits half a padding in from the
        // panel's right edge.
        float track = _scrollRect.sizeDelta.y;
        ScrollbarThumb thumb = ConsoleScrollbar.Thumb(
            _scrollback.Offset, _scrollback.Count, _scrollback.Viewport, track, ScrollbarMinThumb);
        EditorUi.PlaceTopLeft(_thumb, PanelWidth() - Padding / 2 - ScrollbarWidth, thumb.Top,
            ScrollbarWidth, thumb.Height);
    }

    static void RenderInput(int row)
    {
        EditorUi.PlaceTopLeft(_inputRect, Padding, row * LineHeight, PanelWidth() - 2 * Padding, LineHeight);
        _inputView.Render(_field, Focused, null);
        // The hint shows only while the field is empty and nothing has been typed since the
        // console opened.
        _placeholder.gameObject.SetActive(!_placeholderDismissed && _field.Text.Length == 0);
    }

    public static IEnumerable<UiWidget> ListWidgets()
    {
        // Returns no widgets while the console is unbuilt or hidden; entries for which ToWidget
        // returns null are dropped.
        if (_root == null || !_root.activeInHierarchy)
        {
            return Enumerable.Empty<UiWidget>();
        }
        return new List<UiWidget?>
        {
            EditorUi.ToWidget("ConsoleInput", _inputRect, true),
            EditorUi.ToWidget("ConsoleScrollback", _scrollRect, true),
            EditorUi.ToWidget("ConsolePanel", _panel, true)
        }.Where(widget => widget != null).Select(widget => widget.Value);
    }

    static ConsoleToggleState CurrentToggles()
    {
        // The delegates read live game state at the moment the toggles are evaluated.
        return ConsoleState.Toggles(
            () => PlayerInvulnerability.Active,
            () => EditorMode.Active,
            () => HudVisible(),
            () => PositionLabel.Enabled);
    }

    static bool HudVisible()
    {
        // A missing UiManager counts as a visible HUD, while a missing HUD group counts as hidden.
        return UiManager.Instance == null
            || (UiManager.Instance.hudGroup?.alpha ?? 0f) > 0f;
    }

    static IReadOnlyList<string> SafeLevelList()
    {
        // Any failure while listing level files yields an empty list, so completion and commands
        // still run.
        try
        {
            return LiveEditPatch.ListLevelFiles();
        }
        catch (System.Exception)
        {
            return System.Array.Empty<string>();
        }
    }

    static bool DebugConsoleActive()
    {
        return Assets.Scripts.UI.Debug.DebugConsole.Instance != null
            && Assets.Scripts.UI.Debug.DebugConsole.Instance.IsActive();
    }

    static bool GameMenuOpen()
    {
        // The pause menu counts as open only when its component is enabled and its main object is
        // active in the hierarchy.
        var ui = UnityEngine.Object.FindObjectOfType<PauseUi>();
        return ui != null && ui.isActiveAndEnabled
            && ui.main != null && ui.main.activeInHierarchy;
    }

    static bool RunInProgress()
    {
        // A run counts as in progress when both the player and the player camera instances exist.
        return MyPlayer.Instance != null && PlayerCamera.Instance != null;
    }
}
