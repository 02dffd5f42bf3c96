namespace MegabonkLevels;

using System.Text.Json.Nodes;

/// <summary>
/// Upgrades a level document, one schema version at a time, until it reaches the version this build writes.
/// </summary>
public static class SchemaMigrator
{
    /// <summary>
    /// Runs every registered step from the document's version up to <paramref name="targetVersion"/>.
    /// </summary>
    public static JsonObject Migrate(JsonObject document, int targetVersion, IReadOnlyDictionary<int, MigrationStep> steps)
    {
        // The document is mutated in place by the steps; the caller's object is the one returned
        // when steps modify it.
        var current = document;
        var version = (int)current["schemaVersion"]!;

        // Each step must raise schemaVersion, or this loop never ends; a document already at or
        // past the target passes through unchanged.
        while (version < targetVersion)
        {
            if (!steps.TryGetValue(version, out var step))
            {
                throw new InvalidOperationException($"No migration step registered for schemaVersion {version}");
            }

            current = step(current);
            // The version is re-read from the step's output, so a step may skip ahead more than
            // one version.
            version = (int)current["schemaVersion"]!;
        }

        return current;
    }
}
