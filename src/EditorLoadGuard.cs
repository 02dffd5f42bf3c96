/*
 * Asks for confirmation before loading over unsaved edits. If the edit counts differ and
 * confirmation is required, the first call warns and arms, and the next armed call loads and
 * disarms. For example, counts 5 and 3 give Warn on the first call and Load on the second. Equal
 * counts (only the counts are compared) or no confirmation requirement load at once.
 */
namespace MegabonkLevels
{
    public readonly record struct EditorLoadGuardResult(EditorLoadGuardAction Action, bool Armed);

    public static class EditorLoadGuard
    {
        public static EditorLoadGuardResult NextPrompt(
            int currentEditsCount,
            int savedEditsCount,
            bool armed,
            bool requireConfirm)
        {
            if (currentEditsCount == savedEditsCount || !requireConfirm)
                return new EditorLoadGuardResult(EditorLoadGuardAction.Load, false);
            if (!armed)
                return new EditorLoadGuardResult(EditorLoadGuardAction.Warn, true);
            return new EditorLoadGuardResult(EditorLoadGuardAction.Load, false);
        }
    }
}
