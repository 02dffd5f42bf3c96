namespace MegabonkLevels;

/// <summary>
/// Pure placeholder logic.
/// </summary>
public static class PlaceholderLogic
{
    /// <summary>Increments a value.</summary>
    public static int AddOne(int value) => value + 1;
}
