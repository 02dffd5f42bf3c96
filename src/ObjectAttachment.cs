/*
 * Describes an object attached to an owner by its name, catalog id and owner-relative transform,
 * checked when constructed, and converts such transforms between owner-local and world space.
 * ToWorld scales the local position by the owner's scale, rotates it by the owner's rotation and
 * adds the owner's position. ToLocal undoes those steps in reverse order. Rotations compose as
 * quaternions, and the result keeps the given transform's scale unchanged.
 */
using System;
using System.Numerics;
using System.Text.Json.Serialization;

namespace MegabonkLevels;

public readonly record struct ObjectAttachmentSpec
{
    public string Name { get; }
    public string CatalogId { get; }
    public TransformData LocalTransform { get; }
    public bool Hidden { get; }

    [JsonConstructor]
    public ObjectAttachmentSpec(
        string Name,
        string CatalogId,
        TransformData LocalTransform,
        bool Hidden = false)
    {
        // A blank or whitespace name throws, and EditOpValidation checks the catalog id and the
        // scale. The JSON serializer uses this constructor, so deserialized attachments go through
        // the same checks.
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("An attachment must have a name.", nameof(Name));
        EditOpValidation.RequireNonBlankCatalogId(CatalogId);
        EditOpValidation.RequirePositiveScale(LocalTransform.Scale);
        this.Name = Name;
        this.CatalogId = CatalogId;
        this.LocalTransform = LocalTransform;
        this.Hidden = Hidden;
    }
}

public static class AttachmentTransform
{
    private const float Radians = MathF.PI / 180f;

    public static TransformData ToWorld(TransformData owner, TransformData local) =>
        new(
            Data(Vec(owner.Position) + Vector3.Transform(Vec(local.Position) * Vec(owner.Scale), Rotation(owner.Rotation))),
            Euler(Rotation(owner.Rotation) * Rotation(local.Rotation)),
            local.Scale);

    public static TransformData ToLocal(TransformData owner, TransformData world) =>
        new(
            Data(Vector3.Transform(Vec(world.Position) - Vec(owner.Position), Quaternion.Inverse(Rotation(owner.Rotation))) / Vec(owner.Scale)),
            Euler(Quaternion.Inverse(Rotation(owner.Rotation)) * Rotation(world.Rotation)),
            world.Scale);

    private static Quaternion Rotation(Vector3Data euler)
    {
        // The persisted triple is the one Unity Inspector uses: Z -> X -> Y.
        return Quaternion.CreateFromYawPitchRoll(euler.Y * Radians, euler.X * Radians, euler.Z * Radians);
    }

    private static Vector3Data Euler(Quaternion rotation)
    {
        var matrix = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(rotation));
        // Clamping stops rounding just past ±1 from making Asin return NaN.
        var pitch = MathF.Asin(Math.Clamp(-matrix.M32, -1f, 1f));
        // When X is near ±90 degrees, Y and Z can't be told apart, so Z is set to 0 and the whole
        // remaining turn goes into Y.
        if (MathF.Abs(MathF.Cos(pitch)) > 0.0001f)
            return new Vector3Data(pitch / Radians, MathF.Atan2(matrix.M31, matrix.M33) / Radians, MathF.Atan2(matrix.M12, matrix.M22) / Radians);
        return new Vector3Data(pitch / Radians, MathF.Atan2(-matrix.M13, matrix.M11) / Radians, 0f);
    }

    private static Vector3 Vec(Vector3Data value) => new(value.X, value.Y, value.Z);

    private static Vector3Data Data(Vector3 value) => new(value.X, value.Y, value.Z);
}
