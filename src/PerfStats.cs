using System;

namespace MegabonkLevels;

/// <summary>
/// Distribution summary of one perf run's frame times.
/// All values in milliseconds; an empty buffer summarizes to <see cref="Empty"/>.
/// </summary>
public readonly record struct FrameTimeSummary(
    int Frames,
    double MeanMs,
    double MedianMs,
    double P90Ms,
    double P99Ms,
    double MaxMs,
    double MinMs)
{
    public static readonly FrameTimeSummary Empty = new(0, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// Pure percentile math over frame times: sorts a copy, nearest-rank percentile
/// rank = ceil(p·n), no interpolation.
/// </summary>
public static class FrameTimeStats
{
    /// <summary>Summarize the first <paramref name="count"/> entries of <paramref name="samples"/> (a fixed buffer reused across runs, so count can be smaller than Length).</summary>
    public static FrameTimeSummary Summarize(float[] samples, int count)
    {
        // A null buffer or a non-positive count yields Empty, so callers never see a division by
        // zero in the mean.
        if (samples == null || count <= 0) return FrameTimeSummary.Empty;
        // Clamps a count larger than the buffer, so a stale count never reads past the array.
        var n = Math.Min(count, samples.Length);
        // Sorting a copy leaves the ring buffer's write order intact for later frames.
        var sorted = new float[n];
        Array.Copy(samples, sorted, n);
        Array.Sort(sorted);

        double sum = 0;
        for (int i = 0; i < n; i++) sum += sorted[i];

        return new FrameTimeSummary(
            Frames: n,
            MeanMs: sum / n,
            MedianMs: At(sorted, 0.50),
            P90Ms: At(sorted, 0.90),
            P99Ms: At(sorted, 0.99),
            MaxMs: sorted[n - 1],
            MinMs: sorted[0]);
    }

    // Nearest-rank percentile over an ascending-sorted array: the smallest value with
    // at least p·n values <= it.
    static double At(float[] sorted, double p)
        => sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(p * sorted.Length) - 1)];
}

/// <summary>
/// Fixed-capacity ring buffer of frame times; allocation-free on the hot path.
/// </summary>
public sealed class FrameBuffer
{
    readonly float[] _frames;
    int _write;

    public FrameBuffer(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _frames = new float[capacity];
    }

    /// <summary>Frames currently in the window.</summary>
    public int Count { get; private set; }

    /// <summary>Maximum frames the window can hold.</summary>
    public int Capacity => _frames.Length;

    /// <summary>Paused frames counted this run.</summary>
    public int PausedFrames { get; private set; }

    /// <summary>Record one visible frame's wall time, overwriting the oldest past capacity.</summary>
    public void Record(float ms)
    {
        _frames[_write] = ms;
        // Wraps to zero at capacity, so with capacity 4 the fifth Record overwrites slot 0.
        _write = (_write + 1) % _frames.Length;
        if (Count < _frames.Length) Count++;
    }

    /// <summary>Count a paused frame (excluded from the distribution).</summary>
    public void Pause() => PausedFrames++;

    /// <summary>Percentile summary of the current window.</summary>
    public FrameTimeSummary Summarize() => FrameTimeStats.Summarize(_frames, Count);

    /// <summary>Reset for a new run reusing the buffer.</summary>
    public void Clear()
    {
        // Old samples stay in the array, but Count = 0 keeps Summarize from reading them.
        _write = 0;
        Count = 0;
        PausedFrames = 0;
    }
}
