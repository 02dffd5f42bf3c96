using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Moves a grind from the end of a rail onto the next one: when the game stops a grind at a rail's
/// end, the nearest rail around the player's feet is started instead, pointed away from the end it
/// was reached at.
///
/// Scoped to mod levels by <see cref="CustomLevelState.IsActive"/>, so no stock level path changes.
/// </summary>
public static class RailHandoffPatch
{
    static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.StopRail))]
    static class StopRailHandoff
    {
        // Sampled before the base method runs, so the reach test sees the grind and its progress
        // as they stood when the stop was asked for.
        static void Prefix(PlayerMovement __instance, out bool __state)
        {
            // Checked in the prefix because the grind state changes once StopRail has run.
            var customGrind = CustomLevelState.IsActive && __instance.IsGrinding();
            // Only a stop at an end hands off; a stop in the middle of a rail is left to the game.
            __state = customGrind && RailHandoff.ReachedEnd(__instance.progress);
            if (customGrind)
            {
                _logger?.Msg($"RailHandoff: grind stopped at progress {__instance.progress:F3}, atEnd={__state}.");
            }
        }

        static void Postfix(PlayerMovement __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }

            // Where the level requires slide for grinding and slide is not held, the grind is not
            // carried onto the next rail.
            if (!GrindGate.AllowsGrind(CustomLevelState.IsActive, LiveEditPatch.GrindRequiresSlide, GrindInput.IsSlideHeld()))
            {
                _logger?.Msg($"RailHandoff: slide released at progress {__instance.progress:F3}, the grind is not carried onto the next rail.");
                return;
            }

            var feet = __instance.rb.position;
            // The bottom of the collider, since the rail lies at foot level rather than at the
            // body's centre.
            var footY = __instance.playerCollider.bounds.min.y;
            var probe = new Vector3(feet.x, footY, feet.z);

            // All layers, triggers included: the rail is a trigger collider. The component lookup is
            // what keeps the result on rails alone.
            var overlaps = Physics.OverlapSphere(probe, RailHandoff.SearchRadius, ~0, QueryTriggerInteraction.Collide);
            var candidates = new List<Rail>();
            var distances = new List<float>();
            var cooldown = new List<bool>();
            foreach (var overlap in overlaps)
            {
                var rail = overlap.GetComponent<Rail>();
                if (rail == null)
                {
                    continue;
                }
                candidates.Add(rail);
                distances.Add(Vector3.Distance(overlap.ClosestPoint(probe), probe));
                // The rail just left is still listed, and PickNearest skips it only when it is in
                // cooldown.
                cooldown.Add(rail.IsOnCooldown());
            }

            // Distances run from the feet to each rail collider's closest point rather than to its origin.
            var pick = RailHandoff.PickNearest(distances, cooldown);
            if (pick < 0)
            {
                _logger?.Msg($"RailHandoff: no rail to move onto, {candidates.Count} within {RailHandoff.SearchRadius} units.");
                return;
            }

            // The progress read on the next line is the one the new rail set at the catch point.
            __instance.StartRail(candidates[pick]);
            // Point the grind away from the end of the new rail it was caught near, so it does not
            // run straight off that end again.
            __instance.railDirectionMultiplier = RailHandoff.DirectionAwayFromNearestEnd(__instance.progress);
            _logger?.Msg($"RailHandoff: moved onto rail at distance {distances[pick]:F2}, progress {__instance.progress:F3}, direction {__instance.railDirectionMultiplier:F1}.");
        }
    }
}
