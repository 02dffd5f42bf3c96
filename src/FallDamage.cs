/*
 * Builds a fresh JSON snapshot of the player's fall-damage state on every call; nothing is cached
 * between calls. Read needs the player, its inventory and its health, and throws
 * InvalidOperationException when any of them is absent. Movement and rigidbody velocity may be
 * missing, and their fields then come out as null. The stat, modifier, character and override
 * sections are each built by their own helper, and the override section is read straight from
 * FallDamagePatch and LiveEditPatch.
 */
using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Diagnostics for the fall-damage probe - the character, the player's fall state,
/// the health shown, the tracked stats and modifiers, and the state of the landing
/// override - so a run can be read off the report.
/// </summary>
public static class FallDamage
{
    /// <summary>
    /// Each entry becomes one key of the "stats" object, in this order. Adding a row here is all it
    /// takes to report another stat.
    /// </summary>
    private static readonly (EStat Stat, string Name)[] TrackedStats =
    {
        (EStat.FallDamageReduction, "fallDamageReduction"),
        (EStat.MaxHealth, "maxHealth"),
        (EStat.DamageReduction, "damageReduction"),
    };

    public static JsonObject Read()
    {
        // These three are required, and the report fails outright without them. Movement below is
        // optional instead.
        var player = MyPlayer.Instance ?? throw new System.InvalidOperationException("fall-damage: no player in the scene");
        var inventory = player.inventory ?? throw new System.InvalidOperationException("fall-damage: no player inventory in the scene");
        var health = inventory.playerHealth ?? throw new System.InvalidOperationException("fall-damage: no player health in the scene");
        var movement = player.playerMovement;
        // Null when either the movement or its rigidbody is missing. "velocityY" then becomes null
        // through the pattern test below.
        var velocity = movement?.rb?.velocity;

        return new JsonObject
        {
            ["character"] = CharacterOverride.DisplayName((int)player.character),
            ["characterId"] = (int)player.character,
            ["hp"] = health.hp,
            ["maxHp"] = health.maxHp,
            ["shield"] = health.shield,
            ["overheal"] = health.overheal,
            ["minFallDamageSpeed"] = health.minFallDamageSpeed,
            ["maxFallDamageSpeed"] = health.maxFallDamageSpeed,
            ["fallDamageTakenAtTime"] = health.fallDamageTakenAtTime,
            ["time"] = Time.time,
            ["stats"] = Stats(inventory.playerStats),
            ["modifiers"] = Modifiers(inventory.characterData),
            ["grounded"] = movement?.grounded,
            ["fallSpeed"] = movement?.fallSpeed,
            ["velocityY"] = velocity is { } v ? JsonValue.Create(v.y) : null,
            ["characters"] = Characters(),
            ["fallDamageOverride"] = Override(),
        };
    }

    private static JsonObject Override()
    {
        // The last-swap values stay NaN until the first swap, and ReferenceValue returns NaN when
        // no reference character resolves. Both are written as null here, not as a NaN number.
        static JsonNode? Number(float value) => float.IsNaN(value) ? null : JsonValue.Create(value);

        // "referenceId" is null when the level names no character. "freeHeight" is null when the
        // level sets no free height.
        return new JsonObject
        {
            ["levelNames"] = LiveEditPatch.FallDamageCharacter,
            ["referenceId"] = FallDamagePatch.ReferenceCharacterId is { } id ? id : null,
            ["activeCharacterId"] = FallDamagePatch.ActiveCharacterId,
            ["active"] = FallDamagePatch.IsActive,
            ["referenceValue"] = Number(FallDamagePatch.ReferenceValue()),
            ["swaps"] = FallDamagePatch.SwapCount,
            ["lastPlayerValue"] = Number(FallDamagePatch.LastPlayerValue),
            ["lastReferenceValue"] = Number(FallDamagePatch.LastReferenceValue),
            ["lastReadBack"] = Number(FallDamagePatch.LastReadBack),
            ["freeHeight"] = LiveEditPatch.CurrentSettings.FallDamageFreeHeight,
            ["lastDrop"] = FallDamagePatch.LastDrop,
            ["freeLandings"] = FallDamagePatch.FreeLandings,
            ["takeoffSurfaceY"] = FallDamagePatch.LastTakeoffSurface,
            ["landingSurfaceY"] = FallDamagePatch.LastLandingSurface,
            ["freeLanding"] = FallDamagePatch.LastFreeLanding,
            ["hpBefore"] = FallDamagePatch.LastHpBefore,
            ["hpAfter"] = FallDamagePatch.LastHpAfter,
        };
    }

    private static JsonObject Stats(PlayerStatsNew? stats)
    {
        var o = new JsonObject { };
        // A missing stats object still gives "stats" an empty object rather than dropping the key.
        if (stats is null)
        {
            return o;
        }

        foreach (var (stat, name) in TrackedStats)
        {
            // GetStat returns the stat's current total, which is the same read FallDamagePatch
            // uses for its read-back.
            o[name] = stats.GetStat(stat);
        }

        return o;
    }

    private static JsonArray Modifiers(CharacterData? data)
    {
        var array = new JsonArray();
        // A null CharacterData or a null statModifiers list falls back to an empty list, so the
        // result is an empty array.
        foreach (var modifier in data?.statModifiers ?? new Il2CppSystem.Collections.Generic.List<StatModifier>())
        {
            // Both the numeric enum value and its name are stored, so a row still reads correctly
            // if the numbering shifts.
            array.Add(new JsonObject
            {
                ["stat"] = (int)modifier.stat,
                ["statName"] = modifier.stat.ToString(),
                ["modifyType"] = (int)modifier.modifyType,
                ["modification"] = modifier.modification,
            });
        }

        return array;
    }

    private static JsonArray Characters()
    {
        var array = new JsonArray();
        var manager = DataManager.Instance;
        // Without a DataManager no character data can be looked up, so "characters" is empty
        // rather than missing.
        if (manager == null)
        {
            return array;
        }

        // A fixed pair of characters, so a report shows their modifier rows side by side.
        foreach (var id in new[] { CharacterOverride.CalciumId, CharacterOverride.TonyMcZoomId })
        {
            // This may return null, and Modifiers then yields an empty array. Each id still gets
            // its own row in the report.
            var data = manager.GetCharacterData((ECharacter)id);
            array.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = CharacterOverride.DisplayName(id),
                ["modifiers"] = Modifiers(data),
            });
        }

        return array;
    }
}
