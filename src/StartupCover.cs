using System;
using Assets.Scripts.Actors.Player;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkLevels
{
    // The opaque startup cover over a custom level's load. The StartupGate decides when it
    // shows, when the player is placed and held, and when it clears; every signal lands on the
    // main thread and the per-frame Tick drains the gate's commands.
    public static class StartupCover
    {
        /// <summary>
        /// Spawn, start and next-stage teleport all report the same signal, since a run may go
        /// through any of these paths.
        /// </summary>
        [HarmonyPatch(typeof(MyPlayer), nameof(MyPlayer.Spawn))]
        private static class SpawnPostfix
        {
            private static void Postfix() => StartupCover.OnGameSpawned();
        }

        [HarmonyPatch(typeof(MyPlayer), nameof(MyPlayer.StartPlayer))]
        private static class StartPlayerPostfix
        {
            private static void Postfix() => StartupCover.OnGameSpawned();
        }

        [HarmonyPatch(typeof(MyPlayer), nameof(MyPlayer.TeleportPlayerNextStage))]
        private static class NextStagePostfix
        {
            private static void Postfix() => StartupCover.OnGameSpawned();
        }

        private static readonly StartupGate Gate = new StartupGate(
            StartupGate.ParseTimeoutSeconds(Environment.GetEnvironmentVariable("MEGABONK_STARTUP_TIMEOUT_SECONDS")),
            0.25f,
            0.1f,
            100);

        private static MapGenerationController generationController;
        private static (int Tiles, int FlatTiles, int FillTiles) generationCounts;
        private const float InPlaceTolerance = 0.5f;

        public static void OnGameSpawned() => Gate.GameSpawnedPlayer(Time.realtimeSinceStartup);

        public static void OnRunStarting(bool customLevel)
        {
            generationController = null;
            generationCounts = default;
            // A custom level also waits for the spawn portal; a vanilla run gets no cover.
            Gate.RunStarted(customLevel, Time.realtimeSinceStartup, customLevel);
        }

        public static void OnProgress() => Gate.Progress(Time.realtimeSinceStartup);
        public static void OnPortalClosed() => Gate.PortalClosed(Time.realtimeSinceStartup);
        public static void OnPortalOpened() => Gate.PortalOpened(Time.realtimeSinceStartup);

        public static void OnHarnessTeleported()
        {
            // A harness teleport moves the player on purpose, so the old hold point is dropped so
            // the body is not pulled back.
            holdPoint = null;
            Gate.HarnessTeleported(Time.realtimeSinceStartup);
        }

        // Generation progress keeps the cover alive while the map builds; the controller is
        // polled each frame for growing tile counts.
        public static void OnGenerationStarting()
        {
            // The controller is looked up only while covering, so generation outside a cover adds
            // no polling.
            if (Gate.Phase != StartupGatePhase.Covering) return;
            generationController = UnityEngine.Object.FindObjectOfType<MapGenerationController>();
            OnProgress();
        }

        public static void OnContentReady() => Gate.ContentReady(Time.realtimeSinceStartup);
        public static void OnStartFailed(string reason) => Gate.Failed(reason);
        public static void OnCancelled(string reason) => Gate.Cancelled(reason);

        // Diagnosable without the loader log: the cover is the only thing a human sees of the gate.
        public static bool CoverVisible => visible;
        public static StartupGatePhase Phase => Gate.Phase;

        public static void Tick(ModLogger logger)
        {
            var now = Time.realtimeSinceStartup;
            // Polling comes before the gate tick so fresh progress can postpone a timeout in the
            // same frame.
            PollGenerationProgress(now);
            Gate.Tick(now);
            if (Gate.ShouldAttemptPlace) AttemptPlace(logger, now);
            ApplyHold();
            // Commands drain last, so the show or hide raised by this frame's tick and placement
            // applies in this frame.
            Drain(logger);
        }

        private static void PollGenerationProgress(float now)
        {
            // Leaving the covering phase clears the controller, so polling stops until the next
            // generation start.
            if (Gate.Phase != StartupGatePhase.Covering || generationController == null)
            {
                generationController = null;
                return;
            }
            var generation = generationController.proceduralTileGeneration;
            var counts = (generation?.tiles?.Count ?? 0, generation?.flatTiles?.Count ?? 0, generation?.fillTiles?.Count ?? 0);
            // Only a change in a tile count counts as progress; a stalled generator lets the
            // gate's timeout run.
            if (counts == generationCounts) return;
            generationCounts = counts;
            Gate.Progress(now);
        }

        private static void AttemptPlace(ModLogger logger, float now)
        {
            // The authored start, not the player's current position, is the destination.
            var start = LiveEditPatch.PlayerStart;
            var player = MyPlayer.Instance;
            var body = player?.playerMovement?.rb;
            if (body == null || start == null || start.Count < 3)
            {
                Gate.PlaceAttemptFailed("no player body or no authored start in this run", now);
                return;
            }
            // Authored y is the player's body, which hovers a probed 1.925 above the deck the
            // teleport takes.
            var position = new Vector3(start[0], start[1] - TeleportTarget.PlayerBodyOffsetY, start[2]);
            var facing = player.transform.forward;
            var current = body.position;
            // If the body is already within 0.5 on every axis, no teleport happens and placement
            // still completes.
            if (FromScratchLayout.IsInPlace(new[] { current.x, current.y, current.z }, new[] { position.x, position.y, position.z }, InPlaceTolerance))
            {
                holdPoint = null;
                Gate.PlacementCompleted(now);
                logger.Msg("StartupCover: player already at the level start");
                return;
            }
            // The hold point is cleared before teleporting so any later hold pins the new
            // position, not the old one.
            holdPoint = null;
            player.TeleportPlayerImmediate(position, facing, facing, 20f);
            Gate.PlacementCompleted(now);
            logger.Msg($"StartupCover: player placed at the level start {position}");
        }

        // Pins the body where the hold began, with no velocity, for as long as the gate asks
        // for it; the hold point is forgotten once it stops asking.
        private static void ApplyHold()
        {
            if (!Gate.ShouldHoldPlayer)
            {
                holdPoint = null;
                return;
            }
            var body = MyPlayer.Instance?.playerMovement?.rb;
            if (body == null) return;
            // The hold point is taken on the first held frame and kept until the gate stops asking
            // for a hold.
            holdPoint ??= body.position;
            body.position = holdPoint.Value;
            body.velocity = Vector3.zero;
        }

        private static void Drain(ModLogger logger)
        {
            var commands = Gate.Drain();
            for (var i = 0; i < commands.Count; i++)
            {
                var command = commands[i];
                switch (command.Kind)
                {
                    case StartupGateCommandKind.ShowCover:
                        Show();
                        break;
                    case StartupGateCommandKind.HideCover:
                        Hide();
                        break;
                    case StartupGateCommandKind.HoldPlayer:
                        // HoldPlayer only logs here; the hold itself comes from ShouldHoldPlayer
                        // in ApplyHold.
                        logger.Msg($"StartupCover: {command.Detail}");
                        break;
                    case StartupGateCommandKind.Log:
                        logger.Warning($"StartupCover: {command.Detail}");
                        break;
                }
            }
        }

        // ----- the opaque cover: the only thing a human sees of the gate -----

        private static GameObject root;
        private static TextMeshProUGUI label;
        private static bool visible;
        private static Vector3? holdPoint;
        /// <summary>
        /// A high sorting order draws the cover above the game's own canvases.
        /// </summary>
        private const int SortingOrder = 30000;

        private static void Show()
        {
            // The canvas is built lazily on the first show and reused afterwards.
            if (root == null) Build();
            // The level's title, or Loading when there is none.
            var title = LevelTitle.Title;
            label.text = string.IsNullOrEmpty(title) ? "Loading" : title;
            root.SetActive(true);
            visible = true;
        }

        private static void Hide()
        {
            if (root != null) root.SetActive(false);
            visible = false;
        }

        private const float LabelWidth = 1200f;
        private const float LabelHeight = 90f;
        private const float LabelFontSize = 34f;

        private static void Build()
        {
            root = EditorUi.NewCanvas("MegabonkLevelsStartupCover");
            root.GetComponent<Canvas>().sortingOrder = SortingOrder;

            var backdrop = EditorUi.NewRect("Backdrop", root.transform);
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = Vector2.zero;
            backdrop.offsetMax = Vector2.zero;
            var image = backdrop.gameObject.AddComponent<Image>();
            image.color = Color.black;
            // The backdrop does not take raycasts, so it does not block pointer input to the UI
            // beneath it.
            image.raycastTarget = false;

            // The loading-label treatment: 34 px Roboto Mono, centered.
            var title = EditorUi.NewRect("Title", backdrop);
            title.anchorMin = new Vector2(0.5f, 0.5f);
            title.anchorMax = new Vector2(0.5f, 0.5f);
            title.pivot = new Vector2(0.5f, 0.5f);
            title.anchoredPosition = Vector2.zero;
            title.sizeDelta = new Vector2(LabelWidth, LabelHeight);
            label = EditorUi.NewLabel(
                title,
                PositionLabel.FindFontAsset("RobotoMono"),
                TextAlignmentOptions.Center,
                LabelFontSize);
            // The cover is built hidden; Show turns it on only after the label text is set.
            root.SetActive(false);
        }
    }
}
