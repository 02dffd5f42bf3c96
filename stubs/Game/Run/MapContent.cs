// Stand-in for the game's map content assets: MapData (one map with its stages, shrines and
// random object overrides), StageData (a stage's MapParameters, random map objects, tile prefabs
// and description) and RandomMapObject (a group of prefabs the generator scatters).
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class MapData : ScriptableObject
{
    public MegabonkLevels.EMap eMap;
    public EMapType mapType;
    public string internalName;
    public string description;
    public Il2CppReferenceArray<StageData> stages;
    public GameObject[] shrines;
    public Il2CppReferenceArray<RandomMapObject> randomObjectsOverride;

    public MapData() { }
    public MapData(IntPtr ptr) : base(ptr) { }

    public string GetInternalName() => string.IsNullOrEmpty(internalName) ? name : internalName;
}

public class StageData : ScriptableObject
{
    public string description;
    public MapParameters mapParameters;
    public Il2CppReferenceArray<RandomMapObject> randomMapObjects;
    public StageTilePrefabs stageTilePrefabs;
    public MusicTrack music;
    public EEnemy bossEnemy;

    public StageData() { }
    public StageData(IntPtr ptr) : base(ptr) { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetDescription() => description ?? "";
}

// A group of prefabs; the generator places between minAmount and maxAmount of them.
public class RandomMapObject : Il2CppSystem.Object
{
    public GameObject[] prefabs;
    public int minAmount;
    public int maxAmount;

    public RandomMapObject() { }
    public RandomMapObject(IntPtr ptr) : base(ptr) { }
}

namespace Assets.Scripts.MapGeneration.ProceduralTiles
{
    // The generator's grid settings for one stage. Scaled sizes are tile sizes times scale; the
    // noise fields drive the seeded height field (tiles) or the terrain noise (terrain maps).
    public class MapParameters : Il2CppSystem.Object
    {
        public int size;
        public float scale = 1f;
        public int tileWidth;
        public float tileHeight;
        public int scaledTileWidth;
        public float scaledTileHeight;
        public int maxHeight;
        public float slopeChance;
        public float noiseScale;
        public int octaves;
        public float persistance;
        public float lacunarity;
        public float blend;
        public float blendStrength;
        public float heightMultiplier;

        public MapParameters() { }
        public MapParameters(IntPtr ptr) : base(ptr) { }
    }
}

namespace Assets.Scripts._Data.MapsAndStages
{
    // 0 = a tile map built by ProceduralTileGeneration, 1 = a terrain mesh built by MapGenerator.
    public enum EMapType
    {
        Tiles = 0,
        ProceduralMesh = 1,
    }

    public class StageTilePrefabs : Il2CppSystem.Object
    {
        public GameObject[] flatTilePrefabs;
        public GameObject[] mapSpecificTilesPrefabs;

        public StageTilePrefabs() { }
        public StageTilePrefabs(IntPtr ptr) : base(ptr) { }
    }
}
