using System;
using System.Collections.Generic;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>Consume a staged <c>.mblevel.json</c> at the game's first load.</summary>
public static class LevelLoaderPatch
{
    private const string DevVariable = "MEGABONK_DEV";

    /// <summary>
    /// Held run for the character screen. AwaitingCharacter is false when staged by
    /// HoldForNextStart, so the StartNewMap prefix consumes it at the next start without checking
    /// the restriction.
    /// </summary>
    private static (LevelFile Level, ModLogger Logger, bool AwaitingCharacter, bool Unseeded)? _awaitingCharacter;

    /// <summary>Seconds to keep retrying the map lookup before rejecting as missing.</summary>
    private const float MapDataWaitSeconds = 20f;

    /// <summary>Characters the loaded map accepts, null = any.</summary>
    public static IReadOnlyList<string> AllowedCharacters { get; private set; }

    /// <summary>The loaded map's character notes, null = none.</summary>
    public static string MapDescription { get; private set; }

    /// <summary>Apply one level's presentation metadata.</summary>
    /// <param name="level">The level whose character policy and notes to expose.</param>
    public static void ApplyMetadata(LevelFile level)
    {
        AllowedCharacters = level.AllowedCharacters;
        MapDescription = level.MapDescription;
    }

    /// <summary>
    /// Reads, migrates and applies overrides in one step; any read or parse failure is logged and
    /// reported as false. Pack, kit and build mismatches only warn and never block the load.
    /// </summary>
    private static bool TryRead(string path, ModLogger logger, LoadOverrides overrides, out LevelFile level)
    {
        level = default;
        try
        {
            level = overrides.Apply(LevelFileSerializer.DeserializeWithMigration(System.IO.File.ReadAllText(path)));
        }
        catch (Exception ex)
        {
            logger.Error($"LevelLoader: failed to read '{path}': {ex.Message}");
            return false;
        }
        foreach (var (packName, packVersion) in level.Packs)
        {
            var warning = GamePackVersionCheck.MismatchWarning(packName, packVersion, PackPrefabs.ManifestVersion(packName));
            if (warning != null)
            {
                logger.Warning(warning);
            }
        }
        // PackKitVersions may be null in a file; an empty map keeps the loop uniform.
        foreach (var (packName, kitVersion) in level.PackKitVersions ?? new Dictionary<string, string>())
        {
            var warning = GamePackVersionCheck.KitMismatchWarning(packName, kitVersion, PackPrefabs.KitVersion(packName));
            if (warning != null)
            {
                logger.Warning(warning);
            }
        }
        var buildWarning = GameBuildIdCheck.MismatchWarning(level.GameBuildId, GameBuildIdPatch.CurrentBuildId());
        if (buildWarning != null)
        {
            logger.Warning(buildWarning);
        }
        return true;
    }

    /// <summary>Read and stage a staged level for the next fresh game start.</summary>
    /// <param name="path">The staged <c>.mblevel.json</c> file path.</param>
    /// <param name="logger">Lifecycle logger.</param>
    /// <returns>Whether the file was read and staged.</returns>
    public static bool HoldForNextStart(string path, ModLogger logger)
    {
        if (!TryRead(path, logger, default, out var level))
        {
            return false;
        }
        _awaitingCharacter = (level, logger, false, false);
        return true;
    }

    /// <summary>Stage a run for the next game start, or dispatch it now if the game is already loaded.</summary>
    /// <param name="path">The staged <c>.mblevel.json</c> file path.</param>
    /// <param name="logger">Lifecycle logger.</param>
    /// <param name="overrides">CLI overrides applied after the file loads.</param>
    /// <returns>Whether the file was read and handled.</returns>
    public static bool LoadAndStart(string path, ModLogger logger, LoadOverrides overrides = default)
    {
        if (!TryRead(path, logger, overrides, out var level))
        {
            return false;
        }
        // Never starts here; Pump does the work on a later tick, and the timestamp starts the
        // 20-second map wait.
        _pending.Add((level, logger, path, Time.realtimeSinceStartup, overrides.Character, overrides.Unseeded));
        return true;
    }

    private static readonly List<(LevelFile Level, ModLogger Logger, string Path, float QueuedAt, string CharacterName, bool Unseeded)> _pending = new();
    private static readonly InitialStageOverride InitialStage = new();

    /// <summary>Per-tick drain. Retries map lookups until data is ready or the deadline passes.</summary>
    public static void Pump()
    {
        // Walks backwards so RemoveAt does not shift entries still to visit.
        for (var index = _pending.Count - 1; index >= 0; index--)
        {
            var (level, logger, _, queuedAt, characterName, unseeded) = _pending[index];
            if (StartOnce(level, logger, characterName, unseeded))
            {
                _pending.RemoveAt(index);
            }
            else if (Time.realtimeSinceStartup - queuedAt > MapDataWaitSeconds)
            {
                RejectMissingMap(level.Map, logger);
                _pending.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// True means the entry is finished, whether started, held or failed. Only false keeps it
    /// queued, and only a missing map returns false.
    /// </summary>
    private static bool StartOnce(LevelFile level, ModLogger logger, string characterName, bool unseeded)
    {
        var mapData = FindMapData(level.Map);
        if (mapData == null)
        {
            return false; // not loaded yet; Pump retries
        }
        // A bad stage index cannot improve with time, so it is dropped rather than retried.
        if (level.StageIndex < 0 || level.StageIndex >= mapData.stages.Length)
        {
            logger.Error($"LevelLoader: load failed: stageIndex {level.StageIndex} out of range for {level.Map} ({mapData.stages.Length} stages)");
            return true;
        }
        int? character;
        try
        {
            // An explicit character name wins over the level's allowed list; an unknown name
            // throws ArgumentException and ends this run.
            character = DevCharacter.Resolve(EnvFlag.IsSet(DevVariable), characterName);
        }
        catch (ArgumentException ex)
        {
            logger.Error($"LevelLoader: load failed: {ex.Message}");
            return true;
        }
        // With an explicit character the allowed-list hold is skipped entirely.
        if (character is { } chosen)
        {
            var outcome = CharacterOverride.TryApply(id => CharacterMenu.selectedCharacter = (ECharacter)id, chosen);
            if (outcome is not null)
            {
                logger.Warning(outcome);
            }
            else
            {
                logger.Msg($"LevelLoader: character={(ECharacter)chosen}");
            }
        }
        else if (CharacterPolicy.AllowedIds(level.AllowedCharacters) is { } allowed)
        {
            // Hold here, after the native startup state exists but before any run begins.
            _awaitingCharacter = (level, logger, true, unseeded);
            CharacterScreenPatch.SetRestricted(true, allowed);
            logger.Msg($"LevelLoader: waiting for a character to be confirmed on the character screen for map={level.Map}");
            return true;
        }
        // Checked after the character branch so a held run is re-checked in AwaitedStartPrefix
        // instead.
        if (RefuseOversizedGrid(level, mapData, logger))
        {
            return true;
        }
        var runConfig = PrepareRun(level, logger, mapData, unseeded);
        try
        {
            MapController.StartNewMap(runConfig);
        }
        catch (Exception ex)
        {
            // Still returns true so a throwing start is not retried every tick.
            StartupCover.OnStartFailed("MapController.StartNewMap threw");
            logger.Error($"LevelLoader: StartNewMap threw: {ex}");
        }
        return true;
    }

    private static bool RefuseOversizedGrid(LevelFile level, MapData mapData, ModLogger logger)
    {
        // Only from-scratch layouts with a grid have a size to check.
        if (level.Grid is not { } grid)
        {
            return false;
        }
        var refusal = FromScratchLayout.SizeRefusal(grid, mapData.stages[level.StageIndex].mapParameters.size);
        if (refusal == null)
        {
            return false;
        }
        StartupCover.OnCancelled("load refused");
        logger.Error("LevelLoader: load refused: " + refusal);
        return true;
    }

    /// <summary>
    /// Arms every per-run patch before StartNewMap reads them; each caller must pass a stage index
    /// already checked against mapData.stages.
    /// </summary>
    private static RunConfig PrepareRun(LevelFile level, ModLogger logger, MapData mapData, bool unseeded)
    {
        // Random runs clear the level seed outright so the game's ordinary level RNG rolls.
        if (unseeded)
        {
            SeedForcePatch.ReleaseLevelSeed();
        }
        else
        {
            SeedForcePatch.ForceLevelSeed(level.Seed);
        }
        FromScratchGenerationPatch.Arm(level);
        LiveEditPatch.SetPendingEdits(
            level.Edits,
            level.NoGrass,
            level.PlayerStart ?? level.Spawn?.Position,
            level.MaxSlopeAngle,
            level.KillFloorY,
            level.BossSpawnPosition,
            level.GrindRequiresSlide,
            level.PackKitVersions,
            level.FallDamageCharacter,
            level);
        LevelMusic.Prepare(level.Music, logger);
        LevelTitle.Prepare(level.Title, level.Description, logger);
        // Same values as ApplyMetadata, kept in step here for started runs.
        AllowedCharacters = level.AllowedCharacters;
        MapDescription = level.MapDescription;
        CustomLevelState.MarkPendingStart();
        // Seed logging and the seed measurement both report the level seed, but an unseeded run
        // passes null so nothing forces terrain.
        InitialStage.Arm(level.StageIndex, EnvFlag.IsSet(DevVariable), EnvFlag.IsSet("MEGABONK_DEV_STAGE_OVERRIDE"));
        TerrainSeedMeasurement.Arm(unseeded ? null : level.Seed, EnvFlag.IsSet(DevVariable), TerrainSeedMeasurement.IsEnabled);
        if (TerrainSeedMeasurement.IsArmed)
        {
            logger.Msg($"TerrainSeed: armed terrain seed {level.Seed} for the next generation");
        }
        logger.Msg($"LevelLoader: starting map={level.Map} stage={level.StageIndex} tier={level.Tier} seed={(unseeded ? "game-rolled" : level.Seed.ToString())}");
        if (CustomTierCap.IsCapped(level.Tier))
        {
            logger.Msg($"LevelLoader: tier {level.Tier} capped to {CustomTierCap.MaxTier}");
        }
        // The tier is clamped to CustomTierCap.MaxTier; the log line above records when that
        // happens.
        return new RunConfig
        {
            mapData = mapData,
            stageData = mapData.stages[level.StageIndex],
            mapTierIndex = CustomTierCap.Clamp(level.Tier)
        };
    }

    /// <summary>Whether a custom-character run is waiting for a character to be confirmed.</summary>
    public static bool HasAwaitingCharacter => _awaitingCharacter != null;

    /// <summary>Reset the held load and restriction when the player leaves the game for the menu.</summary>
    /// <param name="movingToMaps">The menu was disabled as part of opening the maps page, which is not a real exit.</param>
    public static void OnMenuDisabled(bool movingToMaps = false)
    {
        // Opening the maps page also disables the menu; MenuBackout decides whether this is a real
        // exit.
        if (!MenuBackout.ShouldCancel(HasAwaitingCharacter, CharacterScreenPatch.Restricted, movingToMaps))
        {
            return;
        }
        CancelAwaitingCharacter();
        CharacterScreenPatch.SetRestricted(false);
    }

    /// <summary>Reset the startup state so a later game start is not mistaken for first startup.</summary>
    public static void CancelAwaitingCharacter()
    {
        if (_awaitingCharacter is { } held)
        {
            StartupCover.OnCancelled("load cancelled while waiting for a character");
            held.Logger.Msg("LevelLoader: cancelled held load");
        }
        _awaitingCharacter = null;
    }

    private static void RejectMissingMap(EMap map, ModLogger logger)
    {
        var available = new List<string>();
        foreach (var candidate in Resources.FindObjectsOfTypeAll<MapData>())
        {
            available.Add($"{candidate.name}={(int)candidate.eMap}");
        }
        logger.Error($"LevelLoader: load failed: no MapData found for map={map} ({(int)map}); available: {string.Join(", ", available)}");
    }

    /// <summary>Resolve a map to its stock or mod-owned map data.</summary>
    /// <param name="map">The requested map entry.</param>
    /// <returns>The matching map data, or null when no stock or mod map exposes it.</returns>
    public static MapData FindMapData(EMap map) => CatalogPrefabs.TryFindMap(map);

    /// <summary>Injects the staged custom stage into MapController's probable initial progression.</summary>
    [HarmonyPatch(typeof(MapController), "LoadNextStage")]
    private static class InitialStagePrefix
    {
        private static void Prefix()
        {
            // Runs before LoadNextStage advances MapController.index, so the value set here is the
            // one it advances from; the log shows it 1-based.
            if (InitialStage.TakeBeforeAdvance(MapController.index) is { } stageBeforeAdvance)
            {
                MapController.index = stageBeforeAdvance;
                ModLogger.Default.Msg($"LevelLoader: development initial stage override -> {stageBeforeAdvance + 1}");
            }
        }
    }

    /// <summary>Ensures nothing overwrites a staged run held for character confirmation.</summary>
    [HarmonyPatch(typeof(MapController), "StartNewMap")]
    private static class AwaitedStartPrefix
    {
        /// <summary>
        /// Runs first so later prefixes see the RunConfig built from the held level.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ref RunConfig newRunConfig)
        {
            if (_awaitingCharacter is not { } held)
            {
                return;
            }
            var (level, logger, awaiting, unseeded) = held;
            // A held run whose restriction was lifted elsewhere is left alone and the stock config
            // passes through.
            if (awaiting && !CharacterScreenPatch.Restricted)
            {
                return;
            }
            // Detach the held state before any side effects so a later game start does not run this level again.
            var mapData = FindMapData(level.Map);
            // Without map data the held run is dropped, and the stock config is used.
            if (mapData == null)
            {
                logger.Error($"LevelLoader: held load dropped: no MapData for map={level.Map}");
                _awaitingCharacter = null;
                return;
            }
            _awaitingCharacter = null;
            // A bad stage index drops the held run, and the stock config is used.
            if (level.StageIndex < 0 || level.StageIndex >= mapData.stages.Length)
            {
                logger.Error($"LevelLoader: held load dropped: stageIndex {level.StageIndex} out of range for {level.Map} ({mapData.stages.Length} stages)");
                return;
            }
            // Refuse an over-size layout, lifting the character restriction the held load set.
            if (RefuseOversizedGrid(level, mapData, logger))
            {
                // Only a character-screen hold set the restriction, so only that path clears it.
                if (awaiting)
                {
                    CharacterScreenPatch.SetRestricted(false);
                }
                return;
            }
            newRunConfig = PrepareRun(level, logger, mapData, unseeded);
            if (awaiting)
            {
                CharacterScreenPatch.SetRestricted(false);
            }
        }
    }
}
