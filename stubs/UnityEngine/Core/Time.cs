// Stand-in for UnityEngine's Time: advanced by HostLoop.Frame, 1/60 s of unscaled time a frame
// and timeScale times that of scaled time; realtimeSinceStartup is the wall clock.
using System.Diagnostics;

namespace UnityEngine;

public static class Time
{
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();
    private static double s_time;
    private static double s_unscaledTime;
    private static float s_timeScale = 1f;

    public static int frameCount { get; private set; }

    public static float time => (float)s_time;

    public static double timeAsDouble => s_time;

    public static float deltaTime { get; private set; }

    public static float unscaledTime => (float)s_unscaledTime;

    public static double unscaledTimeAsDouble => s_unscaledTime;

    public static float unscaledDeltaTime { get; private set; }

    /// <summary>
    /// Defaults to one frame here, whereas Unity's default is 0.02 s.
    /// </summary>
    public static float fixedDeltaTime { get; set; } = HostLoop.FrameSeconds;

    public static float fixedTime => (float)s_time;

    public static float smoothDeltaTime => deltaTime;

    public static float maximumDeltaTime { get; set; } = 1f / 3f;

    public static float timeScale
    {
        get { return s_timeScale; }
        set
        {
            // Values above 100 are accepted here, though Unity rejects them too.
            if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale is out of range. Needs to be between 0 and 100.");
            s_timeScale = value;
        }
    }

    public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

    public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

    /// <summary>
    /// LoadScene never resets this value here, unlike Unity.
    /// </summary>
    public static float timeSinceLevelLoad => (float)s_time;

    internal static void Advance()
    {
        frameCount++;
        unscaledDeltaTime = HostLoop.FrameSeconds;
        deltaTime = HostLoop.FrameSeconds * s_timeScale;
        s_unscaledTime += unscaledDeltaTime;
        s_time += deltaTime;
    }
}
