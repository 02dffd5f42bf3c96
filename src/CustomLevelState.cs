using Assets.Scripts.Managers;
using HarmonyLib;

namespace MegabonkLevels;

/// Tracks whether the active run was started from the custom level editor and should
/// therefore use custom character selection rules. A pending start becomes the active
/// state when the next run starts.
public static class CustomLevelState
{
    private static bool _pendingStart;

    public static bool IsActive { get; private set; }

    public static void MarkEditorUsed() => IsActive = true;

    public static void MarkPendingStart() => _pendingStart = true;

    public static void OnRunStarting()
    {
        // Only a start marked before this run counts; a stale active flag from the previous run is
        // overwritten.
        IsActive = _pendingStart;
        // Consumed here so the mark applies to exactly one run.
        _pendingStart = false;
    }

    public static void Reset()
    {
        IsActive = false;
        _pendingStart = false;
    }
}

/// <summary>
/// Install must be called before runs start for the prefix to log.
/// </summary>
public static class CustomLevelStatePatch
{
    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    private static ModLogger? _logger;

    /// Runs before MapController.StartNewMap prepares each run.
    [HarmonyPatch(typeof(MapController), nameof(MapController.StartNewMap))]
    private static class StartNewMapPrefix
    {
        private static void Prefix()
        {
            CustomLevelState.OnRunStarting();
            StartupCover.OnRunStarting(CustomLevelState.IsActive);
            // Level music is cleared for ordinary runs only, so a custom run keeps the tracks it
            // set.
            if (!CustomLevelState.IsActive)
            {
                LevelMusic.Clear();
            }
            // _logger stays null until Install runs, and the prefix then skips logging.
            _logger?.Msg($"CustomLevelState: run starting, IsActive={CustomLevelState.IsActive}");
        }
    }
}
