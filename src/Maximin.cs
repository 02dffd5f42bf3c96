namespace MegabonkLevels;

/// <summary>
/// Greedy max-min selection: each step adds the candidate whose distance to
/// the nearest already-chosen item is largest.
/// </summary>
public static class Maximin
{
    /// <summary>
    /// Picks the candidate maximising min-distance-to-taken into <paramref name="pick"/>;
    /// strict '>' means ties resolve to the earlier candidate. Returns false
    /// for an empty candidate list.
    /// </summary>
    public static bool Pick<T>(
        IReadOnlyList<T> candidates, IReadOnlyList<T> taken,
        Func<T, T, float> distance, out T pick)
    {
        pick = default!;
        var best = float.MinValue;
        foreach (var c in candidates)
        {
            // With nothing taken, every candidate's distance stays float.MaxValue, so the first
            // candidate is picked.
            var d = float.MaxValue;
            foreach (var t in taken)
                d = Math.Min(d, distance(c, t));
            // A NaN distance never beats best, so such a candidate is never picked.
            if (d > best)
            {
                best = d;
                pick = c;
            }
        }

        return candidates.Count > 0;
    }
}
