/*
 * Geometry and timing rules for placing boss copies away from their spawner. Candidates come from
 * a seeded ring, are filtered by distance, kill floor and spacing from copies already placed, and
 * the usable spot farthest from the others is picked by maximin. A redirect is armed for a short
 * frame window and expires once the expected number of moves has been seen or the window has
 * passed.
 */
using UnityEngine;
using HarmonyLib;
using Actors.Enemies;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
namespace MegabonkLevels;
public static class BossSpawnRedirect
{
    public const int ArmWindowFrames = 2;
    public static bool ShouldArm(bool customLevelActive, bool fromScratch, bool redirectRequested) =>
        customLevelActive && (!fromScratch || redirectRequested);
    public const float MinDistanceFromSpawner = 35f;
    public const float MaxDistanceFromSpawner = 68f;
    public const float MinSpacingBetweenCopies = 20f;
    public const float KillFloorMargin = 5f;
    public const float BoxFloorBelowSpawner = 2f;
    public const float BoxRoofAboveSpawner = 10f;
    /// <summary>
    /// The box is a vertical cylinder of radius MinDistanceFromSpawner around the spawner, reaching
    /// from 2 below to 10 above its Y.
    /// </summary>
    public static bool IsInsideBossBox(Vec3 pos, Vec3 spawner) =>
        XzDistance(pos,spawner) < MinDistanceFromSpawner
        && pos.Y >= spawner.Y - BoxFloorBelowSpawner && pos.Y <= spawner.Y + BoxRoofAboveSpawner;
    /// <summary>
    /// One move for the boss plus one per boss curse, never fewer than one: 2 curses give 3, and -5
    /// gives 1.
    /// </summary>
    public static int ExpectedMoves(int bossCurses) => Math.Max(1, 1 + bossCurses);
    public static bool ShouldConsume(int? armedFrame, int frame, int windowFrames=ArmWindowFrames)
    {
        // With start 100 and a window of 2, frames 100 to 102 consume, and frame 103 makes
        // ShouldExpire true.
        return armedFrame is int start && frame >= start && frame <= start+windowFrames;
    }
    public static bool ShouldExpire(int? armedFrame, int expectedMoves, int moveCount, int frame, int windowFrames=ArmWindowFrames)
    {
        return armedFrame is int start && (moveCount >= expectedMoves || frame > start+windowFrames);
    }
    // Random points in a ring around the spawner's XZ plane, seeded so it's reproducible.
    public static List<Vec3> CandidateRing(Vec3 spawner, int seed, int count)
    {
        System.Random random = new(seed);
        List<Vec3> candidates = new(count);
        for (int i = 0; i < count; i++)
        {
            float angle = (float)(random.NextDouble()*2*Math.PI);
            float radius = MinDistanceFromSpawner + (float)(random.NextDouble()*(MaxDistanceFromSpawner-MinDistanceFromSpawner));
            candidates.Add(new Vec3(spawner.X+MathF.Cos(angle)*radius, spawner.Y, spawner.Z+MathF.Sin(angle)*radius));
        }
        return candidates;
    }
    public static bool SpotUsable(Vec3 floorPoint, Vec3 spawner, float killFloorY, IReadOnlyList<Vec3> taken)
    {
        if (XzDistance(floorPoint, spawner) < MinDistanceFromSpawner) return false;
        if (floorPoint.Y < killFloorY+KillFloorMargin) return false;
        foreach (Vec3 other in taken)
            if (XzDistance(floorPoint, other) < MinSpacingBetweenCopies) return false;
        return true;
    }
    public static bool PickSpot(IReadOnlyList<Vec3> usable, IReadOnlyList<Vec3> taken, out Vec3 spot) =>
        Maximin.Pick(usable, taken, XzDistance, out spot);
    // Y is the floor hit, corrected by the one offset the game applied beyond the request.
    public static Vec3 FloorPlacement(Vec3 floorPoint, Vec3 requestedPosition, Vec3 actualPosition) =>
        new(floorPoint.X, floorPoint.Y+actualPosition.Y-requestedPosition.Y, floorPoint.Z);
    public static float XzDistance(Vec3 a, Vec3 b) { float dx=a.X-b.X, dz=a.Z-b.Z; return MathF.Sqrt(dx*dx+dz*dz); }
}
