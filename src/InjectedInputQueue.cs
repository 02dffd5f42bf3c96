/*
 * Replays scripted keyboard, mouse, scroll and text input frame by frame, so game code can query
 * held, pressed and released state as it would real input. Each Enqueue call adds actions to
 * _pending with a frame offset counted from _cursor. BeginFrame, called once per frame, runs the
 * actions whose offset has reached zero, ages the rest by one and moves _cursor back by one.
 * Per-frame transitions, typed text and scroll are cleared at the start of every new frame. The
 * injected cursor position lasts until the real cursor moves or mouse input goes idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

public sealed class InjectedInputQueue
{
    // The injected cursor is dropped after this long without injected mouse activity and no button held.
    const float MouseIdleSeconds = 10f;
    /// <summary>The real cursor must move more than this from where it was at the last injected move to take control back.</summary>
    const float RealMouseTolerance = 2f;

    /// <summary>
    /// Each entry runs when its Offset reaches zero; entries due in the same frame run in the order
    /// they were added.
    /// </summary>
    readonly List<(int Offset, Action Apply)> _pending = [];
    readonly HashSet<string> _heldKeys = [];
    readonly HashSet<string> _pressedKeys = [];
    readonly HashSet<string> _releasedKeys = [];
    readonly HashSet<int> _heldButtons = [];
    readonly HashSet<int> _pressedButtons = [];
    readonly HashSet<int> _releasedButtons = [];

    public string InputStringThisFrame { get; private set; } = "";
    public (float X, float Y)? MousePosition { get; private set; }
    public float ScrollDeltaThisFrame { get; private set; }

    // The cursor after every enqueued batch; a batch starts no earlier than this.
    int _cursor;
    /// <summary>
    /// Nullable so the first BeginFrame always proceeds, even for frame 0.
    /// </summary>
    int? _lastFrame;
    float _now;
    float _mouseTouchedAt;
    (float X, float Y) _realMouse;
    (float X, float Y) _realMouseBaseline;

    // A tap is its own batch at the cursor; concurrent ones would spill into
    // each other's press, hold, and release.
    public void EnqueueTap(string key, IReadOnlyList<string> modifiers)
    {
        var at = _cursor;
        if (modifiers.Count > 0)
        {
            foreach (var modifier in modifiers)
            {
                Schedule(at, () => PressKey(modifier));
            }
            // All modifiers go down one frame before the key. For C with LeftControl from cursor
            // 0: LeftControl down at 0, C down at 1, C up at 2, LeftControl up at 3, and the
            // cursor ends at 4; with no modifiers it is down at 0, up at 1, cursor 2.
            at += 1;
        }
        Schedule(at, () => PressKey(key));
        Schedule(at + 1, () => ReleaseKey(key));
        at += 2;
        if (modifiers.Count > 0)
        {
            foreach (var modifier in modifiers)
            {
                Schedule(at, () => ReleaseKey(modifier));
            }
            at += 1;
        }
        _cursor = at;
    }

    // Single transitions line up one frame after another.
    public void EnqueueKeyDown(string key) => ScheduleNext(() => PressKey(key));

    public void EnqueueKeyUp(string key) => ScheduleNext(() => ReleaseKey(key));

    /// <summary>
    /// The cursor is not advanced, so the move lands in the same frame as the next enqueued step;
    /// the baseline taken then is that frame's real cursor.
    /// </summary>
    public void EnqueueMouseMove(float x, float y)
        => Schedule(_cursor, () =>
        {
            MousePosition = (x, y);
            _mouseTouchedAt = _now;
            _realMouseBaseline = _realMouse;
        });

    public void EnqueueClick(int button)
    {
        Schedule(_cursor, () => PressButton(button));
        Schedule(_cursor + 1, () => ReleaseButton(button));
        _cursor += 2;
    }

    public void EnqueueMouseDown(int button) => ScheduleNext(() => PressButton(button));

    public void EnqueueMouseUp(int button) => ScheduleNext(() => ReleaseButton(button));

    // One character per frame.
    public void EnqueueText(string text)
    {
        foreach (var c in text)
        {
            var typed = c.ToString();
            ScheduleNext(() => InputStringThisFrame = typed);
        }
    }

    public void EnqueueScroll(float notches)
        => ScheduleNext(() =>
        {
            ScrollDeltaThisFrame = notches;
            _mouseTouchedAt = _now;
        });

    public void ClearMouse() => MousePosition = null;

    // realMouse is the platform cursor; moving it past RealMouseTolerance
    // hands control back from the injected position.
    public void BeginFrame(int frame, float now = 0f, (float X, float Y) realMouse = default)
    {
        // Repeated calls within one frame are ignored, so steps are not aged or run twice.
        if (_lastFrame == frame) return;
        _lastFrame = frame;
        _now = now;
        _realMouse = realMouse;
        _pressedKeys.Clear();
        _releasedKeys.Clear();
        _pressedButtons.Clear();
        _releasedButtons.Clear();
        InputStringThisFrame = "";
        ScrollDeltaThisFrame = 0f;
        // Offset-zero steps are removed and every other offset drops by one, so a step scheduled
        // at offset n runs on the (n+1)th new frame after it was enqueued.
        var due = _pending.FindAll(step => step.Offset == 0);
        _pending.RemoveAll(step => step.Offset == 0);
        for (var i = 0; i < _pending.Count; i++)
        {
            _pending[i] = (_pending[i].Offset - 1, _pending[i].Apply);
        }
        // The cursor ages with the steps, never below 0, so a later batch starts after the steps
        // still pending.
        _cursor = Math.Max(_cursor - 1, 0);
        foreach (var step in due)
        {
            step.Apply();
        }
        // The injected position is dropped when the real cursor moves more than 2 units on either
        // axis from its baseline, or when no button is held and 10 seconds have passed since the
        // last injected move, scroll, press or release.
        if (MousePosition.HasValue
            && (RealMouseMoved() || _heldButtons.Count == 0 && now - _mouseTouchedAt >= MouseIdleSeconds))
        {
            MousePosition = null;
        }
    }

    public bool IsKeyHeld(string key) => _heldKeys.Contains(key);

    public bool WasKeyPressedThisFrame(string key) => _pressedKeys.Contains(key);

    public bool WasKeyReleasedThisFrame(string key) => _releasedKeys.Contains(key);

    public bool IsMouseHeld(int button) => _heldButtons.Contains(button);

    public bool WasMousePressedThisFrame(int button) => _pressedButtons.Contains(button);

    public bool WasMouseReleasedThisFrame(int button) => _releasedButtons.Contains(button);

    bool RealMouseMoved()
        => Math.Abs(_realMouse.X - _realMouseBaseline.X) > RealMouseTolerance
            || Math.Abs(_realMouse.Y - _realMouseBaseline.Y) > RealMouseTolerance;

    void Schedule(int offset, Action apply) => _pending.Add((offset, apply));

    void ScheduleNext(Action apply)
    {
        Schedule(_cursor, apply);
        _cursor += 1;
    }

    void PressKey(string key)
    {
        // Pressing a key that is already held records no new press; releasing one that is not held
        // records no release.
        if (_heldKeys.Add(key)) _pressedKeys.Add(key);
    }

    void ReleaseKey(string key)
    {
        if (_heldKeys.Remove(key)) _releasedKeys.Add(key);
    }

    void PressButton(int button)
    {
        _mouseTouchedAt = _now;
        if (_heldButtons.Add(button)) _pressedButtons.Add(button);
    }

    void ReleaseButton(int button)
    {
        _mouseTouchedAt = _now;
        if (_heldButtons.Remove(button)) _releasedButtons.Add(button);
    }
}
