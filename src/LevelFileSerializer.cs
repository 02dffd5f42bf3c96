namespace MegabonkLevels;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Reads and writes the <see cref="LevelFile"/> document, with camelCase as the single source of the on-disk spelling.
/// </summary>
public static class LevelFileSerializer
{
    /// <summary>
    /// One shared options instance keeps reading and writing on the same camelCase spelling.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static readonly IReadOnlyDictionary<int, MigrationStep> ProductionSteps =
        new Dictionary<int, MigrationStep>
        {
            // v1 -> v2 added packs.
            [1] = document =>
            {
                // Each step sets its own target version; the migrator relies on this to advance.
                document["schemaVersion"] = 2;
                // A document that already carries packs keeps them rather than being reset.
                if (document["packs"] is null)
                {
                    document["packs"] = new JsonObject();
                }

                return document;
            },

            [2] = document =>
            {
                // Steps 2 and 3 only bump the version, so their documents need no reshaping.
                document["schemaVersion"] = 3;
                return document;
            },

            [3] = document =>
            {
                document["schemaVersion"] = 4;
                return document;
            },
        };

    public static string Serialize(LevelFile level) => JsonSerializer.Serialize(level, Options);

    /// <summary>
    /// Reads a level that is already at the current schema version.
    /// </summary>
    public static LevelFile Deserialize(string json)
    {
        // No migration here: a document below version 4 is read as is.
        return Finish(JsonSerializer.Deserialize<LevelFile>(json, Options)!);
    }

    /// <summary>
    /// Reads a level saved by any schema version this build still migrates: the document is carried up to the current schema version before
    /// validation.
    /// </summary>
    public static LevelFile DeserializeWithMigration(string json)
    {
        var document = JsonNode.Parse(json)!.AsObject();
        // The target 4 must match the highest registered step plus one, or loading stops with no
        // registered step.
        var current = SchemaMigrator.Migrate(document, LevelFile.CurrentSchemaVersion, ProductionSteps);

        return Finish(JsonSerializer.Deserialize<LevelFile>(current, Options)!);
    }

    private static LevelFile Finish(LevelFile level)
    {
        // Packs are filled in before validation so nothing downstream sees null.
        var finished = WithPacks(level);
        LevelFileValidator.Validate(finished);
        return finished;
    }

    // A schema 1 document has no packs field at all; the convention is an empty dictionary, not null.
    private static LevelFile WithPacks(LevelFile level)
        => level.Packs is null ? level with { Packs = new Dictionary<string, string>() } : level;
}
