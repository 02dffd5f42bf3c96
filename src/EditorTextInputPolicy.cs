namespace MegabonkLevels;

/// Blocks game menu isolation when the active editor owns captured text input.
public static class EditorTextInputPolicy
{
    /// <summary>
    /// Text input blocks the game menu only while the editor is active.
    /// </summary>
    public static bool BlockGameMenu(bool editorActive, bool textInputCaptured) =>
        editorActive && textInputCaptured;
}
