// Stand-in for the game's start and content: StandInGame.Boot builds the game's assets (the maps
// with their stages and MapParameters, tile prefabs, shrines, random map objects, interactables,
// characters, music) as plain placeholder objects with colliders, the persistent managers and
// UI, starts Steam and shows the main menu. BuildLevel makes a stage's level skeleton.
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Audio.Music;
using Assets.Scripts.Game.Interactables;
using Assets.Scripts.Game.MapGen;
using Assets.Scripts.Game.MapGeneration;
using Assets.Scripts.Game.Other;
using Assets.Scripts.MapGeneration.GeneratorComponents;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Managers;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using Assets.Scripts.Objects.Pickups.Shrines;
using Assets.Scripts.Stats;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;
using MegabonkLevels;
using Object = UnityEngine.Object;

public static class StandInGame
{
    // The tile prefabs of one map, built at the map's scaled tile size.
    internal sealed class TileKit
    {
        public GameObject flat, slope, wallFlat, wallLeftUp, wallLeftDown, wallLeftCross;
    }

    // Prefabs every map shares.
    internal sealed class SharedContent
    {
        public GameObject chest, chestFree, rail, shadyGuy, moai, boombox, bossSpawner;
        public GameObject chargeShrine, greedShrine, spawnPortal, spawnPlatform, bossPortal;
        public GameObject[] shrines;
    }

    private static readonly Dictionary<MapData, TileKit> s_kits = new Dictionary<MapData, TileKit>();

    internal static SharedContent Content { get; private set; }

    public static MapData[] AllMaps { get; private set; } = Array.Empty<MapData>();

    public static string GameRoot { get; private set; }

    public static GameObject ManagersRoot { get; private set; }

    public static GameObject HudRoot { get; private set; }

    public static TMPro.TMP_FontAsset Font { get; private set; }

    public static bool Booted { get; private set; }

    // Once per process: a second call only updates the game root.
    public static void Boot(string gameRoot)
    {
        GameRoot = gameRoot;
        if (Booted) return;
        Booted = true;
        EngineIcalls.Register();
        SteamStandIn.Initialize();

        HostLoop.CreatingAssets = true;
        try
        {
            Font = new TMPro.TMP_FontAsset { name = "RobotoMono" };
            Content = BuildSharedContent();
            // Tile maps have odd sizes, so a cell sits on the map's centre as a centred level grid expects.
            AllMaps = new[]
            {
                BuildMap(EMap.Forest, "Forest", EMapType.Tiles, new Color(0.3f, 0.6f, 0.25f), EEnemy.StoneGolem,
                    ("Whispering Woods", 13, 3), ("Deep Forest", 15, 4)),
                BuildMap(EMap.Desert, "Desert", EMapType.ProceduralMesh, new Color(0.85f, 0.75f, 0.45f), EEnemy.SandWorm,
                    ("Dunes", 41, 0), ("Sand Sea", 41, 0)),
                BuildMap(EMap.Graveyard, "Graveyard", EMapType.Tiles, new Color(0.35f, 0.35f, 0.4f), EEnemy.Lich,
                    ("Crypt Yard", 11, 3), ("Bone Fields", 13, 4)),
                BuildMap(EMap.Dungeon, "Dungeon", EMapType.Tiles, new Color(0.4f, 0.35f, 0.3f), EEnemy.SkeletonKnight,
                    ("Halls", 11, 2)),
                BuildMap(EMap.Hell, "Hell", EMapType.ProceduralMesh, new Color(0.6f, 0.15f, 0.1f), EEnemy.DemonKing,
                    ("Ashlands", 41, 0)),
            };
        }
        finally
        {
            HostLoop.CreatingAssets = false;
        }

        BuildManagers();
        HudRoot = new GameObject("GameUi");
        Object.DontDestroyOnLoad(HudRoot);
        GameUiStandIn.BuildGameUi(HudRoot);
        SceneManager.LoadScene("MainMenu");
        BuildMainMenuScene();
    }

    // The main menu scene: its camera and the menu windows; the menu music plays.
    internal static void BuildMainMenuScene()
    {
        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 10f, -20f);
        var menuRoot = new GameObject("MainMenu");
        GameUiStandIn.BuildMainMenu(menuRoot);
        MusicController.Instance?.OnMainMenu();
    }

    private static void BuildManagers()
    {
        ManagersRoot = new GameObject("GameManagers");
        Object.DontDestroyOnLoad(ManagersRoot);
        ManagersRoot.AddComponent<MapController>();
        ManagersRoot.AddComponent<LoadingScreen>();
        ManagersRoot.AddComponent<GameManager>();
        ManagersRoot.AddComponent<EffectManager>().boomboxQuest = Content.boombox;
        var data = ManagersRoot.AddComponent<DataManager>();
        DataManager.Register(data);
        foreach (ECharacter character in Enum.GetValues(typeof(ECharacter))) data.characterData.Add(BuildCharacter(character));
        var music = ManagersRoot.AddComponent<MusicController>();
        HostLoop.CreatingAssets = true;
        try { music.menuTrack = Track("Main Menu Theme"); }
        finally { HostLoop.CreatingAssets = false; }
    }

    // One ScriptableObject asset per character, with stat modifiers that set them apart.
    private static CharacterData BuildCharacter(ECharacter character)
    {
        HostLoop.CreatingAssets = true;
        try
        {
            var data = ScriptableObject.CreateInstance<CharacterData>();
            data.name = character.ToString();
            data.eCharacter = character;
            int n = (int)character;
            data.description = $"The {character}.";
            data.statModifiers.Add(new StatModifier(EStat.MaxHealth, EStatModifyType.Addition, 10f * (n % 4)));
            if (character == ECharacter.Calcium)
                data.statModifiers.Add(new StatModifier(EStat.FallDamageReduction, EStatModifyType.Addition, 0.5f));
            else if (character == ECharacter.TonyMcZoom)
            {
                data.statModifiers.Add(new StatModifier(EStat.MoveSpeed, EStatModifyType.Multiplication, 1.25f));
                data.statModifiers.Add(new StatModifier(EStat.FallDamageReduction, EStatModifyType.Addition, 0.25f));
            }
            else
                data.statModifiers.Add(new StatModifier(EStat.Damage, EStatModifyType.Multiplication, 1f + 0.05f * n));
            return data;
        }
        finally { HostLoop.CreatingAssets = false; }
    }

    private static MusicTrack Track(string name)
    {
        var track = ScriptableObject.CreateInstance<MusicTrack>();
        track.name = name;
        track.trackName = name;
        track.loop = AudioClip.Create(name, 44100 * 90, 2, 44100, false);
        MusicUtility.StockTracks.Add(track);
        return track;
    }

    private static SharedContent BuildSharedContent()
    {
        var c = new SharedContent();
        // Chests, the Moai and the five shrines stand on their local +Z, as the game's models do.
        c.chest = Interactable<InteractableChest>("Chest", new Vector3(2f, 1.5f, 1.5f), new Color(0.6f, 0.4f, 0.1f), true);
        var lid = StandInShapes.Prop("Lid", new Vector3(2f, 0.3f, 1.5f), new Color(0.7f, 0.5f, 0.1f), false, true);
        lid.transform.SetParent(c.chest.transform, false);
        lid.transform.localPosition = new Vector3(0f, 0f, 1.5f);
        lid.transform.localRotation = Quaternion.identity;
        c.chestFree = Interactable<InteractableChest>("ChestFree", new Vector3(2f, 1.5f, 1.5f), new Color(0.5f, 0.5f, 0.5f), true);
        c.chestFree.GetComponent<InteractableChest>().isFree = true;

        c.rail = new GameObject("GrindRail");
        var railComponent = c.rail.AddComponent<Rail>();
        var railModel = new GameObject("GrindRail_Model");
        railModel.transform.SetParent(c.rail.transform, false);
        StandInShapes.WithMesh(railModel, StandInShapes.Box("GrindRail_Mesh", new Vector3(-0.25f, -0.25f, 0f), new Vector3(0.25f, 0.25f, railComponent.length)),
            StandInShapes.MaterialNamed("m_Rail", new Color(0.7f, 0.7f, 0.75f)), false);
        var railBox = c.rail.AddComponent<BoxCollider>();
        railBox.size = new Vector3(0.5f, 0.5f, railComponent.length);
        railBox.center = new Vector3(0f, 0f, railComponent.length / 2f);
        // A rail is caught by touch, not stood on.
        railBox.isTrigger = true;

        c.shadyGuy = Interactable<InteractableShadyGuy>("ShadyGuy", new Vector3(1f, 2f, 1f), new Color(0.2f, 0.1f, 0.3f));
        c.moai = Interactable<InteractableShrineMoai>("ShrineMoai", new Vector3(2f, 4f, 2f), new Color(0.5f, 0.5f, 0.45f), true);
        c.boombox = Interactable<InteractableBoombox>("Boombox", new Vector3(1.2f, 0.8f, 0.5f), new Color(0.1f, 0.1f, 0.1f));
        c.bossSpawner = Interactable<InteractableBossSpawner>("BossSpawner", new Vector3(4f, 3f, 4f), new Color(0.5f, 0.05f, 0.05f));
        c.greedShrine = Interactable<InteractableShrineGreed>("ShrineGreed", new Vector3(2f, 3f, 2f), new Color(0.9f, 0.8f, 0.1f), true);
        c.shrines = new[]
        {
            Interactable<InteractableShrineChallenge>("ShrineChallenge", new Vector3(2f, 3f, 2f), new Color(0.8f, 0.2f, 0.2f), true),
            Interactable<InteractableShrineMagnet>("ShrineMagnet", new Vector3(2f, 3f, 2f), new Color(0.2f, 0.4f, 0.9f), true),
            Interactable<InteractableShrineCursed>("ShrineCursed", new Vector3(2f, 3f, 2f), new Color(0.3f, 0.05f, 0.35f), true),
            c.greedShrine,
            Interactable<InteractableShrineBalance>("ShrineBalance", new Vector3(2f, 3f, 2f), new Color(0.9f, 0.9f, 0.9f), true),
            c.moai,
            c.shadyGuy,
        };

        c.chargeShrine = StandInShapes.Prop("ChargeShrine", new Vector3(3f, 0.4f, 3f), new Color(0.2f, 0.8f, 0.9f));
        // The charge circle is stood in, not on.
        c.chargeShrine.GetComponent<BoxCollider>().isTrigger = true;
        var charge = c.chargeShrine.AddComponent<ChargeShrine>();
        charge.meshRenderer = c.chargeShrine.GetComponentInChildren<MeshRenderer>();
        charge.goldMaterial = StandInShapes.MaterialNamed("m_ChargeShrineGold", new Color(1f, 0.8f, 0.1f));

        c.spawnPortal = StandInShapes.Prop("SpawnPortal", new Vector3(3f, 4f, 0.5f), new Color(0.3f, 0.9f, 0.5f), false);
        c.spawnPortal.AddComponent<SpawnPlayerPortal>();
        c.spawnPlatform = StandInShapes.Prop("SpawnPlatform", new Vector3(6f, 0.1f, 6f), new Color(0.4f, 0.4f, 0.4f), false);
        c.bossPortal = Interactable<InteractableBossPortal>("BossPortal", new Vector3(3f, 4f, 0.5f), new Color(0.6f, 0.1f, 0.8f));
        return c;
    }

    private static GameObject Interactable<T>(string name, Vector3 size, Color color, bool zUp = false) where T : Component
    {
        var go = StandInShapes.Prop(name, size, color, true, zUp);
        go.AddComponent<T>();
        return go;
    }

    // A map asset with its stages; tile maps get a tile kit at the map's tile size.
    private static MapData BuildMap(EMap eMap, string name, EMapType type, Color ground, EEnemy boss,
        params (string Name, int Size, int MaxHeight)[] stages)
    {
        var map = ScriptableObject.CreateInstance<MapData>();
        map.name = name;
        map.internalName = name;
        map.eMap = eMap;
        map.mapType = type;
        map.description = $"The {name}.";
        map.shrines = Content.shrines;
        map.randomObjectsOverride = new Il2CppReferenceArray<RandomMapObject>(0L);

        var groundMaterial = StandInShapes.MaterialNamed("m_topGrass_" + name, ground);
        var props = new[]
        {
            Group(2, 6, Scenery(name + "Tree", new Vector3(1.5f, 8f, 1.5f), new Color(0.2f, 0.4f, 0.15f)),
                Scenery(name + "TreeTall", new Vector3(1.5f, 12f, 1.5f), new Color(0.15f, 0.35f, 0.1f))),
            Group(1, 4, Scenery(name + "Rock", new Vector3(3f, 2f, 3f), new Color(0.45f, 0.45f, 0.45f))),
        };
        if (eMap == EMap.Graveyard) props = props.Append(Group(1, 2, LavaPool())).ToArray();

        var stageList = new List<StageData>();
        for (int i = 0; i < stages.Length; i++)
        {
            var stage = ScriptableObject.CreateInstance<StageData>();
            stage.name = stages[i].Name;
            stage.description = $"{name}, stage {i + 1}: {stages[i].Name}.";
            stage.bossEnemy = i == stages.Length - 1 && eMap == EMap.Hell ? EEnemy.DemonKing : boss;
            stage.music = Track($"{name} Theme {i + 1}");
            stage.randomMapObjects = new Il2CppReferenceArray<RandomMapObject>(props);
            stage.mapParameters = type == EMapType.Tiles
                ? TileParameters(stages[i].Size, stages[i].MaxHeight)
                : TerrainParameters(stages[i].Size, i);
            stageList.Add(stage);
        }
        map.stages = new Il2CppReferenceArray<StageData>(stageList.ToArray());

        var kit = new TileKit();
        var mp = map.stages[0].mapParameters;
        float w = mp.scaledTileWidth, h = mp.scaledTileHeight;
        kit.flat = Tile(name + "TileFlat", StandInShapes.Box(name + "TileFlat_Mesh", new Vector3(-w / 2f, -1f, -w / 2f), new Vector3(w / 2f, 0f, w / 2f)), groundMaterial, true);
        kit.slope = Tile(name + "TileSlope", StandInShapes.Ramp(name + "TileSlope_Mesh", w, h, 1f), groundMaterial, false);
        var wallMaterial = StandInShapes.MaterialNamed("m_wall_" + name, ground * 0.6f);
        kit.wallFlat = Piece(name + "WallFlat", StandInShapes.Box(name + "WallFlat_Mesh", new Vector3(-w / 2f, 0f, -0.5f), new Vector3(w / 2f, h, 0f)), wallMaterial);
        kit.wallLeftUp = Piece(name + "WallLeftUp", StandInShapes.TriangleWall(name + "WallLeftUp_Mesh", w, h, true), wallMaterial);
        kit.wallLeftDown = Piece(name + "WallLeftDown", StandInShapes.TriangleWall(name + "WallLeftDown_Mesh", w, h, false), wallMaterial);
        kit.wallLeftCross = Piece(name + "WallLeftCross", StandInShapes.Box(name + "WallLeftCross_Mesh", new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, h, 0.5f)), wallMaterial);
        s_kits[map] = kit;
        foreach (var stage in stageList)
            stage.stageTilePrefabs = new StageTilePrefabs { flatTilePrefabs = new[] { kit.flat }, mapSpecificTilesPrefabs = new[] { kit.slope } };
        return map;
    }

    private static MapParameters TileParameters(int size, int maxHeight) => new MapParameters
    {
        size = size,
        scale = 2f,
        tileWidth = 20,
        tileHeight = 4f,
        scaledTileWidth = 40,
        scaledTileHeight = 8f,
        maxHeight = maxHeight,
        slopeChance = 0.35f,
    };

    private static MapParameters TerrainParameters(int size, int stage) => new MapParameters
    {
        size = size,
        scale = 1f,
        tileWidth = 10,
        tileHeight = 1f,
        scaledTileWidth = 10,
        scaledTileHeight = 1f,
        noiseScale = 14f + 4f * stage,
        octaves = 4,
        persistance = 0.5f,
        lacunarity = 2f,
        blend = 0.35f,
        blendStrength = 0.9f,
        heightMultiplier = 30f,
    };

    private static RandomMapObject Group(int min, int max, params GameObject[] prefabs)
        => new RandomMapObject { minAmount = min, maxAmount = max, prefabs = prefabs };

    private static GameObject Scenery(string name, Vector3 size, Color color) => StandInShapes.Prop(name, size, color);

    // A lava pool: a readable quad (pb_Mesh) with the LavaCrypt material.
    private static GameObject LavaPool()
    {
        var go = new GameObject("LavaPool");
        var surface = new GameObject("LavaSurface");
        surface.transform.SetParent(go.transform, false);
        surface.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        StandInShapes.WithMesh(surface, StandInShapes.Quad("pb_Mesh4120", 8f, 8f),
            StandInShapes.MaterialNamed("LavaCrypt", new Color(1f, 0.35f, 0f)), false);
        return go;
    }

    private static GameObject Tile(string name, Mesh mesh, Material material, bool flat)
    {
        var go = StandInShapes.WithMesh(new GameObject(name), mesh, material, true);
        go.AddComponent<ProceduralTile>().isFlat = flat;
        return go;
    }

    private static GameObject Piece(string name, Mesh mesh, Material material)
        => StandInShapes.WithMesh(new GameObject(name), mesh, material, true);

    // A stage's level skeleton in the active scene: the generation controller with its parts,
    // the kill trigger under the map and the navmesh surface.
    internal static MapGenerationController BuildLevel(MapData map, StageData stage)
    {
        new GameObject("Directional Light").AddComponent<Light>().type = LightType.Directional;
        var root = new GameObject("MapGenerationController");
        var controller = root.AddComponent<MapGenerationController>();
        var tiles = root.AddComponent<ProceduralTileGeneration>();
        if (map.mapType == EMapType.Tiles && s_kits.TryGetValue(map, out var kit))
        {
            tiles.flatTile = kit.flat;
            tiles.slopeTile = kit.slope;
            tiles.wallFlat = kit.wallFlat;
            tiles.wallLeftUp = kit.wallLeftUp;
            tiles.wallLeftDown = kit.wallLeftDown;
            tiles.wallLeftCross = kit.wallLeftCross;
        }
        controller.proceduralTileGeneration = tiles;
        controller.proceduralMapMeshGenerator = root.AddComponent<MapGenerator>();
        controller.RandomTileObjects = root.AddComponent<GenerateTileObjects>();
        var spawner = root.AddComponent<SpawnInteractables>();
        spawner.chest = Content.chest;
        spawner.chestFree = Content.chestFree;
        spawner.rails = new[] { Content.rail };
        controller.interactablesSpawner = spawner;
        var placer = root.AddComponent<RandomObjectPlacer>();
        placer.chargeShrineSpawns = Group(1, 2, Content.chargeShrine);
        placer.greedShrineSpawns = Group(0, 1, Content.greedShrine);
        placer.shadyGuy = Content.shadyGuy;
        placer.moai = Content.moai;
        placer.bossSpawner = Content.bossSpawner;
        controller.randomObjectPlacer = placer;
        var grass = root.AddComponent<GrassRenderer>();
        grass.chunkManager = root.AddComponent<GrassChunkManager>();
        controller.grassRenderer = grass;
        root.AddComponent<Unity.AI.Navigation.NavMeshSurface>();

        var mp = stage.mapParameters;
        float extent = map.mapType == EMapType.Tiles ? mp.size * mp.scaledTileWidth : MapGenerator.mapChunkSize * mp.scaledTileWidth;
        var kill = new GameObject("WorldColliderTrigger");
        kill.transform.position = new Vector3(0f, -60f, 0f);
        var box = kill.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(extent * 3f, 20f, extent * 3f);
        kill.AddComponent<WorldColliderTrigger>();
        return controller;
    }
}
