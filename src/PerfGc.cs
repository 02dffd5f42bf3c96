/*
 * Measures GC pauses over a perf window. A lazily created EventListener on the .NET runtime event
 * source counts collections and sums stopwatch ticks from each suspend-begin to the following
 * restart-end. ClearWindow takes a snapshot of those running totals. AddTo writes the changes
 * since that snapshot into a JSON object, converting ticks to milliseconds and dividing by frames
 * through PerfGcPlan. Install must run first, because without a logger no listener is made and
 * AddTo reports zero pause and zero collections.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Text.Json.Nodes;

namespace MegabonkLevels
{
    /// <summary>
    /// Measures the GC-pause share of a perf window: total suspension wall-time (from the
    /// Microsoft-Windows-DotNETRuntime GarbageCollection events) divided by the window's frames,
    /// plus the number of collections in the window.
    /// </summary>
    public static class PerfGc
    {
        private static ModLogger? _logger;
        public static void Install(ModLogger logger) => _logger = logger;
        private static GcPauseListener? _listener;
        private static long _pauseStartTicks;
        private static int _collectionsStart;

        public static void ClearWindow()
        {
            EnsureListener();
            _pauseStartTicks = _listener?.PauseTicks ?? 0;
            _collectionsStart = _listener?.Collections ?? 0;
        }

        public static void AddTo(JsonObject root, int frames)
        {
            // At a Frequency of 10,000,000, 20000 ticks become 2 ms, and over 100 frames that is
            // 0.02 ms per frame.
            double pauseMs = ((_listener?.PauseTicks ?? 0) - _pauseStartTicks) * 1000.0 / Stopwatch.Frequency;
            root["gcPauseMsPerFrame"] = Math.Round(PerfGcPlan.GcPauseMsPerFrame(pauseMs, frames), 4);
            root["gcCollections"] = (_listener?.Collections ?? 0) - _collectionsStart;
        }

        private static void EnsureListener()
        {
            // A failed creation leaves _listener null, so each later ClearWindow tries again and
            // logs again.
            if (_listener != null || _logger == null) return;
            try { _listener = new GcPauseListener(); }
            catch (Exception ex)
            {
                _listener = null;
                _logger.Msg("Perf: GC listener unavailable, gcPauseMsPerFrame will read 0 (" + ex.GetType().Name + ")");
            }
        }

        private sealed class GcPauseListener : EventListener
        {
            public long PauseTicks;
            public int Collections;
            private long _suspendStart;

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "Microsoft-Windows-DotNETRuntime")
                    EnableEvents(source, EventLevel.Informational, (EventKeywords)0x1L /* GC */);
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventArgs)
            {
                // The runtime names its events with their version, as GCSuspendEEBegin_V1.
                switch (eventArgs.EventName?.Split("_V")[0])
                {
                    case "GCSuspendEEBegin":
                        Collections++;
                        _suspendStart = Stopwatch.GetTimestamp();
                        break;
                    case "GCRestartEEEnd":
                        // A zero _suspendStart means no suspension is open, so a restart event
                        // without a matching begin adds nothing.
                        if (_suspendStart != 0) { PauseTicks += Stopwatch.GetTimestamp() - _suspendStart; _suspendStart = 0; }
                        break;
                }
            }
        }
    }
}
