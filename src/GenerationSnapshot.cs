namespace MegabonkLevels;

/// <summary>
/// Egy végleges generálás rögzített képe.
/// </summary>
public readonly record struct GenerationSnapshot(
    int MapSeed,
    int DebugSeed,
    string MapName,
    int MapType,
    int TileCount,
    int FlatTileCount,
    int FillTileCount,
    int NodeCount,
    string Hash,
    int ObjectCount,
    string ObjectsHash);
