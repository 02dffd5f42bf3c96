namespace MegabonkLevels;

/// <summary>
/// Decides whether the console may press the death screen's Confirm or the
/// run summary's Restart, given what is showing and the button's state.
/// </summary>
public static class DeathScreenPressGate
{
    public const string Confirm = "confirm";
    public const string SummaryRestart = "summary-restart";

    // The press's refusal for the game's state, or null when pressing now
    // is fine. Any press other than Confirm is treated as the summary's
    // Restart.
    public static string Refusal(
        string press,
        bool screenShowing,
        bool windowShowing,
        bool buttonActive,
        bool buttonInteractable)
    {
        // Onlyexactly "confirm" selects the Confirm wording; any other string gets the summary's.
        var isConfirm = press == Confirm;
        // The checks run in a fixed order, screen, window, active, interactable, so only the first
        // failing one is reported.
        if (!screenShowing)
        {
            return "no death screen is showing";
        }
        if (!windowShowing)
        {
            return isConfirm
                ? "the death screen's Confirm is not showing"
                : "the run summary is not showing";
        }
        var button = isConfirm
            ? "the death screen's Confirm button"
            : "the run summary's Restart button";
        if (!buttonActive)
        {
            return $"{button} is not active";
        }
        if (!buttonInteractable)
        {
            return $"{button} is not interactable";
        }
        // Null means the press may go ahead.
        return null;
    }
}
