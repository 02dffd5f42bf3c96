namespace MegabonkLevels;

/// <summary>
/// Pure edge planning over grid coordinates; every list it returns holds each edge once, ordered by
/// (Ax, Az, Bx, Bz), so FillRegeneration works in a repeatable order.
/// </summary>
public static class FillEdgePlan
{
    /// <summary>
    ///     Cleanup edges whose floor-presence differs between the two cells, with both
    ///     cells inside the grid: floor openings where a wall belongs.
    /// </summary>
    public static IReadOnlyList<CellEdge> EdgesAroundRemovals(
        IEnumerable<(int x, int z)> touched,
        Func<int, int, bool> isOccupied,
        Func<int, int, bool> isInGrid)
    {
        // The in-grid checks drop the border edges that CleanupEdges keeps for empty cells, so
        // only openings between two grid cells get a hole wall.
        return CleanupEdges(touched, isOccupied, isInGrid)
            .Where(e => isInGrid(e.Ax, e.Az)
                        && isInGrid(e.Bx, e.Bz)
                        && isOccupied(e.Ax, e.Az) != isOccupied(e.Bx, e.Bz))
            .ToList();
    }

    /// <summary>
    ///     Every edge around the in-grid touched cells, except those leading from an
    ///     occupied cell out of the grid. Used for cleanup; pair edges come from
    ///     <see cref="EdgesAround" />.
    /// </summary>
    public static IReadOnlyList<CellEdge> CleanupEdges(
        IEnumerable<(int x, int z)> touched,
        Func<int, int, bool> isOccupied, Func<int, int, bool> isInGrid)
    {
        var edges = new HashSet<CellEdge>();
        foreach (var (x, z) in touched.Distinct().Where(p => isInGrid(p.x, p.z)))
        {
            foreach (var (dx, dz) in Neighbours)
            {
                var nx = x + dx;
                var nz = z + dz;
                // Only an occupied cell skips an out-of-grid neighbour; an empty touched cell at
                // the border still keeps that edge, so a piece left on the outer line beside a
                // removed tile is cleaned up.
                if (isOccupied(x, z) && !isInGrid(nx, nz))
                {
                    continue; // past the grid: the outer wall already has its pieces
                }

                // Tuple comparison orders by x, then z, so (2,5)-(1,5) and (1,5)-(2,5) both become
                // (1,5,2,5) and the set keeps one copy.
                edges.Add((x, z).CompareTo((nx, nz)) < 0 ? new(x, z, nx, nz) : new(nx, nz, x, z));
            }
        }

        return edges.OrderBy(e => (e.Ax, e.Az, e.Bx, e.Bz)).ToList();
    }

    /// <summary>
    ///     FillEdge offset for a hole wall beside a tile at <paramref name="tileHeight" />,
    ///     measured against the lowest tile height present.
    /// </summary>
    public static int HoleWallOffset(int minimumHeight, int tileHeight)
    {
        // One below the lowest floor, relative to this tile: with minimum 2 and tile 5 this gives
        // -4, and a tile at the minimum gives -1.
        return minimumHeight - 1 - tileHeight;
    }

    /// <summary>
    ///     The outline of the given cells: edges between an occupied cell and an
    ///     unoccupied neighbour, with no grid checks.
    /// </summary>
    public static IReadOnlyList<CellEdge> ExposedEdges(
        IEnumerable<(int x, int z)> cells, Func<int, int, bool> isOccupied)
    {
        var edges = new HashSet<CellEdge>();
        foreach (var (x, z) in cells.Distinct().Where(p => isOccupied(p.x, p.z)))
        {
            foreach (var (dx, dz) in Neighbours)
            {
                var near = (x: x + dx, z: z + dz);
                // Out-of-grid neighbours count as unoccupied through the caller's predicate, so
                // the outline includes the grid border.
                if (isOccupied(near.x, near.z))
                {
                    continue;
                }

                edges.Add((x, z).CompareTo(near) < 0 ? new(x, z, near.x, near.z) : new(near.x, near.z, x, z));
            }
        }

        return edges.OrderBy(e => (e.Ax, e.Az, e.Bx, e.Bz)).ToList();
    }

    /// <summary>
    ///     Every edge between an occupied touched cell and an occupied neighbour,
    ///     canonicalized and sorted.
    /// </summary>
    public static IReadOnlyList<CellEdge> EdgesAround(
        IEnumerable<(int x, int z)> touched, Func<int, int, bool> isOccupied)
    {
        // SortedSet both removes duplicates and keeps the order that the other plans get from
        // OrderBy.
        var edges = new SortedSet<CellEdge>(Comparer<CellEdge>.Create((a, b) =>
            (a.Ax, a.Az, a.Bx, a.Bz).CompareTo((b.Ax, b.Az, b.Bx, b.Bz))));
        foreach (var (x, z) in touched.Distinct())
        {
            if (!isOccupied(x, z))
            {
                continue;
            }

            foreach (var (dx, dz) in Neighbours)
            {
                var near = (x: x + dx, z: z + dz);
                if (!isOccupied(near.x, near.z))
                {
                    continue;
                }

                edges.Add((x, z).CompareTo(near) < 0 ? new(x, z, near.x, near.z) : new(near.x, near.z, x, z));
            }
        }

        return edges.ToList();
    }

    /// <summary>
    ///     True when point (px, pz) lies along an edge line centred at (mx, mz) with the
    ///     given half-length along its axis: within a thin slab across the line and
    ///     within the edge's span along it. Height is not considered.
    /// </summary>
    public static bool LiesOnEdge(float mx, float mz, bool alongX, float halfLength, float px, float pz)
    {
        var (across, along) = alongX ? (mz - pz, mx - px) : (mx - px, mz - pz);
        // The half-unit tolerance widens the span as well, so a piece just past an edge end still
        // matches; with halfLength 2 the accepted run is 2.5 each way.
        return Math.Abs(across) <= LineTolerance && Math.Abs(along) <= halfLength + LineTolerance;
    }

    private const float LineTolerance = 0.5f;

    private static readonly (int dx, int dz)[] Neighbours = { (-1, 0), (1, 0), (0, -1), (0, 1) };
}
