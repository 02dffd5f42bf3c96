namespace MegabonkLevels;

/// <summary>
/// The character screen's grid order while a level restricts it: the pinned characters
/// (the ones the level allows) first, every other id after them, each group in stock order.
/// </summary>
public static class CharacterGridOrder
{
    /// <summary>
    /// A permutation of ids: each id comes back as often as it was given, placeholders included.
    /// </summary>
    public static IEnumerable<int> Pin(List<int> ids, Func<int, bool> pinned) =>
        ids.Where(pinned).Concat(ids.Where(id => !pinned(id)));
}
