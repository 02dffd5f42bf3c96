/*
 * Starts the mod and drives its per-frame work. Load sets up the shared logger, adds the ModTick
 * component, hands the logger to each patch and watcher through its Install or Initialize call,
 * and only then applies every Harmony patch in the assembly. Tick first opens the input frame and
 * handles the console key. It then runs the timed watchers in a fixed order, then the untimed lava
 * and fall-damage checks, and last the F9 and F6 hotkeys, which are skipped while the console has
 * focus.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

[BepInPlugin("megabonklevels.runtime", "Megabonk Level Editor", "0.2.0")]
public class MegabonkLevelsMod : BasePlugin
{
    private static ModLogger _logger;

    /// <summary>
    /// Cached delegates for the per-frame work. Used as
    /// <c>PerfMonitor.Timed(PerfTick.X, _pumpLoad)</c> instead of the
    /// implicit method-group conversion, which allocates a fresh Action
    /// every call.
    /// </summary>
    private static readonly Action
        _pollHarness = DevHarness.Poll,
        _pumpLoad = LevelLoaderPatch.Pump,
        _tickStartupCover = () => StartupCover.Tick(_logger),
        _tickMaxSlopeAngle = () => LiveEditPatch.TickMaxSlopeAngle(_logger),
        _tickKillFloor = KillFloorWatcher.Tick,
        _tickGrindAssist = GrindAssistWatcher.Tick,
        _tickLevelMusic = LevelMusic.Tick,
        _tickMenuNotice = MenuNotice.Tick,
        _tickPositionLabel = PositionLabel.Tick,
        _tickEditorMode = () => EditorMode.Tick(_logger),
        _tickConsole = ConsoleOverlay.Tick;

    public override void Load()
    {
        var logger = new ModLogger(Log);
        _logger = logger;
        // Set as the default before any Install call below runs, so code that reaches for
        // ModLogger.Default during installation finds this logger.
        ModLogger.Default = _logger;
        // Without this component nothing would call Tick, since the plugin base class has no frame
        // callback.
        ModTick.Instance = AddComponent<ModTick>();
        logger.Msg("MegabonkLevels mod initialized.");

        GenerationPatch.Install(logger);
        SeedForcePatch.Install(logger);
        TerrainSeedPatch.Install(logger);
        GridShapePatch.Install(logger);
        NavMeshPatch.Install(logger);
        LiveEditPatch.Install(logger);
        RailHandoffPatch.Install(logger);
        RailWallEndPatch.Install(logger);
        GrindInput.Install(logger);
        GrindGatePatch.Install(logger);
        GrindAssistWatcher.Install(logger);
        FallDamagePatch.Install(logger);
        BossSpawnRedirectPatch.Install(logger);
        BossPoolPatch.Install(logger);
        LavaWatcher.Install(logger);
        GrassMask.Install(logger);
        BossEventPatch.Install(logger);
        FromScratchGenerationPatch.Install(logger);
        ChestLuckPatch.Install(logger);
        PackPrefabs.Initialize(logger);
        LevelMusic.Initialize(logger);
        SceneTransitionProbe.Install(logger);
        CustomLevelStatePatch.Install(logger);
        DeathRestartPatch.Install(logger);
        DeathScreenPress.Install(logger);
        CharacterScreenPatch.Install(logger);
        MapSelectionPatch.Install(logger);
        SteamWriteGuard.Install(logger);
        ConsoleOverlay.Install(logger);
        DevHarness.Install(logger);
        PerfProbes.Install(logger);
        PerfMonitor.Install(logger);
        PerfGc.Install(logger);

        // Runs after all Install calls, so MapSelectionPatch and the others already hold the
        // logger when a patched method first fires. The Harmony id matches the BepInPlugin id.
        Harmony.CreateAndPatchAll(typeof(MegabonkLevelsMod).Assembly, "megabonklevels.runtime");
    }

    // Called every frame by <c>ModTick</c>, the MonoBehaviour added in Load;
    // BasePlugin has no per-frame entry point of its own.
    internal static void Tick()
    {
        PerfMonitor.Tick();
        // Must come before any EditorInput.GetKeyDown call in this frame, so the key checks below
        // read this frame's input.
        EditorInput.Queue.BeginFrame(
            Time.frameCount, Time.unscaledTime, (Input.mousePosition.x, Input.mousePosition.y));

        // Checked before the focus test further down, so the backquote key can still close the
        // console while it has focus.
        if (EditorInput.GetKeyDown(KeyCode.BackQuote))
            ConsoleOverlay.Toggle(_logger);

        // Polled every frame rather than on the OnGUI cadence, so a request
        // can be answered and the next one picked up without waiting.
        PerfMonitor.Timed(PerfTick.DevHarnessPoll, _pollHarness);

        PerfMonitor.Timed(PerfTick.LoadPump, _pumpLoad);
        PerfMonitor.Timed(PerfTick.StartupCover, _tickStartupCover);
        PerfMonitor.Timed(PerfTick.MaxSlopeAngle, _tickMaxSlopeAngle);
        PerfMonitor.Timed(PerfTick.KillFloor, _tickKillFloor);
        PerfMonitor.Timed(PerfTick.GrindAssist, _tickGrindAssist);
        PerfMonitor.Timed(PerfTick.LevelMusic, _tickLevelMusic);
        PerfMonitor.Timed(PerfTick.MenuNotice, _tickMenuNotice);
        PerfMonitor.Timed(PerfTick.PositionLabel, _tickPositionLabel);
        PerfMonitor.Timed(PerfTick.EditorMode, _tickEditorMode);
        PerfMonitor.Timed(PerfTick.Console, _tickConsole);

        // These two ticks run outside PerfMonitor.Timed, so their time isn't attributed to any
        // PerfTick slot.
        LavaWatcher.Tick();

        FallDamagePatch.Tick();

        // Text-input logging only runs with the dev harness on and the editor active.
        if (DevHarness.Enabled && EditorMode.Active)
            EditorInput.LogRealTextInput(_logger, EditorTileTools.TextInputFocused);

        // Returning here keeps typing in the console from triggering the F9 and F6 hotkeys.
        if (ConsoleOverlay.Focused) return;

        // F9 cycles the seed-force mode; F6 loads the test level from ModPaths and starts it.
        if (EditorInput.GetKeyDown(KeyCode.F9)) SeedForcePatch.CycleMode();
        if (EditorInput.GetKeyDown(KeyCode.F6))
            LevelLoaderPatch.LoadAndStart(ModPaths.TestLevel, _logger);
    }
}
