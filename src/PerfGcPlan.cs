namespace MegabonkLevels
{
    /// <summary>Pure math behind the PerfGc sample.</summary>
    public static class PerfGcPlan
    {
        /// <summary>Mean GC-suspension wall-time per frame over the window (0 when no frames ran).</summary>
        public static double GcPauseMsPerFrame(double pauseDeltaMs, int frames)
            => frames > 0 ? pauseDeltaMs / frames : 0.0;
    }
}
