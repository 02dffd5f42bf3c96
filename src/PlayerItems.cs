using System;
using System.Linq;
using System.Text.Json.Nodes;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Items;

namespace MegabonkLevels;

/// <summary>
/// Sets the local player's item counts from the dev harness. Item names are the
/// game's EItem members.
/// </summary>
public static class PlayerItems
{
    /// <summary>
    /// Throws outside a run. A null Amount only reads the count, so before and after come back
    /// equal.
    /// </summary>
    public static JsonObject Apply(ItemArgs args)
    {
        var inventory = Inventory() ?? throw new InvalidOperationException("no player: start a run first");
        var item = Resolve(args.Name);
        var before = inventory.GetAmount(item);
        if (args.Amount is { } amount)
        {
            // Reach the target count by adding or removing the exact difference.
            SetAmount(inventory, item, amount);
        }

        return new JsonObject { ["item"] = args.Name, ["before"] = before, ["after"] = inventory.GetAmount(item) };
    }

    /// <summary>Grow with one AddItem call, shrink one RemoveItem at a time.</summary>
    public static void SetAmount(ItemInventory inventory, EItem item, int amount)
    {
        var current = inventory.GetAmount(item);
        if (amount > current)
        {
            inventory.AddItem(item, amount - current);
            return;
        }
        // Shrinking calls RemoveItem once per unit. For example, going from 5 to 2 makes three
        // calls, and an equal target makes none.
        for (var i = current; i > amount; i--)
            inventory.RemoveItem(item, false);
    }

    /// <summary>The local player's ItemInventory, or null outside a run.</summary>
    public static ItemInventory? Inventory() => MyPlayer.Instance?.inventory?.itemInventory;

    private static EItem Resolve(string name)
    {
        // Checking names first keeps the match case-sensitive and stops Enum.Parse from taking
        // numeric or comma-separated strings.
        if (!Enum.GetNames(typeof(EItem)).Contains(name))
            throw new ArgumentException($"unknown item '{name}'; names are case-sensitive EItem members");
        return (EItem)Enum.Parse(typeof(EItem), name);
    }
}
