using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Editor-side reads of input: Unity's own input combined with the input
/// injected through <see cref="Queue"/>.
/// </summary>
public static class EditorInput
{
    /// <summary>Injected input, read alongside Unity's own.</summary>
    public static readonly InjectedInputQueue Queue = new InjectedInputQueue();

    /// <summary>Mouse position, injected first then game.</summary>
    public static Vector2 MousePosition
    {
        get
        {
            (float X, float Y)? injected = Queue.MousePosition;
            // An injected position replaces the real mouse position entirely. The two are not
            // blended.
            return injected.HasValue
                ? new Vector2(injected.Value.X, injected.Value.Y)
                : (Vector2)Input.mousePosition;
        }
    }

    /// <summary>This frame's typed text: the real text followed by the injected text.</summary>
    public static string InputString
    {
        // Real text comes first, so the order of characters within one frame is real, then
        // injected.
        get { return RealText() + Queue.InputStringThisFrame; }
    }

    /// <summary>The mouse wheel's delta plus the injected scroll.</summary>
    public static Vector2 MouseScrollDelta
    {
        // Injected scroll only moves the vertical axis, and adds to the real wheel delta rather
        // than replacing it.
        get { return Input.mouseScrollDelta + new Vector2(0f, Queue.ScrollDeltaThisFrame); }
    }

    // The keys KeyTextMapper knows, parsed as key codes.
    private static readonly (string Name, KeyCode Key)[] TextKeys = KeyTextMapper.Keys
        .Select(name => (Name: name, Key: System.Enum.Parse<KeyCode>(name))).ToArray();

    public static bool GetKey(KeyCode key)
    {
        // A key counts as held if either source holds it. Queue keys are matched by the KeyCode's
        // enum name.
        return Input.GetKey(key) || Queue.IsKeyHeld(key.ToString());
    }

    public static bool GetKeyDown(KeyCode key)
    {
        return Input.GetKeyDown(key) || Queue.WasKeyPressedThisFrame(key.ToString());
    }

    public static bool GetKeyUp(KeyCode key)
    {
        return Input.GetKeyUp(key) || Queue.WasKeyReleasedThisFrame(key.ToString());
    }

    public static bool GetMouseButton(int button)
    {
        return Input.GetMouseButton(button) || Queue.IsMouseHeld(button);
    }

    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetMouseButtonDown(button) || Queue.WasMousePressedThisFrame(button);
    }

    public static bool GetMouseButtonUp(int button)
    {
        return Input.GetMouseButtonUp(button) || Queue.WasMouseReleasedThisFrame(button);
    }

    // Axes are read from Unity only.
    public static float GetAxisRaw(string axis)
    {
        return Input.GetAxisRaw(axis);
    }

    /// <summary>
    /// Characters typed this frame: Unity's input string, or, when that is
    /// empty, the text mapped from this frame's key presses.
    /// </summary>
    private static string RealText()
    {
        string text = Input.inputString;
        // Unity's input string wins whenever it carries anything. Key-press mapping is only a
        // fallback for frames where it is empty.
        if (text.Length > 0)
        {
            return text;
        }

        // Shift is read from the real keyboard only. Injected text arrives already formed through
        // the queue.
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        return KeyTextMapper.TextFor(
            TextKeys.Where(key => Input.GetKeyDown(key.Key)).Select(key => key.Name),
            shift);
    }

    /// <summary>
    /// Logs the diagnostic line for this frame's real text input, when there
    /// is one to log.
    /// </summary>
    public static void LogRealTextInput(ModLogger logger, bool fieldFocused)
    {
        string line = RealInputDiagnostic.Describe(
            Input.inputString,
            Input.GetKeyDown(KeyCode.Backspace),
            Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter),
            fieldFocused);

        // Describe yields null when this frame has nothing worth logging.
        if (line is not null)
        {
            logger.Msg(line);
        }
    }
}
