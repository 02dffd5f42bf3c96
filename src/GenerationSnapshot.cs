namespace MegabonkLevels;

/// <summary>
/// Egy végleges generálás rögzített képe (DEV-0007).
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
