// Stand-in for the game's map generation: MapGenerationController (the generation sequence and
// its static events), ProceduralTileGeneration (a size x size tile grid from a seeded height
// field, with wall fill and one combined ground collider), ProceduralTile, MeshColliderCombiner,
// the spawning steps (GenerateTileObjects, SpawnInteractables, RandomObjectPlacer, all drawing
// from MyRandom), the terrain path (MapGenerator, Noise, MeshGenerator), the grass
// (GrassChunkManager) and the kill trigger under the map (WorldColliderTrigger).
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Game.Interactables;
using Assets.Scripts.Game.MapGen;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Managers;
using Assets.Scripts.MapGeneration.GeneratorComponents;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using Assets.Scripts.Structs;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Utility;
using System.Runtime.CompilerServices;

/// <summary>
/// Generates one stage over several frames: GenerateMap draws a random map seed, then builds either
/// a seeded tile grid (slopes, walls along drops and the edge, one combined ground collider) or a
/// noise terrain mesh. It gathers flat tiles or gentle terrain points as free spots and holds back
/// the one farthest from the spawn for the boss spawner. Tile objects, chests and rails, shrines
/// and the placer's groups then take spots in that order through TakeSpot, which removes each spot
/// it returns, so earlier steps get first pick. Portals, nav meshes and the completion event
/// follow, and the grass then fills a few chunks per frame.
/// </summary>
public class MapGenerationController : MonoBehaviour
{
    public static Il2CppSystem.Action A_PreGeneration;
    public static Il2CppSystem.Action A_GenerationComplete;
    public static int mapSeed;
    public static Vector3 tileSpawnPosition;

    public ProceduralTileGeneration proceduralTileGeneration;
    public MapGenerator proceduralMapMeshGenerator;
    public GrassRenderer grassRenderer;
    public SpawnInteractables interactablesSpawner;
    public RandomObjectPlacer randomObjectPlacer;
    public GenerateTileObjects RandomTileObjects;
    public GameObject spawnPortal;
    public GameObject spawnPlatform;
    public GameObject bossPortal;
    public GameObject bossPortalFinal;
    public GameObject graveyardBossPortal;
    public bool useDebugSeed;

    // Where spawned things may stand (flat tile tops or gentle terrain), drawn without repeats.
    internal readonly List<Vector3> freeSpots = new List<Vector3>();
    // The boss spawner's place, kept out of the free spots: the one farthest from the spawn.
    internal Vector3? bossSpot;
    internal MapData mapData;
    internal StageData stageData;

    public MapGenerationController() { }
    public MapGenerationController(IntPtr ptr) : base(ptr) { }

    // The generation of one stage, a step per frame where the game spreads it over frames.
    internal System.Collections.IEnumerator GenerateMap(MapData map, StageData stage)
    {
        mapData = map;
        stageData = stage;
        A_PreGeneration?.Invoke();
        mapSeed = new System.Random().Next(1, int.MaxValue);
        yield return null;

        if (map.mapType == EMapType.Tiles)
        {
            proceduralTileGeneration.Generate(stage, useDebugSeed);
        }
        else
        {
            proceduralTileGeneration.currentStage = stage;
            proceduralTileGeneration.currentMapParameters = stage.mapParameters;
            proceduralMapMeshGenerator.GenerateMap(map, stage, mapSeed);
        }
        CollectFreeSpots();
        yield return null;

        var objectsParent = new GameObject("TileObjectsParent");
        RandomTileObjects.tileObjectsParent = objectsParent;
        RandomTileObjects.Generate();
        yield return null;

        interactablesSpawner.SpawnChests();
        interactablesSpawner.SpawnShrines();
        randomObjectPlacer.GenerateInteractables();
        PlacePortals();
        yield return null;

        foreach (var surface in FindObjectsOfType<Unity.AI.Navigation.NavMeshSurface>()) surface.BuildNavMesh();
        A_GenerationComplete?.Invoke();
        // The grass is grown chunk by chunk from the next frame on.
        grassRenderer.Build(this);
    }

    private void CollectFreeSpots()
    {
        freeSpots.Clear();
        var gen = proceduralTileGeneration;
        if (gen.proceduralTiles != null)
        {
            for (int x = 0; x < gen.proceduralTiles.Length; x++)
                for (int z = 0; z < gen.proceduralTiles[x].Length; z++)
                {
                    var tile = gen.proceduralTiles[x][z];
                    if (tile != null && tile.isFlat) freeSpots.Add(tile.transform.position);
                }
            tileSpawnPosition = gen.SpawnPosition();
        }
        else
        {
            freeSpots.AddRange(proceduralMapMeshGenerator.GentleSpots());
            tileSpawnPosition = proceduralMapMeshGenerator.SurfaceAt(0f, 0f);
        }
        // Nothing is spawned on the spawn point itself.
        freeSpots.RemoveAll(p => new Vector2(p.x - tileSpawnPosition.x, p.z - tileSpawnPosition.z).magnitude < 1f);
        bossSpot = null;
        if (freeSpots.Count == 0) return;
        int best = 0;
        for (int i = 1; i < freeSpots.Count; i++)
            if ((freeSpots[i] - tileSpawnPosition).sqrMagnitude > (freeSpots[best] - tileSpawnPosition).sqrMagnitude) best = i;
        bossSpot = freeSpots[best];
        freeSpots.RemoveAt(best);
    }

    // A spot drawn from the free ones with MyRandom, somewhere in the middle half of its tile.
    internal bool TakeSpot(out Vector3 spot)
    {
        spot = default;
        if (freeSpots.Count == 0) return false;
        int i = MyRandom.Range(0, freeSpots.Count);
        float reach = proceduralTileGeneration.proceduralTiles != null ? proceduralTileGeneration.currentMapParameters.scaledTileWidth / 4f : 0f;
        spot = freeSpots[i] + new Vector3(MyRandom.Range(-reach, reach), 0f, MyRandom.Range(-reach, reach));
        freeSpots.RemoveAt(i);
        return true;
    }

    // An instance turned a random quarter about world up, keeping the prefab's own rotation.
    internal static GameObject Spawn(GameObject prefab, Vector3 position)
    {
        float yaw = MyRandom.Range(0, 4) * 90f;
        return Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f) * prefab.transform.rotation);
    }

    private void PlacePortals()
    {
        spawnPlatform = Instantiate(StandInGame.Content.spawnPlatform, tileSpawnPosition, Quaternion.identity);
        spawnPortal = Instantiate(StandInGame.Content.spawnPortal, tileSpawnPosition, Quaternion.identity);
        var boss = FindObjectOfType<InteractableBossSpawner>();
        var at = boss != null ? boss.transform.position + boss.transform.forward * 6f : tileSpawnPosition;
        bossPortal = Instantiate(StandInGame.Content.bossPortal, at, Quaternion.identity);
        bossPortal.SetActive(false);
    }
}

public class ProceduralTileGeneration : MonoBehaviour
{
    public Il2CppReferenceArray<Il2CppReferenceArray<ProceduralTile>> proceduralTiles;
    public Il2CppSystem.Collections.Generic.List<GameObject> tiles = new Il2CppSystem.Collections.Generic.List<GameObject>();
    public Il2CppSystem.Collections.Generic.List<GameObject> flatTiles = new Il2CppSystem.Collections.Generic.List<GameObject>();
    public Il2CppSystem.Collections.Generic.List<GameObject> fillTiles = new Il2CppSystem.Collections.Generic.List<GameObject>();
    public int debugSeed;
    public MapParameters currentMapParameters;
    public StageData currentStage;
    public GameObject collider;
    public GameObject flatTile;
    public GameObject slopeTile;
    public GameObject wallFlat;
    public GameObject wallLeftUp;
    public GameObject wallLeftDown;
    public GameObject wallLeftCross;
    public GameObject tilesParent;
    public int seed;

    public ProceduralTileGeneration() { }
    public ProceduralTileGeneration(IntPtr ptr) : base(ptr) { }

    private ProceduralTileGeneration Canon => (ProceduralTileGeneration)(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Canonical(Pointer) ?? this);

    private float W => currentMapParameters.scaledTileWidth;
    private float H => currentMapParameters.scaledTileHeight;

    // Builds the stage's grid: a seeded height field (the debug seed when asked, else the map
    // seed), slopes where a neighbour is one level up, walls along every drop and the map edge,
    // and one combined ground collider.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(StageData stage, bool useDebugSeed)
    {
        currentStage = stage;
        currentMapParameters = stage.mapParameters;
        var mp = currentMapParameters;
        seed = useDebugSeed ? debugSeed : MapGenerationController.mapSeed;
        var rng = new ConsistentRandom(seed);
        int size = mp.size;
        var heights = HeightField(rng, size, mp.maxHeight);
        int mid = size / 2;

        tilesParent = new GameObject("Tiles");
        proceduralTiles = new Il2CppReferenceArray<Il2CppReferenceArray<ProceduralTile>>((long)size);
        for (int x = 0; x < size; x++) proceduralTiles[x] = new Il2CppReferenceArray<ProceduralTile>((long)size);

        for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++)
            {
                int h = heights[x, z];
                var dir = Vector3.forward;
                bool slope = false;
                if (!(x == mid && z == mid) && rng.NextDouble() < mp.slopeChance)
                {
                    foreach (var (dx, dz) in new[] { (0, 1), (1, 0), (0, -1), (-1, 0) })
                    {
                        int nx = x + dx, nz = z + dz;
                        if (nx < 0 || nz < 0 || nx >= size || nz >= size || heights[nx, nz] != h + 1) continue;
                        dir = new Vector3(dx, 0f, dz);
                        slope = true;
                        break;
                    }
                }
                var instance = InstantiateTile(new Vector2Int(x, z), h, slope ? slopeTile : flatTile, dir, dir);
                proceduralTiles[x][z] = instance.GetComponent<ProceduralTile>();
            }

        int minimum = int.MaxValue;
        for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++) minimum = Mathf.Min(minimum, heights[x, z]);
        foreach (var (dx, dz) in new[] { (0, 1), (1, 0), (0, -1), (-1, 0) })
            for (int x = 0; x < size; x++)
                for (int z = 0; z < size; z++)
                {
                    int nx = x + dx, nz = z + dz;
                    var cell = new Vector2Int(x, z);
                    if (nx < 0 || nz < 0 || nx >= size || nz >= size)
                        FillEdge(cell, minimum - 1 - heights[x, z], true, new Vector2Int(dx, dz), true);
                    else
                        FillHole(cell, new Vector2Int(nx, nz));
                }

        var pieces = new Il2CppSystem.Collections.Generic.List<GameObject>();
        foreach (var list in new[] { tiles, fillTiles })
            for (int i = 0; i < list.Count; i++) pieces.Add(list[i]);
        collider = MeshColliderCombiner.CombineMeshes(pieces);
        // The pieces' own colliders were only the combiner's input.
        for (int i = 0; i < pieces.Count; i++)
        {
            var col = pieces[i].GetComponent<MeshCollider>();
            if (col != null) DestroyImmediate(col);
        }
    }

    // Value noise on a coarse lattice, smoothed and cut into whole levels 0..maxHeight; the
    // centre (the spawn) is level ground at its own height.
    private static int[,] HeightField(ConsistentRandom rng, int size, int maxHeight)
    {
        const int step = 4;
        int n = size / step + 2;
        var lattice = new float[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) lattice[i, j] = rng.NextFloat();
        var heights = new int[size, size];
        for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++)
            {
                float fx = (float)x / step, fz = (float)z / step;
                int ix = (int)fx, iz = (int)fz;
                float tx = Smooth(fx - ix), tz = Smooth(fz - iz);
                float a = Mathf.Lerp(lattice[ix, iz], lattice[ix + 1, iz], tx);
                float b = Mathf.Lerp(lattice[ix, iz + 1], lattice[ix + 1, iz + 1], tx);
                heights[x, z] = Mathf.Clamp(Mathf.FloorToInt(Mathf.Lerp(a, b, tz) * (maxHeight + 1)), 0, maxHeight);
            }
        return heights;
    }

    private static float Smooth(float t) => t * t * (3f - 2f * t);

    public Vector3 TilePositionToWorldPosition(Vector2Int pos)
    {
        var me = Canon;
        float half = (me.currentMapParameters.size - 1) / 2f;
        return new Vector3((pos.x - half) * me.W, 0f, (pos.y - half) * me.W);
    }

    // One tile at a cell and height; a slope faces its uphill direction dir.
    public GameObject InstantiateTile(Vector2Int pos, int height, GameObject prefab, Vector3 dir, Vector3 dir2)
    {
        var me = Canon;
        var position = me.TilePositionToWorldPosition(pos) + Vector3.up * (height * me.H);
        var rotation = dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir, Vector3.up) : Quaternion.identity;
        var instance = Instantiate(prefab, position, rotation);
        if (me.tilesParent != null) instance.transform.SetParent(me.tilesParent.transform, true);
        var tile = instance.GetComponent<ProceduralTile>();
        tile.posY = height;
        tile.dir = dir;
        tile.cell = pos;
        me.tiles.Add(instance);
        if (tile.isFlat) me.flatTiles.Add(instance);
        return instance;
    }

    // Walls on from's side facing to, where from's edge stands higher than to's.
    private void FillHole(Vector2Int from, Vector2Int to)
    {
        var me = Canon;
        var a = me.TileAt(from);
        var b = me.TileAt(to);
        if (a == null || b == null) return;
        var d = to - from;
        int top = EdgeTop(a, d);
        int bottom = EdgeTop(b, from - to);
        for (int level = bottom; level < top; level++) me.AddWall(from, d, level);
        // A ramp's side rises one level along it: a triangle closes it above a lower neighbour.
        bool side = !a.isFlat && Mathf.RoundToInt(a.dir.x) * d.x + Mathf.RoundToInt(a.dir.z) * d.y == 0;
        if (side && bottom <= a.posY) me.AddRampSide(from, d, a);
    }

    private void AddRampSide(Vector2Int cell, Vector2Int d, ProceduralTile ramp)
    {
        var position = TilePositionToWorldPosition(cell) + new Vector3(d.x, 0f, d.y) * (W / 2f) + Vector3.up * (ramp.posY * H);
        var side = Instantiate(wallLeftUp, position, Quaternion.LookRotation(ramp.dir, Vector3.up));
        if (tilesParent != null) side.transform.SetParent(tilesParent.transform, true);
        fillTiles.Add(side);
    }

    // Walls on the cell's side facing direction, from its edge down offset levels (negative)
    // below its height.
    private void FillEdge(Vector2Int tilePos, int heightOffset, bool addToFill, Vector2Int direction, bool mapEdge)
    {
        var me = Canon;
        var tile = me.TileAt(tilePos);
        if (tile == null) return;
        int top = EdgeTop(tile, direction);
        for (int level = tile.posY + heightOffset; level < top; level++)
        {
            var wall = me.AddWall(tilePos, direction, level);
            if (!addToFill) me.fillTiles.Remove(wall);
        }
    }

    private ProceduralTile TileAt(Vector2Int c)
    {
        var grid = proceduralTiles;
        if (grid == null || c.x < 0 || c.x >= grid.Length || grid[c.x] == null || c.y < 0 || c.y >= grid[c.x].Length) return null;
        var t = grid[c.x][c.y];
        return t != null ? t : null;
    }

    // The level a tile's top reaches at its edge facing d: a ramp is one level higher uphill.
    private static int EdgeTop(ProceduralTile tile, Vector2Int d)
    {
        if (tile.isFlat) return tile.posY;
        int ux = Mathf.RoundToInt(tile.dir.x), uz = Mathf.RoundToInt(tile.dir.z);
        return ux == d.x && uz == d.y ? tile.posY + 1 : tile.posY;
    }

    private GameObject AddWall(Vector2Int cell, Vector2Int d, int level)
    {
        var centre = TilePositionToWorldPosition(cell);
        var face = new Vector3(d.x, 0f, d.y);
        var position = centre + face * (W / 2f) + Vector3.up * (level * H);
        var wall = Instantiate(wallFlat, position, Quaternion.LookRotation(face, Vector3.up));
        if (tilesParent != null) wall.transform.SetParent(tilesParent.transform, true);
        fillTiles.Add(wall);
        return wall;
    }

    // The centre cell's top: the run's spawn point.
    internal Vector3 SpawnPosition()
    {
        int mid = currentMapParameters.size / 2;
        var tile = TileAt(new Vector2Int(mid, mid));
        return tile != null ? tile.transform.position : TilePositionToWorldPosition(new Vector2Int(mid, mid));
    }
}

namespace Assets.Scripts.MapGeneration.ProceduralTiles
{
    public class ProceduralTile : MonoBehaviour
    {
        public int posY;
        public bool isFlat = true;
        public Vector3 dir = Vector3.forward;
        public Vector2Int cell;

        public ProceduralTile() { }
        public ProceduralTile(IntPtr ptr) : base(ptr) { }
    }

    public static class MeshColliderCombiner
    {
        // One GameObject whose MeshCollider holds every piece's collider mesh in world space.
        public static GameObject CombineMeshes(Il2CppSystem.Collections.Generic.List<GameObject> objects)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (go == null) continue;
                var col = go.GetComponent<MeshCollider>();
                var mesh = col != null ? col.sharedMesh : null;
                if (mesh == null) continue;
                int start = vertices.Count;
                foreach (var v in mesh.vertices) vertices.Add(go.transform.TransformPoint(v));
                foreach (var t in mesh.triangles) triangles.Add(start + t);
            }
            if (vertices.Count == 0) return null;
            var combined = new GameObject("CombinedTileCollider");
            var meshCollider = combined.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = StandInShapes.NewMesh("CombinedTileMesh", vertices.ToArray(), triangles.ToArray());
            return combined;
        }
    }

    // The trigger volume under the map: whatever falls into it is out of the world.
    public class WorldColliderTrigger : MonoBehaviour
    {
        public WorldColliderTrigger() { }
        public WorldColliderTrigger(IntPtr ptr) : base(ptr) { }
    }
}

namespace Assets.Scripts.Game.MapGen
{
    // Scatters the stage's random map objects (trees, rocks) under TileObjectsParent.
    public class GenerateTileObjects : MonoBehaviour
    {
        public GameObject tileObjectsParent;

        public GenerateTileObjects() { }
        public GenerateTileObjects(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            var controller = GetComponent<MapGenerationController>();
            var groups = controller.mapData.randomObjectsOverride != null && controller.mapData.randomObjectsOverride.Length > 0
                ? controller.mapData.randomObjectsOverride
                : controller.stageData.randomMapObjects;
            if (groups == null) return;
            foreach (var group in groups)
            {
                if (group?.prefabs == null || group.prefabs.Length == 0) continue;
                int count = MyRandom.Range(group.minAmount, group.maxAmount + 1);
                for (int i = 0; i < count && controller.TakeSpot(out var spot); i++)
                {
                    var prefab = group.prefabs[MyRandom.Range(0, group.prefabs.Length)];
                    var instance = MapGenerationController.Spawn(prefab, spot);
                    instance.transform.SetParent(tileObjectsParent.transform, true);
                }
            }
        }
    }
}

namespace Assets.Scripts.Game.Interactables
{
    // The portal the player arrives through; it opens on spawn and closes once the player is
    // out, raising its static events. Its sequence runs on unscaled time, so a pause does not
    // hold the arrival.
    public class SpawnPlayerPortal : MonoBehaviour
    {
        public static Il2CppSystem.Action A_PortalOpen;
        public static Il2CppSystem.Action A_PortalClosed;

        public float openSeconds = 1.5f;
        public bool isOpen;
        private float _openFor;

        public SpawnPlayerPortal() { }
        public SpawnPlayerPortal(IntPtr ptr) : base(ptr) { }

        internal void Open()
        {
            isOpen = true;
            _openFor = 0f;
            A_PortalOpen?.Invoke();
        }

        private void Update()
        {
            if (!isOpen) return;
            _openFor += Time.unscaledDeltaTime;
            if (_openFor < openSeconds) return;
            isOpen = false;
            A_PortalClosed?.Invoke();
            MapController.OnPortalClosed();
        }
    }
}

public class SpawnInteractables : MonoBehaviour
{
    public GameObject chest;
    public GameObject chestFree;
    public GameObject[] rails;
    public int chestCount = 4;

    public SpawnInteractables() { }
    public SpawnInteractables(IntPtr ptr) : base(ptr) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnChests()
    {
        var controller = GetComponent<MapGenerationController>();
        int count = chestCount + MyRandom.Range(0, 3);
        for (int i = 0; i < count && controller.TakeSpot(out var spot); i++)
            MapGenerationController.Spawn(MyRandom.Value() < 0.25f ? chestFree : chest, spot);
        // Rails: up to two per stage, each turned a random quarter about up, 1.5 above its spot.
        for (int i = 0; rails != null && rails.Length > 0 && i < 2 && controller.TakeSpot(out var spot); i++)
            MapGenerationController.Spawn(rails[MyRandom.Range(0, rails.Length)], spot + Vector3.up * 1.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnShrines()
    {
        var controller = GetComponent<MapGenerationController>();
        var shrines = controller.mapData.shrines;
        if (shrines == null) return;
        var placer = controller.randomObjectPlacer;
        foreach (var prefab in shrines)
        {
            // The Moai and the shady guy are the random object placer's to place.
            if (prefab == null || prefab == placer.moai || prefab == placer.shadyGuy) continue;
            int count = MyRandom.Range(1, 3);
            for (int i = 0; i < count && controller.TakeSpot(out var spot); i++)
                MapGenerationController.Spawn(prefab, spot);
        }
    }
}

public class RandomObjectPlacer : MonoBehaviour
{
    public RandomMapObject chargeShrineSpawns;
    public RandomMapObject greedShrineSpawns;
    public GameObject shadyGuy;
    public GameObject moai;
    public GameObject bossSpawner;

    public RandomObjectPlacer() { }
    public RandomObjectPlacer(IntPtr ptr) : base(ptr) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateInteractables()
    {
        var controller = GetComponent<MapGenerationController>();
        foreach (var group in new[] { chargeShrineSpawns, greedShrineSpawns })
        {
            if (group?.prefabs == null || group.prefabs.Length == 0) continue;
            int count = MyRandom.Range(group.minAmount, group.maxAmount + 1);
            for (int i = 0; i < count && controller.TakeSpot(out var spot); i++)
                MapGenerationController.Spawn(group.prefabs[MyRandom.Range(0, group.prefabs.Length)], spot);
        }
        foreach (var prefab in new[] { shadyGuy, moai, EffectManager.Instance?.boomboxQuest })
            if (prefab != null && controller.TakeSpot(out var spot)) MapGenerationController.Spawn(prefab, spot);
        if (bossSpawner != null && controller.bossSpot is Vector3 bossSpot)
            MapGenerationController.Spawn(bossSpawner, bossSpot);
    }
}

// The terrain map's generator: a noise height field turned into one mesh with a collider.
public class MapGenerator : MonoBehaviour
{
    public static int mapChunkSize = 41;
    public static Il2CppStructArray<float> staticNoiseMap;

    private static MapGenerator s_instance;

    public static MapGenerator Instance => s_instance != null ? s_instance : null;

    public Il2CppStructArray<float> heightMap;
    public GameObject mesh;
    public float spacing = 10f;
    public float heightMultiplier = 30f;

    public MapGenerator() { }
    public MapGenerator(IntPtr ptr) : base(ptr) { }

    private void Awake() => s_instance = this;

    private MapGenerator Canon => (MapGenerator)(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Canonical(Pointer) ?? this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateMap(MapData mapData, StageData stageData, int seed)
    {
        var me = Canon;
        s_instance = me;
        var mp = stageData.mapParameters;
        me.heightMultiplier = mp.heightMultiplier;
        me.spacing = mp.scaledTileWidth;
        var noise = Noise.GenerateNoiseMap(mapChunkSize, mapChunkSize, seed, mp.noiseScale, mp.octaves,
            mp.persistance, mp.lacunarity, mp.blend, mp.blendStrength);
        staticNoiseMap = noise;
        me.heightMap = noise;
        var terrain = MeshGenerator.GenerateTerrainMesh(noise, me.heightMultiplier, me.spacing);
        if (me.mesh != null) DestroyImmediate(me.mesh);
        me.mesh = new GameObject("TerrainMesh");
        StandInShapes.WithMesh(me.mesh, terrain, StandInShapes.MaterialNamed("m_topGrass_terrain", new Color(0.8f, 0.7f, 0.4f)), true);
    }

    private float HeightAt(int x, int z) => heightMap[z * mapChunkSize + x] * heightMultiplier;

    private float Half => (mapChunkSize - 1) * spacing / 2f;

    // The surface height under a world point, bilinear between the grid samples.
    internal Vector3 SurfaceAt(float x, float z)
    {
        float gx = Mathf.Clamp((x + Half) / spacing, 0f, mapChunkSize - 1.001f);
        float gz = Mathf.Clamp((z + Half) / spacing, 0f, mapChunkSize - 1.001f);
        int ix = (int)gx, iz = (int)gz;
        float tx = gx - ix, tz = gz - iz;
        float a = Mathf.Lerp(HeightAt(ix, iz), HeightAt(ix + 1, iz), tx);
        float b = Mathf.Lerp(HeightAt(ix, iz + 1), HeightAt(ix + 1, iz + 1), tx);
        return new Vector3(x, Mathf.Lerp(a, b, tz), z);
    }

    // Grid points every few samples where the ground is gentle, for spawning.
    internal IEnumerable<Vector3> GentleSpots()
    {
        for (int x = 2; x < mapChunkSize - 2; x += 3)
            for (int z = 2; z < mapChunkSize - 2; z += 3)
            {
                float dx = HeightAt(x + 1, z) - HeightAt(x - 1, z);
                float dz = HeightAt(x, z + 1) - HeightAt(x, z - 1);
                if (Mathf.Abs(dx) + Mathf.Abs(dz) > spacing) continue;
                yield return new Vector3(x * spacing - Half, HeightAt(x, z), z * spacing - Half);
            }
    }
}

public static class Noise
{
    // Octaves of seeded value noise, normalised to 0..1 and blended towards a flat centre so the
    // spawn sits on open ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Il2CppStructArray<float> GenerateNoiseMap(int mapWidth, int mapHeight, int seed, float scale, int octaves,
        float persistance, float lacunarity, float blend, float blendStrength)
    {
        var rng = new ConsistentRandom(seed);
        int latticeSize = 64;
        var lattice = new float[latticeSize * latticeSize];
        for (int i = 0; i < lattice.Length; i++) lattice[i] = rng.NextFloat();
        float Sample(float x, float y)
        {
            int ix = (int)Mathf.Floor(x), iy = (int)Mathf.Floor(y);
            float tx = x - ix, ty = y - iy;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            float At(int a, int b) => lattice[((a & 63) * latticeSize) + (b & 63)];
            return Mathf.Lerp(Mathf.Lerp(At(ix, iy), At(ix + 1, iy), tx), Mathf.Lerp(At(ix, iy + 1), At(ix + 1, iy + 1), tx), ty);
        }
        var values = new float[mapWidth * mapHeight];
        float min = float.MaxValue, max = float.MinValue;
        float s = Mathf.Max(0.0001f, scale);
        for (int z = 0; z < mapHeight; z++)
            for (int x = 0; x < mapWidth; x++)
            {
                float amplitude = 1f, frequency = 1f, value = 0f;
                for (int o = 0; o < Mathf.Max(1, octaves); o++)
                {
                    value += Sample(x / s * frequency, z / s * frequency) * amplitude;
                    amplitude *= persistance;
                    frequency *= lacunarity;
                }
                values[z * mapWidth + x] = value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);
            }
        for (int z = 0; z < mapHeight; z++)
            for (int x = 0; x < mapWidth; x++)
            {
                float v = max > min ? (values[z * mapWidth + x] - min) / (max - min) : 0f;
                float cx = (x - (mapWidth - 1) / 2f) / mapWidth, cz = (z - (mapHeight - 1) / 2f) / mapHeight;
                float centre = Mathf.Clamp01(1f - Mathf.Sqrt(cx * cx + cz * cz) / Mathf.Max(0.01f, blend));
                values[z * mapWidth + x] = Mathf.Lerp(v, 0.3f, centre * blendStrength);
            }
        return new Il2CppStructArray<float>(values);
    }
}

public static class MeshGenerator
{
    // A grid mesh over the height map, centred on the origin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Mesh GenerateTerrainMesh(Il2CppStructArray<float> heightMap, float heightMultiplier, float spacing)
    {
        int n = MapGenerator.mapChunkSize;
        float half = (n - 1) * spacing / 2f;
        var vertices = new Vector3[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                vertices[z * n + x] = new Vector3(x * spacing - half, heightMap[z * n + x] * heightMultiplier, z * spacing - half);
        var triangles = new int[(n - 1) * (n - 1) * 6];
        int t = 0;
        for (int z = 0; z < n - 1; z++)
            for (int x = 0; x < n - 1; x++)
            {
                int i = z * n + x;
                triangles[t++] = i; triangles[t++] = i + n; triangles[t++] = i + n + 1;
                triangles[t++] = i; triangles[t++] = i + n + 1; triangles[t++] = i + 1;
            }
        return StandInShapes.NewMesh("TerrainMesh", vertices, triangles);
    }
}

// Grass blades per chunk of the map, computed once per chunk.
public class GrassChunkManager : MonoBehaviour
{
    public const float ChunkSize = 80f;

    public Il2CppSystem.Collections.Generic.Dictionary<Vector2Int, Il2CppSystem.Collections.Generic.List<GrassInstance>> precomputedGrassPositions =
        new Il2CppSystem.Collections.Generic.Dictionary<Vector2Int, Il2CppSystem.Collections.Generic.List<GrassInstance>>();

    internal MapGenerationController controller;

    public GrassChunkManager() { }
    public GrassChunkManager(IntPtr ptr) : base(ptr) { }

    // Blades on the flat ground of one chunk, a few per flat tile, placed from the chunk's own seed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateGrassForChunk(Vector2Int chunkCoord)
    {
        var blades = new Il2CppSystem.Collections.Generic.List<GrassInstance>();
        var rng = new ConsistentRandom(chunkCoord.x * 73856093 ^ chunkCoord.y * 19349663 ^ controller.proceduralTileGeneration.seed);
        var gen = controller.proceduralTileGeneration;
        float w = gen.currentMapParameters != null ? gen.currentMapParameters.scaledTileWidth : ChunkSize;
        foreach (var spot in FlatGround(gen))
        {
            if (ChunkOf(spot) != chunkCoord) continue;
            for (int i = 0; i < 6; i++)
                blades.Add(new GrassInstance
                {
                    position = spot + new Vector3(rng.Range(-w / 2f, w / 2f), 0f, rng.Range(-w / 2f, w / 2f)),
                    scale = rng.Range(0.7f, 1.3f),
                });
        }
        precomputedGrassPositions[chunkCoord] = blades;
    }

    private static IEnumerable<Vector3> FlatGround(ProceduralTileGeneration gen)
    {
        for (int i = 0; i < gen.flatTiles.Count; i++)
            if (gen.flatTiles[i] != null) yield return gen.flatTiles[i].transform.position;
    }

    internal static Vector2Int ChunkOf(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / ChunkSize), Mathf.FloorToInt(p.z / ChunkSize));

    // The chunks holding flat ground, in a fixed order.
    internal List<Vector2Int> Chunks()
    {
        var chunks = new HashSet<Vector2Int>();
        foreach (var spot in FlatGround(controller.proceduralTileGeneration)) chunks.Add(ChunkOf(spot));
        return chunks.OrderBy(c => c.x).ThenBy(c => c.y).ToList();
    }

    internal void Generate(Vector2Int chunk) => GenerateGrassForChunk(chunk);

    internal int BladeCount()
    {
        int n = 0;
        foreach (var list in precomputedGrassPositions.Values) n += list.Count;
        return n;
    }
}

namespace Assets.Scripts.Structs
{
    public struct GrassInstance
    {
        public Vector3 position;
        public float scale;
    }
}

namespace Assets.Scripts.MapGeneration.GeneratorComponents
{
    // Draws the grass (nothing is drawn here); turning it off hides every blade. It grows the
    // grass of a few chunks a frame once the map is generated.
    public class GrassRenderer : MonoBehaviour
    {
        private const int ChunksPerFrame = 8;

        public GrassChunkManager chunkManager;
        private readonly Queue<Vector2Int> _pending = new Queue<Vector2Int>();

        public GrassRenderer() { }
        public GrassRenderer(IntPtr ptr) : base(ptr) { }

        internal void Build(MapGenerationController controller)
        {
            chunkManager.controller = controller;
            chunkManager.precomputedGrassPositions.Clear();
            _pending.Clear();
            foreach (var chunk in chunkManager.Chunks()) _pending.Enqueue(chunk);
        }

        private void Update()
        {
            for (int i = 0; i < ChunksPerFrame && _pending.Count > 0; i++) chunkManager.Generate(_pending.Dequeue());
        }
    }
}
