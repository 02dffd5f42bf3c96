namespace MegabonkLevels;

/// <summary>Labels a root-scene GameObject as a spawned object or as scenery.</summary>
public static class SceneRootCategory
{
    private const string CloneSuffix = "(Clone)";
    private const string ObjectPrefix = "object:";
    private const string SceneryPrefix = "scenery:";
    private const string FogOfWarSphereName = "FogOfWarSphere";

    /// <returns>A source category, or null for the fog-of-war sphere, which is left out.</returns>
    public static string? Of(string rootName)
    {
        // Exact ordinal match only; a cloned fog-of-war sphere would be counted as an object.
        if (rootName == FogOfWarSphereName)
        {
            return null;
        }

        // A name ending in "(Clone)" loses the suffix, for example "Chest(Clone)" becomes
        // "object:Chest"; every other name becomes "scenery:" plus the name unchanged.
        return rootName.EndsWith(CloneSuffix, StringComparison.Ordinal)
            ? ObjectPrefix + rootName[..^CloneSuffix.Length]
            : SceneryPrefix + rootName;
    }
}
