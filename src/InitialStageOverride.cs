namespace MegabonkLevels;

// A run normally opens at stage 0; the dev harness selects a different start.
// The mechanism is the game's own advance: Progression.NextStage() moves
// (CurrentStageIndex + 1) % stages.Length, so arming the index one step early
// makes the first advance of the run land on the chosen stage. Pure logic so
// the concrete index math is pinned by tests.
public sealed class InitialStageOverride
{
    /// <summary>
    /// Consumed by the first advance, whether or not it applies, so an override never carries into
    /// a later run.
    /// </summary>
    int? _pending;

    // Only a development build with the harness on may select a start; a
    // shipped build keeps the default run.
    public void Arm(int stageIndex, bool development, bool enabled)
        => _pending = development && enabled ? stageIndex : null;

    // Called from Progression.NextStage's prefix, before the game advances.
    // Returns the index to write into CurrentStageIndex, or null to leave the
    // game untouched (not a fresh run, or no override armed).
    public int? TakeBeforeAdvance(int currentIndex)
    {
        var pending = _pending;
        _pending = null;
        // -1 marks a fresh run; any other index means an advance mid-run, and the armed value is
        // simply discarded.
        if (currentIndex != -1) return null;
        // Armed 3 writes 2, and the game's advance makes it 3. Armed 0 writes -1, which relies on
        // the game's advance for that case. Null stays null.
        return pending - 1;
    }
}
