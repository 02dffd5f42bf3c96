/*
 * Decides which generated interactables may be relocated and supplies the selection and
 * reachability helpers used when moving them. All of it is plain logic over the level settings,
 * the edit list and sampled cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MegabonkLevels;
public static class InteractableRandomization
{
    public static bool Enabled(LevelFile level)
        => level.RandomizeShadyGuy || level.RandomizeChests || level.RandomizeMoai;
    /// <summary>
    /// Gives the local axis that should point up when placing each kind: Y for ShadyGuy, Z for
    /// Chest and Moai. Any other value throws.
    /// </summary>
    public static Vector3Data LocalUp(RandomizedInteractableKind kind) => kind switch
    { RandomizedInteractableKind.ShadyGuy => new(0,1,0), RandomizedInteractableKind.Chest => new(0,0,1), RandomizedInteractableKind.Moai => new(0,0,1), _ => throw new ArgumentOutOfRangeException(nameof(kind)) };
    public static bool ShouldMove(LevelFile level, RandomizedInteractableKind kind, string genId, IReadOnlyList<EditOp> edits)
    {
        var enabled = kind switch { RandomizedInteractableKind.ShadyGuy => level.RandomizeShadyGuy, RandomizedInteractableKind.Chest => level.RandomizeChests, RandomizedInteractableKind.Moai => level.RandomizeMoai, _ => false };
        // An object whose gen: id is already moved or removed by a level edit stays where the
        // edits put it.
        return enabled && !edits.Any(op => op.Target == $"gen:{genId}" && op.OpType is "object.move" or "object.remove");
    }
    /// <summary>
    /// Draws without replacement: next(count) must return an index in [0, count), and at most
    /// budget candidates are tested. Returns false with chosen at its default when the candidates
    /// or the budget run out.
    /// </summary>
    public static bool TryChoose<T>(IReadOnlyList<T> candidates, Func<int,int> next, Func<T,bool> valid, int budget, out T chosen)
    {
        var remaining = candidates.ToList();
        for (int i = 0; i < budget && remaining.Count > 0; i++)
        {
            var index = next(remaining.Count);
            var candidate = remaining[index];
            remaining.RemoveAt(index);
            if (valid(candidate)) { chosen = candidate; return true; }
        }
        chosen = default!;
        return false;
    }

    // Cells sampled on the generated floor that the start can walk to through
    // sampled neighbors which `clear` approves.
    // Breadth-first, so the result is stable regardless of candidate order.
    public static IReadOnlySet<(int X, int Z)> ReachableSamples<T>(
        IReadOnlyDictionary<(int X, int Z), T> samples, (int X, int Z) start, Func<T, T, bool> clear)
    {
        var reached = new HashSet<(int X, int Z)>();
        if (!samples.ContainsKey(start)) return reached;
        reached.Add(start);
        var queue = new Queue<(int X, int Z)>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            foreach (var next in new[]
            {
                (cell.X + 1, cell.Z), (cell.X - 1, cell.Z), (cell.X, cell.Z + 1), (cell.X, cell.Z - 1)
            })
            {
                if (reached.Contains(next) || !samples.ContainsKey(next)) continue;
                // clear receives the current cell's sample and the neighbor's, so a step can be
                // refused by direction. A start that is not itself sampled yields an empty set.
                if (!clear(samples[cell], samples[next])) continue;
                reached.Add(next);
                queue.Enqueue(next);
            }
        }
        return reached;
    }
}
