namespace MegabonkLevels;

/// <summary>
/// The candidate native layouts of a terrain grid (where its length and its first cell sit)
/// and the pure checks used to choose between the copies read through them.
/// </summary>
public static class TerrainGridLayout
{
    /// <summary>A board of a small territory is tens of cells; millions is never one.</summary>
    public const int MaxCells = 1_000_000;
    public const float MaxMagnitude = 10_000_000f;

    /// <summary>Any real size.</summary>
    public static bool IsReadable(int length) => length > 0 && length <= MaxCells;

    /// <summary>
    /// Cell count, range and mean of a copied grid. Null when there are no cells or when any
    /// value is not finite.
    /// </summary>
    public static Stats? Of(float[]? cells)
    {
        if (cells is null || cells.Length == 0)
        {
            return null;
        }
        float min = cells[0];
        float max = cells[0];
        double sum = 0;
        foreach (float value in cells)
        {
            // One non-finite value fails the whole reading.
            if (!float.IsFinite(value))
            {
                return null;
            }
            min = Math.Min(min, value);
            max = Math.Max(max, value);
            sum += value;
        }
        return new Stats(cells.Length, min, max, (float)(sum / cells.Length));
    }

    /// <summary>
    /// Every value finite and within <see cref="MaxMagnitude"/>, and not all of them equal.
    /// </summary>
    public static bool IsPlausible(float[]? cells)
    {
        if (cells == null || cells.Length == 0)
        {
            return false;
        }
        float first = cells[0];
        if (!float.IsFinite(first))
        {
            return false;
        }
        bool varies = false;
        foreach (float value in cells)
        {
            if (!float.IsFinite(value) || Math.Abs(value) > MaxMagnitude)
            {
                return false;
            }
            varies |= value != first;
        }
        // A grid with every value the same, such as all zeros, is rejected because it cannot be
        // told apart from an unfilled buffer.
        return varies;
    }

    /// <summary>A view whose length term reports a size that cannot hold the declared cells is
    /// not worth reading.</summary>
    public static bool LengthMatches(int length, int expected)
    {
        // A non-positive expected count turns off the exact-length check and leaves only the size
        // range.
        return IsReadable(length) && (expected <= 0 || length == expected);
    }

    /// <summary>
    /// Sample positions across the whole span, with both ends included.
    /// </summary>
    public static int[] CheckIndices(int length, int samples)
    {
        if (length <= 0 || samples <= 0)
        {
            return Array.Empty<int>();
        }
        // Never more indices than cells, so a 2-cell grid gets [0, 1] even when 4 samples are
        // asked for.
        var indices = new int[Math.Min(samples, length)];
        if (indices.Length == 1)
        {
            // Handles the single-sample case separately to avoid dividing by zero below.
            return new[] { 0 };
        }
        for (int slot = 0; slot < indices.Length; slot++)
        {
            // The long arithmetic keeps slot*(length-1) from overflowing for large grids. Example:
            // length 1,000,000 with 4 slots gives 0, 333333, 666666 and 999999.
            indices[slot] = (int)((long)slot * (length - 1) / (indices.Length - 1));
        }
        return indices;
    }

    /// <summary>
    /// Every independent sample must agree with the bulk read at its own index. A sample that
    /// could not be read counts against the copy.
    /// </summary>
    public static bool Agrees(float[]? copied, float?[]? samples, int[] indices)
    {
        if (copied is null || samples is null || indices is null
            || indices.Length != samples.Length || indices.Length == 0)
        {
            return false;
        }
        foreach (var (index, sample) in Zip(indices, samples))
        {
            if (index < 0 || index >= copied.Length || sample is null)
            {
                return false;
            }
            // The tolerance is relative, with a floor of 1: a sample of 500 allows 0.05 of
            // difference, and a sample of 0.2 allows 0.0001.
            if (Math.Abs(sample.Value - copied[index]) > 1e-4f * Math.Max(1f, Math.Abs(sample.Value)))
            {
                return false;
            }
        }
        return true;
    }

    private static IEnumerable<(int, float?)> Zip(int[] indices, float?[] samples)
    {
        for (int slot = 0; slot < indices.Length; slot++)
        {
            yield return (indices[slot], samples[slot]);
        }
    }

    /// <summary>Tried in this order.</summary>
    public static readonly IReadOnlyList<Layout> CandidateLayouts = new[]
    {
        new Layout("multi", 24, 32),
        new Layout("sz", 16, 24),
    };

    public readonly record struct Layout(string Name, int LengthOffset, int DataOffset);

    /// <summary>
    /// The bulk view of a grid, for the log and for judging it against the declared level.
    /// </summary>
    public readonly record struct Stats(int Cells, float Min, float Max, float Mean);
}
