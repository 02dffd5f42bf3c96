/*
 * After each map generation, finds the MapGenerationController's procedural tile generator and
 * writes diagnostics to the mod log. It logs the grid's row count, its distinct row lengths and
 * the number of non-null cells. It then logs the map parameters and the distance between the first
 * pair of occupied tiles that sit at the same index in consecutive rows. Install must run before
 * generation for anything to be logged.
 */
using System;
using System.Linq;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Reports what the tile grid looks like from the game after each map generation.
/// </summary>
/// <remarks>
/// Logs the row lengths, the occupied cells, the map parameters and the measured distance
/// between two adjacent tiles. Subscribed to MapGenerationController.A_GenerationComplete,
/// which fires after each map generation.
/// </remarks>
public static class GridShapePatch
{
    public static void Install(ModLogger logger)
    {
        // The managed lambda is converted to the IL2CPP delegate type that the game's event
        // expects. Each Install call adds another handler, so two calls log every generation
        // twice.
        MapGenerationController.A_GenerationComplete +=
            (Il2CppSystem.Action)new Action(() =>
            {
                OnGenerationComplete(logger);
            });
    }

    private static void OnGenerationComplete(ModLogger logger)
    {
        var tileGen = UnityEngine.Object.FindObjectOfType<MapGenerationController>()?.proceduralTileGeneration;
        if (tileGen == null)
        {
            logger.Msg("GridShape: no ProceduralTileGeneration instance found");
            return;
        }

        LogGridShape(logger, tileGen);
        LogSpacing(logger, tileGen);
    }

    private static void LogGridShape(ModLogger logger, ProceduralTileGeneration tileGen)
    {
        var grid = tileGen.proceduralTiles;
        if (grid == null)
        {
            logger.Msg("GridShape: proceduralTiles is null");
            return;
        }

        // A null row is reported as length -1, and Distinct collapses repeats, so rows of lengths
        // 5, 5 and null print as "5,-1".
        var rowLengths = Enumerable.Range(0, grid.Length).Select(i => grid[i]?.Length ?? -1).ToArray();

        int occupied = 0;
        for (int z = 0; z < grid.Length; z++)
        {
            var row = grid[z];
            if (row == null) continue;
            for (int x = 0; x < row.Length; x++)
                if (row[x] != null) occupied++;
        }

        logger.Msg($"GridShape: proceduralTiles.Length={grid.Length} " +
                   $"rowLengths=[{string.Join(",", rowLengths.Distinct())}] occupiedCells={occupied}");
    }

    private static void LogSpacing(ModLogger logger, ProceduralTileGeneration tileGen)
    {
        // Without current parameters, fall back to the stage's own parameters.
        var mapParams = tileGen.currentMapParameters
                        ?? tileGen.currentStage?.mapParameters;
        if (mapParams == null)
        {
            logger.Msg("GridShape: could not resolve MapParameters");
            return;
        }

        logger.Msg($"GridShape: MapParameters size={mapParams.size} scale={mapParams.scale} " +
                   $"tileWidth={mapParams.tileWidth} tileHeight={mapParams.tileHeight} " +
                   $"scaledTileWidth={mapParams.scaledTileWidth} scaledTileHeight={mapParams.scaledTileHeight}");

        // If the grid is null, the measurement returns null, so the log reports no adjacent cells
        // instead of a null grid.
        var measured = MeasureAdjacentSpacing(tileGen.proceduralTiles);
        if (measured is null)
        {
            logger.Msg("GridShape: could not find two adjacent occupied cells to measure");
            return;
        }

        logger.Msg($"GridShape: measured adjacent-tile distance x={measured.Value.x:F4} z={measured.Value.z:F4}");
    }

    private static (float x, float z)? MeasureAdjacentSpacing(
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ProceduralTile>>? grid)
    {
        if (grid == null) return null;
        // Row z is paired with row z+1, so the loop stops one row early. Only the first qualifying
        // pair is measured, and it is assumed to stand for the whole grid.
        for (int z = 0; z < grid.Length - 1; z++)
        {
            var a = grid[z];
            var b = grid[z + 1];
            if (a == null || b == null) continue;
            // Ragged rows are compared only up to the shorter row's length, so indexing never runs
            // past either row.
            int len = Math.Min(a.Length, b.Length);
            for (int x = 0; x < len; x++)
            {
                var ta = a[x];
                var tb = b[x];
                if (ta == null || tb == null) continue;
                var pa = ta.transform.position;
                var pb = tb.transform.position;
                return (Math.Abs(pb.x - pa.x), Math.Abs(pb.z - pa.z));
            }
        }
        return null;
    }
}
