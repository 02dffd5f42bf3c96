namespace MegabonkLevels;

/// Tracks whether the editor is active and whether leaving it should unpause
/// the game, which is the case only when the game was not paused on entry.
public sealed class EditorSessionState
{
    public bool Active { get; private set; }

    /// Whether the game was already paused when the editor was entered.
    private bool _gamePausedBefore;

    /// The state alone, without game calls. True only for the entering edge, so a
    /// repeated enter is a no-op.
    public bool Enter(bool gamePausedBefore)
    {
        if (Active)
        {
            return false;
        }

        Active = true;
        _gamePausedBefore = gamePausedBefore;
        return true;
    }

    public bool TryExit(out bool shouldUnpause)
    {
        // Set before the early return so the out value is defined even when not active.
        shouldUnpause = false;
        if (!Active)
        {
            return false;
        }

        Active = false;
        // Unpause only if the editor caused the pause; a game paused before entry stays paused.
        shouldUnpause = !_gamePausedBefore;
        return true;
    }
}
