using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Assets.Scripts.Managers;
using Assets.Scripts.UI.InGame.Levelup;
using Assets.Scripts.UI.InGame.Rewards;
using Assets.Scripts.Utility;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Command inbox for editing a custom level under the running game.
///
/// Files are dropped into <c>BepInEx/config/MegabonkLevels/harness/commands/</c>; each is one JSON
/// command (fields as <see cref="HarnessCommand"/> documents them). Replies name the file that
/// carried the request and follow its fate:
///
/// <code>
/// commands/x.json             dropped, not yet seen
/// processing/x.json           claimed, being run
/// done/x.json + results/x.json      accepted and run
/// rejected/x.json + results/x.json  refused when parsed, or failed when run
/// </code>
///
/// The result's <c>ok</c> says whether the request was accepted and run; some commands return
/// their own payload alongside it.
///
/// Armed only while the flag file <c>harness/enabled</c> exists, so shipping the mod still does
/// nothing: no watcher, no harness UI.
/// </summary>
public static class DevHarness {
    private const float PollIntervalSeconds = 0.5f;

    /// <summary>
    /// Distance from a standing body's transform to the soles of its feet; <see cref="Teleport"/>
    /// uses it to work out the current feet height. 1.925 for the player.
    /// </summary>
    private const float PlayerBodyOffsetY = 1.925f;

    /// <summary>Pitch restored on teleport: the fixed chase camera looks down onto the player.</summary>
    private const float TeleportCameraPitch = 20f;

    private static ModLogger? _logger;
    private static string? _commandsDir;
    private static string? _processingDir;
    private static string? _doneDir;
    private static string? _rejectedDir;
    private static string? _resultsDir;
    private static bool _enabled;
    private static float _nextPoll;
    private static List<Type>? _interactableTypes;

    /// <summary>Whether <see cref="Install"/> found the flag file and armed the harness.</summary>
    public static bool Enabled => _enabled;

    /// <summary>Arms the harness if the flag file exists; otherwise does nothing at all.</summary>
    public static void Install(ModLogger logger) {
        _logger = logger;
        string root = ModPaths.HarnessDirectory;
        // Without the flag file, only the logger is kept. _enabled stays false, so Poll returns at
        // once.
        if (!File.Exists(Path.Combine(root, "enabled"))) return;

        _commandsDir = Path.Combine(root, "commands");
        _processingDir = Path.Combine(root, "processing");
        _doneDir = Path.Combine(root, "done");
        _rejectedDir = Path.Combine(root, "rejected");
        Directory.CreateDirectory(_commandsDir);
        Directory.CreateDirectory(_processingDir);
        Directory.CreateDirectory(_doneDir);
        _resultsDir = Path.Combine(root, "results");
        Directory.CreateDirectory(_rejectedDir);
        Directory.CreateDirectory(_resultsDir);
        // The flag is set only after every directory exists, so Poll never scans a folder that has
        // not been created yet.
        _enabled = true;

        WarnOnUnparseableKeyNames();
        logger.Msg($"DevHarness: enabled, watching '{_commandsDir}'.");
    }

    /// <summary>
    /// Throttled inbox scan. Walks every <c>*.json</c> dropped in the commands directory, in
    /// name order so numbered drops run in the order they were written.
    /// </summary>
    public static void Poll() {
        if (!_enabled) return;
        // unscaledTime, not time: freeze halts the scaled clock and must not wedge the harness.
        if (Time.unscaledTime < _nextPoll) return;
        // The next scan is at least 0.5 s of real time away, however many frames pass in between.
        _nextPoll = Time.unscaledTime + PollIntervalSeconds;

        // The order is ordinal, not numeric: "10.json" sorts before "9.json". Numbered drops need
        // zero padding, such as "09" and "10", to run in the order written.
        foreach (string file in Directory.GetFiles(_commandsDir!, "*.json").OrderBy(f => f, StringComparer.Ordinal)) {
            Process(file);
        }
    }

    /// <summary>
    /// Reads, parses, claims, runs and files one dropped command. A file that cannot be read yet
    /// stays in commands/ and is tried again on the next poll.
    /// </summary>
    private static void Process(string file) {
        string text;
        try {
            // A writer could still be mid-write.
            text = File.ReadAllText(file);
        } catch (IOException) {
            // Leaving the file in place is the retry: nothing has moved, so the next scan picks it
            // up again.
            return;
        }

        // A parse failure never reaches processing/. Its result is written before the file moves,
        // so once it shows up in rejected/ its result already exists.
        if (!HarnessCommand.TryParse(text, out HarnessCommand command, out string error)) {
            _logger!.Warning($"DevHarness: rejected '{Path.GetFileName(file)}': {error}");
            WriteResult(file, HarnessResult.Failure(null, error));
            MoveTo(file, _rejectedDir!);
            return;
        }

        // Moving to processing/ first claims the file, so a later poll cannot pick up and run the
        // same command again while it is running.
        string claimed = MoveTo(file, _processingDir!);
        HarnessResult result = Run(command);
        // The result is named after the original file name, not the claimed path, so
        // results/x.json always pairs with commands/x.json.
        WriteResult(file, result);
        // The result is written before the final move, so a file seen in done/ or rejected/
        // already has its result beside it.
        MoveTo(claimed, result.Ok ? _doneDir! : _rejectedDir!);
    }

    /// <summary>
    /// Runs one parsed command, validating before mutating.
    /// </summary>
    public static HarnessResult Run(HarnessCommand command) {
        HarnessResult result = HarnessRunner.Run(command, Execute);
        if (!result.Ok) {
            _logger!.Error($"DevHarness: '{command.Kind}' failed: {result.Error}");
        }
        return result;
    }

    private static JsonObject? Execute(HarnessCommand command) {
        switch (command.Kind) {
            case HarnessCommandKind.Console: {
                ConsoleLinePlan plan = ConsoleOverlay.SubmitLine(command.Line!);
                // Each printed line is split into the physical lines the console's scrollback holds.
                JsonArray lines = new();
                foreach (string printed in plan.PrintLines)
                    foreach (string physical in ConsoleScrollback.Split(printed))
                        lines.Add(physical);
                return new JsonObject {["ok"] = plan.Ok, ["lines"] = lines};
            }
            case HarnessCommandKind.LoadLevel:
                _logger!.Msg($"DevHarness: load-level '{command.Path}'.");
                // A relative path that names a file under the game's working directory is resolved
                // there before the load.
                string loadPath = command.Path!;
                // A relative path is used as given unless the file exists under the working
                // directory or, as the console's level.load passes a saved file's bare name, in
                // the levels folder.
                if (!Path.IsPathRooted(loadPath) && File.Exists(Path.Combine(Environment.CurrentDirectory, loadPath)))
                    loadPath = Path.Combine(Environment.CurrentDirectory, loadPath);
                else if (!Path.IsPathRooted(loadPath) && File.Exists(Path.Combine(LiveEditPatch.LevelsDirectoryPath(), loadPath)))
                    loadPath = Path.Combine(LiveEditPatch.LevelsDirectoryPath(), loadPath);
                LevelLoaderPatch.LoadAndStart(loadPath, _logger!, command.Overrides);
                // Ask for editor re-entry once the new level is up, as a map transition would.
                EditorMode.RequestReenter(_logger!);
                return null;
            case HarnessCommandKind.LoadBundle:
                return LoadBundle(command.Path!);
            case HarnessCommandKind.ShaderReport:
                return ShaderReport.Build();
            case HarnessCommandKind.MaterialDump:
                return MaterialDump.Build(command.Path!);
            // The capture runs later as a coroutine, so this result reports the target path before
            // the file is written.
            case HarnessCommandKind.Screenshot:
                ScreenshotTarget target = ScreenshotPath.Resolve(command.Path, Environment.GetEnvironmentVariable("MEGABONK_EVIDENCE_DIR"), File.Exists);
                if (target.Error is not null) throw new InvalidOperationException(target.Error);
                _logger!.Msg($"DevHarness: screenshot '{target.Path}'.");
                ModTick.Run(CaptureAtEndOfFrame(target.Path!));
                return new JsonObject { ["message"] = $"screenshot: {target.Path}" };
            case HarnessCommandKind.Freeze:
                MyTime.Pause();
                _logger!.Msg($"DevHarness: freeze, MyTime.paused={MyTime.paused}.");
                return null;
            case HarnessCommandKind.Resume:
                MyTime.Unpause();
                _logger!.Msg($"DevHarness: resume, MyTime.paused={MyTime.paused}.");
                return null;
            case HarnessCommandKind.Camera:
                CameraOverride.Set(command.Pose!);
                _logger!.Msg($"DevHarness: camera override {command.Pose}.");
                return null;
            case HarnessCommandKind.CameraClear:
                CameraOverride.Clear();
                _logger!.Msg("DevHarness: camera override cleared.");
                return null;
            case HarnessCommandKind.Kill:
                KillPlayer();
                return null;
            case HarnessCommandKind.RestartRun:
                RestartRun();
                return null;
            case HarnessCommandKind.PressDeathConfirm:
                return DeathScreenPress.PressConfirm();
            case HarnessCommandKind.PressSummaryRestart:
                return DeathScreenPress.PressSummaryRestart();
            case HarnessCommandKind.Damage:
                return PlayerDamage.Apply(command.Damage!);
            case HarnessCommandKind.KillEnemies:
                return EnemyKiller.Kill(command.KillTarget!);
            case HarnessCommandKind.Invulnerable:
                PlayerInvulnerability.Set(true, _logger!);
                return null;
            case HarnessCommandKind.ApplyPendingEdits:
                _logger!.Msg("DevHarness: apply-pending-edits requested.");
                // A failed apply is only logged, so this command still reports ok.
                try {
                    int n = LiveEditPatch.ApplyPendingEdits(_logger!);
                    if (n > 0) _logger!.Msg($"DevHarness: applied {n} pending edit(s)");
                    else _logger!.Msg("DevHarness: no pending edits or no active session");
                } catch (Exception e) {
                    _logger!.Error("DevHarness: apply-pending-edits failed: " + e.Message);
                }
                return null;
            case HarnessCommandKind.Vulnerable:
                PlayerInvulnerability.Set(false, _logger!);
                return null;
            case HarnessCommandKind.Spawns:
                EnemySpawns.Set(command.Enabled, _logger!);
                return null;
            case HarnessCommandKind.CharacterScreen:
                CharacterScreenPatch.SetRestricted(command.Enabled, null);
                // Turning the screen off also cancels a load that is waiting for a character
                // choice.
                if (!command.Enabled) LevelLoaderPatch.CancelAwaitingCharacter();
                return null;
            case HarnessCommandKind.Heartbeat:
                KillFloorWatcher.SetHeartbeat(command.Enabled, _logger!);
                return null;
            case HarnessCommandKind.Cells:
                PositionLabel.SetCellLog(command.Enabled, _logger!);
                return null;
            case HarnessCommandKind.Hud:
                HudControl.Set(command.Enabled, _logger!);
                return null;
            case HarnessCommandKind.Music:
                return LevelMusic.Transport(command.Music!);
            case HarnessCommandKind.Coordinates:
                PositionLabel.SetVisible(command.Enabled, _logger!);
                return new JsonObject {
                    ["enabled"] = PositionLabel.Enabled,
                    ["visible"] = PositionLabel.Visible,
                };
            case HarnessCommandKind.Editor: {
                // Map support is checked only when turning the editor on. Turning it off is always
                // attempted.
                if (command.Enabled) {
                    EditorMapSupportResult support = EditorMode.CurrentMapSupport();
                    if (!support.Supported) throw new InvalidOperationException(support.Reason);
                }
                EditorMode.Set(command.Enabled, _logger!);
                return null;
            }
            case HarnessCommandKind.SteamReady: {
                SteamReadiness readiness = SteamReadiness.Probe(GameBuildIdPatch.CurrentBuildId);
                if (readiness.Ready) _logger!.Msg("DevHarness: Steamworks ready (build " + readiness.BuildId + ").");
                return readiness.ToJson();
            }
            case HarnessCommandKind.State:
                return ReadState().ToJson();
            case HarnessCommandKind.Key:
                QueueKey(command.Input!);
                return null;
            case HarnessCommandKind.Mouse:
                QueueMouse(command.Input!);
                return null;
            case HarnessCommandKind.Type:
                EditorInput.Queue.EnqueueText(command.Input!.Text!);
                return null;
            case HarnessCommandKind.UiTree:
                return UiTree(command.Input!);
            case HarnessCommandKind.ClickWidget:
                return ClickWidget(command.Input!.Text!);
            case HarnessCommandKind.SaveLevel:
                return EditorTileTools.SaveLevel(command.Path);
            case HarnessCommandKind.EditorLoad:
                return EditorTileTools.LoadLevel(command.Path!);
            case HarnessCommandKind.NewLevel:
                return NewLevel.Create(command.Path!, command.NewLevel!.Value, _logger!);
            case HarnessCommandKind.ListLevels:
                return ListLevels();
            case HarnessCommandKind.Palette:
                return PaletteRows();
            case HarnessCommandKind.QueryObjects:
                return QueryObjects(command.Query!);
            case HarnessCommandKind.Teleport:
                return Teleport(command.Teleport!);
            case HarnessCommandKind.Item:
                return PlayerItems.Apply(command.Item!);
            case HarnessCommandKind.GrindSlide:
                return GrindSlide(command.Held);
            case HarnessCommandKind.FallDamage:
                return FallDamage.Read();
            case HarnessCommandKind.MusicProbe:
                return MusicProbe.Run(command.Input!.Action!, command.Path, command.Input!.Variant, command.Input!.Value, _logger!);
            case HarnessCommandKind.Perf:
                return RunPerf(command.Perf!);
            case HarnessCommandKind.DismissLevelUp:
                return DismissLevelUp(command.Choice);
            case HarnessCommandKind.DismissOffers:
                return DismissOffers(command.Offer, command.Skip);
            case HarnessCommandKind.Interact:
                return Interact(command.Interact!);
            case HarnessCommandKind.Quit:
                _logger!.Msg("DevHarness: quit requested, calling Application.Quit.");
                Application.Quit();
                return null;
            // Unknown kinds do nothing and return no payload. A null return means the result has
            // ok and no extra fields.
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs one perf measurement action and returns its own report.
    /// </summary>
    private static JsonObject RunPerf(PerfArgs args) => args.Action switch {
        "start" => PerfMonitor.StartWindow(),
        "report" => PerfMonitor.Report(),
        "status" => PerfMonitor.Status(),
        "reset" => PerfMonitor.Reset(),
        "spawn" => PerfMonitor.Spawn(args.Count),
        "timescale" => PerfMonitor.SetTimeScale(args.Value),
        "toggle" => PerfMonitor.Toggle(args.Target!, args.Enabled),
        "vsync" => PerfMonitor.SetVSync(args.Enabled),
        "render" => PerfMonitor.SetEnemyRenderers(args.Enabled),
        "physics" => PerfMonitor.SetEnemyPhysics(args.Enabled),
        "animation" => PerfMonitor.SetEnemyAnimation(args.Enabled),
        "health" => PerfMonitor.SetPlayerHealth(args.Hp.GetValueOrDefault(PerfLimits.DefaultPlayerHp)),
        "census" => PerfMonitor.Census(),
        _ => throw new InvalidOperationException($"unknown perf action '{args.Action}'"),
    };

    /// <summary>
    /// Loads an AssetBundle from a path, reports its assets and unloads it again. The asset type is
    /// the il2cpp type of the Unity object itself, not the managed wrapper's.
    /// </summary>
    private static JsonObject LoadBundle(string path) {
        // Reading assetBundle on the async request makes Unity finish the load right there, so the
        // bundle is ready within this call.
        AssetBundle? bundle = AssetBundle.LoadFromFileAsync(path).assetBundle;
        if (bundle == null) throw new InvalidOperationException($"no AssetBundle loaded from '{path}'");
        try {
            JsonArray assets = new();
            GameObject? prefab = null;
            // Every asset is listed, but only the first GameObject met becomes the reported
            // prefab.
            foreach (UnityEngine.Object asset in bundle.LoadAllAssetsAsync(Il2CppType.Of<UnityEngine.Object>()).allAssets) {
                assets.Add($"{asset.name}:{asset.GetIl2CppType().Name}");
                prefab ??= asset.TryCast<GameObject>();
            }
            if (prefab == null) throw new InvalidOperationException($"bundle '{path}' holds no GameObject asset");
            _logger!.Msg($"DevHarness: load-bundle '{path}' loaded prefab '{prefab.name}' among {assets.Count} asset(s).");
            return new JsonObject { ["assets"] = assets, ["prefab"] = prefab.name };
        } finally {
            // Unload(true) also destroys the loaded assets, so every name has to be read into the
            // JSON before this point.
            bundle.Unload(true);
        }
    }

    /// <summary>
    /// The clickable surface an inspection can see: the editor panel, the palette and the console,
    /// together when the editor is open, otherwise only the console if it is open.
    /// </summary>
    private static List<UiWidget> EditorWidgets() {
        // Outside the editor, only an open console offers widgets. With none listed, the
        // inspection is an error rather than an empty list.
        if (!EditorMode.Active) {
            List<UiWidget> outside = ConsoleOverlay.ListWidgets().ToList();
            if (outside.Count > 0) return outside;
            throw new InvalidOperationException("editor mode is off: the widgets only exist inside the editor or while the console is open");
        }
        // Editor panel, palette and console widgets are joined in this order. Lookups by name and
        // by point see them in that order.
        return EditorTileTools.ListWidgets().Concat(EditorPalette.ListWidgets()).Concat(ConsoleOverlay.ListWidgets()).ToList();
    }

    private static JsonObject WidgetJson(UiWidget widget) => new() {
        ["name"] = widget.Name,
        ["x"] = widget.X,
        ["y"] = widget.Y,
        ["width"] = widget.Width,
        ["height"] = widget.Height,
        ["enabled"] = widget.Enabled,
    };

    /// <summary>
    /// Names every widget a person or a script could click, and which of them sits under (x, y)
    /// when both are given.
    /// </summary>
    private static JsonObject UiTree(InputArgs input) {
        List<UiWidget> widgets = EditorWidgets();
        JsonObject result = new() { ["widgets"] = new JsonArray(widgets.Select(WidgetJson).ToArray()) };
        if (input.X is float x && input.Y is float y) {
            result["at"] = UiWidgets.At(widgets, x, y)?.Name;
        }
        return result;
    }

    /// <summary>
    /// Presses a named widget by queueing a click at its centre.
    /// </summary>
    private static JsonObject ClickWidget(string name) {
        if (!UiWidgets.TryFind(EditorWidgets(), name, out UiWidget widget, out string error)) throw new InvalidOperationException(error);
        // A disabled widget is refused here instead of clicking it and having nothing happen.
        if (!widget.Enabled) throw new InvalidOperationException($"widget '{widget.Name}' is disabled");
        (float cx, float cy) = widget.Centre;
        QueueMouse(new InputArgs { Action = "click", X = cx, Y = cy });
        _logger!.Msg($"DevHarness: click-widget '{widget.Name}' at ({cx}, {cy}).");
        return WidgetJson(widget);
    }

    /// <summary>
    /// The level files on disk; <c>directory</c> is the root they are listed from.
    /// </summary>
    private static JsonObject ListLevels() {
        JsonArray levels = new();
        foreach (string level in LiveEditPatch.ListLevelFiles()) levels.Add(level);
        return new JsonObject { ["directory"] = LiveEditPatch.LevelsDirectoryPath(), ["levels"] = levels };
    }

    /// <summary>
    /// Every palette candidate as [id, display name, category, map], in catalogue order.
    /// </summary>
    private static JsonObject PaletteRows() {
        JsonArray rows = new();
        foreach (PaletteEntry entry in EditorPalette.CatalogEntries()) {
            rows.Add(new JsonArray(entry.Id.Serialize(), entry.DisplayName, entry.Category.ToString(), entry.Map.ToString()));
        }
        return new JsonObject { ["count"] = rows.Count, ["entries"] = rows };
    }

    /// <summary>
    /// One pass over every live instance of a type by a chosen list of members, to the depth given.
    /// </summary>
    private static JsonObject QueryObjects(QueryArgs args) {
        if (args.TypeName == "MapController" || args.TypeName == typeof(MapController).FullName) {
            // MapController is read through its static members rather than through instances.
            return ObjectQuery.ReadStatics(typeof(MapController), args.Fields, args.Depth);
        }
        Type type = ObjectQuery.ResolveType(UnityObjectTypes(), args.TypeName);
        // Each engine object is rewrapped through the type's pointer constructor, so the query
        // reads it as the requested managed type rather than as a bare UnityEngine.Object.
        List<object> found = Resources.FindObjectsOfTypeAll(Il2CppType.From(type)).Cast<UnityEngine.Object>()
            .Select(o => Activator.CreateInstance(type, o.Pointer)!).ToList();
        return ObjectQuery.Read(type, found, args.Fields, args.Depth);
    }

    /// <summary>
    /// Every loaded type derived from UnityEngine.Object, by scanning the loaded assemblies.
    /// A name that is not among them is a wrong name.
    /// </summary>
    private static IEnumerable<Type> UnityObjectTypes() {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Type[] types;
            // ReflectionTypeLoadException still carries the types that did load, with nulls for
            // the rest. Keeping the non-null ones means one broken assembly does not hide all the
            // others.
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) {
                types = e.Types.Where(type => type is not null).ToArray()!;
            }
            foreach (Type type in types) if (typeof(UnityEngine.Object).IsAssignableFrom(type)) yield return type;
        }
    }

    private static JsonObject Teleport(TeleportArgs args) {
        Assets.Scripts.Actors.Player.MyPlayer? player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
        if (player == null) throw new InvalidOperationException("no player: start a run first");

        Vector3 target;
        // A cell target stands on the cell's floor, or keeps the player's current feet height where
        // the cell has no tile. A position target uses the given y exactly.
        if (args.Cell is { } cell) {
            // The feet are [PlayerBodyOffsetY] below the transform, so the cell's standing point is
            // worked out from the current feet height.
            target = CellFeetPoint(cell[0], cell[1], player.transform.position.y - PlayerBodyOffsetY);
        } else {
            target = new Vector3(args.Position![0], args.Position[1], args.Position[2]);
        }

        // The kill floor is checked before the move, so a rejected target leaves the player where
        // it was.
        if (KillFloor.ShouldKill(target.y, KillFloorWatcher.FloorY)) {
            throw new InvalidOperationException($"target y={target.y} is below the kill floor y={KillFloorWatcher.FloorY}");
        }

        // Keep facing wherever the player already looks: only the position matters to the test.
        Vector3 forward = player.transform.forward;
        StartupCover.OnHarnessTeleported();
        // The same forward vector is passed for both directions, so the facing does not change.
        player.TeleportPlayerImmediate(target, forward, forward, TeleportCameraPitch);
        _logger!.Msg($"DevHarness: teleport to {target}.");
        // Read the body back rather than echoing the target: the move need not be exact.
        Vector3 rest = player.playerMovement.rb.position;
        return new JsonObject {
            ["position"] = new JsonArray(rest.x, rest.y, rest.z),
            ["cell"] = PositionLabel.CellOf(rest.x, rest.z) is { } rested ? new JsonArray(rested.X, rested.Z) : null,
        };
    }

    /// <summary>
    /// Forces the grind-rail slide input: <c>held</c> drives the slide's held input, and the
    /// read-back returns whether the slide is held.
    /// </summary>
    private static JsonObject GrindSlide(bool? held) {
        GrindInput.Force(held, _logger!);
        return new JsonObject {
            ["held"] = held is { } h ? JsonValue.Create(h) : null,
            ["slideHeld"] = JsonValue.Create(GrindInput.IsSlideHeld()),
        };
    }

    /// <summary>
    /// Converts a cell of the live level grid to the point a standing player's teleport targets,
    /// on the cell's floor, or at the current feet height where the cell has no tile.
    /// </summary>
    private static Vector3 CellFeetPoint(int cellX, int cellZ, float currentFeetY) {
        LiveGrid grid = LiveEditPatch.Grid ?? throw new InvalidOperationException("no level grid: a cell teleport needs a loaded custom level");
        // Both axes must fall in the range 0 to size minus 1. For example, on a 10x8 grid, cell
        // (10, 0) is refused.
        if (cellX < 0 || cellX >= grid.Width || cellZ < 0 || cellZ >= grid.Depth) {
            throw new InvalidOperationException($"cell ({cellX},{cellZ}) is outside the {grid.Width}x{grid.Depth} grid");
        }
        (float x, float y, float z) = TeleportTarget.CellStandingPoint(
            cellX, cellZ,
            LiveEditPatch.TileAt(cellX, cellZ), grid.Width, grid.Depth,
            grid.Spacing, grid.TileHeight, currentFeetY);
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Drives the visible level-up dialog's own <see cref="UpgradeButton"/> handlers, the same
    /// actions a keypress on the focused button invokes; the buttons are indexed from 0 in offer
    /// order.
    /// </summary>
    private static JsonObject DismissLevelUp(int choice) {
        // If no dialog is open, the result is normal, not an error, so a script can call this
        // without checking first.
        if (!LevelupScreen.isLevelingUp) return new JsonObject { ["dialogWasOpen"] = false, ["chosen"] = null };
        Il2CppReferenceArray<UpgradeButton> buttons =
            UnityEngine.Object.FindObjectOfType<LevelupScreen>().upgradePicker.buttons;
        // Buttons are indexed from 0, so a dialog with three offers accepts 0, 1 or 2.
        if (choice >= buttons.Length) {
            throw new InvalidOperationException($"choice {choice} is out of range; the dialog offers {buttons.Length} upgrades");
        }
        UpgradeButton button = buttons[choice];
        string name = button.upgradable.GetName();
        button.SelectUpgrade();
        // The game resumes when the dialog closes; the editor keeps the game paused.
        if (EditorMode.Active) MyTime.Pause();
        _logger!.Msg($"DevHarness: dismiss-levelup chose {choice} '{name}'.");
        return new JsonObject { ["dialogWasOpen"] = true, ["chosen"] = name };
    }

    /// <summary>
    /// Drives the reward window the map has open: the level-up dialog, an encounter, a chest or a
    /// microwave. It can skip, choose an offer, or run the window's own close action.
    /// </summary>
    private static JsonObject DismissOffers(int? offer, bool skip) {
        EncounterWindows? encounterWindows = FindAll<EncounterWindows>().FirstOrDefault();
        bool encounterInProgress = encounterWindows?.encounterInProgress ?? false;
        bool levelingUp = LevelupScreen.isLevelingUp;
        // A level-up's window matches on the live dialog or an encounter stage waiting behind it.
        LevelupScreen? levelup = FindAll<LevelupScreen>().FirstOrDefault(
            w => w.gameObject.activeInHierarchy && (levelingUp || encounterInProgress));
        // Windows are tried in a fixed priority: level-up, then encounter, then chest, then
        // microwave. The first active match is the one driven.
        BaseEncounterWindow? window = (BaseEncounterWindow?)levelup
            ?? FindAll<EncounterUi>().FirstOrDefault(w => w.gameObject.activeInHierarchy)
            ?? FindAll<ChestWindowUi>().FirstOrDefault(w => w.gameObject.activeInHierarchy)
            ?? FindAll<MicrowaveUi>().FirstOrDefault(w => w.gameObject.activeInHierarchy);
        if (window == null) {
            _logger!.Msg($"DevHarness: dismiss-offers found no active reward window (levelup={levelingUp}, encounterInProgress={encounterInProgress}, " +
                $"encounterUis=[{string.Join(", ", FindAll<EncounterUi>().Select(w => $"{w.gameObject.name}:{w.gameObject.activeInHierarchy}"))}]).");
            return new JsonObject { ["windowWasOpen"] = false, ["window"] = null };
        }
        string type = $"{window.GetIl2CppType().Name} ({window.gameObject.name})";
        string action;
        bool closed;
        string? reason = null;
        if (skip) {
            if (window is not LevelupScreen levelupScreen) throw new InvalidOperationException($"'{type}' is not the level-up window; skip only applies there");
            // A refused skip leaves the dialog open and is reported, not retried.
            levelupScreen.Skip();
            // Whether the skip worked is judged only by the level-up flag after the call.
            closed = !LevelupScreen.isLevelingUp;
            action = "skip";
            if (!closed) reason = SkipRefusal(levelupScreen);
        } else if (offer is { } index) {
            if (window is LevelupScreen screen) {
                // The offer's own SelectUpgrade closes the dialog the way the game does.
                Il2CppReferenceArray<UpgradeButton> buttons = screen.upgradePicker.buttons;
                if (index >= buttons.Length) {
                    throw new InvalidOperationException($"choice {index} is out of range; the window offers {buttons.Length} upgrades");
                }
                // A shrine reward window has buttons with no upgrade behind them. Choosing one of
                // those is refused rather than called.
                if (buttons[index].upgradable is null) {
                    throw new InvalidOperationException($"offer {index} on '{type}' has no upgrade to select; a shrine reward window is dismissed with the default close, not chosen");
                }
                buttons[index].SelectUpgrade();
                closed = !LevelupScreen.isLevelingUp;
            } else {
                window.ChooseOffer(index);
                closed = !window.gameObject.activeInHierarchy;
            }
            action = $"choose {index}";
        } else {
            // The window's default action: the level-up dialog closes through CloseLevelupScreen,
            // any other window through its own close.
            if (window is LevelupScreen levelupScreen) levelupScreen.CloseLevelupScreen();
            else window.OnClose();
            // A level-up screen counts as closed once no encounter stage is still in progress
            // behind it. Any other window counts as closed once it is inactive.
            closed = window is LevelupScreen ? !(encounterWindows?.encounterInProgress ?? false) : !window.gameObject.activeInHierarchy;
            action = "close";
        }
        // The game resumes when a window closes; the editor keeps the game paused.
        if (closed && EditorMode.Active) MyTime.Pause();
        _logger!.Msg($"DevHarness: dismiss-offers {action} on {type}, closed={closed}{(reason is null ? "." : $", reason={reason}.")}");
        return new JsonObject { ["windowWasOpen"] = true, ["window"] = type, ["action"] = action, ["closed"] = closed, ["reason"] = reason };
    }

    private static JsonObject Interact(InteractArgs args) {
        Assets.Scripts.Actors.Player.MyPlayer? player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
        if (player == null) throw new InvalidOperationException("no player: start a run first");

        Vector3 from = player.transform.position;
        BaseInteractable? best = null;
        Type? bestType = null;
        float bestDistance = 0f;
        int candidates = 0;
        HashSet<IntPtr> seen = new();
        // The base type comes last in this list, so the same object is found once per type that
        // matches it. The seen set keeps only the first, concrete-typed sighting.
        foreach (Type type in InteractableTypes()) {
            foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppType.From(type))) {
                if (found == null) continue;
                BaseInteractable candidate;
                try { candidate = (BaseInteractable)Activator.CreateInstance(type, found.Pointer)!; }
                catch (Exception) { continue; }
                if (candidate?.gameObject == null || !candidate.gameObject.activeInHierarchy) continue;
                // The pointer is recorded only after the active check, so an object skipped as
                // inactive here is still skipped again the next time it is found.
                if (!seen.Add(found.Pointer)) continue;
                if (args.Type is { } wanted && !type.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                    && !candidate.gameObject.name.Contains(wanted, StringComparison.OrdinalIgnoreCase)) continue;
                float distance = Vector3.Distance(candidate.transform.position, from);
                if (args.MaxDistance is { } limit && distance > limit) continue;
                candidates++;
                // The strict less-than keeps the first candidate on a tie in distance, which
                // follows type order and then engine order.
                if (best == null || distance < bestDistance) {
                    best = candidate;
                    bestType = type;
                    bestDistance = distance;
                }
            }
        }
        // This throws when nothing matched the filter, which is different from a match that
        // refuses interaction; that case is reported as a normal result below.
        if (best == null) throw new InvalidOperationException($"no interactable matched (type={args.Type ?? "any"}, maxDistance={args.MaxDistance?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "any"})");

        string name = best.gameObject.name;
        bool interactable = best.CanInteract();
        // force only skips the CanInteract check. The result still records what CanInteract said.
        if (!interactable && !args.Force) {
            _logger!.Msg($"DevHarness: interact refused on {name} ({bestType!.Name}), CanInteract returned false.");
            return new JsonObject {
                ["interacted"] = false,
                ["reason"] = "CanInteract returned false; pass force to call Interact anyway",
                ["name"] = name,
                ["type"] = bestType.Name,
                ["distance"] = bestDistance,
                ["candidates"] = candidates,
            };
        }
        string? prompt;
        // The prompt is only for the log and the result, so a failing GetInteractString must not
        // block the interaction itself.
        try { prompt = best.GetInteractString(); } catch (Exception) { prompt = null; }
        bool result = best.Interact();
        _logger!.Msg($"DevHarness: interact with {name} ({bestType!.Name}) at {bestDistance:F1}, prompt '{prompt}', result {result}.");
        return new JsonObject {
            ["interacted"] = true,
            ["name"] = name,
            ["type"] = bestType.Name,
            ["distance"] = bestDistance,
            ["prompt"] = prompt,
            ["canInteract"] = interactable,
            ["result"] = result,
            ["candidates"] = candidates,
        };
    }

    /// <summary>
    /// Every non-abstract <see cref="BaseInteractable"/> type in the loaded assemblies, the base
    /// itself last, so an object is first met through its concrete subtype.
    /// </summary>
    private static List<Type> InteractableTypes() => _interactableTypes ??= UnityObjectTypes()
        .Where(type => typeof(BaseInteractable).IsAssignableFrom(type) && !type.IsAbstract)
        .OrderByDescending(type => type != typeof(BaseInteractable))
        .ToList();

    /// <summary>
    /// Why the game refused the skip, for the result field: no skips left this run, or the price
    /// and the skips already used, as far as the game reports them.
    /// </summary>
    private static string SkipRefusal(LevelupScreen screen) {
        // Each lookup can come back null. The message then falls back to a more general reason
        // instead of failing.
        bool? hasSkips = (typeof(LevelupScreen).GetField("hasSkips", System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null)) as bool?;
        if (hasSkips == false) return "no skips left";
        int? used = InvokeLevelupInt(screen, "GetSkipsUsed");
        int? price = used is { } spent ? InvokeLevelupInt(screen, "GetShopToolPrice", spent) : null;
        return price is { } cost ? $"the game refused the skip; skip price {cost}, skips used {used}" : "the game refused the skip and left the window open";
    }

    private static int? InvokeLevelupInt(LevelupScreen screen, string name, params object[] args) {
        System.Reflection.MethodInfo? method = typeof(LevelupScreen).GetMethod(name,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (method is null) return null;
        // Convert.ToInt32 covers any integer return type. Any failure becomes null, so the refusal
        // text falls back to a general reason.
        try { return Convert.ToInt32(method.Invoke(screen, args)); } catch (Exception e) {
            _logger!.Msg($"DevHarness: LevelupScreen.{name} failed: {e.GetBaseException().Message}");
            return null;
        }
    }

    /// <summary>
    /// Every live instance of an il2cpp-wrapped type, wrapped through its pointer constructor.
    /// </summary>
    private static List<T> FindAll<T>() where T : class {
        List<T> found = new();
        foreach (UnityEngine.Object instance in Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(T)))) {
            if (instance != null) found.Add((T)Activator.CreateInstance(typeof(T), instance.Pointer)!);
        }
        return found;
    }

    private static void KillPlayer() {
        Assets.Scripts.Inventory__Items__Pickups.PlayerHealth? health =
            Assets.Scripts.Actors.Player.MyPlayer.Instance?.inventory?.playerHealth;
        if (health is null) {
            _logger!.Warning("DevHarness: kill ignored, no player in the scene.");
            return;
        }
        // PlayerHealth.KillPlayer runs the game's own death path.
        health.KillPlayer();
        _logger!.Msg("DevHarness: player killed.");
    }

    private static void RestartRun() {
        MapController.RestartRun();
        _logger!.Msg("DevHarness: restart-run requested.");
    }

    private static void QueueKey(InputArgs input) {
        InjectedInputQueue queue = EditorInput.Queue;
        // Any other action queues nothing.
        switch (input.Action) {
            case "tap": queue.EnqueueTap(input.Key!, input.Modifiers); break;
            case "down": queue.EnqueueKeyDown(input.Key!); break;
            case "up": queue.EnqueueKeyUp(input.Key!); break;
        }
    }

    private static void QueueMouse(InputArgs input) {
        InjectedInputQueue queue = EditorInput.Queue;
        // clear only empties the mouse queue and ignores any coordinates.
        if (input.Action == "clear") {
            queue.ClearMouse();
            return;
        }
        // The pointer moves before the button action, so the queued click lands at the given
        // point. Without coordinates, the click happens where the pointer already is.
        if (input.X is float x && input.Y is float y) {
            (float ux, float uy) = ScreenPoint.ToUnity(x, y, Screen.height);
            queue.EnqueueMouseMove(ux, uy);
        }
        switch (input.Action) {
            case "click": queue.EnqueueClick(input.Button); break;
            case "down": queue.EnqueueMouseDown(input.Button); break;
            case "up": queue.EnqueueMouseUp(input.Button); break;
            // A scroll with no value scrolls by 0.
            case "scroll": queue.EnqueueScroll(input.Value.GetValueOrDefault()); break;
        }
    }

    private static void WarnOnUnparseableKeyNames() {
        // Checked here rather than in TryParse so the pure parser does not drag the engine in:
        // an unparseable name parses as a key no polled KeyCode ever matches.
        foreach (string name in KeyNames.All.Where(name => !Enum.TryParse<KeyCode>(name, out _))) {
            _logger!.Warning($"DevHarness: key name '{name}' is not a UnityEngine.KeyCode member.");
        }
    }

    private static GameStateSnapshot ReadState() {
        bool editing = EditorMode.Active;
        Assets.Scripts.Actors.Player.MyPlayer? player = Assets.Scripts.Actors.Player.MyPlayer.Instance;
        PlayerSnapshot? playerState = null;
        if (player != null) {
            Vector3 p = player.transform.position;
            playerState = new PlayerSnapshot(p.x, p.y, p.z, PositionLabel.CellOf(p.x, p.z));
        }
        return new GameStateSnapshot(
            CustomLevelState.IsActive, KillFloorWatcher.Armed, editing, MyTime.paused,
            PlayerInvulnerability.Active, EnemySpawns.Off, playerState,
            // The edit state is reported only while editing.
            editing ? EditorTileTools.CurrentTool.ToString() : null,
            editing ? EditorObjectTools.Selected?.Serialize() : null,
            editing ? EditorPalette.Selection.Entries.Count : null,
            editing ? EditorTileTools.ReadEdits() : null,
            UnityEngine.Screen.width, UnityEngine.Screen.height,
            PositionLabel.Enabled, PositionLabel.Visible,
            Cursor.visible,
            Cursor.lockState != CursorLockMode.None,
            editing ? EditorTileTools.TargetCell : null);
    }

    /// <summary>
    /// A failed write is only logged. The command file still moves on, and it then has no result.
    /// </summary>
    private static void WriteResult(string commandFile, HarnessResult result) {
        // Written via a temp name + atomic rename so a poller never reads a half-written file.
        try {
            string target = Path.Combine(_resultsDir!, Path.GetFileName(commandFile));
            string partial = target + ".tmp";
            File.WriteAllText(partial, result.ToJson(), new UTF8Encoding(false));
            // The rename with overwrite replaces any result an earlier command with the same file
            // name left behind.
            File.Move(partial, target, overwrite: true);
        } catch (Exception e) {
            _logger!.Warning($"DevHarness: could not write result for '{Path.GetFileName(commandFile)}': {e.Message}");
        }
    }

    /// <summary>
    /// Captures the rendered frame at the end of the frame and writes it as PNG.
    /// </summary>
    private static System.Collections.IEnumerator CaptureAtEndOfFrame(string path) {
        // ReadPixels copies the back buffer, which holds the finished frame only after rendering
        // ends. That is why the capture waits for the end of the frame.
        yield return new WaitForEndOfFrame();
        try {
            Texture2D snapshot = new(Screen.width, Screen.height, TextureFormat.RGB24, false);
            snapshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            snapshot.Apply();
            Il2CppStructArray<Color32> pixels = snapshot.GetPixels32();
            // RGB24 packs three bytes per pixel, so a 1920x1080 frame gives 1920 * 1080 * 3 =
            // 6,220,800 bytes.
            byte[] rgb = new byte[pixels.Length * 3];
            for (int i = 0; i < pixels.Length; i++) {
                rgb[i * 3] = pixels[i].r;
                rgb[i * 3 + 1] = pixels[i].g;
                rgb[i * 3 + 2] = pixels[i].b;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, PngEncoder.EncodeRgb(snapshot.width, snapshot.height, rgb));
            UnityEngine.Object.Destroy(snapshot);
            _logger!.Msg($"DevHarness: wrote screenshot '{path}'.");
        }
        catch (Exception e)
        {
            _logger!.Error($"DevHarness: screenshot '{path}' failed: {e.Message}");
        }
    }

    /// <summary>
    /// This overwrites, so a repeated file name replaces the copy an earlier command left in the
    /// same folder.
    /// </summary>
    private static string MoveTo(string file, string dir) {
        string target = Path.Combine(dir, Path.GetFileName(file));
        File.Move(file, target, overwrite: true);
        return target;
    }
}
