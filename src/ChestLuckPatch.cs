/*
 * Roll draws this run's chest luck shift once into the shared _shift. The Harmony prefix on
 * ItemUtility.GetRandomChestItem then adds that shift to the luck argument before the game's
 * method uses it, but only while a custom level is active.
 */
using Assets.Scripts.Inventory__Items__Pickups.Items;
using HarmonyLib;

namespace MegabonkLevels;

public static class ChestLuckPatch
{
    private static float _shift;
    private static ModLogger? _logger;

    public static void Install(ModLogger logger) => _logger = logger;

    public static void Roll(IReadOnlyList<float>? range, ModLogger logger)
    {
        _shift = ChestLuck.Roll(range, new Random(Guid.NewGuid().GetHashCode()));
        if (range is { Count: >= 2 })
        {
            logger.Msg($"ChestLuck: this run's chest luck shift is {_shift:F2} (range {range[0]:F2} to {range[1]:F2})");
        }
    }

    [HarmonyPatch(typeof(ItemUtility), nameof(ItemUtility.GetRandomChestItem))]
    private static class GetRandomChestItemPrefix
    {
        private static void Prefix(ref float luck)
        {
            // ChestLuck.Roll returns a zero shift when no two-value range is given, and a zero
            // shift leaves luck untouched.
            if (_shift == 0f || !CustomLevelState.IsActive)
            {
                return;
            }
            var adjusted = ChestLuck.Apply(luck, _shift);
            _logger?.Msg($"ChestLuck: chest loot rolled with luck {luck:F2} shifted to {adjusted:F2}");
            luck = adjusted;
        }
    }
}
