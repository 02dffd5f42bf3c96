using System;
using System.Text.Json.Nodes;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Game.Combat;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Hurts the local player from the dev harness and the console, through the game's own
/// <c>PlayerHealth.DamagePlayerExternal</c>, so invulnerability and death behave as in play.
/// </summary>
public static class PlayerDamage
{
    private const string DamageSource = "DevHarness";

    /// <summary>
    /// Throws outside a run. Nonlethal damage stops one hit point short of death; lethal damage is
    /// applied whole and may kill. Answers with the hit points before and after, and those lost.
    /// </summary>
    public static JsonObject Apply(DamageArgs args)
    {
        var health = MyPlayer.Instance?.inventory?.playerHealth
            ?? throw new InvalidOperationException("no player: start a run first");
        var before = health.hp;
        float amount = args.Nonlethal ? Math.Min(args.Amount, Math.Max(0f, health.hp - 1f)) : args.Amount;
        if (amount > 0f)
            health.DamagePlayerExternal(amount, 0f, Vector3.zero, false, DamageSource, DcFlags.None, EDamageEffect.None, null);

        return new JsonObject
        {
            ["amount"] = args.Amount,
            ["nonlethal"] = args.Nonlethal,
            ["applied"] = before - health.hp,
            ["hpBefore"] = before,
            ["hp"] = health.hp,
            ["dead"] = health.IsDead(),
            ["invulnerable"] = PlayerInvulnerability.Active,
        };
    }
}
