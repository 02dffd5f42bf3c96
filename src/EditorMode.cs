/*
 * Runs a free-fly editor camera over a live run, driven once per frame by Tick. Tick first leaves
 * the editor when the player or player camera has gone, then honours a pending re-enter request,
 * then toggles on F8 when no console has focus, and finally, while active, ticks escape handling,
 * palette, tile tools and flight in that order. Enter pauses game time, reads look settings from
 * the save config and frames an overview pose. Exit clears the camera override and unpauses only
 * when the session reports resume. The pose, look flag, settings and axis signs are static state
 * shared across these steps.
 */
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using Assets.Scripts.Settings___Saves.SaveFiles;
using Assets.Scripts.UI.Debug;
using Assets.Scripts.Utility;
using UnityEngine;
using MapController = Assets.Scripts.Managers.MapController;

namespace MegabonkLevels;

/// <summary>Free-fly camera over a loaded run. F8 toggles.</summary>
public static class EditorMode
{
    private const KeyCode ToggleKey = KeyCode.F8;
    private const KeyCode CenterKey = KeyCode.C;
    /// <summary>
    /// Multiplies the saved sensitivity; a saved sensitivity of 2 gives 2.2 look degrees per unit.
    /// </summary>
    private const float LookSensitivityScale = 1.1f;

    /// <summary>
    /// ReadLookSettings replaces only LookDegreesPerUnit, so move speed and fast multiplier always
    /// come from here.
    /// </summary>
    private static readonly FreeFlySettings DefaultSettings =
        new(MoveSpeed: 60f, FastMultiplier: 4f, LookDegreesPerUnit: 1f);

    private static CameraPose _pose;
    private static bool _looking;
    private static readonly EditorSessionState _session = new();
    private static bool _reenterRequested;
    /// <summary>
    /// Set when entry happened before a grid was known, so Fly can reframe the overview once the
    /// grid arrives.
    /// </summary>
    private static bool _overviewAwaitsGrid;
    private static FreeFlySettings _settings = DefaultSettings;
    /// <summary>
    /// Either sign becomes -1 when the saved config inverts that axis, and it scales the raw mouse
    /// delta.
    /// </summary>
    private static float _horizontalSign = 1f;
    private static float _verticalSign = 1f;

    public static bool Active => _session.Active;

    public static void Tick(ModLogger logger)
    {
        // Leaving first means the re-enter check below sees the session as inactive once the run
        // has ended.
        if (_session.Active && !RunInProgress())
        {
            Exit(logger);
        }

        // A re-enter request waits across frames until a run exists and the console is closed,
        // then fires once.
        if (EditorReenterPolicy.ShouldEnter(_reenterRequested, _session.Active,
                RunInProgress(), ConsoleOpen()))
        {
            _reenterRequested = false;
            Enter(logger);
        }

        if (EditorInput.GetKeyDown(ToggleKey) && !ConsoleOpen() && !ConsoleOverlay.Focused)
        {
            Set(!_session.Active, logger);
        }

        // Nothing here runs while the console overlay has focus, so typing there neither flies the
        // camera nor drives the tools.
        if (_session.Active && !ConsoleOverlay.Focused)
        {
            EditorEscapeInput.Tick();
            EditorPalette.Tick();
            EditorTileTools.Tick();
            Fly();
        }
    }

    public static void Set(bool enabled, ModLogger logger)
    {
        // An explicit toggle cancels any pending re-enter so a later Tick cannot undo it.
        _reenterRequested = false;
        if (enabled)
        {
            Enter(logger);
        }
        else
        {
            Exit(logger);
        }
    }

    /// <summary>Re-enter once the loaded level is in place.</summary>
    public static void RequestReenter(ModLogger logger)
    {
        _reenterRequested = true;
        logger.Msg("EditorMode: re-enter requested after level load.");
    }

    private static void Enter(ModLogger logger)
    {
        Camera? camera = PlayerCamera.Instance?.camera;
        if (!RunInProgress() || camera == null)
        {
            logger.Warning("EditorMode: enter ignored, no run in progress.");
            return;
        }

        EditorMapSupportResult support = CurrentMapSupport();
        if (!support.Supported)
        {
            logger.Warning($"EditorMode: unsupported map: {support.Reason}");
            return;
        }

        // The session records the pause state at entry; if it declines, pause and camera stay
        // untouched.
        if (!_session.Enter(MyTime.paused))
        {
            return;
        }
        CustomLevelState.MarkEditorUsed();

        MyTime.Pause();
        ReadLookSettings();
        _pose = OverviewPoseForPlayer();
        _overviewAwaitsGrid = !LiveEditPatch.Grid.HasValue;
        CameraOverride.Set(_pose);
        EditorEscapeInput.Reset();
        EditorPalette.OnEditorEntered(logger);
        EditorTileTools.OnEditorEntered(logger);
        logger.Msg($"EditorMode: entered, MyTime.paused={MyTime.paused}.");
    }

    /// <summary>The map in the session right now, judged from its own mapType.</summary>
    public static EditorMapSupportResult CurrentMapSupport()
    {
        MapData map = MapController.currentMap;
        // With no current map, editing is allowed with tile tools on.
        return map == null ? new EditorMapSupportResult(true, true, "") : EditorMapSupport.Check(map.name, (int)map.mapType);
    }

    private static void Exit(ModLogger logger)
    {
        // A false result means there was no session to leave, so nothing is reset or unpaused.
        if (!_session.TryExit(out bool resume))
        {
            return;
        }

        _looking = false;
        EditorEscapeInput.Reset();
        CameraOverride.Clear();
        EditorPalette.OnEditorExited();
        EditorTileTools.OnEditorExited();
        if (resume)
        {
            MyTime.Unpause();
        }

        logger.Msg($"EditorMode: exited, MyTime.paused={MyTime.paused}.");
    }

    /// <summary>Frame a marker from above and behind.</summary>
    public static void LocateMarker(float x, float y, float z)
    {
        _overviewAwaitsGrid = false; // the inspection must not spring back to the overview
        // The pitch 26.565 is atan(3/6) in degrees, matching the offsets of 3 up and 6 back from
        // the marker.
        _pose = new CameraPose(x, y + 3f, z + 6f, 26.565f, 180f, 0f);
        CameraOverride.Set(_pose);
    }

    private static void Fly()
    {
        if (EditorTileTools.TextInputFocused)
        {
            _looking = false;
            return;
        }

        if (EditorInput.GetMouseButtonDown(1))
        {
            // A right-drag that starts on the palette or inspector must not
            // also look the camera around.
            _looking = !EditorPalette.PointerOverPanel &&
                !EditorTileTools.PointerOverEditorOverlay;
        }

        // The first frame that sees the grid reframes the overview on it; afterwards the flag
        // stays false.
        if (_overviewAwaitsGrid && LiveEditPatch.Grid.HasValue)
        {
            _overviewAwaitsGrid = false;
            _pose = OverviewPoseForPlayer();
        }

        if (CenterRequested())
        {
            _pose = OverviewPoseForPlayer();
        }

        // Looking needs both a drag that began off the panels and the right button still held.
        bool looking = _looking && EditorInput.GetMouseButton(1);
        FreeFlyInput input = new(
            Forward: Axis(KeyCode.W, KeyCode.S),
            Right: Axis(KeyCode.D, KeyCode.A),
            Up: Axis(KeyCode.Space, AltKey()),
            MouseDx: looking ? EditorInput.GetAxisRaw("Mouse X") * _horizontalSign : 0f,
            MouseDy: looking ? EditorInput.GetAxisRaw("Mouse Y") * _verticalSign : 0f,
            Fast: EditorInput.GetKey(KeyCode.LeftShift));
        // Unscaled delta keeps flight moving at the same speed regardless of Time.timeScale.
        _pose = FreeFlyCamera.Step(_pose, input, Time.unscaledDeltaTime, _settings);
        CameraOverride.Set(_pose);
    }

    private static void ReadLookSettings()
    {
        CFControlSettings? cf = SaveManager.Instance?.config?.cfControlSettings;
        _settings = DefaultSettings with
        {
            LookDegreesPerUnit = (cf?.sensitivity ?? DefaultSettings.LookDegreesPerUnit) * LookSensitivityScale,
        };
        _horizontalSign = cf?.inverted_horizontal_axis == 1 ? -1f : 1f;
        _verticalSign = cf?.inverted_vertical_axis == 1 ? -1f : 1f;
    }

    private static CameraPose OverviewPoseForPlayer()
    {
        Vector3 player = MyPlayer.Instance.transform.position;
        // Without a grid the overview centres on the player alone.
        if (LiveEditPatch.Grid is not { Width: var width, Depth: var depth, Spacing: var spacing, TileHeight: var tileHeight })
        {
            return FreeFlyCamera.OverviewPose(player.x, player.y, player.z);
        }

        (int col, int row) = OverviewTarget.CentreCell(width, depth);
        (float x, float y, float z) = OverviewTarget.Of(
            player.x, player.y, player.z, width, depth, spacing, tileHeight,
            LiveEditPatch.TileAt(col, row));
        return FreeFlyCamera.OverviewPose(x, y, z);
    }

    private static float Axis(KeyCode positive, KeyCode negative)
    {
        if (EditorTileTools.TextInputFocused)
        {
            return 0f;
        }
        // W alone gives 1, S alone gives -1, and both or neither give 0.
        return (EditorInput.GetKey(positive) ? 1f : 0f) - (EditorInput.GetKey(negative) ? 1f : 0f);
    }

    private static bool CenterRequested()
    {
        // Control is excluded so a Ctrl+C shortcut does not recentre the camera.
        return EditorInput.GetKeyDown(CenterKey) && !EditorTileTools.TextInputFocused &&
            !EditorInput.GetKey(KeyCode.LeftControl) && !EditorInput.GetKey(KeyCode.RightControl);
    }

    private static KeyCode AltKey()
    {
        // Holding Right Alt makes it the descend key; otherwise Left Alt is checked.
        return EditorInput.GetKey(KeyCode.RightAlt) ? KeyCode.RightAlt : KeyCode.LeftAlt;
    }

    private static bool RunInProgress()
    {
        return MyPlayer.Instance != null && PlayerCamera.Instance != null;
    }

    private static bool ConsoleOpen()
    {
        return DebugConsole.Instance != null && DebugConsole.Instance.IsActive();
    }
}
