using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>Result of a reachability check: which tiles a player can get to from the spawn, and which tiles they cannot.</summary>
public sealed class ReachabilityResult
{
    public IReadOnlySet<(int X, int Z)> Reachable { get; }
    public IReadOnlyList<(int X, int Z)> Unreachable { get; }

    internal ReachabilityResult(HashSet<(int, int)> reachable, IReadOnlyList<(int, int)> unreachable)
    {
        Reachable = reachable;
        Unreachable = unreachable;
    }

    public bool IsReachable((int X, int Z) tile) => Reachable.Contains(tile);
}

/// <summary>
/// Walks the level outward from the start tile. A step between two neighbouring tiles is possible
/// when the edges they share meet at the same height: a flat tile's edges all sit at its height, a
/// slope's high edge one above it and its low edge at it, and a slope's two other sides are not
/// walkable edges at all.
/// </summary>
public static class ReachabilityValidator
{
    static readonly (int X, int Z, SlopeDirection Side)[] Neighbors =
    {
        (0, 1, SlopeDirection.North),
        (0, -1, SlopeDirection.South),
        (1, 0, SlopeDirection.East),
        (-1, 0, SlopeDirection.West)
    };

    public static ReachabilityResult Validate(LevelState state, (int X, int Z) start)
    {
        // The start tile must exist, since every dequeued tile is read with a non-null assertion.
        if (state.GetTile(start.X, start.Z) is null)
        {
            throw new ArgumentException($"Start tile ({start.X}, {start.Z}) does not exist in this LevelState.", nameof(start));
        }

        // A tile is marked when queued, not when dequeued, so none is queued twice.
        var reachable = new HashSet<(int, int)> { start };
        var queue = new Queue<(int, int)>();
        queue.Enqueue(start);

        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            var current = state.GetTile(x, z)!.Value;

            foreach (var (dx, dz, side) in Neighbors)
            {
                var next = (x + dx, z + dz);
                if (reachable.Contains(next))
                {
                    continue;
                }
                var neighbor = state.GetTile(next.Item1, next.Item2);
                if (neighbor is null || !CanTraverse(current, neighbor.Value, side))
                {
                    continue;
                }
                reachable.Add(next);
                queue.Enqueue(next);
            }
        }

        // Taken from the level's tile keys, so it holds only tiles that exist.
        var unreachable = state.Tiles.Keys.Where(tile => !reachable.Contains(tile)).ToList();
        return new ReachabilityResult(reachable, unreachable);
    }

    static bool CanTraverse(TileState from, TileState to, SlopeDirection directionFromTo)
    {
        var fromEdge = EdgeHeight(from, directionFromTo);
        var toEdge = EdgeHeight(to, Opposite(directionFromTo));
        // A null edge, a slope's side, never joins anything; the neighbour's null is also ruled
        // out, as null never equals a height.
        return fromEdge is not null && fromEdge == toEdge;
    }

    /// <summary>
    /// Top surface height at the centre of the given side of a tile. Side matching the slope
    /// direction is the high edge, the opposite side is the low edge, every other side is not an edge.
    /// </summary>
    static int? EdgeHeight(TileState tile, SlopeDirection side)
    {
        if (tile.Slope == SlopeDirection.None)
        {
            return tile.Height;
        }
        if (side == tile.Slope)
        {
            // A tile of height 2 sloping north has its north edge at 3 and its south edge at 2.
            return tile.Height + 1;
        }
        if (side == Opposite(tile.Slope))
        {
            return tile.Height;
        }
        return null;
    }

    static SlopeDirection Opposite(SlopeDirection direction)
    {
        return direction switch
        {
            SlopeDirection.North => SlopeDirection.South,
            SlopeDirection.South => SlopeDirection.North,
            SlopeDirection.East => SlopeDirection.West,
            SlopeDirection.West => SlopeDirection.East,
            _ => throw new ArgumentException($"{nameof(direction)} must be a cardinal direction, got {direction}.", nameof(direction))
        };
    }
}
