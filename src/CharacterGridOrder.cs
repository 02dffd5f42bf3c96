namespace MegabonkLevels;

/// <summary>
/// Holds no members here.
/// </summary>
public static class CharacterGridOrder
{
}
