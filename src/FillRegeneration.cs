using System.Reflection;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
///     Makes the generated side wall and fill pieces agree with the floor after cells
///     change. FillHole and FillEdge are reached on ProceduralTileGeneration by reflection.
/// </summary>
public static class FillRegeneration
{
    // Removes pieces lying along the cleanup edges, runs FillHole both ways across
    // every occupied pair around the touched cells, then closes each hole edge with
    // FillEdge at an offset sized against the lowest tile present.
    public static void Regenerate(ProceduralTileGeneration tileGen, float tileWidth,
        IEnumerable<(int x, int z)> touched, ModLogger logger, bool includeExterior = false)
    {
        // Both methods are found by name, and a lookup that fails gives null, so this step is
        // skipped as a whole instead of throwing on every edge.
        if (FillHole == null || FillEdge == null)
        {
            logger.Warning("FillRegeneration: FillHole or FillEdge not found; wall and fill pieces left as they were");
            return;
        }

        var grid = tileGen.proceduralTiles;

        bool IsOccupied(int x, int z)
        {
            return IsInGrid(x, z) && grid[x][z] != null;
        }

        bool IsInGrid(int x, int z)
        {
            // Rows can be null or differ in length, so z is checked against its own row.
            return x >= 0 && x < grid.Length && grid[x] != null && z >= 0 && z < grid[x].Length;
        }

        var touchedList = touched.ToList();

        var wallEdges = FillEdgePlan.EdgesAround(touchedList, IsOccupied);

        // includeExterior sweeps the whole exposed outline of the touched cells instead
        // of only the edges between an occupied and an empty in-grid cell.
        IReadOnlyList<CellEdge> holeEdges = includeExterior
            ? FillEdgePlan.ExposedEdges(touchedList, IsOccupied)
            : FillEdgePlan.EdgesAroundRemovals(touchedList, IsOccupied, IsInGrid);
        var cleanupEdges = FillEdgePlan.CleanupEdges(touchedList, IsOccupied, IsInGrid);

        // Removal comes first so that the pieces FillHole and FillEdge create next are never swept
        // up, and the created count below is a plain before/after difference.
        var removedPieces = RemoveStalePieces(tileGen, tileWidth, cleanupEdges);

        var piecesBefore = tileGen.fillTiles.Count;
        foreach (var edge in wallEdges)
        {
            // FillHole is run in both directions, so each side of the pair gets its own pieces.
            Build(tileGen, new Vector2Int(edge.Ax, edge.Az), new Vector2Int(edge.Bx, edge.Bz), logger);
            Build(tileGen, new Vector2Int(edge.Bx, edge.Bz), new Vector2Int(edge.Ax, edge.Az), logger);
        }

        // Hole walls are sized against the lowest tile present in the whole grid,
        // not only the touched set.
        var minimumHeight = int.MaxValue;
        for (var x = 0; x < grid.Length; x++)
        {
            // A null row gives a null length, and the comparison is then false, which skips that
            // row.
            for (var z = 0; z < grid[x]?.Length; z++)
            {
                if (grid[x][z] != null)
                {
                    minimumHeight = Math.Min(minimumHeight, grid[x][z].posY);
                }
            }
        }

        foreach (var edge in holeEdges)
        {
            var a = new Vector2Int(edge.Ax, edge.Az);
            var b = new Vector2Int(edge.Bx, edge.Bz);
            // Every hole edge has exactly one occupied side, and the wall is built from that cell
            // facing the empty one.
            var floor = IsOccupied(edge.Ax, edge.Az) ? a : b;
            var away = floor == a ? b : a;
            var offset = FillEdgePlan.HoleWallOffset(minimumHeight, grid[floor.x][floor.y].posY);
            try
            {
                // Arguments go in the order (cell, offset, true, direction, false), and the
                // direction is a unit step such as (1,0).
                FillEdge.Invoke(tileGen, new object[] { floor, offset, true, away - floor, false });
            }
            catch (Exception ex)
            {
                // Reflection wraps the method's own exception, so its inner message is the useful
                // one.
                logger.Warning($"FillRegeneration: FillEdge({floor}, {offset}, {away - floor}) failed: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        logger.Msg($"FillRegeneration: {wallEdges.Count} edge(s), {holeEdges.Count} hole edge(s), removed {removedPieces} stale piece(s), created {tileGen.fillTiles.Count - piecesBefore}");
    }

    // Removes every fill piece lying along one of the given edges; pieces off every
    // edge line are left alone.
    private static int RemoveStalePieces(
        ProceduralTileGeneration tileGen, float tileWidth, IReadOnlyList<CellEdge> edges)
    {
        // Edge midpoints are measured from the world position of cell (0,0), which assumes cells
        // are spaced tileWidth apart along x and z.
        var atZero = tileGen.TilePositionToWorldPosition(Vector2Int.zero);

        // List, not HashSet: PooledObject's equality by mapping address is unreliable
        // and GameObject defines no identity-based comparer; fillTiles holds each once.
        var stale = new List<GameObject>();
        for (var i = 0; i < tileGen.fillTiles.Count; i++)
        {
            var piece = tileGen.fillTiles[i];
            if (piece == null)
            {
                continue;
            }

            var p = piece.transform.position;
            foreach (var edge in edges)
            {
                // The midpoint sits between the two cell centres: cells 3 and 4 with width 2 give
                // atZero + 7.
                var midX = atZero.x + (edge.Ax + edge.Bx) * tileWidth / 2f;
                var midZ = atZero.z + (edge.Az + edge.Bz) * tileWidth / 2f;
                var alongX = edge.Az != edge.Bz; // cells differ in z: the shared edge runs along x

                if (FillEdgePlan.LiesOnEdge(midX, midZ, alongX, tileWidth / 2f, p.x, p.z))
                {
                    stale.Add(piece);
                    break;
                }
            }
        }

        // Removal runs after the scan so that fillTiles is not changed while it is being indexed.
        foreach (var piece in stale)
        {
            tileGen.fillTiles.Remove(piece);
            // The piece is deactivated at once, because Destroy only takes effect at the end of
            // the frame.
            piece.SetActive(false);
            UnityEngine.Object.Destroy(piece);
        }

        return stale.Count;
    }

    private static void Build(ProceduralTileGeneration tileGen, Vector2Int from, Vector2Int to, ModLogger logger)
    {
        try
        {
            FillHole.Invoke(tileGen, new object[] { from, to });
        }
        catch (Exception ex)
        {
            logger.Warning($"FillRegeneration: FillHole({from}, {to}) failed: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    private static readonly MethodInfo FillHole =
        typeof(ProceduralTileGeneration).GetMethod("FillHole", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly MethodInfo FillEdge = typeof(ProceduralTileGeneration)
        .GetMethod("FillEdge", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
}
