/*
 * Keeps the state of an in-game level editing session and connects it to the game's map generation
 * events. SetPendingEdits or ApplySettings store a level's edits and settings in static fields,
 * and Install hooks the generation start and completion events. When generation completes,
 * OnGenerationComplete snapshots the generated tile grid as a baseline, indexes the generated
 * objects, builds a Session, and folds the armed edits through the planner and the Applier, which
 * realizes tile and object actions in the scene. Editor-facing members then read that live session
 * or push further ops through it, and SnapshotLevelFile turns the live state back into a
 * LevelFile. Every one of these shares the static fields, so stored settings carry over until a
 * generation without armed edits clears some of them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using HarmonyLib;
using Assets.Scripts.Managers;
using Assets.Scripts._Data.Objects;
using Assets.Scripts.Game.Interactables;
using Assets.Scripts.MapGeneration.GeneratorComponents;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using UnityEngine;

namespace MegabonkLevels;

public static class LiveEditPatch
{
    /// <summary>
    /// Name of the scene root after which BuildIndex starts collecting extra object categories from
    /// the scene roots.
    /// </summary>
    private const string TileObjectsParentName = "TileObjectsParent";
    /// <summary>
    /// Edits waiting for the next generation. OnGenerationComplete and a successful
    /// ApplyPendingEdits set this to null, so each armed list is applied once.
    /// </summary>
    private static IReadOnlyList<EditOp> _pendingEdits;
    /// <summary>
    /// The last level's full edit list, kept so RearmLevelEdits can arm it again after the pending
    /// copy has been consumed.
    /// </summary>
    private static IReadOnlyList<EditOp> _levelEdits;
    private static bool _noGrass;
    private static IReadOnlyList<float> _playerStart;
    private static float? _maxSlopeAngle;
    private static float? _killFloorY;
    private static IReadOnlyList<float> _bossSpawnPosition;
    private static bool _grindRequiresSlide;
    private static string _fallDamageCharacter;
    private static IReadOnlyDictionary<string, string> _packKitVersions;
    /// <summary>
    /// The whole LevelFile of the active level. Seed, ground zones, randomization and shrine fields
    /// are read from it, and OnGenerationComplete resets it to default when a generation has no
    /// armed edits.
    /// </summary>
    private static LevelFile _randomizationSettings;
    /// <summary>
    /// The session for the most recent generation. OnGenerationComplete sets it to null before
    /// building a new one, and FinishRandomizedGeneration relies on that to detect a replaced
    /// session.
    /// </summary>
    private static Session _session;
    /// <summary>
    /// Counts completed generation passes. It is incremented even when no controller is found, so a
    /// change in the value marks a new pass.
    /// </summary>
    private static int _runGeneration;
    /// <summary>
    /// The game's own slope limit, saved while a level's override is in force. It is null whenever
    /// no override has been applied.
    /// </summary>
    private static float? _defaultMaxSlopeAngle;

    public static LevelFile CurrentSettings => _randomizationSettings;

    public static int RunGeneration => _runGeneration;

    public static IReadOnlyList<float> BossSpawnPosition => _bossSpawnPosition;

    public static float? KillFloorY => _killFloorY;

    public static bool GrindRequiresSlide => _grindRequiresSlide;

    public static string FallDamageCharacter => _fallDamageCharacter;

    /// <summary>
    /// Arms edits and level settings to apply once the next generated level exists.
    /// </summary>
    public static void SetPendingEdits(
        IReadOnlyList<EditOp> edits, bool noGrass = false, IReadOnlyList<float> playerStart = null,
        float? maxSlopeAngle = null, float? killFloorY = null,
        IReadOnlyList<float> bossSpawnPosition = null, bool grindRequiresSlide = false,
        IReadOnlyDictionary<string, string> packKitVersions = null,
        string fallDamageCharacter = null, LevelFile randomizationSettings = default)
    {
        // Both fields get the same list: the pending copy is consumed by the next generation, and
        // the level copy lets RearmLevelEdits restore it. Unlike ApplySettings, nothing here
        // validates input or touches the live session.
        _pendingEdits = edits;
        _levelEdits = edits;
        _noGrass = noGrass;
        _playerStart = playerStart;
        _maxSlopeAngle = maxSlopeAngle;
        _killFloorY = killFloorY;
        _bossSpawnPosition = bossSpawnPosition;
        _grindRequiresSlide = grindRequiresSlide;
        _fallDamageCharacter = fallDamageCharacter;
        _packKitVersions = packKitVersions;
        _randomizationSettings = randomizationSettings;
    }

    /// <summary>
    /// Applies a level's settings: stores them for the next generation and updates the
    /// live session's grass, kill floor and slope limit right away.
    /// </summary>
    public static void ApplySettings(LevelFile settings, ModLogger logger)
    {
        // Validation runs before any field is stored. The pending and level edit lists are left
        // untouched here.
        LevelSettings.Validate(settings);
        _noGrass = settings.NoGrass;
        _playerStart = settings.PlayerStart;
        _bossSpawnPosition = settings.BossSpawnPosition;
        _killFloorY = settings.KillFloorY;
        _maxSlopeAngle = settings.MaxSlopeAngle;
        _grindRequiresSlide = settings.GrindRequiresSlide;
        _fallDamageCharacter = settings.FallDamageCharacter;
        _packKitVersions = settings.PackKitVersions;
        _randomizationSettings = settings;
        LevelLoaderPatch.ApplyMetadata(settings);
        LevelTitle.Prepare(settings.Title, settings.Description, logger);
        // The music is prepared again only when the reference changes, so reapplying identical
        // settings leaves the current track alone.
        if (LevelMusic.Reference != settings.Music)
            LevelMusic.Prepare(settings.Music, logger);
        // The live level follows the new settings without waiting for a regeneration.
        var session = LiveSession;
        if (session != null)
        {
            // Grass is switched both ways here, whereas DisableGrassIfRequested during generation
            // can only turn it off.
            if (session.Controller.grassRenderer != null)
                session.Controller.grassRenderer.enabled = !_noGrass;
            // Only tile maps re-arm the kill floor here; a terrain map (no TileGen) keeps whatever
            // OnTerrainGenerationComplete set.
            if (session.TileGen != null)
                KillFloorWatcher.Arm(session.TileGen, logger, _killFloorY);
        }
        // Runs even without a session, so the player's slope limit follows the new settings as
        // soon as a player exists.
        TickMaxSlopeAngle(logger);
    }

    /// <summary>
    /// Arms the last level's edits again, so the next generation pass rebuilds the same edited
    /// level.
    /// </summary>
    public static void RearmLevelEdits() => _pendingEdits = _levelEdits;

    /// <summary>
    /// Applies the armed edits to the existing session instead of waiting for a generation, and
    /// returns how many were applied.
    /// </summary>
    public static int ApplyPendingEdits(ModLogger logger)
    {
        // A null or empty list returns 0. An empty list stays armed.
        if (_pendingEdits == null || _pendingEdits.Count == 0) return 0;
        var session = _session;
        if (session == null) return 0;
        try
        {
            // The edits are folded against the planner's current state, not the generation
            // baseline, so they stack on whatever the session already holds.
            ApplyEdits(session, session.Planner.State, _pendingEdits);
            var count = _pendingEdits.Count;
            // The edits are disarmed only after ApplyEdits returns. An exception leaves them armed
            // and reports 0.
            _pendingEdits = null;
            return count;
        }
        catch (Exception e)
        {
            logger.Error("LiveEdit: ApplyPendingEdits failed: " + e.Message);
            return 0;
        }
    }

    public static void Install(ModLogger logger)
    {
        // Handler registration uses +=, so each call to Install adds another full set of handlers.
        MapGenerationController.A_PreGeneration += (Il2CppSystem.Action)(() => StartupCover.OnGenerationStarting());
        // Reset the per-run streams at the start of every generation pass, so every
        // pass of a level rolls from the level's own seed.
        MapGenerationController.A_PreGeneration += (Il2CppSystem.Action)(() =>
        {
            // Every generation pass starts the run's random stream from the stored level seed, and
            // also clears fall-damage tracking and the painted ground surfaces.
            RunRandom.Reset(_randomizationSettings.Seed);
            FallDamagePatch.ResetTracking();
            GroundSkin.ClearSurfaces();
            if (CustomLevelState.IsActive)
                logger.Msg($"CustomRunRandom: reset seed={_randomizationSettings.Seed} phases=101,102,103");
        });
        SpawnPlayerPortal.A_PortalClosed += (Il2CppSystem.Action)(() => StartupCover.OnPortalClosed());
        SpawnPlayerPortal.A_PortalOpen += (Il2CppSystem.Action)(() => StartupCover.OnPortalOpened());
        // The main entry point: it consumes the armed edits and builds the new session.
        MapGenerationController.A_GenerationComplete += (Il2CppSystem.Action)(() => OnGenerationComplete(logger));
    }

    /// <summary>
    /// A session whose controller compares equal to null, as a destroyed Unity object does, counts
    /// as no session.
    /// </summary>
    private static Session LiveSession => _session != null && _session.Controller != null ? _session : null;

    /// <summary>The live session's grid, or null while editing is inactive.</summary>
    public static LiveGrid? Grid => LiveSession?.Grid;

    /// <summary>The live level's tile generator, or null while editing is inactive.</summary>
    public static ProceduralTileGeneration TileGen => LiveSession?.TileGen;

    /// <summary>
    /// True only with a live session on a map without a tile generator; outside a session this is
    /// false.
    /// </summary>
    public static bool IsTerrainMap => LiveSession is { } session && session.TileGen == null;

    /// <summary>The edits the live session was seeded with.</summary>
    public static IReadOnlyList<EditOp> SeedEdits => LiveSession?.SeedEdits ?? Array.Empty<EditOp>();

    /// <summary>
    /// The tile state at a grid cell in the live session, or null when editing is
    /// inactive. Reads the live planner state, so the editor sees its own unsaved edits.
    /// </summary>
    public static TileState? TileAt(int x, int z) => LiveSession?.Planner.State.GetTile(x, z);

    /// <summary>The live, editable level state, or null outside a session.</summary>
    public static LevelState CurrentState() => LiveSession?.Planner.State;

    /// <summary>The generated collider ray picking hits, or null outside a session.</summary>
    public static MeshCollider GroundCollider() => LiveSession?.GroundCollider();

    /// <summary>The editable object a picking hit belongs to, or null outside a session.</summary>
    public static ObjectTarget? TargetOf(Transform hit) => LiveSession?.Applier.TargetOf(hit);

    /// <summary>The currently active GameObject for an editable object, or null.</summary>
    public static GameObject ObjectFor(ObjectTarget target) => LiveSession?.Applier.FindActive(target);

    /// <summary>
    /// What a selection pick may target, as decided by the live level state; the
    /// target itself outside a session.
    /// </summary>
    public static ObjectTarget SelectionTarget(ObjectTarget target, bool selectHidden) =>
        LiveSession?.Planner.State.SelectionTarget(target, selectHidden) ?? target;

    /// <summary>The object's visible model renderers.</summary>
    public static IEnumerable<Renderer> ModelRenderers(GameObject go) => Applier.ModelRenderers(go);

    /// <summary>All editable objects that are currently active in the scene.</summary>
    public static IReadOnlyList<(ObjectTarget Target, GameObject GameObject)> PickableObjects()
        => LiveSession?.Applier.PickableObjects() ?? new List<(ObjectTarget, GameObject)>();

    /// <summary>The catalog id a placed object was spawned with, or null.</summary>
    public static CatalogId? CatalogIdOf(ObjectTarget target) => LiveSession?.Applier.CatalogIdOf(target);

    /// <summary>A spawnable unity prefab for resolution testing, or null if it cannot resolve.</summary>
    public static GameObject PrefabFor(CatalogId id) => LiveSession?.Applier.PrefabFor(id);

    /// <summary>
    /// Plans an editor operation against the live state, or returns false on an invalid
    /// operation. A remove or move captures the object's current transform as the
    /// baseline. An object.place without a placement id gets the next free one.
    /// </summary>
    public static bool TryBuildPlan(EditOp op, out EditCommandPlan plan)
    {
        var session = _session;
        if (session == null) { plan = default; return false; }
        TransformData? currentBaseline = null;
        // The object's current world transform is captured before planning so a remove or move has
        // a baseline to restore. A missing or inactive object leaves the baseline null.
        if (op.OpType == "object.remove" || op.OpType == "object.move")
        {
            var target = op.OpType == "object.remove"
                ? RemoveObject.FromEditOp(op).Target
                : MoveObject.FromEditOp(op).Target;
            var go = ObjectFor(target);
            if (go != null)
                currentBaseline = new TransformData(ToData(go.transform.position),
                    ToData(go.transform.eulerAngles), ToData(go.transform.localScale));
        }
        try
        {
            // The place op is rebuilt with an explicit placement id, so the plan and the later
            // apply agree on the id.
            if (op.OpType == "object.place")
            {
                var place = PlaceObject.FromEditOp(op);
                op = new PlaceObject(place.CatalogId, place.Position, place.Rotation, place.Scale,
                    place.Hidden, place.Attachments,
                    place.PlacementId ?? session.Planner.NextPlacementId).ToEditOp();
            }
            // Plan is given the planner's state and next id; the planner itself is not advanced
            // here.
            plan = EditCommandPlanner.Plan(op, session.Planner.State,
                session.Planner.NextPlacementId, currentBaseline);
            return true;
        }
        catch (ArgumentException e)
        {
            session.Logger.Error("LiveEdit: plan failed for " + op.OpType + ": " + e.Message);
            plan = default;
            return false;
        }
    }

    /// <summary>
    /// Replays a full edit sequence (undo, redo, reset) through the planner and then
    /// realizes the resulting actions in the scene. An invalid edit stops the replay
    /// before anything is realized.
    /// </summary>
    public static bool ApplySequence(IReadOnlyList<EditOp> ops)
    {
        var session = _session;
        if (session == null)
            return false;
        // Every op goes through the planner before anything is realized. The planner is not reset
        // first, so the ops are applied on top of its current state.
        var actions = new List<LiveAction>(ops.Count);
        foreach (var op in ops)
        {
            try
            {
                actions.Add(session.Planner.Apply(op));
            }
            catch (ArgumentException e)
            {
                session.Logger.Error("LiveEdit: invalid edit " + op.OpType + ": " + e.Message);
                return false;
            }
        }
        // Realization happens only after all ops have planned.
        ApplyPlan(session, actions);
        return true;
    }

    /// <summary>
    /// The level's files as they are right now: the live history at the slot, the
    /// level's kits, the authored spawn point, and the runner's gameplay settings.
    /// Null while editing is inactive or the loaded stage is not in the current map.
    /// </summary>
    public static LevelFile? SnapshotLevelFile(IReadOnlyList<EditOp> edits)
    {
        var session = _session;
        if (session == null)
        {
            return null;
        }
        var map = MapController.currentMap;
        var stage = MapController.currentStage;
        if (map == null || stage == null)
        {
            return null;
        }
        // Stages are matched by native pointer rather than wrapper reference, since two wrappers
        // can refer to the same game object.
        int slot = -1;
        for (int i = 0; i < map.stages.Length; i++)
        {
            if (map.stages[i] != null && map.stages[i].Pointer == stage.Pointer) { slot = i; break; }
        }
        // A stage that is not one of the current map's stages produces no snapshot.
        if (slot < 0)
        {
            return null;
        }
        // Packs and kit versions come from the edits passed in, not from the session's seed edits.
        var packs = BuildPacks(edits);
        var packEdits = edits.ToList();
        var kitVersions = BuildKitVersions(edits);
        // Unknown values fall back: an empty build id, tier 0 without a run config, and seed 0 on
        // a terrain map. The randomization and shrine fields are copied from the stored settings
        // as ApplySettings or SetPendingEdits last left them.
        return new LevelFile(
            LevelFile.CurrentSchemaVersion, GameBuildIdPatch.CurrentBuildId() ?? "", map.eMap, slot,
            MapController.runConfig?.mapTierIndex ?? 0, session.TileGen?.debugSeed ?? 0, packs, packEdits,
            _noGrass, _playerStart, _maxSlopeAngle, Music: LevelMusic.Reference,
            Title: LevelTitle.Title, Description: LevelTitle.Description,
            AllowedCharacters: LevelLoaderPatch.AllowedCharacters,
            MapDescription: LevelLoaderPatch.MapDescription, KillFloorY: _killFloorY,
            BossSpawnPosition: _bossSpawnPosition, GrindRequiresSlide: _grindRequiresSlide,
            FallDamageCharacter: _fallDamageCharacter, PackKitVersions: kitVersions,
            RandomizeShadyGuy: _randomizationSettings.RandomizeShadyGuy,
            RandomizeChests: _randomizationSettings.RandomizeChests,
            RandomizeMoai: _randomizationSettings.RandomizeMoai,
            ExtraShrines: _randomizationSettings.ExtraShrines,
            ExtraShrineKinds: _randomizationSettings.ExtraShrineKinds,
            ExtraShrinesMax: _randomizationSettings.ExtraShrinesMax,
            ShrineSpots: _randomizationSettings.ShrineSpots,
            GuaranteedShrineKinds: _randomizationSettings.GuaranteedShrineKinds,
            ShrineKindRanges: _randomizationSettings.ShrineKindRanges,
            ShrineGuarantees: _randomizationSettings.ShrineGuarantees,
            ShrineKindSpacing: _randomizationSettings.ShrineKindSpacing,
            GroundZones: _randomizationSettings.GroundZones,
            BossPool: _randomizationSettings.BossPool, MinibossPool: _randomizationSettings.MinibossPool,
            LavaZones: _randomizationSettings.LavaZones, ChestLuckRange: _randomizationSettings.ChestLuckRange,
            FallDamageFreeHeight: _randomizationSettings.FallDamageFreeHeight);
    }

    /// <summary>
    /// Re-derives a from-scratch level's functional half from the full edit history: a
    /// LevelState folded from nothing, with the level's locked spawn, boss, portal and
    /// timing columns layered back on a snapshot.
    /// </summary>
    public static LevelFile FoldFromScratch(LevelFile level, LevelFile active)
    {
        // The result has Baseline "none", and Grid, Spawn, BossSpawner and BossRedirect are copied
        // from active before the fold.
        level = level with
        {
            Baseline = "none", Grid = active.Grid, Spawn = active.Spawn,
            BossSpawner = active.BossSpawner, BossRedirect = active.BossRedirect,
        };
        // Requires a live session: _session is dereferenced without a check. The snapshot is built
        // against the live planner state.
        var snapshot = FromScratchSnapshot.Build(level, _session.Planner.State, level.Edits,
            level.PlayerStart, level.BossSpawnPosition);
        // Packs and kit versions are recomputed from the snapshot's edits, which can differ from
        // level.Edits.
        return snapshot with
        {
            Packs = BuildPacks(snapshot.Edits), PackKitVersions = BuildKitVersions(snapshot.Edits),
        };
    }

    private static IReadOnlyDictionary<string, string> BuildKitVersions(
        IReadOnlyList<EditOp> edits)
    {
        // Starts from the stored kit versions, so bundles that the current edits no longer
        // reference keep their entries.
        var versions = _packKitVersions == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(_packKitVersions);
        // Caches one manifest lookup per bundle, null results included, so a bundle with no
        // manifest is only queried once.
        var resolved = new Dictionary<string, PackManifest?>();
        foreach (var e in edits.Where(op => op.OpType == "object.place"))
        {
            var place = PlaceObject.FromEditOp(e);
            // Both the placed object's own id and each attachment's id are checked.
            var references = new[] { place.CatalogId }
                .Concat(place.Attachments.Select(child => child.CatalogId));
            foreach (var reference in references)
            {
                // Ids that fail to parse, or that belong to a namespace other than Bundle, are
                // skipped.
                if (!CatalogId.TryParse(reference, out var id, out _)
                    || id.Namespace != CatalogNamespace.Bundle)
                {
                    continue;
                }
                // The first segment names the bundle and the rest form the asset path; for
                // example, segments a, b, c give bundle "a" and path "b/c".
                var bundle = id.Segments[0];
                var path = string.Join("/", id.Segments.Skip(1));
                if (!resolved.TryGetValue(bundle, out var manifest))
                {
                    manifest = PackPrefabs.Manifest(bundle);
                    resolved[bundle] = manifest;
                }
                // Only a kit asset records a version. Because the manifest is cached per bundle,
                // later hits write the same version again.
                var version = manifest is { } found && found.IsKitAsset(path) ? found.KitVersion : null;
                if (version != null)
                    versions[bundle] = version;
            }
        }
        // An empty map becomes null, so a level without kit assets stores no kit versions.
        return versions.Count == 0 ? null : versions;
    }

    /// <summary>
    /// Maps each bundle referenced by an object.place op or its attachments to the version
    /// PackPrefabs reports for it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildPacks(IReadOnlyList<EditOp> edits)
    {
        var packs = new Dictionary<string, string>();
        foreach (var e in edits)
        {
            if (e.OpType != "object.place") continue;
            var place = PlaceObject.FromEditOp(e);
            var references = new[] { place.CatalogId }
                .Concat(place.Attachments.Select(child => child.CatalogId));
            foreach (var reference in references)
            {
                if (!CatalogId.TryParse(reference, out var id, out _)
                    || id.Namespace != CatalogNamespace.Bundle)
                {
                    continue;
                }

                var bundleName = id.Segments[0];
                // The first reference that resolves a version decides the bundle's entry.
                if (packs.ContainsKey(bundleName))
                    continue;
                // A bundle with a null version is left out and is queried again on its next
                // reference. An empty dictionary is returned, never null.
                var built = PackPrefabs.ManifestVersion(bundleName);
                if (built != null)
                    packs[bundleName] = built;
            }
        }
        return packs;
    }

    public static string LevelsDirectoryPath()
    {
        // CreateDirectory does nothing when the folder already exists, so every caller gets a path
        // that exists.
        var dir = Path.Combine(ModPaths.GameRootDirectory, "UserData", "Levels");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Level file names in the levels directory, oldest first.</summary>
    public static IReadOnlyList<string> ListLevelFiles()
        => EditorFileNaming.SortLevelNames(
            Directory.GetFiles(LevelsDirectoryPath(), "*.mblevel.json").Select(Path.GetFileName));

    /// <summary>The boss portal's name in the live level, or null.</summary>
    public static string BossPortalTargetName()
    {
        var session = _session;
        if (session == null)
            return null;
        // Returns the first match, gen-id objects before placements. Gen-id objects count only
        // when they are active and render a model.
        foreach (var (_, go) in session.Applier.PickableObjects())
            if (go != null && EditorValidationTargets.IsBossPortalName(go.name))
                return go.name;
        return null;
    }

    /// <summary>
    /// The boss portal's grid cell, or null when the level has no boss portal
    /// or it stands off the editable grid.
    /// </summary>
    public static (int X, int Z)? BossPortalCell()
    {
        var grid = Grid;
        var session = _session;
        if (grid == null || session == null)
            return null;
        foreach (var (_, go) in session.Applier.PickableObjects())
        {
            if (go == null || !EditorValidationTargets.IsBossPortalName(go.name))
                continue;
            // World x and z are mapped to a cell through the grid's width, depth and spacing. A
            // portal off the grid is skipped and the search goes on, so a later on-grid portal can
            // still be returned.
            var c = PositionReadout.CellOf(
                go.transform.position.x, go.transform.position.z,
                grid.Value.Width, grid.Value.Depth, grid.Value.Spacing);
            if (c.InGrid)
                return (c.X, c.Z);
        }
        return null;
    }

    public static int CurrentStageIndex()
    {
        // Uses the same native-pointer match as SnapshotLevelFile. It returns -1 when there is no
        // map or stage, or when nothing matches.
        var stages = MapController.currentMap?.stages;
        var stage = MapController.currentStage;
        for (int i = 0; stage != null && stages != null && i < stages.Length; i++)
            if (stages[i] != null && stages[i].Pointer == stage.Pointer) return i;
        return -1;
    }

    public static bool ApplyLive(EditOp op)
    {
        var session = _session;
        if (session == null)
            return false;
        LiveAction action;
        try
        {
            // The planner is updated before the scene. An invalid op returns false with nothing
            // realized.
            action = session.Planner.Apply(op);
        }
        catch (ArgumentException e)
        {
            session.Logger.Error("LiveEdit: invalid edit " + op.OpType + ": " + e.Message);
            return false;
        }
        ApplyPlan(session, new[] { action });
        return true;
    }

    public static bool ResetAndApplyEdits(IReadOnlyList<EditOp> newEdits, ModLogger logger)
    {
        var session = _session;
        if (session == null)
            return false;

        // The session's baseline is the grid snapshot taken at generation, which each reload folds
        // onto.
        var oldBaseline = session.Baseline;
        var oldState = session.Planner.State;
        var oldModifiedObjects = oldState.Objects;

        // Tiles a previous load modified stay modified in the live grid, so they are
        // reset to the generation baseline first.
        var tileResets = InPlaceLoadTileReset.ComputeTileResets(oldBaseline, oldState);
        if (tileResets.Count > 0)
            ApplyPlan(session, tileResets);

        // Restore gen-id objects and destroy placements so the new edits
        // rebuild against a clean baseline rather than the previous level.
        session.Applier.ResetToGenBaseline(oldModifiedObjects);

        // Fold the new edits on top of the generation baseline.
        session.Planner = new LiveEditPlanner(oldBaseline);
        // A null list is treated as empty; the method returns false only when there is no session.
        var edits = newEdits ?? Array.Empty<EditOp>();
        if (edits.Count > 0)
            ApplyEdits(session, oldBaseline, edits);
        // SeedEdits then reflects the level that was just loaded.
        session.SeedEdits = edits.ToList();
        logger.Msg($"LiveEdit: in-place load applied {edits.Count} edit(s) after baseline reset");
        return true;
    }

    private static void OnGenerationComplete(ModLogger logger)
    {
        StartupCover.OnProgress();
        // Consumes the armed edits, so a later generation does not reapply them unless something
        // arms them again.
        var armed = _pendingEdits;
        _pendingEdits = null;
        // A generation without armed edits builds no edited level: drop its settings.
        if (armed == null)
        {
            // Only these settings are cleared. Player start, kill floor height, slope limit, boss
            // spawn and kit versions keep their values.
            _randomizationSettings = default;
            _noGrass = false;
            _grindRequiresSlide = false;
            _fallDamageCharacter = null;
        }
        _runGeneration++;
        // Dropping the old session first makes a pending FinishRandomizedGeneration from the
        // previous pass see a mismatch and stop.
        _session = null;
        BossSpawnRedirectPatch.Disarm();
        ExtraShrinesPatch.ClearStale();
        // Without armed edits, chest luck is rolled with a null range.
        ChestLuckPatch.Roll(armed != null ? _randomizationSettings.ChestLuckRange : null, logger);
        var controller = UnityEngine.Object.FindObjectOfType<MapGenerationController>();
        // Without a controller the method returns with no session; the generation counter has
        // already advanced.
        if (controller == null)
            return;

        var index = BuildIndex(controller);
        logger.Msg($"LiveEdit: indexed {index.Count} objects: {SummarizeCategories(index)}");

        DisableGrassIfRequested(controller, logger);

        var tileGen = controller.proceduralTileGeneration;
        // A map without procedural tiles takes the terrain path, and tile-based randomization is
        // skipped with warnings.
        if (tileGen?.proceduralTiles == null)
        {
            OnTerrainGenerationComplete(logger, controller, index, armed);
            if (armed != null && InteractableRandomization.Enabled(_randomizationSettings))
            {
                logger.Warning("InteractableRandomization: no tile ground available; keeping original placements");
            }
            if (armed != null && ExtraShrines.Enabled(_randomizationSettings))
            {
                logger.Warning("ExtraShrines: no tile ground available; no extra shrines spawned");
            }
            StartupCover.OnContentReady();
            return;
        }

        // The baseline records the generated height level and slope of every tile before any edit
        // changes them.
        var baseline = SnapshotGrid(tileGen);
        var edits = armed != null ? armed.ToList() : new List<EditOp>();
        var session = new Session(logger, controller, index, baseline, edits);
        // A custom level on the map's own generation repaints the generated tiles with its ground
        // zones; from-scratch tiles and tiles an edit replaces are painted as they are built.
        if (armed != null && !_randomizationSettings.IsFromScratch)
        {
            var cells = tileGen.proceduralTiles;
            for (int x = 0; x < cells.Length; x++)
                for (int z = 0; cells[x] != null && z < cells[x].Length; z++)
                    if (cells[x][z] != null)
                        GroundSkin.Apply(cells[x][z].gameObject, x, z, _randomizationSettings.GroundZones, logger);
        }
        // Edits are applied before the session is published, so editor queries never see a
        // half-applied session.
        if (armed != null && armed.Count > 0)
            ApplyEdits(session, baseline, armed);
        _session = session;
        // Randomization needs the final collider transforms, so it runs a frame later.
        if (armed != null && (InteractableRandomization.Enabled(_randomizationSettings)
                              || ExtraShrines.Enabled(_randomizationSettings)))
        {
            ModTick.Run(FinishRandomizedGeneration(session, index, armed, _randomizationSettings));
        }
        else
        {
            StartupCover.OnContentReady();
            // An unedited generation disarms the kill floor. Without this, a custom level's kill
            // floor would persist into normal stages.
            if (armed == null)
            {
                // Disarms the kill floor when the generation has no armed edits.
                KillFloorWatcher.Disarm();
            }
            else
            {
                KillFloorWatcher.Arm(tileGen, logger, _killFloorY);
            }
        }
    }

    private static System.Collections.IEnumerator FinishRandomizedGeneration(
        Session session, Dictionary<string, GameObject> index,
        IReadOnlyList<EditOp> edits, LevelFile settings)
    {
        // Waits one frame before placing anything.
        yield return null;
        // Stops if a newer generation has replaced the session or the controller has been
        // destroyed.
        if (!ReferenceEquals(_session, session) || session.Controller == null)
            yield break;
        var ground = session.GroundCollider();
        // Interactable randomization runs before extra shrines, and both use the same ground
        // collider and state.
        InteractableRandomizationPatch.Apply(settings, index, edits, session.Planner.State,
            session.TileGen, ground, settings.PlayerStart, session.Logger);
        ExtraShrinesPatch.Spawn(settings, index, session.Planner.State,
            session.TileGen, ground, session.Controller, session.Logger);
        // Content is reported ready only after both placement passes. The kill floor uses the
        // settings captured when the coroutine started.
        StartupCover.OnContentReady();
        KillFloorWatcher.Arm(session.TileGen, session.Logger, settings.KillFloorY);
    }

    private static void DisableGrassIfRequested(MapGenerationController controller, ModLogger logger)
    {
        // Only ever disables grass; ApplySettings is what turns it back on.
        if (!_noGrass || controller.grassRenderer == null)
            return;
        controller.grassRenderer.enabled = false;
        logger.Msg("LiveEdit: grass disabled by the level");
    }

    /// <summary>The level's authored player spawn as x, y, z, or null.</summary>
    public static IReadOnlyList<float> PlayerStart => _playerStart;

    /// <summary>
    /// Applies the level's steepest walkable slope to the player, or restores the
    /// game's value once a custom level is left.
    /// </summary>
    public static void TickMaxSlopeAngle(ModLogger logger)
    {
        // Without a player or movement component nothing changes, and any saved default is kept
        // for later.
        var player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
        if (player == null || player.playerMovement == null) return;
        var movement = player.playerMovement;
        // The level's slope applies only while a custom level is active; otherwise the saved
        // default is restored.
        var levelSlope = CustomLevelState.IsActive ? _maxSlopeAngle : null;
        if (levelSlope == null)
        {
            if (_defaultMaxSlopeAngle != null)
            {
                movement.maxSlopeAngle = _defaultMaxSlopeAngle.Value;
                _defaultMaxSlopeAngle = null;
            }
            return;
        }
        // The game's own value is saved only on the first override. For example, with a game value
        // of 45 and a level value of 60, the first call saves 45 and sets 60; after leaving the
        // level a call restores 45 and clears the saved value.
        if (_defaultMaxSlopeAngle == null)
        {
            _defaultMaxSlopeAngle = movement.maxSlopeAngle;
            logger.Msg($"LiveEdit: max slope angle {movement.maxSlopeAngle} -> {levelSlope.Value}");
        }
        movement.maxSlopeAngle = levelSlope.Value;
    }

    private static void OnTerrainGenerationComplete(ModLogger logger, MapGenerationController controller,
        Dictionary<string, GameObject> index, IReadOnlyList<EditOp> edits)
    {
        // Terrain maps have no tile grid: every tile edit skips with a warning.
        var baseline = LevelState.FromTiles(new Dictionary<(int X, int Z), TileState>());
        var session = new Session(logger, controller, index, baseline, edits?.ToList() ?? new List<EditOp>());
        if (edits != null && edits.Count > 0)
            ApplyEdits(session, baseline, edits);
        _session = session;
        // An edited terrain level arms the kill floor below its ground collider.
        if (edits != null && session.GroundCollider() is { } collider)
            KillFloorWatcher.ArmTerrain(collider.bounds.min.y, logger);
        else
            KillFloorWatcher.Disarm();
    }

    private static void ApplyEdits(Session session, LevelState baseline, IReadOnlyList<EditOp> edits)
    {
        // Planning validates before simulation: a malformed list throws here
        // instead of mutating and then throwing mid-apply.
        if (session.TileGen == null)
        {
            var (edited, tileEdits) = TerrainEdits.Split(edits);
            if (tileEdits.Count > 0)
                session.Logger.Warning($"LiveEdit: {tileEdits.Count} tile edit(s) skipped, a terrain map has no tile grid");
            edits = edited;
        }
        IReadOnlyList<LiveAction> plan;
        try
        {
            // The plan is built before the planner is touched, so an ArgumentException here leaves
            // both planner and scene unchanged.
            plan = LiveEditPlan.Build(edits, baseline);
        }
        catch (ArgumentException e)
        {
            session.Logger.Error("LiveEdit: invalid edit list: " + e.Message);
            return;
        }
        // The planner is fed each edit only after the whole plan has built. Its returned actions
        // are discarded because the scene is realized from the plan.
        foreach (var edit in edits)
            session.Planner.Apply(edit);
        ApplyPlan(session, plan);
    }

    private static void ApplyPlan(Session session, IReadOnlyList<LiveAction> plan)
    {
        // Each action is isolated: a failing action is logged and the rest still run.
        foreach (var action in plan)
        {
            try
            {
                session.Applier.Apply(action);
                StartupCover.OnProgress();
            }
            catch (Exception e)
            {
                session.Logger.Error($"LiveEdit: {action.Kind} failed: {e}");
            }
        }
        // The count includes actions that failed.
        session.Logger.Msg($"LiveEdit: applied {plan.Count} edit(s)");
        // When terrain changed, fill is regenerated for every set or cleared cell and the ground
        // collision is rebuilt.
        if (LiveEditPlan.ChangesTerrain(plan))
        {
            var cells = plan.Where(a => a.Kind is LiveActionKind.SetTile or LiveActionKind.ClearTile)
                .Select(a => (a.X, a.Z));
            FillRegeneration.Regenerate(session.TileGen, session.Grid.Value.Spacing, cells, session.Logger, false);
            CollisionRebuild.Replace(session.TileGen, session.Logger);
        }
    }

    private static LevelState SnapshotGrid(ProceduralTileGeneration tileGen)
    {
        // Null columns and null tiles are left out, so they are absent from the baseline rather
        // than stored as empty entries.
        var tiles = new Dictionary<(int, int), TileState>();
        var grid = tileGen.proceduralTiles;
        for (int x = 0; x < grid.Length; x++)
        {
            if (grid[x] == null) continue;
            for (int z = 0; z < grid[x].Length; z++)
            {
                var tile = grid[x][z];
                if (tile == null) continue;
                tiles[(x, z)] = new TileState(tile.posY, SlopeOf(tile));
            }
        }
        return LevelState.FromTiles(tiles);
    }

    private static SlopeDirection SlopeOf(ProceduralTile tile)
    {
        // A null or flat tile has no slope. Otherwise dir is rounded per axis; for example, dir
        // (0.99, 0, -0.02) becomes (1, 0) before it is mapped to a direction.
        if (tile == null || tile.isFlat)
            return SlopeDirection.None;
        return TilePlacement.SlopeFromVector(Mathf.RoundToInt(tile.dir.x), Mathf.RoundToInt(tile.dir.z));
    }

    private static Dictionary<string, GameObject> BuildIndex(MapGenerationController controller)
    {
        var categories = new Dictionary<string, IReadOnlyList<GameObject>>();
        var tileGen = controller.proceduralTileGeneration;
        // The four fixed categories come from the tile generator's lists and the direct children
        // of the tile objects parent. A missing source gives an empty list.
        categories["tile"] = ToList(tileGen?.tiles);
        categories["flatTile"] = ToList(tileGen?.flatTiles);
        categories["fillTile"] = ToList(tileGen?.fillTiles);
        categories["tileObject"] = Children(controller.RandomTileObjects?.tileObjectsParent?.transform);

        // Further categories are scene roots that follow the TileObjectsParent,
        // grouped by their root name.
        var extra = new Dictionary<string, List<GameObject>>();
        var afterObjectsParent = false;
        // Scene roots are visited in scene order. Only roots after the TileObjectsParent root,
        // with a name SceneRootCategory recognizes, are collected.
        foreach (var root in controller.gameObject.scene.GetRootGameObjects())
        {
            if (root.name == TileObjectsParentName)
            {
                afterObjectsParent = true;
                continue;
            }
            var category = afterObjectsParent ? SceneRootCategory.Of(root.name) : null;
            if (category == null) continue;
            if (!extra.TryGetValue(category, out var list)) extra[category] = list = new();
            list.Add(root);
        }
        // An extra category with the same name as a fixed one would replace it.
        foreach (var (category, list) in extra) categories[category] = list;

        // The categories are turned into a dictionary keyed by gen-id, which Applier and the
        // planner use to find generated objects.
        return GenIdAssigner.Index(categories);
    }

    /// <summary>
    /// Counts keys by the prefix before their last colon; for example, "tile:3" and "tile:4" give
    /// "tilex2". Every key must contain a colon.
    /// </summary>
    private static string SummarizeCategories(Dictionary<string, GameObject> index)
        => string.Join(", ",
            index.Keys.GroupBy(k => k.Substring(0, k.LastIndexOf(':')))
                 .Select(g => $"{g.Key}x{g.Count()}"));

    /// <summary>
    /// A null source gives an empty list.
    /// </summary>
    private static IReadOnlyList<GameObject> ToList(Il2CppSystem.Collections.Generic.List<GameObject> source)
    {
        var list = new List<GameObject>();
        for (int i = 0; source != null && i < source.Count; i++)
            list.Add(source[i]);
        return list;
    }

    /// <summary>
    /// Collects only direct children; a null parent gives an empty list.
    /// </summary>
    private static IReadOnlyList<GameObject> Children(Transform parent)
    {
        var list = new List<GameObject>();
        for (int i = 0; parent != null && i < parent.childCount; i++)
            list.Add(parent.GetChild(i).gameObject);
        return list;
    }

    private static Vector3Data ToData(Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// The level run's own random stream. Re-seeded from the level's seed at the
    /// start of every generation pass.
    /// </summary>
    public static CustomRunRandom RunRandom { get; } = new CustomRunRandom(0);

    /// <summary>
    /// Everything tied to one generation pass: the controller, the tile generator, the grid, the
    /// object applier, and the planner with its baseline.
    /// </summary>
    private sealed class Session
    {
        public readonly ModLogger Logger;
        public readonly MapGenerationController Controller;
        public readonly ProceduralTileGeneration TileGen;
        public readonly LiveGrid? Grid;
        public readonly Applier Applier;
        /// <summary>
        /// Not readonly, because ResetAndApplyEdits replaces the planner on an in-place load.
        /// </summary>
        public LiveEditPlanner Planner;
        public IReadOnlyList<EditOp> SeedEdits;
        /// <summary>
        /// Fixed at generation; every reload folds onto this snapshot.
        /// </summary>
        public readonly LevelState Baseline;

        public Session(ModLogger logger, MapGenerationController controller,
            Dictionary<string, GameObject> index, LevelState baseline, IReadOnlyList<EditOp> seedEdits)
        {
            Logger = logger;
            Controller = controller;
            var tileGen = controller.proceduralTileGeneration;
            // Grid and TileGen are set only when the generator has a tile array, so both stay null
            // on terrain maps.
            if (tileGen?.proceduralTiles != null)
            {
                TileGen = tileGen;
                var grid = TileGen.proceduralTiles;
                // Falls back to the stage's map parameters when the generator has none.
                var mapParameters = TileGen.currentMapParameters ?? TileGen.currentStage?.mapParameters;
                // Base height is the lowest tile level, or 0 with no tiles; for example, levels 2,
                // 3 and 5 give 2.
                var baseHeight = baseline.Tiles.Count == 0 ? 0 : baseline.Tiles.Values.Min(t => t.Height);
                // Depth is read from the first column, so the grid is taken as rectangular.
                Grid = new LiveGrid(grid.Length, grid[0].Length, mapParameters.scaledTileWidth,
                    mapParameters.scaledTileHeight, baseHeight);
            }
            Baseline = baseline;
            Applier = new Applier(logger, controller, index);
            Planner = new LiveEditPlanner(baseline);
            SeedEdits = seedEdits;
        }

        public MeshCollider GroundCollider()
        {
            // A terrain map uses the MeshCollider under the procedural mesh; a tile map uses the
            // tile generator's collider object.
            if (TileGen == null)
                return Controller.proceduralMapMeshGenerator?.mesh?.GetComponentInChildren<MeshCollider>();
            return TileGen.collider?.GetComponent<MeshCollider>();
        }
    }

    /// <summary>
    /// Turns LiveActions into scene changes and tracks every object it can pick, move or reset.
    /// </summary>
    private sealed class Applier
    {
        private readonly ModLogger _logger;
        private readonly MapGenerationController _controller;
        private readonly ProceduralTileGeneration _tileGen;
        private readonly MapParameters _mapParameters;
        private readonly Dictionary<string, GameObject> _index;
        /// <summary>
        /// Holds placed objects and their attachments, keyed by placement id.
        /// </summary>
        private readonly Dictionary<int, GameObject> _placed = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, string> _placedCatalogIds = new Dictionary<int, string>();
        /// <summary>
        /// Picking resolves a hit's GameObject through its instance id to the editable target it
        /// stands for.
        /// </summary>
        private readonly Dictionary<int, ObjectTarget> _targetsByInstanceId = new Dictionary<int, ObjectTarget>();
        /// Transform of every pickable gen-id object as generated, used to reset it.
        private readonly Dictionary<string, TransformData> _genIdBaselineTransforms =
            new Dictionary<string, TransformData>();

        public Applier(ModLogger logger, MapGenerationController controller, Dictionary<string, GameObject> index)
        {
            _logger = logger;
            _controller = controller;
            _tileGen = controller.proceduralTileGeneration;
            _mapParameters = _tileGen?.currentMapParameters ?? _tileGen?.currentStage?.mapParameters;
            _index = index;
            // A pickable gen-id only claims hits on objects that render a model themselves.
            foreach (var (genId, go) in index)
                if (ObjectTools.IsPickableGenId(genId) && HasMeshRenderer(go))
                    _targetsByInstanceId[go.GetInstanceID()] = ObjectTarget.FromGenId(genId);
            // Baseline transforms are saved for every pickable gen-id with an object, even those
            // without a model renderer, so reset can restore them.
            foreach (var (genId, go) in index)
                if (ObjectTools.IsPickableGenId(genId) && go != null)
                    _genIdBaselineTransforms[genId] = new TransformData(
                        ToData(go.transform.position), ToData(go.transform.eulerAngles), ToData(go.transform.localScale));
        }

        /// Whether the object has any visible model renderer.
        public static bool HasMeshRenderer(GameObject go)
            => ModelRenderers(go).Any();

        /// The object's renderers that count as its model, particle renderers
        /// and other non-model renderers excluded.
        public static IEnumerable<Renderer> ModelRenderers(GameObject go)
            => go.GetComponentsInChildren<Renderer>()
                .Where(r => ObjectTools.IsModelRenderer(
                    r.name, r.enabled, r.TryCast<ParticleSystemRenderer>() != null));

        public ObjectTarget? TargetOf(Transform hit)
        {
            // Walks up the parent chain, so a hit on a child collider resolves to the nearest
            // registered ancestor.
            for (var t = hit; t != null; t = t.parent)
                if (_targetsByInstanceId.TryGetValue(t.gameObject.GetInstanceID(), out var editable))
                    return editable;
            return null;
        }

        public GameObject FindActive(ObjectTarget target)
        {
            var obj = FindAny(target);
            // An object that exists but is inactive in the hierarchy is reported as null.
            return obj != null && obj.activeInHierarchy ? obj : null;
        }

        private GameObject FindAny(ObjectTarget target)
        {
            var obj = target.Kind == ObjectTargetKind.GenId
                ? _index.GetValueOrDefault(target.GenId)
                : _placed.GetValueOrDefault(target.PlacementId);
            // Turns a destroyed Unity object, which compares equal to null, into a real null.
            return obj != null ? obj : null;
        }

        public IReadOnlyList<(ObjectTarget Target, GameObject GameObject)> PickableObjects()
        {
            var list = new List<(ObjectTarget, GameObject)>();
            // Gen-id objects must be active and render a model. Placements need only be active, so
            // a hidden placement with disabled renderers can still be picked.
            foreach (var (genId, go) in _index)
                if (ObjectTools.IsPickableGenId(genId) && go != null && go.activeInHierarchy && HasMeshRenderer(go))
                    list.Add((ObjectTarget.FromGenId(genId), go));
            foreach (var (placementId, go) in _placed)
                if (go != null && go.activeInHierarchy)
                    list.Add((ObjectTarget.FromPlacementId(placementId), go));
            return list;
        }

        /// <summary>
        /// Gen-id targets always give null, since only placements record a catalog id.
        /// </summary>
        public CatalogId? CatalogIdOf(ObjectTarget target)
            => target.Kind == ObjectTargetKind.PlacementId
                && _placedCatalogIds.TryGetValue(target.PlacementId, out var raw)
                    ? CatalogId.Parse(raw)
                    : null;

        public GameObject PrefabFor(CatalogId id) => ResolvePrefab(id);

        public void Apply(LiveAction action)
        {
            // Action kinds not listed here are ignored.
            switch (action.Kind)
            {
                case LiveActionKind.SetTile:
                    SetTile(action);
                    break;
                case LiveActionKind.ClearTile:
                    RemoveTile(action);
                    break;
                case LiveActionKind.SpawnObject:
                    SpawnObject(action);
                    break;
                case LiveActionKind.MoveObject:
                    MoveObject(action);
                    break;
                case LiveActionKind.RemoveObject:
                    RemoveObject(action);
                    break;
            }
        }

        private ProceduralTile TileAt(int x, int z)
        {
            var grid = _tileGen.proceduralTiles;
            // Returns null for an index past the grid or a missing column.
            if (x >= grid.Length || grid[x] == null || z >= grid[x].Length)
                return null;
            return grid[x][z];
        }

        private bool InGrid(int x, int z)
        {
            var grid = _tileGen.proceduralTiles;
            return x >= 0 && x < grid.Length && grid[x] != null && z >= 0 && z < grid[x].Length;
        }

        private void SetTile(LiveAction action)
        {
            var (x, z) = (action.X, action.Z);
            // Tiles beyond the existing grid are not created; the action is logged and skipped.
            if (!InGrid(x, z))
            {
                _logger.Warning($"LiveEdit: ({x},{z}) is outside the {_tileGen.proceduralTiles.Length}-wide tile grid; adding tiles beyond the grid is not supported");
                return;
            }
            var state = action.Tile.Value;
            var current = TileAt(x, z);
            // Whether the tile is part of a static batch decides, together with the
            // requested state, if it can be edited in place or must be replaced.
            var batched = current != null && current.GetComponentsInChildren<Renderer>()
                .Any(renderer => renderer.isPartOfStaticBatch);
            // Decides from whether a tile exists, its current slope, the requested state and
            // static batching whether to move the tile in place, replace it, or add one.
            var placement = TilePlacement.Decide(current != null, LiveEditPatch.SlopeOf(current), state, batched);
            if (placement == TilePlacementKind.MoveOnly)
            {
                var flatPosition = current.transform.position;
                // World height is level times tile height; for example, level 3 with a tile height
                // of 2.5 gives y 7.5.
                var targetHeight = state.Height * _mapParameters.scaledTileHeight;
                current.transform.position = new Vector3(flatPosition.x, targetHeight, flatPosition.z);
                current.posY = state.Height;
                _logger.Msg($"LiveEdit: tile ({x},{z}) height {flatPosition.y} -> {targetHeight} (level {state.Height})");
                return;
            }
            bool slopeResult = placement is TilePlacementKind.ReplaceWithSlope or TilePlacementKind.AddSlope;
            // A flat tile keeps the current tile's direction, or forward when there is none.
            var requestedDir = slopeResult
                ? ToDirection(TilePlacement.UphillVector(state.Slope))
                : current != null ? current.dir : Vector3.forward;
            var newPrefab = slopeResult ? _tileGen.slopeTile : _tileGen.flatTile;
            var instance = _tileGen.InstantiateTile(new Vector2Int(x, z), state.Height, newPrefab, requestedDir, requestedDir);
            var newTile = instance.GetComponent<ProceduralTile>();
            // Newly built tiles are painted right away, since the generation-time repaint has
            // already run.
            GroundSkin.Apply(instance, x, z, _randomizationSettings.GroundZones, _logger);
            if (current != null)
            {
                _tileGen.tiles.Remove(current.gameObject);
                _tileGen.flatTiles.Remove(current.gameObject);
                // The old tile is deactivated before Destroy, which Unity defers to the end of the
                // frame, so it disappears at once.
                current.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(current.gameObject);
            }
            if (!_tileGen.tiles.Contains(instance))
                _tileGen.tiles.Add(instance);
            // The grid slot now points at the new tile, so later TileAt lookups find it.
            _tileGen.proceduralTiles[x][z] = newTile;
            _logger.Msg($"LiveEdit: {placement} at ({x},{z}) prefab '{newPrefab.name}' level {state.Height} slope {state.Slope} -> {instance.transform.position} euler {instance.transform.eulerAngles}");
        }

        /// Planar part of an uphill vector; the height part is implied by the level.
        private static Vector3 ToDirection((int X, int Z) step) => new Vector3(step.X, 0, step.Z);

        private void RemoveTile(LiveAction action)
        {
            var current = TileAt(action.X, action.Z);
            if (current == null)
            {
                _logger.Warning($"LiveEdit: no live tile at ({action.X},{action.Z}) to remove");
                return;
            }
            _tileGen.tiles.Remove(current.gameObject);
            _tileGen.flatTiles.Remove(current.gameObject);
            current.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(current.gameObject);
            // The grid slot is cleared, so a later SetTile on this cell is treated as adding a
            // tile.
            _tileGen.proceduralTiles[action.X][action.Z] = null;
            _logger.Msg($"LiveEdit: removed tile ({action.X},{action.Z})");
        }

        private void SpawnObject(LiveAction action)
        {
            var prefab = ResolvePrefab(CatalogId.Parse(action.CatalogId));
            var transform = action.Transform.Value;
            var go = UnityEngine.Object.Instantiate(prefab, ToVector(transform.Position), Quaternion.Euler(ToVector(transform.Rotation)));
            go.transform.localScale = ToVector(transform.Scale);
            // Hiding disables renderers on inactive children too, while the object stays active
            // and pickable.
            if (action.Hidden)
                foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
            _placed[action.Target.PlacementId] = go;
            _placedCatalogIds[action.Target.PlacementId] = action.CatalogId;
            _targetsByInstanceId[go.GetInstanceID()] = action.Target;

            // Attachments are parented to the placed object, so they follow its
            // transform and are deactivated along with it.
            for (int i = 0; i < (action.Attachments?.Count ?? 0); i++)
            {
                var spec = action.Attachments[i];
                // Attachment ids follow the placement id; for example, placement 10 with two
                // attachments gives 11 and 12.
                var targetEditId = ObjectTarget.FromPlacementId(action.Target.PlacementId + i + 1);
                var child = UnityEngine.Object.Instantiate(ResolvePrefab(CatalogId.Parse(spec.CatalogId)));
                child.name = spec.Name;
                // SetParent with worldPositionStays false, and the local transform is set right
                // after, so the spec's local values are used as written.
                child.transform.SetParent(go.transform, false);
                var local = spec.LocalTransform;
                child.transform.localPosition = ToVector(local.Position);
                child.transform.localRotation = Quaternion.Euler(ToVector(local.Rotation));
                child.transform.localScale = ToVector(local.Scale);
                // An attachment is hidden if either it or its owner is hidden.
                if (spec.Hidden || action.Hidden)
                    foreach (var renderer in child.GetComponentsInChildren<Renderer>(true))
                        renderer.enabled = false;
                _placed[targetEditId.PlacementId] = child;
                _placedCatalogIds[targetEditId.PlacementId] = spec.CatalogId;
                _targetsByInstanceId[child.GetInstanceID()] = targetEditId;
                _logger.Msg($"LiveEdit: attached '{spec.Name}' as {targetEditId.Serialize()} to {action.Target.Serialize()}");
            }

            _logger.Msg($"LiveEdit: spawned '{action.CatalogId}' (prefab '{prefab.name}') as placement:{action.Target.PlacementId} at {go.transform.position}");
        }

        private void MoveObject(LiveAction action)
        {
            var go = Resolve(action.Target);
            if (go == null) return;
            var transform = action.Transform.Value;
            // Reactivating the object means a move also brings back an object that an earlier
            // remove deactivated.
            if (!go.activeSelf) go.SetActive(true);
            // An owned object, such as an attachment, is positioned relative to its parent; others
            // use world space. Scale is always local.
            if (action.Owner != null)
            {
                go.transform.localPosition = ToVector(transform.Position);
                go.transform.localRotation = Quaternion.Euler(ToVector(transform.Rotation));
            }
            else
            {
                go.transform.position = ToVector(transform.Position);
                go.transform.rotation = Quaternion.Euler(ToVector(transform.Rotation));
            }
            go.transform.localScale = ToVector(transform.Scale);
            HideChildren(go, action.HiddenChildren);
            _logger.Msg($"LiveEdit: moved {action.Target.Serialize()} '{go.name}' to {go.transform.position}");
        }

        private void HideChildren(GameObject go, IReadOnlyList<string> names) =>
            ChildHider.Hide(go, names, _logger);

        private void RemoveObject(LiveAction action)
        {
            var go = Resolve(action.Target);
            if (go == null) return;
            var name = go.name;
            // Removal only deactivates the object, so a later move or reset can bring it back.
            go.SetActive(false);
            var movement = Assets.Scripts.Actors.Player.MyPlayer.Instance?.playerMovement;
            // A player grinding a rail inside the removed object is taken off the rail.
            if (movement != null && movement.IsGrinding() && movement.rail != null
                && movement.rail.transform.IsChildOf(go.transform))
                movement.StopRail();
            _logger.Msg($"LiveEdit: removed {action.Target.Serialize()} '{name}'");
        }

        private GameObject Resolve(ObjectTarget target)
        {
            var obj = FindAny(target);
            if (obj == null)
                _logger.Warning("LiveEdit: no live object for " + target.Serialize());
            return obj;
        }

        private GameObject ResolvePrefab(CatalogId id)
        {
            // Bundle ids resolve from packs; every other id goes through a catalog route and the
            // game's spawners.
            if (id.Namespace == CatalogNamespace.Bundle)
                return PackPrefabs.Resolve(id);
            var route = CatalogRoute.Parse(id);
            return CatalogPrefabs.Resolve(route, _controller.interactablesSpawner, _controller.randomObjectPlacer);
        }

        private static Vector3 ToVector(Vector3Data v) => new Vector3(v.X, v.Y, v.Z);
        private static Vector3Data ToData(Vector3 v) => new Vector3Data(v.x, v.y, v.z);

        public void ResetToGenBaseline(IReadOnlyDictionary<ObjectTarget, global::MegabonkLevels.ObjectState> modifiedObjects)
        {
            // Gen-id objects return to their generated transform; placed objects are
            // destroyed, since replaying the edits spawns them again.
            foreach (var (objectTarget, _) in modifiedObjects)
            {
                // Gen-id objects are reactivated and returned to the world transform recorded when
                // the Applier was built.
                if (objectTarget.Kind == ObjectTargetKind.GenId)
                {
                    if (!_index.TryGetValue(objectTarget.GenId, out var go) || go == null)
                    {
                        _logger.Warning("LiveEdit reset: gen-id object '" + objectTarget.GenId + "' not found in index");
                        continue;
                    }
                    // Gen-ids that were not pickable, or whose object was null at construction,
                    // have no snapshot and are skipped.
                    if (!_genIdBaselineTransforms.TryGetValue(objectTarget.GenId, out var baselineTransform))
                    {
                        _logger.Warning("LiveEdit reset: no baseline transform snapshot for '" + objectTarget.GenId + "'");
                        continue;
                    }
                    go.SetActive(true);
                    go.transform.position = ToVector(baselineTransform.Position);
                    go.transform.rotation = Quaternion.Euler(ToVector(baselineTransform.Rotation));
                    go.transform.localScale = ToVector(baselineTransform.Scale);
                    _logger.Msg("LiveEdit reset: restored gen-id '" + objectTarget.GenId + "' to baseline transform");
                }
                else if (objectTarget.Kind == ObjectTargetKind.PlacementId)
                {
                    if (_placed.TryGetValue(objectTarget.PlacementId, out var go) && go != null)
                    {
                        var instanceId = go.GetInstanceID();
                        go.SetActive(false);
                        UnityEngine.Object.Destroy(go);
                        // The picking entry is dropped too, so a hit can no longer resolve to a
                        // destroyed placement.
                        _targetsByInstanceId.Remove(instanceId);
                        _logger.Msg($"LiveEdit reset: destroyed placement:{objectTarget.PlacementId} '{go.name}'");
                    }
                    // Both maps lose the id even when its object was already gone.
                    _placed.Remove(objectTarget.PlacementId);
                    _placedCatalogIds.Remove(objectTarget.PlacementId);
                }
            }
        }
    }
}
