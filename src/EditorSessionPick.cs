using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// Which session the tick works on, and whether the caller must seed an empty
/// manager with the pending edits. A session belongs to exactly one run.
public static class EditorSessionPick
{
    /// currentSession is null or from an earlier run: create a fresh one from
    /// seedEdits. True = the caller must seed it into the run's manager.
    /// Otherwise keep the current run's session exactly as it is.
    public static bool Pick(
        int currentGeneration, EditorEditSession currentSession, int currentRunGeneration,
        int currentLastSavedEditCount, IReadOnlyList<EditOp> seedEdits,
        out EditorEditSession session, out int runGeneration, out int lastSavedEditCount)
    {
        // A generation mismatch means the session came from an earlier run, so it is replaced
        // rather than reused.
        if (currentSession == null || currentRunGeneration != currentGeneration)
        {
            session = new EditorEditSession(seedEdits);
            runGeneration = currentGeneration;
            // The seed edits count as already saved, so a fresh session starts clean until
            // something past them is added.
            lastSavedEditCount = seedEdits.Count;
            return true;
        }

        // Same run: session, generation and saved count pass through unchanged, and no seeding is
        // requested.
        session = currentSession;
        runGeneration = currentRunGeneration;
        lastSavedEditCount = currentLastSavedEditCount;
        return false;
    }
}
