/*
 * Decides what each Esc press does in the editor: blur a focused text field, clear that field on
 * the next press, then let the game menu have Esc. EditorEscapeSequence keeps the state between
 * presses: the field waiting to be cleared and the frame in which Esc was last taken. The static
 * EditorEscapeInput feeds it the live focus and text flags. BlocksMenu keeps the menu shut in a
 * frame where the editor used Esc, and while a target field holds text.
 */
using UnityEngine;

namespace MegabonkLevels
{
    public readonly record struct EditorEscapeResult(EditorEscapeAction Action, EditorTextField Field);

    public sealed class EditorEscapeSequence
    {
        /// <summary>
        /// True only in the frame in which a blur or clear took Esc.
        /// </summary>
        public bool CapturedInFrame(int frame) => _consumedFrame == frame;

        /// <summary>
        /// The text flags default to true, so callers that omit them treat both fields as holding
        /// text.
        /// </summary>
        public bool BlocksMenu(
            EditorTextField focused,
            int frame,
            bool searchHasText = true,
            bool saveHasText = true)
        {
            return CapturedInFrame(frame) || HasText(TargetField(focused), searchHasText, saveHasText);
        }

        public EditorEscapeResult Press(
            EditorTextField focused,
            int frame,
            bool searchHasText = true,
            bool saveHasText = true)
        {
            // When no field is focused, the press targets the field left pending by an earlier
            // blur.
            EditorTextField field = TargetField(focused);
            // An empty target field hands Esc to the menu and drops any pending clear.
            if (!HasText(field, searchHasText, saveHasText))
            {
                _pendingClear = EditorTextField.None;
                return new EditorEscapeResult(EditorEscapeAction.GameMenu, field);
            }
            // Trace: with Search focused and holding text, a press in frame 10 returns
            // Blur(Search) and marks Search pending. The next press, with no field focused,
            // returns Clear(Search). A third press returns GameMenu.
            if (focused != EditorTextField.None)
            {
                _pendingClear = focused;
                _consumedFrame = frame;
                return new EditorEscapeResult(EditorEscapeAction.Blur, focused);
            }
            if (_pendingClear != EditorTextField.None)
            {
                EditorTextField clear = _pendingClear;
                _pendingClear = EditorTextField.None;
                _consumedFrame = frame;
                return new EditorEscapeResult(EditorEscapeAction.Clear, clear);
            }
            return new EditorEscapeResult(EditorEscapeAction.GameMenu, EditorTextField.None);
        }

        private EditorTextField TargetField(EditorTextField focused) =>
            focused == EditorTextField.None ? _pendingClear : focused;

        private static bool HasText(EditorTextField field, bool searchHasText, bool saveHasText) => field switch
        {
            EditorTextField.Search => searchHasText,
            EditorTextField.Save => saveHasText,
            _ => false,
        };

        public void Reset()
        {
            _pendingClear = EditorTextField.None;
            _consumedFrame = -1;
        }

        private EditorTextField _pendingClear = EditorTextField.None;
        private int _consumedFrame = -1;
    }

    // Esc is consumed by an editor field before the game's pause menu sees it.
    public static class EditorEscapeInput
    {
        /// <summary>
        /// One shared sequence serves the whole editor, so the pending field survives from one
        /// frame to the next.
        /// </summary>
        private static readonly EditorEscapeSequence _sequence = new EditorEscapeSequence();

        // Esc is blocked before, and after, it blurs a focused field - so a
        // single press can never both blur (or clear) and pop the menu. Draft
        // text in a field always counts as editor-owned.
        public static bool BlocksMenu => EditorSettingsPanel.Focused || EditorSettingsPanel.CapturedThisFrame ||
                                         _sequence.BlocksMenu(FocusedField, Time.frameCount,
                                             EditorPalette.SearchHasText, EditorTileTools.SaveInputHasText);

        public static bool CapturedThisFrame => _sequence.CapturedInFrame(Time.frameCount);

        public static void Reset() => _sequence.Reset();

        private static EditorTextField FocusedField
        {
            get
            {
                // If both fields report focus, Search is chosen over Save.
                if (EditorPalette.SearchFocused)
                    return EditorTextField.Search;
                return EditorTileTools.SaveInputFocused ? EditorTextField.Save : EditorTextField.None;
            }
        }

        public static void Tick()
        {
            if (!EditorInput.GetKeyDown(KeyCode.Escape))
                return;
            // A focused settings panel takes Esc through Cancel, and the sequence does not
            // advance.
            if (EditorSettingsPanel.Focused)
            {
                EditorSettingsPanel.Cancel();
                return;
            }
            EditorEscapeResult result = _sequence.Press(
                FocusedField,
                Time.frameCount,
                EditorPalette.SearchHasText,
                EditorTileTools.SaveInputHasText);

            // Tick never opens the menu itself. A GameMenu result that names a field, such as an
            // empty but focused Search, only blurs that field here.
            if (result.Field == EditorTextField.Search)
            {
                EditorPalette.BlurSearch();
                if (result.Action == EditorEscapeAction.Clear)
                    EditorPalette.ClearSearch();
            }
            else if (result.Field == EditorTextField.Save)
            {
                EditorTileTools.BlurSaveInput();
                if (result.Action == EditorEscapeAction.Clear)
                    EditorTileTools.ClearSaveInput();
            }
        }
    }
}
