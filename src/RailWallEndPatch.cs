using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Ends a grind the moment the player rides into a wall, in mod levels only. While the player grinds
/// towards a wall within <see cref="RailWallEnd.DetachDistance"/> and no other rail is near enough to
/// take over, the grind is stopped and the player drops off with a capped speed and a small hop.
/// </summary>
public static class RailWallEndPatch
{
    static ModLogger? _logger;

    public static void Install(ModLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Postfix, so the probe reads the velocity the rail movement has just written.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.RailMovement))]
    static class RailMovementWallProbe
    {
        static void Postfix(PlayerMovement __instance)
        {
            if (!CustomLevelState.IsActive || !__instance.IsGrinding())
            {
                return;
            }

            // The velocity the rail movement has just written this step.
            var velocity = __instance.rb.velocity;
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            if (!RailWallEnd.IsMoving(horizontal.magnitude))
            {
                return;
            }

            var origin = __instance.rb.position;
            var rail = __instance.rail;
            var wallDistance = NearestWall(origin, horizontal.normalized, __instance, rail);
            // -1 is the no-wall result from NearestWall.
            if (wallDistance < 0f)
            {
                return;
            }

            var handoffAvailable = HandoffAvailable(origin, rail);
            if (!RailWallEnd.ShouldDetach(wallDistance, handoffAvailable))
            {
                return;
            }

            // The rail left is put in cooldown for the player, so the drop does not catch the same rail again.
            var progress = __instance.progress;
            __instance.StopRail();
            // The velocity is read again after StopRail, since stopping may have rewritten it.
            var leaving = __instance.rb.velocity;
            var horizontalSpeed = new Vector3(leaving.x, 0f, leaving.z).magnitude;
            // Near zero speed the ratio would blow up, so the velocity is left unscaled. At 10 it
            // becomes 6/10 = 0.6.
            var rate = horizontalSpeed > 0.01f ? RailWallEnd.DismountSpeed(horizontalSpeed) / horizontalSpeed : 1f;
            leaving.x *= rate;
            leaving.z *= rate;
            leaving.y = RailWallEnd.DismountHop;
            __instance.rb.velocity = leaving;

            if (rail != null)
            {
                rail.Cooldown(__instance.playerCollider);
            }
            _logger?.Msg($"RailWallEnd: ended the grind {wallDistance:F2} short of a wall at ({origin.x:F1}, {origin.y:F1}, {origin.z:F1}), progress {progress:F3}, speed {horizontalSpeed:F1} kept {new Vector3(leaving.x, 0f, leaving.z).magnitude:F1}.");
        }

        /// <summary>
        /// Walls only: triggers are ignored, and the player's and the rail's own colliders are skipped
        /// by their root. The shortest hit that counts as a wall wins; -1 when there is none.
        /// </summary>
        static float NearestWall(Vector3 origin, Vector3 direction, PlayerMovement player, Rail? rail)
        {
            // The hits come back in no set order, hence the search for the shortest one.
            var hits = Physics.RaycastAll(origin, direction, RailWallEnd.DetachDistance, ~0, QueryTriggerInteraction.Ignore);
            var nearest = -1f;
            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (collider == null)
                {
                    continue;
                }
                // Compared by root, so every collider in the player's hierarchy is skipped, not
                // just the one hit.
                if (collider.transform.root == player.transform.root)
                {
                    continue;
                }
                if (rail != null && collider.transform.root == rail.transform.root)
                {
                    continue;
                }
                // The dot with the reversed direction is 1 when the wall faces the player
                // squarely.
                if (!RailWallEnd.IsWall(hit.normal.y, Vector3.Dot(hit.normal, -direction)))
                {
                    continue;
                }
                if (nearest < 0f || hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The same search the rail handoff uses, leaving out the rail being ground.
        /// </summary>
        static bool HandoffAvailable(Vector3 origin, Rail? rail)
        {
            var overlaps = Physics.OverlapSphere(origin, RailHandoff.SearchRadius, ~0, QueryTriggerInteraction.Collide);
            var distances = new List<float>();
            var cooldown = new List<bool>();
            foreach (var overlap in overlaps)
            {
                var found = overlap.GetComponent<Rail>();
                // The rail being ground is left out so it cannot count as its own handoff.
                if (found == null || found == rail)
                {
                    continue;
                }
                distances.Add(Vector3.Distance(overlap.ClosestPoint(origin), origin));
                cooldown.Add(found.IsOnCooldown());
            }
            return RailHandoff.PickNearest(distances, cooldown) >= 0;
        }
    }
}
