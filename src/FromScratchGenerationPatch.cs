using Assets.Scripts.Managers;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Builds a from-scratch level's terrain from its grid in place of the map's procedural layout,
/// and puts the spawn and the boss spawner where the level says.
/// </summary>
public static class FromScratchGenerationPatch
{
    /// <summary>
    /// The player's body sits this far below the authored spawn point (StartupCover.AttemptPlace),
    /// and the spawn objects stand where the body is placed.
    /// </summary>
    private const float BodyOffset = 1.925f;

    private static ModLogger? _logger;
    // Armed by the loader for the run it is about to start; the run's start takes it.
    private static LevelFile? _armed;
    // The from-scratch level of the current run, kept for a restart of that run.
    private static LevelFile? _runLevel;
    // Set when the run starts or restarts; the run's next tile generation consumes it.
    private static bool _pending;

    /// <summary>The from-scratch level of the running generation, or null for any other run.</summary>
    public static LevelFile? ActiveLevel { get; private set; }

    /// <summary>
    /// Where the active level's grid sits in the generator grid: the generator cell of its cell
    /// (0, 0) and the generator grid's size. Null while no from-scratch level is active.
    /// </summary>
    internal static (int OffsetX, int OffsetZ, int Width, int Depth)? Placement { get; private set; }

    public static void Install(ModLogger logger)
    {
        _logger = logger;
        MapGenerationController.A_PreGeneration += (Il2CppSystem.Action)(() =>
        {
            ActiveLevel = null;
            Placement = null;
        });
        MapGenerationController.A_GenerationComplete += (Il2CppSystem.Action)(() => OnGenerationComplete());
    }

    /// <summary>Called for every run the loader starts; only a from-scratch level is kept.</summary>
    public static void Arm(LevelFile level)
    {
        _armed = level.IsFromScratch ? level : null;
        if (_armed is { Grid: { } grid })
        {
            _logger?.Msg($"FromScratch: armed a {grid.Width}x{grid.Depth} grid for the next generation");
        }
    }

    private static void OnGenerationComplete()
    {
        // A terrain map never generates tiles, so the armed level is dropped there.
        if (_pending)
        {
            _pending = false;
            _logger?.Warning("FromScratch: the map has no tile grid; a from-scratch level needs a tile map, its own terrain stays");
        }
        if (ActiveLevel is not { } level)
        {
            return;
        }
        var controller = UnityEngine.Object.FindObjectOfType<MapGenerationController>();
        if (level.Spawn is { } spawn && controller != null)
        {
            Place(controller.spawnPlatform, spawn, BodyOffset);
            Place(controller.spawnPortal, spawn, BodyOffset);
        }
        var bossSpawner = UnityEngine.Object.FindObjectOfType<InteractableBossSpawner>();
        if (level.BossSpawner is { } boss && bossSpawner != null)
        {
            var before = bossSpawner.transform.position;
            Place(bossSpawner.gameObject, boss, 0f);
            // The boss portal stands by the spawner, so it moves along with it.
            if (controller?.bossPortal != null)
            {
                controller.bossPortal.transform.position += bossSpawner.transform.position - before;
            }
        }
        else if (level.BossSpawner != null)
        {
            _logger?.Warning("FromScratch: the generation made no boss spawner to place");
        }
    }

    private static void Place(GameObject? go, SpawnPoint point, float below)
    {
        if (go == null || point.Position is not { Count: 3 } p)
        {
            return;
        }
        go.transform.position = new Vector3(p[0], p[1] - below, p[2]);
        if (point.Rotation is { Count: 3 } r)
        {
            go.transform.rotation = Quaternion.Euler(r[0], r[1], r[2]);
        }
        if (point.Scale is { Count: 3 } s)
        {
            go.transform.localScale = new Vector3(s[0], s[1], s[2]);
        }
        ChildHider.Hide(go, point.HiddenChildren, _logger);
        _logger?.Msg($"FromScratch: placed '{go.name}' at {go.transform.position} euler {go.transform.eulerAngles}");
    }

    /// <summary>
    /// Replaces the layout Generate just built with the level's grid: the generated tiles and
    /// walls go, the authored cells are made the way the live editor makes tiles, the walls are
    /// refilled around them and the ground collider is rebuilt.
    /// </summary>
    private static void Build(ProceduralTileGeneration tileGen, LevelFile level, ModLogger logger)
    {
        var grid = level.Grid!.Value;
        var cells = tileGen.proceduralTiles;
        foreach (var list in new[] { tileGen.tiles, tileGen.flatTiles, tileGen.fillTiles })
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == null) continue;
                list[i].SetActive(false);
                UnityEngine.Object.Destroy(list[i]);
            }
            list.Clear();
        }
        for (var x = 0; x < cells.Length; x++)
            for (var z = 0; cells[x] != null && z < cells[x].Length; z++)
                cells[x][z] = null;

        var (offsetX, offsetZ) = FromScratchLayout.Offset(grid, cells.Length, cells[0].Length);
        var built = new List<(int x, int z)>();
        foreach (var ((x, z), tile) in grid.ToLevelState().Tiles.OrderBy(t => t.Key.X).ThenBy(t => t.Key.Z))
        {
            var (gx, gz) = (x + offsetX, z + offsetZ);
            if (gx < 0 || gx >= cells.Length || cells[gx] == null || gz < 0 || gz >= cells[gx].Length)
            {
                logger.Warning($"FromScratch: cell ({x},{z}) lies outside the {cells.Length}-wide tile grid; skipped");
                continue;
            }
            var slope = tile.Slope != SlopeDirection.None;
            var dir = slope ? ToDirection(TilePlacement.UphillVector(tile.Slope)) : Vector3.forward;
            var instance = tileGen.InstantiateTile(new Vector2Int(gx, gz), tile.Height,
                slope ? tileGen.slopeTile : tileGen.flatTile, dir, dir);
            // InstantiateTile may already have registered the tile; the checks keep one entry.
            if (!tileGen.tiles.Contains(instance))
                tileGen.tiles.Add(instance);
            if (!slope && !tileGen.flatTiles.Contains(instance))
                tileGen.flatTiles.Add(instance);
            cells[gx][gz] = instance.GetComponent<ProceduralTile>();
            GroundSkin.Apply(instance, gx, gz, level.GroundZones ?? [], logger);
            built.Add((gx, gz));
        }
        var spacing = tileGen.currentMapParameters.scaledTileWidth;
        FillRegeneration.Regenerate(tileGen, spacing, built, logger, includeExterior: true);
        CollisionRebuild.Replace(tileGen, logger);
        Placement = (offsetX, offsetZ, cells.Length, cells[0].Length);
        logger.Msg($"FromScratch: built {built.Count} tile(s) of the {grid.Width}x{grid.Depth} grid at ({offsetX},{offsetZ}) in the {cells.Length}x{cells[0].Length} tile grid");
    }

    /// Planar part of an uphill vector; the height part is implied by the level.
    private static Vector3 ToDirection((int X, int Z) step) => new Vector3(step.X, 0, step.Z);

    [HarmonyPatch(typeof(ProceduralTileGeneration), nameof(ProceduralTileGeneration.Generate))]
    private static class GeneratePostfix
    {
        /// <summary>
        /// Runs after the procedural layout exists and before anything is spawned on it, so the
        /// later spawning steps stand their objects on the level's own tiles.
        /// </summary>
        private static void Postfix(ProceduralTileGeneration __instance)
        {
            // Only the first generation of the run the level was armed for builds it; later stages
            // keep the map's own layout.
            if (!_pending || _runLevel is not { } level || __instance?.proceduralTiles == null)
            {
                return;
            }
            _pending = false;
            var logger = _logger ?? ModLogger.Default;
            try
            {
                Build(__instance, level, logger);
                ActiveLevel = level;
            }
            catch (Exception e)
            {
                logger.Error($"FromScratch: building the grid failed: {e}");
            }
        }
    }

    /// <summary>
    /// Each run takes what was armed for it, so a run the loader did not arm has no level.
    /// Normal priority runs after the loader's own StartNewMap prefix, which may arm here.
    /// </summary>
    [HarmonyPatch(typeof(MapController), nameof(MapController.StartNewMap))]
    private static class StartNewMapPrefix
    {
        private static void Prefix()
        {
            _runLevel = _armed;
            _armed = null;
            _pending = _runLevel != null;
        }
    }

    /// <summary>A restart of the run builds the same level again.</summary>
    [HarmonyPatch(typeof(MapController), nameof(MapController.RestartRun))]
    private static class RestartRunPrefix
    {
        private static void Prefix() => _pending = _runLevel != null;
    }
}
