using System;
using System.Collections.Generic;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.MapGeneration.ProceduralTiles;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Hurts the player for standing in a `LavaZone`'s cells, through `PlayerHealth.DamagePlayerExternal`.
///
/// The player's x and z are tested against each zone's footprint, and the player's y against the tile that
/// carries it. Only active on a custom level, outside the editor, and while the game is not paused.
/// </summary>
public static class LavaWatcher
{
    private const string DamageSource = "Lava";

    // One next-hurt time per zone, indexed like the zones list.
    private static readonly Dictionary<int, float> s_nextHurt = new();
    private static ModLogger? _logger;
    private static bool _loggedFirstHurt;

    public static void Install(ModLogger logger) => _logger = logger;

    public static void Tick()
    {
        // A time scale of zero, which means paused, stops lava entirely.
        if (!CustomLevelState.IsActive || EditorMode.Active || Time.timeScale <= 0f) return;

        var zones = LiveEditPatch.CurrentSettings.LavaZones;
        if (zones == null || zones.Count == 0) return;

        var player = MyPlayer.Instance;
        var tileGen = LiveEditPatch.TileGen;
        var health = player?.inventory?.playerHealth;
        if (health is null || tileGen?.proceduralTiles == null) return;

        var position = player.transform.position;
        var width = tileGen.currentMapParameters.scaledTileWidth;

        for (var i = 0; i < zones.Count; i++)
        {
            var zone = zones[i];
            if (!TryBounds(tileGen, zone, width, out var minX, out var maxX, out var minZ, out var maxZ, out var surfaceY)
                || !LavaZones.Contains(minX, maxX, minZ, maxZ, surfaceY, position.x, position.y, position.z))
                continue;

            // A zone's first hurt happens at once, since a missing entry counts as time zero.
            if (Time.time < (s_nextHurt.TryGetValue(i, out var next) ? next : 0f)) continue;
            // The cooldown is set before the invulnerability check, so an invulnerable tick still
            // uses up that interval.
            s_nextHurt[i] = Time.time + zone.Interval;

            // Respects the player's invulnerability.
            if (!health.CanTakeDamage()) continue;

            health.DamagePlayerExternal(zone.Damage, 0f, Vector3.zero, false, DamageSource, DcFlags.None, EDamageEffect.None, null);

            // Only the first hurt of the session is logged, to avoid a log line every interval.
            if (_loggedFirstHurt) continue;
            _loggedFirstHurt = true;
            _logger?.Msg($"Lava: zone {i} hurt the player for {zone.Damage} at ({position.x:0.#}, {position.y:0.#}, {position.z:0.#})");
        }
    }

    /// <summary>
    /// The zone's world x and z footprint, from its corner tiles, and the y of its first corner tile.
    /// </summary>
    private static bool TryBounds(ProceduralTileGeneration tileGen, LavaZone zone, float width,
        out float minX, out float maxX, out float minZ, out float maxZ, out float surfaceY)
    {
        // All outputs are zeroed up front, because out parameters must be assigned even on the
        // early returns.
        minX = maxX = minZ = maxZ = surfaceY = 0f;
        var tiles = tileGen.proceduralTiles;
        // Only the upper bounds are checked here; the lower bounds are assumed to be non-negative
        // and no larger than the upper ones, as Validate enforces.
        if (zone.MaxX >= tiles.Length || zone.MaxZ >= tiles[0].Length) return false;

        var nw = tiles[zone.MinX][zone.MinZ];
        var se = tiles[zone.MaxX][zone.MaxZ];
        // A missing corner tile disables the zone rather than guessing its edge.
        if (nw == null || se == null) return false;

        var p = nw.transform.position;
        var q = se.transform.position;
        // Half a tile is added on each side, because tile positions are cell centres.
        minX = p.x - width / 2;
        minZ = p.z - width / 2;
        maxX = q.x + width / 2;
        maxZ = q.z + width / 2;
        surfaceY = p.y;
        return true;
    }
}
