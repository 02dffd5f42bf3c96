namespace MegabonkLevels;

/// <summary>
///     A grid edge shared by two cells, as indices into ProceduralTileGen.proceduralTiles:
///     (Ax, Az) and the (Bx, Bz) cell across it. Kept normalized (A < B) so an edge has one
///     identity no matter which side proposes it.
/// </summary>
public readonly record struct CellEdge(int Ax, int Az, int Bx, int Bz);
