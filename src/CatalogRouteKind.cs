namespace MegabonkLevels;

/// <summary>
/// How the game's background load fills a catalog route - the traverse method a route
/// patch reads.
/// </summary>
public enum CatalogRouteKind
{
	/// <summary>
	/// Each member names a traverse method a route patch reads; renaming one breaks that link.
	/// </summary>
	RandomMapObject,

	FlatTilePrefab,

	SpecificTilePrefab,

	Shrine,

	RandomObjectOverride,

	Chest,

	ChestFree,

	Boombox,

	Rail,

	ChargeShrine,

	GreedShrine,
}
