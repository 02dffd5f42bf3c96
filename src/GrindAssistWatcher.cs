using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Utility;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Puts a rail under a player who slid off one without grabbing it.
/// </summary>
/// <remarks>
/// A missed grab is neither an event the game reports nor a state it holds, so this rechecks
/// every tick while the assist applies and starts a ride on the nearest free rail within reach.
/// </remarks>
public static class GrindAssistWatcher
{
    /// <summary>Frames between reports of a catch, so a sustained stretch logs once.</summary>
    private const int LogIntervalFrames = 60;

    private static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    public static void Tick()
    {
        if (MyTime.paused) return;
        var player = MyPlayer.Instance;
        var movement = player?.playerMovement;
        // A dead player is never caught onto a rail.
        if (movement == null || player.inventory.playerHealth.hp <= 0) return;
        if (!GrindAssist.Assists(CustomLevelState.IsActive, LiveEditPatch.GrindRequiresSlide,
                GrindInput.IsSlideHeld(), movement.IsGrinding()))
            return;

        CatchNearestRail(movement);
    }

    private static void CatchNearestRail(PlayerMovement player)
    {
        var feet = player.rb.position;
        // Measures from the bottom of the collider at the body's horizontal position, so the band
        // is judged against the feet rather than the body centre.
        var point = new Vector3(feet.x, player.playerCollider.bounds.min.y, feet.z);

        // Every layer and trigger colliders are included, since a rail collider may be a trigger.
        var hits = Physics.OverlapSphere(point, GrindAssist.CatchRadius, ~0,
            QueryTriggerInteraction.Collide);
        // The three lists stay index-aligned; the index PickNearest returns is used in rails and
        // distances alike.
        var rails = new List<Rail>();
        var distances = new List<float>();
        var onCooldown = new List<bool>();
        foreach (var hit in hits)
        {
            var rail = hit.GetComponent<Rail>();
            if (rail == null) continue;

            var closest = hit.ClosestPoint(point);
            // ClosestPoint gives the nearest spot on the rail's collider, so a tall or sloped rail
            // is judged by its closest part, not its origin.
            if (!GrindAssist.WithinBand(closest.y, point.y)) continue;

            rails.Add(rail);
            distances.Add(Vector3.Distance(closest, point));
            onCooldown.Add(rail.IsOnCooldown());
        }

        int best = RailHandoff.PickNearest(distances, onCooldown, GrindAssist.CatchRadius);
        if (best < 0) return; // nothing close enough or rideable
        var target = rails[best];

        // StartRail runs through the StartRail prefix in GrindGatePatch; Assists already required
        // Slide held, so the prefix lets it through.
        player.StartRail(target);
        // Direction is only overridden when one is returned; otherwise whatever StartRail set is
        // kept.
        var direction = RailHandoff.DirectionForFreshCatch(player.progress);
        if (direction.HasValue)
            player.railDirectionMultiplier = direction.Value;

        LogCatch(player, target, distances[best], direction);
    }

    private static void LogCatch(PlayerMovement player, Rail rail, float distance, float? direction)
    {
        // With a 60-frame interval, a catch at frame 100 silences later reports until frame 160.
        if (Time.frameCount - _lastCatchLogFrame < LogIntervalFrames) return;
        _lastCatchLogFrame = Time.frameCount;

        var feet = player.rb.position;
        var at = rail.transform.position;
        string heading = direction.HasValue
            ? $" running direction {direction.Value:F1}"
            : string.Empty;
        _logger?.Msg($"GrindAssist: caught the rail at ({at.x:F1}, {at.y:F1}, {at.z:F1}) " +
                     $"from {distance:F2} units at ({feet.x:F1}, {feet.y:F1}, {feet.z:F1}), " +
                     $"progress {player.progress:F3}{heading}.");
    }

    /// <summary>
    /// Initialised past the throttle so the first catch always reports.
    /// </summary>
    private static int _lastCatchLogFrame = -LogIntervalFrames;
}
