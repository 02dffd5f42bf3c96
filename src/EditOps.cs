namespace MegabonkLevels
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>Validation for edit-operation arguments, shared by the DTO constructors.</summary>
    internal static class EditOpValidation
    {
        public static void RequireNonNegative(int value, string paramName)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, value, paramName + " must not be negative.");
            }
        }

        public static void RequireNonBlankCatalogId(string catalogId)
        {
            // Parse is called only for its validation; the parsed value is discarded.
            CatalogId.Parse(catalogId);
        }

        public static void RequirePositiveScale(Vector3Data scale)
        {
            // Zero fails as well as negatives, so a scale of (1, 0, 1) is rejected.
            if (scale.X <= 0f || scale.Y <= 0f || scale.Z <= 0f)
            {
                throw new ArgumentException($"scale components must all be positive, got ({scale.X}, {scale.Y}, {scale.Z}).",
                    nameof(scale));
            }
        }
    }

    /// <summary>Shared JSON options for the edit-op wire DTOs: camelCase.</summary>
    internal static class EditOpJson
    {
        /// <summary>
        /// One shared instance so every wire DTO uses identical camelCase property names, e.g.
        /// PlacementId as "placementId".
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
    }

    /// <summary>
    /// A world-unit vector on the wire for positions, rotations, and scale.
    /// </summary>
    public readonly record struct Vector3Data(float X, float Y, float Z);

    /// <summary>Optional position/rotation/scale override carried by placements and transforms.</summary>
    public readonly record struct TransformData(Vector3Data Position, Vector3Data Rotation, Vector3Data Scale);
}
