namespace MegabonkLevels;

/// Entering edit mode is allowed only when it was requested, the editor is not
/// already active, a run is in progress and the console is closed.
public static class EditorReenterPolicy
{
    /// <summary>
    /// Pure check with no game calls; every flag must agree, so a repeated request while active or
    /// with the console open is ignored.
    /// </summary>
    public static bool ShouldEnter(bool requested, bool active, bool runInProgress, bool consoleOpen)
    {
        return requested && !active && runInProgress && !consoleOpen;
    }
}
