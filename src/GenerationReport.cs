namespace MegabonkLevels;

/// <summary>
/// Az A_GenerationComplete log-sor formátuma; a hook (GenerationPatch)
/// ezzel írja ki a pillanatképet.
/// </summary>
public static class GenerationReport
{
    /// <summary>
    /// Missing values arrive as -1 or an empty name, so the line always has every field and runs
    /// stay comparable by text diff.
    /// </summary>
    public static string Format(GenerationSnapshot snapshot) =>
        $"A_GenerationComplete: map={snapshot.MapName} mapType={snapshot.MapType} " +
        $"mapSeed={snapshot.MapSeed} debugSeed={snapshot.DebugSeed} " +
        $"tiles={snapshot.TileCount} flatTiles={snapshot.FlatTileCount} " +
        $"fillTiles={snapshot.FillTileCount} nodes={snapshot.NodeCount} " +
        $"hash={snapshot.Hash} objects={snapshot.ObjectCount} objectsHash={snapshot.ObjectsHash}";
}
