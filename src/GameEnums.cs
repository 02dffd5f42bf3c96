/*
 * Game-side enums for actors, boss pools, catalog namespaces, maps, randomized interactables, seed
 * forcing and pack lookup results.
 */
namespace MegabonkLevels;

public enum ActorKind
{
	Enemy,
	Elite,
	Miniboss,
	StageBoss,
	FinalBoss,
}

public enum BossPoolKind
{
	None,
	Boss,
	Miniboss,
}

public enum CatalogNamespace
{
	GameAsset,
	Bundle,
}

public enum EMap
{
	/// <summary>
	/// Values are explicit and not consecutive.
	/// </summary>
	None = 0,
	Forest = 1,
	Desert = 2,
	Graveyard = 8,
	Dungeon = 16,
	Hell = 64,
}

public enum RandomizedInteractableKind
{
	ShadyGuy,
	Chest,
	Moai,
}

public enum SeedForceMode
{
	Off,
	DebugSeed,
	MapSeedOnly,
	LevelSeed,
}

public enum PackResolution
{
	Found,
	PackMissing,
	AssetMissing,
}
