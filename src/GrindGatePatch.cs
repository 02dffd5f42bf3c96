using Assets.Scripts.Actors.Player;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Blocks grind-starts while Slide is free, with <see cref="GrindGate"/> deciding each one.
/// </summary>
/// <remarks>
/// <c>CanStartGrind</c> is cancelled while the gate refuses, and <c>StartRail</c>, the attach
/// point, is blocked as well. A rider already grinding is never blocked from starting. While the
/// gate is in force, releasing Slide during a ride ends it through the game's own
/// <c>StopRail</c>.
/// </remarks>
public static class GrindGatePatch
{
    /// <summary>Frames between reports of a block or a start, so holds log once.</summary>
    private const int LogIntervalFrames = 60;

    private static int _lastBlockLogFrame = -LogIntervalFrames;
    private static int _lastStartLogFrame = -LogIntervalFrames;

    private static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    private static bool GateInForce => GrindGate.UsesGate(
        CustomLevelState.IsActive, LiveEditPatch.GrindRequiresSlide);

    private static bool SlideAllowsGrind => GrindGate.AllowsGrind(
        CustomLevelState.IsActive, LiveEditPatch.GrindRequiresSlide, GrindInput.IsSlideHeld());

    private static void LogBlock(string hook, PlayerMovement player)
    {
        if (Time.frameCount - _lastBlockLogFrame < LogIntervalFrames) return;
        _lastBlockLogFrame = Time.frameCount;

        var p = player.rb.position;
        _logger?.Msg($"GrindGate: slide released, grind start blocked at " +
                     $"({p.x:F1}, {p.y:F1}, {p.z:F1}) by the {hook} hook.");
    }

    private static void LogStart(Rail rail, PlayerMovement player)
    {
        if (Time.frameCount - _lastStartLogFrame < LogIntervalFrames) return;
        _lastStartLogFrame = Time.frameCount;

        var p = player.rb.position;
        var r = rail != null ? rail.transform.position : Vector3.zero;
        _logger?.Msg($"GrindGate: slide held, grind started at ({p.x:F1}, {p.y:F1}, {p.z:F1}) " +
                     $"on the rail at ({r.x:F1}, {r.y:F1}, {r.z:F1}).");
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.CanStartGrind))]
    private static class CanStartGrindGate
    {
        private static bool Prefix(PlayerMovement __instance, ref bool __result)
        {
            // A rider already grinding passes, so the game's own checks during a ride are never
            // forced false.
            if (SlideAllowsGrind || __instance.IsGrinding()) return true;

            // Setting the result and returning false skips the original and makes CanStartGrind
            // report false.
            __result = false;
            LogBlock(nameof(PlayerMovement.CanStartGrind), __instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.StartRail))]
    private static class StartRailGate
    {
        private static bool Prefix(PlayerMovement __instance, Rail rail)
        {
            // A rider already on a rail is left alone.
            if (__instance.IsGrinding()) return true;

            // Blocking here too covers attach paths that never ask CanStartGrind.
            if (!SlideAllowsGrind)
            {
                LogBlock(nameof(PlayerMovement.StartRail), __instance);
                return false;
            }

            // Starts are reported only while the gate is in force, so ordinary grinds outside
            // custom levels stay out of the log.
            if (GateInForce) LogStart(rail, __instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.RailMovement))]
    private static class RailMovementRelease
    {
        /// <summary>
        /// Runs after each rail movement step, so releasing Slide ends the ride here through the
        /// game's own <c>StopRail</c>.
        /// </summary>
        private static void Postfix(PlayerMovement __instance)
        {
            // Checks IsGrinding last so a step that already ended the ride does not call StopRail
            // twice.
            if (!GateInForce || GrindInput.IsSlideHeld() || !__instance.IsGrinding()) return;

            var at = __instance.rb.position;
            // Position and progress are read before StopRail, which may reset them.
            var progress = __instance.progress;
            __instance.StopRail();

            _logger?.Msg($"GrindGate: slide released, the grind ends at " +
                         $"({at.x:F1}, {at.y:F1}, {at.z:F1}), progress {progress:F3}.");
        }
    }
}
