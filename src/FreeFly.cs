namespace MegabonkLevels;

/// <summary>
///     One frame of free-fly input: movement axes are -1..1, look is this frame's
///     mouse delta, Fast engages the speed multiplier. Pure data like
///     <see cref="CameraPose" />, so the Unity layer only has to sample devices.
/// </summary>
public readonly record struct FreeFlyInput(
    float Forward = 0f,
    float Right = 0f,
    float Up = 0f,
    float MouseDx = 0f,
    float MouseDy = 0f,
    bool Fast = false);

/// <summary>
///     Free-fly tunables. Angles are in degrees.
/// </summary>
public readonly record struct FreeFlySettings(
    float MoveSpeed,
    float FastMultiplier,
    float LookDegreesPerUnit);

/// <summary>
///     The editor's free camera: mouse look with pitch clamped short of straight
///     up or down, and flight along the look direction.
/// </summary>
public static class FreeFlyCamera
{
    // Just shy of straight down/up so the look vector and world-up never
    // become parallel.
    private const float MaxPitchDegrees = 89f;
    /// <summary>
    /// This is π/180.
    /// </summary>
    private const float DegreesToRadians = 0.017453292f;

    public const float OverviewPitchDegrees = 40f;

    private const float OverviewHeight = 60f;

    /// <summary>
    ///     An overview pose looking at the target from <see cref="OverviewHeight" />
    ///     above it, pitched <see cref="OverviewPitchDegrees" /> downward with yaw 180:
    ///     the camera sits OverviewHeight / tan(pitch) toward +z so its look ray
    ///     meets the target.
    /// </summary>
    public static CameraPose OverviewPose(float targetX, float targetY, float targetZ)
    {
        // tan 40° ≈ 0.839, so the camera sits about 71.5 units toward +z from a height of 60.
        var horizontalOffset = OverviewHeight / MathF.Tan(OverviewPitchDegrees * DegreesToRadians);
        return new CameraPose(targetX, targetY + OverviewHeight,
            targetZ + horizontalOffset, OverviewPitchDegrees, 180f, 0f);
    }

    /// <summary>
    ///     Advances the pose by one frame. Looking does not translate; moving
    ///     flies along the current look direction.
    /// </summary>
    public static CameraPose Step(CameraPose pose, FreeFlyInput input,
        float deltaSeconds, FreeFlySettings settings)
    {
        // Mouse up (positive dy) lowers the pitch, which looks up.
        var pitch = Math.Clamp(pose.Rx - input.MouseDy * settings.LookDegreesPerUnit,
            -MaxPitchDegrees, MaxPitchDegrees);
        var yaw = WrapDegrees(pose.Ry + input.MouseDx * settings.LookDegreesPerUnit);

        var pitchRad = pitch * DegreesToRadians;
        var yawRad = yaw * DegreesToRadians;
        var (sinYaw, cosYaw) = MathF.SinCos(yawRad);
        var (sinPitch, cosPitch) = MathF.SinCos(pitchRad);

        // Unity's convention: yaw 0 looks down +z, yaw 90 looks +x, pitch positive looks down.
        var forward = (cosPitch * sinYaw, -sinPitch, cosPitch * cosYaw);
        // This is horizontal and at right angles to forward whatever the pitch, so strafing never
        // changes height.
        var right = (cosYaw, 0f, -sinYaw);

        var moveX = forward.Item1 * input.Forward + right.Item1 * input.Right;
        var moveY = forward.Item2 * input.Forward + input.Up;
        var moveZ = forward.Item3 * input.Forward + right.Item3 * input.Right;

        var length = MathF.Sqrt(moveX * moveX + moveY * moveY + moveZ * moveZ);
        // Diagonal input is brought back to unit length, but smaller inputs keep their size, so
        // analogue input below 1 still moves slower.
        if (length > 1f)
        {
            moveX /= length;
            moveY /= length;
            moveZ /= length;
        }

        var speed = settings.MoveSpeed * (input.Fast ? settings.FastMultiplier : 1f);
        var step = speed * deltaSeconds;

        return pose with
        {
            X = pose.X + moveX * step,
            Y = pose.Y + moveY * step,
            Z = pose.Z + moveZ * step,
            Rx = pitch,
            Ry = yaw,
        };
    }

    private static float WrapDegrees(float degrees)
    {
        var wrapped = degrees % 360f;
        // C# % keeps the sign of its operand, so -30 becomes 330 and yaw stays in [0, 360).
        return wrapped < 0f ? wrapped + 360f : wrapped;
    }
}
