namespace MegabonkLevels;

/// <summary>
/// Whether the map occupying the session can be edited as a map, not merely by
/// its objects.
/// </summary>
public readonly record struct EditorMapSupportResult(bool Supported, bool TileTools, string Reason);

/// <summary>
/// Decides from the live map's own mapType rather than from a name list.
/// </summary>
public static class EditorMapSupport
{
    /// <summary>The tile-based map type; the tile tools work on it.</summary>
    public const int TilesMapType = 0;

    /// <summary>The terrain map type; no tiles to place or erase.</summary>
    public const int ProceduralMeshMapType = 1;

    public static EditorMapSupportResult Check(string mapName, int mapType)
    {
        // Only the tile type gets tile tools. Terrain maps stay editable for objects, and any
        // other type is refused outright.
        return mapType switch
        {
            TilesMapType => new EditorMapSupportResult(true, true, ""),
            ProceduralMeshMapType => new EditorMapSupportResult(true, false,
                $"{mapName} is a terrain map (mapType={mapType}); the tile tools are disabled, objects can still be edited."),
            _ => new EditorMapSupportResult(false, false,
                $"{mapName} has an unknown map type (mapType={mapType}); the editor cannot edit it."),
        };
    }
}
