using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>While editing, the game's own pause menu must not open - Escape blurs the field
/// instead (<see cref="EditorTextInput"/>). <c>PauseUi.Toggle</c> runs for every Escape; the
/// prefix refuses it while the console has focus or the editor blocks the menu, and the
/// cursor is kept unlocked and visible while <see cref="EditorMode"/> is active.</summary>
public static class EditorPauseInputPatch
{
    /// <summary>
    /// Patched as a prefix so that returning false skips the game's toggle completely.
    /// </summary>
    [HarmonyPatch(typeof(PauseUi), nameof(PauseUi.Toggle))]
    private static class TogglePrefix
    {
        private static bool Prefix()
        {
            // Console focus is checked first, so Escape typed into the console never reaches the
            // pause menu, whatever the editor state.
            if (ConsoleOverlay.Focused)
            {
                ModLogger.Default.Msg("Console: consumed game menu toggle while the console has focus");
                return false;
            }

            // When the policy does not block, returning true lets the game open or close its menu
            // as usual.
            if (!EditorTextInputPolicy.BlockGameMenu(EditorMode.Active, EditorEscapeInput.BlocksMenu))
                return true;

            ModLogger.Default.Msg("EditorTextInput: consumed game menu toggle for form Escape sequence");
            return false;
        }
    }

    /// <summary>
    /// The game re-locks the cursor whenever it refreshes, so skipping the refresh during editing
    /// keeps the mouse free for the overlay.
    /// </summary>
    [HarmonyPatch(typeof(WindowManager), nameof(WindowManager.RefreshCursor))]
    private static class RefreshCursorPrefix
    {
        private static bool Prefix()
        {
            // Outside editor mode the game's own cursor handling runs unchanged.
            if (!EditorMode.Active) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }
}
