using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Decides whether the terrain generation seed is pinned.
///
/// Two switches have to agree. <see cref="IsEnabled"/> needs both the terrain seed variable and the development
/// variable to be set. <see cref="Arm"/> is given the parsed seed and both verdicts as plain arguments, which keeps
/// the decision testable without the game.
/// </summary>
public static class TerrainSeedMeasurement
{
    /// <summary>
    /// Both this variable and MEGABONK_DEV must be set; either alone leaves every patch below a
    /// pass-through.
    /// </summary>
    public const string EnvironmentVariable = "MEGABONK_DEV_TERRAIN_SEED";

    /// <summary>
    /// Null means no pin is pending; only Arm sets a value and TakePin or Reset clears it.
    /// </summary>
    private static int? _pending;

    public static bool IsEnabled => EnvFlag.IsSet(EnvironmentVariable) && EnvFlag.IsSet("MEGABONK_DEV");

    /// <summary>
    /// True from Arm with both verdicts true and a seed until the next TakePin or Reset.
    /// </summary>
    public static bool IsArmed => _pending is not null;

    /// <summary>Pin the next <see cref="MapGenerator.GenerateMap(MapData, StageData, int)"/> to a seed.</summary>
    public static void Arm(int? forcedSeed, bool development, bool enabled) => _pending = development && enabled ? forcedSeed : null;

    /// <summary>
    /// The pin that was armed, if any, clearing it. Clearing is the point: a pin that survived to the next
    /// generation would seed the wrong terrain quietly.
    /// </summary>
    public static int? TakePin()
    {
        // Read and clear in one place, so one Arm pins at most one generation even if GenerateMap
        // runs twice.
        var pin = _pending;
        _pending = null;
        return pin;
    }

    /// <summary>Drops any pending pin without generating, so a measurement cannot leak into the next.</summary>
    public static void Reset() => _pending = null;
}

/// <summary>
/// The single chokepoint that pins the terrain seed, and the logging that shows what the seed reaches: the noise
/// parameters and hashes of the height grids the mesh is built from.
/// </summary>
public static class TerrainSeedPatch
{
    private static ModLogger? _logger;

    /// <summary>
    /// The logger is kept even when measurement is off, because IsEnabled is re-read at every
    /// patched call.
    /// </summary>
    public static void Install(ModLogger logger)
    {
        _logger = logger;

        if (TerrainSeedMeasurement.IsEnabled)
        {
            // The announcement that turns the harness from dormant machinery into a visible choice.
            logger?.Msg($"TerrainSeed: measurement enabled; a seeded harness load pins the terrain generation seed.");
        }
    }

    /// <summary>Log one grid's hash, cell count and value range. A null grid is reported, not assumed.</summary>
    private static void Hash(string label, Il2CppObjectBase? grid)
    {
        // The hash, stats and pointer all describe the same grid passed in, so a null grid still
        // yields a line with "<null>".
        var item = TerrainGrid.Read(grid, 0, out var read);

        var hash = TerrainHash.Of(item, out var cells);
        var summary = TerrainGridLayout.Of(item) is { } stats
            ? $" min={stats.Min.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}" +
              $" max={stats.Max.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}" +
              $" mean={stats.Mean.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}"
            : string.Empty;

        // A zero pointer counts as null, since an interop wrapper can outlive the native object it
        // pointed at.
        _logger?.Msg($"TerrainSeed: {label} hash={hash ?? "<none>"} cells={cells} read={read} " +
                     $"ptr={(grid is null || grid.Pointer == IntPtr.Zero ? "<null>" : $"0x{grid.Pointer.ToInt64():X}")}{summary}");
    }

    private static string Stage(StageData? stageData) => stageData != null ? stageData.name ?? "<unnamed>" : "<none>";

    [HarmonyLib.HarmonyPatch(typeof(MapGenerator),
        nameof(MapGenerator.GenerateMap), new[] { typeof(MapData), typeof(StageData), typeof(int) })]
    private static class GenerateMapSeedsTheTerrain
    {
        /// <summary>
        /// Set while the pinned call runs, so the prefix lets its own re-entrant call through instead of pinning
        /// it again.
        /// </summary>
        private static bool _pinnedCall;

        /// <remarks>
        /// Prefix, so a pinned generation replaces the game's own: it runs GenerateMap with the pinned seed and
        /// skips the original.
        /// </remarks>
        private static bool Prefix(MapData mapData, StageData stageData, int seed, MapGenerator __instance)
        {
            // The pinned call re-enters this prefix; without the flag it would take no pin and log
            // the pinned seed as "left to the game".
            if (!TerrainSeedMeasurement.IsEnabled || _pinnedCall)
            {
                return true;
            }
            // TakePin runs only when enabled, so a pin armed while disabled stays pending until
            // Reset.
            if (TerrainSeedMeasurement.TakePin() is not int pinned)
            {
                _logger?.Msg($"TerrainSeed: seed={seed} left to the game stage={Stage(stageData)}");

                return true;
            }

            _logger?.Msg(
                $"TerrainSeed: pinned seed={pinned} (the game rolled {seed}) stage={Stage(stageData)}");

            // Set before the call and cleared in finally, so an exception in generation cannot
            // leave every later generation bypassing the pin.
            _pinnedCall = true;

            try
            {
                __instance.GenerateMap(mapData, stageData, pinned);
            }
            finally
            {
                _pinnedCall = false;
            }

            // False skips the original, which would otherwise generate a second time with the
            // rolled seed.
            return false;
        }
    }

    // Noise.GenerateNoiseMap is where the seed meets the noise parameters. Logging them shows the seed the caller
    // actually chose, and whether it reaches the height field at all.
    [HarmonyLib.HarmonyPatch(typeof(Noise), nameof(Noise.GenerateNoiseMap))]
    private static class NoiseUsesTheSeededGrid
    {
        private static void Prefix(int seed, float scale, int octaves, float persistance, float lacunarity, float blend,
            float blendStrength)
        {
            // The prefix only logs, so it never changes the arguments the game passes on.
            if (!TerrainSeedMeasurement.IsEnabled)
            {
                return;
            }

            _logger?.Msg($"TerrainSeed: noise seed={seed} scale={scale:0.####} octaves={octaves} " +
                         $"persistance={persistance:0.####} lacunarity={lacunarity:0.####} " +
                         $"blend={blend:0.####} blendStrength={blendStrength:0.####}");
        }
    }

    // MeshGenerator.GenerateTerrainMesh receives the height grid. Hashing it beside the generator's own grids shows
    // whether the grid reaches the mesh unchanged.
    [HarmonyLib.HarmonyPatch(typeof(MeshGenerator), nameof(MeshGenerator.GenerateTerrainMesh))]
    private static class HashesTheTerrainGrid
    {
        private static void Prefix(Il2CppObjectBase heightMap)
        {
            if (!TerrainSeedMeasurement.IsEnabled)
            {
                return;
            }

            var generator = MapGenerator.Instance ?? UnityEngine.Object.FindObjectOfType<MapGenerator>();

            _logger?.Msg(
                $"TerrainSeed: mesh from generator={generator?.name ?? "<none>"} chunkSize={MapGenerator.mapChunkSize}");

            // Three hashes side by side: equal values mean the mesh is built from the generator's
            // grid unchanged.
            Hash("meshArgument", heightMap);
            Hash("heightMap", generator?.heightMap);
            Hash("staticNoiseMap", MapGenerator.staticNoiseMap);
        }
    }
}
