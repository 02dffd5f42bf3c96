/*
 * Install only stores the logger. The Harmony postfix edits the chunk's position list in place
 * after GenerateGrassForChunk fills it: each blade's X/Z is mapped to a map cell, and the blade is
 * removed when a ground zone gives that cell a material.
 */
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Átfestett talaj fölött nincs fű: a GenerateGrassForChunk postfix a chunk
/// előre kiszámolt pozíciólistájából eltávolítja azokat a fűszálakat, amelyek
/// átfestett talajzónába esnek. Csak aktív egyedi pályán fut.
/// </summary>
public static class GrassMask
{
    private static ModLogger? _logger;
    /// <summary>
    /// Set on the first chunk that loses blades, so only one log line is ever written.
    /// </summary>
    private static bool _loggedFirst;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    [HarmonyPatch(typeof(GrassChunkManager), "GenerateGrassForChunk")]
    private static class DropGrassOnRepaintedGround
    {
        private static void Postfix(
            GrassChunkManager __instance,
            Vector2Int chunkCoord)
        {
            if (!CustomLevelState.IsActive)
            {
                return;
            }

            var zones = LiveEditPatch.CurrentSettings.GroundZones;
            var size = LiveEditPatch.TileGen?.currentMapParameters?.size ?? 0;
            // A size of zero, which the fallback gives when the generator or its parameters are
            // missing, skips the chunk instead of mapping positions onto an empty grid.
            if (zones == null || zones.Count == 0 || size == 0)
            {
                return;
            }

            var dict = __instance.precomputedGrassPositions;
            if (dict == null
                || !dict.TryGetValue(chunkCoord, out var list)
                || list == null)
            {
                return;
            }

            var dropped = 0;
            // Iterating backwards keeps the indices still to be visited valid after each RemoveAt.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var pos = list[i].position;
                var (cellX, cellZ) = LavaZones.CellOf(size, size, pos.x, pos.z);
                if (GroundZones.MaterialAt(zones, cellX, cellZ) != null)
                {
                    list.RemoveAt(i);
                    dropped++;
                }
            }

            if (!_loggedFirst && dropped > 0)
            {
                _loggedFirst = true;
                _logger?.Msg(
                    $"GrassMask: dropped {dropped} blades on repainted ground "
                    + $"in chunk {chunkCoord}");
            }
        }
    }
}
