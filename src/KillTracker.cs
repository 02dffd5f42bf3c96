using System;
using System.Collections.Generic;

namespace MegabonkLevels;

/// <summary>
/// Decides which enemies the floor watcher should kill. An id below the floor is killed once, then again each
/// time it is still there after the retry delay; ids no longer below the floor are forgotten.
/// </summary>
public sealed class KillTracker
{
    private readonly float _retryAfterSeconds;
    /// <summary>
    /// Holds the time of the last attempt and the attempt count per id, kept only while the id
    /// stays below the floor.
    /// </summary>
    private readonly Dictionary<uint, (float LastAttempt, int Tries)> _attempts = new();
    private readonly HashSet<uint> _seen = new();
    private readonly List<uint> _stale = new();

    public KillTracker(float retryAfterSeconds) => _retryAfterSeconds = retryAfterSeconds;

    public IReadOnlyList<(uint Id, int Attempt)> Select(
        IReadOnlyDictionary<uint, float> lowestById, float floorY, float now)
    {
        _seen.Clear();
        // A fresh list is returned each call, while the sets are reused between calls.
        var kills = new List<(uint, int)>();

        foreach (var (id, lowestY) in lowestById)
        {
            // Ids at or above the floor are left out of the seen set, so their history is dropped
            // below.
            if (!KillFloor.ShouldKill(lowestY, floorY)) continue;

            _seen.Add(id);
            if (!_attempts.TryGetValue(id, out var attempt))
            {
                _attempts[id] = (now, 1);
                kills.Add((id, 1));
            }
            else if (now - attempt.LastAttempt >= _retryAfterSeconds)
            {
                var tries = attempt.Tries + 1;
                _attempts[id] = (now, tries);
                kills.Add((id, tries));
            }
        }

        _stale.Clear();
        // Stale ids are collected first, because removing entries while enumerating the keys would
        // throw.
        foreach (var id in _attempts.Keys)
            if (!_seen.Contains(id)) _stale.Add(id);
        // An id that rises and then falls again starts back at attempt 1.
        foreach (var id in _stale) _attempts.Remove(id);

        return kills;
    }
}
