using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Where falling off the level is fatal. The floor sits a margin below the lowest tile or terrain point, and
/// never closer than `CatchFloorClearance` above the lowest world collider trigger.
/// </summary>
public static class KillFloor
{
    /// <summary>
    /// How close a pivot must be to the floor before its collider is probed as well.
    /// </summary>
    public const float ColliderProbeMargin = 25f;

    /// <summary>
    /// Minimum height of the floor above the lowest world collider trigger.
    /// </summary>
    private const float CatchFloorClearance = 8f;

    /// <summary>
    /// Places the floor a margin below the lowest tile level. With levels {2, 5}, height 10, margin
    /// 40 and catch floor -100, the result is max(20 - 40, -92) = -20.
    /// </summary>
    public static float FloorY(
        IEnumerable<int> tileLevels,
        float tileHeight,
        float margin,
        float catchFloorY)
    {
        var levels = tileLevels.ToList();
        // No tiles means no floor; negative infinity leaves the watcher unarmed.
        if (levels.Count == 0) return float.NegativeInfinity;

        // Lifting the floor to clearance above the catch floor lets the floor kill before an actor
        // reaches the world collider trigger.
        return Math.Max(levels.Min() * tileHeight - margin, catchFloorY + CatchFloorClearance);
    }

    /// <summary>
    /// Below the lowest generated terrain point.
    /// </summary>
    public static float FloorYForTerrain(float lowestTerrainY, float margin, float catchFloorY)
    {
        // A non-finite low point means there is no terrain, and the watcher stays unarmed.
        if (!float.IsFinite(lowestTerrainY)) return float.NegativeInfinity;

        return Math.Max(lowestTerrainY - margin, catchFloorY + CatchFloorClearance);
    }

    /// <summary>
    /// An explicit kill floor from the level overrides the derived floor, still kept above the catch floor.
    /// </summary>
    public static float FloorYExplicit(float? killFloorY, float catchFloorY)
    {
        // Negative infinity here is the signal for no authored floor.
        if (!killFloorY.HasValue) return float.NegativeInfinity;

        return Math.Max(killFloorY.Value, catchFloorY + CatchFloorClearance);
    }


    /// <summary>
    /// This test is strict, so an actor exactly at the floor height is not killed.
    /// </summary>
    public static bool ShouldKill(float y, float floorY) => y < floorY;

    /// <summary>
    /// Only actors whose pivot is near the floor have their collider read.
    /// </summary>
    public static bool ShouldProbeCollider(float pivotY, float floorY)
        => pivotY - floorY <= ColliderProbeMargin;

    /// <summary>
    /// Takes the lower of pivot and collider bottom, so an actor whose collider hangs below the
    /// floor is caught even while its pivot is above it.
    /// </summary>
    public static float LowestPoint(float pivotY, float? colliderMinY)
        => colliderMinY.HasValue ? Math.Min(pivotY, colliderMinY.Value) : pivotY;
}
