namespace MegabonkLevels;

using HarmonyLib;
using Assets.Scripts.Game.MapGen;
using Utility;
using UnityEngine;

/// <summary>
/// Forces map generation seeds. DebugSeed makes Generate use a fixed debug seed, MapSeedOnly sets
/// only the map seed, and LevelSeed uses a level's own seed. In every forced mode the later
/// spawning steps are reseeded with a per-phase seed.
/// </summary>
public static class SeedForcePatch
{
    /// <summary>
    /// Used both as the debug seed and as the base for the per-phase spawn seeds in the DebugSeed
    /// and MapSeedOnly modes.
    /// </summary>
    public const int FixedSeed = 20261007;
    private static ModLogger? _logger;

    public static SeedForceMode Mode { get; private set; }

    public static int LevelSeedValue { get; private set; }

    public static void Install(ModLogger logger) => _logger = logger;

    public static void CycleMode()
    {
        // The cycle goes Off, DebugSeed, MapSeedOnly and back to Off; it never enters LevelSeed,
        // and cycling from LevelSeed drops straight to Off.
        Mode = Mode switch
        {
            SeedForceMode.Off => SeedForceMode.DebugSeed,
            SeedForceMode.DebugSeed => SeedForceMode.MapSeedOnly,
            _ => SeedForceMode.Off,
        };
        _logger?.Msg($"SeedForcePatch mode -> {Mode} (fixedSeed={FixedSeed})");
    }

    /// <summary>The editor's only entry: answer every post-Generate seeding call of one run with its LEVEL's own seed.</summary>
    public static void ForceLevelSeed(int seed)
    {
        LevelSeedValue = seed;
        Mode = SeedForceMode.LevelSeed;
        _logger?.Msg($"SeedForcePatch mode -> {Mode} (levelSeed={seed})");
    }

    /// <summary>End of an editor session: the slot must return the game to its own seeding.</summary>
    public static void ReleaseLevelSeed()
    {
        // The level seed is cleared together with the mode, so no stale value can be used by a
        // later forced mode.
        LevelSeedValue = 0;
        Mode = SeedForceMode.Off;
        _logger?.Msg($"SeedForcePatch mode -> {Mode} (seed left to the game)");
    }

    private static void ReseedPhase(int phase)
    {
        // A null result means the current mode forces nothing and the game's own random state is
        // left alone.
        var seed = SpawnSeed.ForcedSeed(Mode, FixedSeed, LevelSeedValue);
        if (seed is not { } forcedSeed)
        {
            return;
        }

        var phaseSeed = SpawnSeed.PhaseSeed(forcedSeed, phase);
        // Both Unity's random and the game's own random are reset, so spawning steps using either
        // generator repeat from run to run.
        UnityEngine.Random.InitState(phaseSeed);
        MyRandom.random = new ConsistentRandom(phaseSeed);
    }

    [HarmonyPatch(typeof(ProceduralTileGeneration), nameof(ProceduralTileGeneration.Generate))]
    private static class GeneratePrefix
    {
        /// <summary>
        /// Runs before Generate, so the debug-seed flag changed here is what the original method
        /// sees.
        /// </summary>
        private static void Prefix(ProceduralTileGeneration __instance, ref bool useDebugSeed)
        {
            switch (Mode)
            {
                case SeedForceMode.DebugSeed:
                    __instance.debugSeed = FixedSeed;
                    useDebugSeed = true;
                    break;
                case SeedForceMode.MapSeedOnly:
                    // Only the static map seed is set; useDebugSeed keeps the caller's value.
                    MapGenerationController.mapSeed = FixedSeed;
                    break;
                case SeedForceMode.LevelSeed:
                    // LevelSeed goes through the same debug-seed path as DebugSeed, but with the
                    // level's own seed.
                    __instance.debugSeed = LevelSeedValue;
                    useDebugSeed = true;
                    break;
            }
        }
    }

    // Reseed before each of the four post-generation spawning steps, each with its own phase seed.
    [HarmonyPatch(typeof(GenerateTileObjects), nameof(GenerateTileObjects.Generate))]
    private static class GenerateTileObjectsPrefix
    {
        /// <summary>
        /// Phase numbers 1 to 4 must stay distinct and fixed so each step gets its own repeatable
        /// seed.
        /// </summary>
        private static void Prefix() => ReseedPhase(1);
    }

    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnChests))]
    private static class SpawnChestsPrefix
    {
        private static void Prefix() => ReseedPhase(2);
    }

    [HarmonyPatch(typeof(SpawnInteractables), nameof(SpawnInteractables.SpawnShrines))]
    private static class SpawnShrinesPrefix
    {
        private static void Prefix() => ReseedPhase(3);
    }

    [HarmonyPatch(typeof(RandomObjectPlacer), nameof(RandomObjectPlacer.GenerateInteractables))]
    private static class GenerateInteractablesPrefix
    {
        private static void Prefix() => ReseedPhase(4);
    }
}
