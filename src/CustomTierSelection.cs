namespace MegabonkLevels;

/// Coherent view of the only tier custom mode can select.
public static class CustomTierSelection
{
    public static void Repair(ICustomTierMenu menu, bool select)
    {
        for (var index = 0; index < menu.TierCount; index++)
        {
            // Every tier except MaxTier is disabled.
            menu.SetAvailable(index, index == CustomTierCap.MaxTier);
        }

        // Navigation isn't rebuilt and nothing is selected when the menu has no tiers.
        if (menu.TierCount <= 0)
        {
            return;
        }

        // Rebuilt after availability changes so navigation skips the disabled tiers.
        menu.RebuildNavigation();
        if (select)
        {
            menu.SelectFirst();
        }
    }
}
