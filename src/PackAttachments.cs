using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MegabonkLevels;

/// <summary>
/// Optional typed sibling to a pack map. It is read by mod code only; the bundle manifest
/// remains a shared plain Unity AssetBundleManifest that any runtime can enumerate.
/// </summary>
public static class PackAttachments
{
    public const string FileName = "attachments.json";

    /// <summary>Asset names and file format are exact; unspecified defaults are explicit zero values.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<ObjectAttachmentSpec>> Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The schema string must match exactly; any other version is rejected rather than read
            // in part.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.String
                || schema.GetString() != "pack-attachments/1"
                || !root.TryGetProperty("assets", out var assets)
                || assets.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("Expected pack-attachments/1 with an assets object.");
            }

            var result = new Dictionary<string, IReadOnlyList<ObjectAttachmentSpec>>(StringComparer.Ordinal);
            foreach (var asset in assets.EnumerateObject())
            {
                if (asset.Value.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException($"Attachments for '{asset.Name}' must be an array.");
                }
                // Deserializing through PlaceObject gives attachments the identical validation as a level op.
                var specs = JsonSerializer.Deserialize<ObjectAttachmentSpec[]>(asset.Value.GetRawText(), EditOpJson.Options);
                // The id, zero position and rotation, and unit scale are placeholders; only the
                // attachments validated by PlaceObject are kept.
                var metadata = new PlaceObject("bundle:pack/" + asset.Name, default, default, new Vector3Data(1, 1, 1), false, specs);
                // Raw JSON can repeat a property name, so a second entry for the same asset is an
                // error rather than an overwrite.
                if (!result.TryAdd(asset.Name, metadata.Attachments))
                {
                    throw new ArgumentException($"Duplicate attachment asset '{asset.Name}'.");
                }
            }
            return result;
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("Invalid pack attachment metadata.", nameof(json), exception);
        }
    }
}
