namespace MegabonkLevels;

/// <summary>A per-run offset added to the luck of chest rolls, drawn
/// uniformly from a configured range.</summary>
public static class ChestLuck
{
    /// <summary>random is injected so the caller chooses the stream.</summary>
    public static float Roll(IReadOnlyList<float>? range, Random random)
    {
        // A null or short range gives no shift; extra elements past the second are ignored.
        if (range is not { Count: >= 2 })
        {
            return 0f;
        }
        // Not reordered: with range [-1, 3] and a draw of 0.25 the shift is 0. A reversed range
        // still works, drawing between the two ends.
        return range[0] + (float)random.NextDouble() * (range[1] - range[0]);
    }

    public static float Apply(float luck, float shift) => luck + shift;
}
