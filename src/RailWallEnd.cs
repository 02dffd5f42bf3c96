using System;

namespace MegabonkLevels;

/// <summary>
/// The thresholds that end a grind short against a wall. Kept free of Unity so the tests can cover
/// them without loading the game; the run-time half is <see cref="RailWallEndPatch"/>.
/// </summary>
public static class RailWallEnd
{
    /// <summary>
    /// How far ahead of the player a wall is looked for.
    /// </summary>
    public const float DetachDistance = 5f;

    /// <summary>A wall is taller than it is wide: only surfaces whose normal is near horizontal count, so floors and ramps are left alone.</summary>
    public const float WallNormalMaxY = 0.3f;

    /// <summary>How squarely the player must be heading into the wall before the grind is ended. Cos of about 46 degrees.</summary>
    public const float FacingDotMin = 0.7f;

    /// <summary>Below this horizontal speed the player is not moving, so there is nothing to end.</summary>
    public const float MinSpeed = 2f;

    /// <summary>
    /// The most horizontal speed a wall dismount keeps.
    /// </summary>
    public const float MaxDismountSpeed = 6f;

    /// <summary>
    /// Upward speed a wall dismount gets.
    /// </summary>
    public const float DismountHop = 5f;

    /// <summary>
    /// Inclusive: exactly 2 counts as moving.
    /// </summary>
    public static bool IsMoving(float speed) => speed >= MinSpeed;

    /// <summary>
    /// The speed is capped, never raised: 10 becomes 6, 4 stays 4.
    /// </summary>
    public static float DismountSpeed(float speed) => Math.Min(MaxDismountSpeed, speed);

    /// <summary>Whether a surface counts as the wall for this check: near horizontal, and struck head on rather than grazed.</summary>
    public static bool IsWall(float normalY, float againstTravel) =>
        Math.Abs(normalY) <= WallNormalMaxY && againstTravel >= FacingDotMin;

    /// <summary>
    /// The wall ends the grind only when it is close <b>and</b> no other rail is near enough to take
    /// over.
    /// </summary>
    public static bool ShouldDetach(float wallDistance, bool handoffAvailable) =>
        wallDistance >= 0f && wallDistance <= DetachDistance && !handoffAvailable;
}
