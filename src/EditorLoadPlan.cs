namespace MegabonkLevels;

/// <summary>
/// What loading the target should do to a session already in progress.
/// </summary>
public static class EditorLoadPlan
{
    /// <summary>
    /// A target with a player start or built from scratch, or a scratch
    /// session, takes a fresh run. A session on another map, stage, seed or
    /// tier refuses the load; otherwise the level loads in place.
    /// </summary>
    public static EditorLoadAction Decide(LevelFile? current, LevelFile target)
    {
        // Fresh-run cases are tested first, so a target with a player start loads even onto a
        // different map.
        if (target.PlayerStart is not null || target.IsFromScratch ||
            current is { IsFromScratch: true })
        {
            return EditorLoadAction.FreshRun;
        }

        // With no current session there is nothing to mismatch, and the level loads in place.
        if (current is { } now &&
            (now.Map != target.Map || now.StageIndex != target.StageIndex ||
             now.Seed != target.Seed || now.Tier != target.Tier))
        {
            return EditorLoadAction.Refuse;
        }

        return EditorLoadAction.InPlace;
    }
}
