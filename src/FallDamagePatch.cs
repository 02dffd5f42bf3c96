using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Makes a custom level score landing damage as a chosen reference character.
///
/// How much of a landing the player takes is the player's FallDamageReduction stat.
/// While a custom level is open, that stat entry is swapped for the duration of
/// PlayerHealth.OnPlayerLanded and put back afterwards: a landing within the level's
/// free height is scored with a reduction of 1, otherwise - when the level names a
/// reference character that is not the one being played - with the reference
/// character's FallDamageReduction total.
///
/// The reference character comes from the current level's own "fallDamage" option;
/// when the level names none, no character is swapped.
/// </summary>
public static class FallDamagePatch
{
    private const EStat Stat = EStat.FallDamageReduction;

    /// <summary>
    /// Holds what Prefix overwrote so Postfix can restore exactly those dictionaries, even if the
    /// player's stats object changed meanwhile.
    /// </summary>
    private sealed class Swapped
    {
        public Il2CppSystem.Collections.Generic.Dictionary<EStat, float>? Stats;
        public Il2CppSystem.Collections.Generic.Dictionary<EStat, float>? RawStats;
        public float OldStat;
        public float OldRawStat;
        /// <summary>
        /// The raw dictionary is only written back when it had the entry, so restore never adds a
        /// key that was absent.
        /// </summary>
        public bool HadRawStat;
    }

    private static ModLogger? _logger;
    private static int _swapCount;
    private static int _trackedPlayer;
    private static readonly LandingHeightTracker _landingHeight = new();

    /// <summary>
    /// Fall distance of the most recent landing, from the floor last stood on to the
    /// floor under the landing (positive = fell down) - the number the free-landing
    /// policy compares against CurrentSettings.FallDamageFreeHeight.
    /// </summary>
    public static float? LastDrop { get; private set; }
    /// <summary>Landings the free-landing policy waived since tracking was last reset.</summary>
    public static int FreeLandings { get; private set; }
    /// <summary>
    /// World height of the floor the player last stood on - the takeoff side of LastDrop.
    /// </summary>
    public static float? LastTakeoffSurface { get; private set; }
    /// <summary>
    /// World height of the surface under the player at the landing - the landing
    /// side of LastDrop.
    /// </summary>
    public static float? LastLandingSurface { get; private set; }
    /// <summary>Whether the most recent landing was waived by the free-landing limit.</summary>
    public static bool LastFreeLanding { get; private set; }
    /// <summary>
    /// Health before the most recent landing was scored, and again once it had
    /// landed (the difference is the damage actually taken).
    /// </summary>
    public static float? LastHpBefore { get; private set; }
    public static float? LastHpAfter { get; private set; }

    public static void Install(ModLogger logger) => _logger = logger;

    /// <summary>
    /// The character whose fall-damage numbers a custom level's landings are scored
    /// with, from the current level's own "fallDamage" option (null when the level
    /// names none).
    /// </summary>
    public static int? ReferenceCharacterId => FallDamagePolicy.ReferenceCharacter(LiveEditPatch.FallDamageCharacter);

    /// <summary>
    /// Whether landings are handled by this patch: a custom level is open and it
    /// either sets a free height or names a reference character other than the
    /// active one.
    /// </summary>
    public static bool IsActive => CustomLevelState.IsActive
        && (LiveEditPatch.CurrentSettings.FallDamageFreeHeight.HasValue
            || FallDamagePolicy.Applies(CustomLevelState.IsActive, ReferenceCharacterId, ActiveCharacterId));

    /// <summary>
    /// Clears the landing-height tracking and the last landing's diagnostics.
    /// </summary>
    public static void ResetTracking()
    {
        _landingHeight.Reset();
        _trackedPlayer = 0;
        LastDrop = null;
        FreeLandings = 0;
        LastTakeoffSurface = null;
        LastLandingSurface = null;
        LastFreeLanding = false;
        LastHpBefore = null;
        LastHpAfter = null;
    }

    /// <summary>Track the height of the floor the player stands on.</summary>
    public static void Tick()
    {
        var player = MyPlayer.Instance;
        // Tracking stops and the recorded floor is dropped outside custom levels, without a free
        // height, with no player, or in editor mode, so a stale floor is never measured against.
        if (!CustomLevelState.IsActive || !LiveEditPatch.CurrentSettings.FallDamageFreeHeight.HasValue
            || player == null || EditorMode.Active)
        {
            _landingHeight.Reset();
            return;
        }

        var id = player.GetInstanceID();
        if (_trackedPlayer != id)
        {
            // A new player object: the height measured before it belongs to another
            // floor, so start from scratch.
            ResetTracking();
            // Set after ResetTracking, which zeroes it, so the next tick does not reset again.
            _trackedPlayer = id;
        }

        // Record the floor under the player while grounded.
        var movement = player.playerMovement;
        if (movement != null && movement.grounded)
        {
            var position = player.transform.position;
            // Only grounded frames update the floor; airborne frames keep the last floor, which is
            // the takeoff height for the next landing.
            _landingHeight.ObserveContact(movement.grounded, position.y,
                SupportingSurface(player), BodyOffsetBelowTransform);
        }
    }

    /// <summary>
    /// World height of the highest floor directly under the player's position,
    /// searched from just above the player to half a unit below its feet. Null when
    /// nothing floor-like is under the player.
    /// </summary>
    private static float? SupportingSurface(MyPlayer player)
    {
        var from = player.transform.position;
        // Searched from 0.25 above the origin to 0.5 below the feet: with the origin at y = 10 the
        // range is 10.25 down to 7.575.
        return PlacementProbe.HighestFloor(from.x, from.z,
                from.y + 0.25f, from.y - BodyOffsetBelowTransform - 0.5f,
                player.transform, out var result)
            ? result.y
            : null;
    }

    /// <summary>
    /// Distance from the player's transform origin down to its feet.
    /// </summary>
    private const float BodyOffsetBelowTransform = 1.925f;

    /// <summary>
    /// Unity's object truth test treats a destroyed player as absent; -1 then never matches a
    /// reference id.
    /// </summary>
    public static int ActiveCharacterId => Assets.Scripts.Actors.Player.MyPlayer.Instance
        ? (int)Assets.Scripts.Actors.Player.MyPlayer.Instance.character
        : -1;

    public static int SwapCount => _swapCount;
    public static float LastPlayerValue => _lastPlayerValue;
    public static float LastReferenceValue => _lastReferenceValue;
    public static float LastReadBack => _lastReadBack;

    private static float _lastPlayerValue = float.NaN;
    private static float _lastReferenceValue = float.NaN;
    private static float _lastReadBack = float.NaN;

    /// <summary>
    /// The FallDamageReduction value the reference character lands with - the base
    /// value plus every modifier on its character data.
    /// </summary>
    public static float ReferenceValue()
    {
        if (ReferenceCharacterId is not { } referenceId)
        {
            // NaN, not 0, so the caller can tell no reference from a reduction of zero.
            return float.NaN;
        }

        var data = DataManager.Instance ? DataManager.Instance.GetCharacterData((ECharacter)referenceId) : null;
        return data == null
            ? float.NaN
            : FallDamagePolicy.StatTotal(PlayerStatsNew.GetBaseValue(Stat), Rows(data), (int)Stat);
    }

    /// <summary>
    /// One character's modifier rows, flattened for the pure sum without Il2Cpp types.
    /// </summary>
    private static IEnumerable<StatModifierRow> Rows(CharacterData data)
    {
        foreach (var modifier in data.statModifiers ?? new Il2CppSystem.Collections.Generic.List<StatModifier>())
        {
            yield return new StatModifierRow((int)modifier.stat, (byte)modifier.modifyType, modifier.modification);
        }
    }

    private static void LogFirstSwaps(string message)
    {
        // The counter is incremented before most calls, so roughly the first three swaps are
        // logged, not every landing.
        if (_swapCount <= 3)
        {
            _logger?.Msg(message);
        }
    }

    /// <summary>
    /// Swaps the player's FallDamageReduction entry around the game's landing logic
    /// and records the landing's diagnostics.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.OnPlayerLanded))]
    private static class OnPlayerLandedPatch
    {
        /// <summary>
        /// Always returns true: the game's landing logic runs every time, only with the stat entry
        /// temporarily changed.
        /// </summary>
        private static bool Prefix(PlayerHealth __instance, out object? __state)
        {
            __state = null;
            if (!IsActive)
            {
                return true;
            }

            var stats = Assets.Scripts.Actors.Player.MyPlayer.Instance
                ? Assets.Scripts.Actors.Player.MyPlayer.Instance.inventory?.playerStats
                : null;

            LastHpBefore = __instance.hp;
            LastHpAfter = null;
            // Read before the game handles the landing, so the takeoff floor is the one recorded
            // while grounded before the fall.
            LastTakeoffSurface = _landingHeight.GroundedHeight;
            LastLandingSurface = Assets.Scripts.Actors.Player.MyPlayer.Instance
                ? SupportingSurface(Assets.Scripts.Actors.Player.MyPlayer.Instance) : null;
            // No floor found under the player means no drop, and then the landing can never be
            // free.
            LastDrop = LastLandingSurface is { } landing
                ? _landingHeight.DropTo(landing) : null;
            LastFreeLanding = false;
            // A landing within the free height is scored with full reduction, else
            // as the reference character.
            var free = FallDamagePolicy.FreeDropApplies(CustomLevelState.IsActive,
                LiveEditPatch.CurrentSettings.FallDamageFreeHeight, LastDrop);
            // Free takes precedence over the reference character; 1 is the full reduction. NaN
            // means leave the stat alone.
            var scored = free ? 1f
                : FallDamagePolicy.Applies(CustomLevelState.IsActive, ReferenceCharacterId, ActiveCharacterId)
                ? ReferenceValue() : float.NaN;
            if (stats == null || stats.stats == null || float.IsNaN(scored))
            {
                return true;
            }

            // Without an existing entry nothing is inserted, so Postfix never has to remove a key
            // it added.
            if (!stats.stats.TryGetValue(Stat, out var playerValue))
            {
                LogFirstSwaps($"FallDamagePatch: no {Stat} entry to swap (reference {scored:0.###}), leaving the landing stock");
                return true;
            }

            var swapped = new Swapped { Stats = stats.stats, OldStat = playerValue };
            if (stats.rawStats is { } raw && raw.TryGetValue(Stat, out var oldRaw))
            {
                swapped.RawStats = stats.rawStats;
                swapped.OldRawStat = oldRaw;
                swapped.HadRawStat = true;
            }

            // Both dictionaries are overwritten so the read-back below reflects the swapped value
            // whichever one the game reads.
            stats.stats[Stat] = scored;
            if (swapped.HadRawStat)
            {
                swapped.RawStats![Stat] = scored;
            }

            // Only set once the swap is done, so Postfix restores only when something was actually
            // changed.
            __state = swapped;

            _swapCount++;
            if (free)
            {
                LastFreeLanding = true;
                FreeLandings++;
                LogFirstSwaps($"FallDamagePatch: free landing drop={LastDrop:F3} limit={LiveEditPatch.CurrentSettings.FallDamageFreeHeight:F3}");
            }

            _lastPlayerValue = playerValue;
            _lastReferenceValue = scored;
            // Read back after the swap as a check that the game sees the swapped value.
            _lastReadBack = stats.GetStat(Stat);

            LogFirstSwaps($"FallDamagePatch: landing at hp {__instance.hp:0} scored with {Stat} {playerValue:0.###} -> {scored:0.###} (GetStat {_lastReadBack:0.###})");
            return true;
        }

        private static void Postfix(PlayerHealth __instance, object? __state)
        {
            // IsActive is reevaluated here; if it changed during the landing, diagnostics are
            // skipped but the restore below still runs.
            if (IsActive)
            {
                LastHpAfter = __instance.hp;
                if (LastHpAfter < LastHpBefore)
                {
                    _logger?.Msg($"FallDamagePatch: landing hurt hp={LastHpBefore:F3}->{LastHpAfter:F3} drop={LastDrop:F3} takeoff={LastTakeoffSurface:F3} landing={LastLandingSurface:F3} free={LastFreeLanding}");
                }
            }

            // Restores whenever Prefix swapped, independent of IsActive, so the player's stat is
            // never left at the scored value.
            if (__state is Swapped swapped)
            {
                swapped.Stats![Stat] = swapped.OldStat;
                if (swapped.HadRawStat)
                {
                    swapped.RawStats![Stat] = swapped.OldRawStat;
                }
            }
        }
    }
}
