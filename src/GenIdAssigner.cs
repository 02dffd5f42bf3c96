namespace MegabonkLevels;

/// <summary>
/// Stabil azonosítók kiosztása: a forrás sorrendje szerint
/// `kategória:index` alakú gen_id-ket ad; változatlan sorrend változatlan
/// gen_id-ket eredményez.
/// </summary>
public static class GenIdAssigner
{
    /// <summary>
    /// Egy kategória elemeihez rendel sorszám alapú azonosítót.
    /// </summary>
    public static IReadOnlyList<(string GenId, T Item)> Assign<T>(
        string category, IEnumerable<T> source)
    {
        // A blank category would yield ids like ":0000" that cannot be told apart between
        // categories.
        if (string.IsNullOrWhiteSpace(category))
        {
            throw new ArgumentException(
                "category must not be null or whitespace.", nameof(category));
        }

        // Ids follow enumeration order, zero-padded to four digits, e.g. the third item of "tile"
        // gets "tile:0002"; from index 10000 the width grows to five digits.
        return source
            .Select((item, i) => (GenId: $"{category}:{i:D4}", Item: item))
            .ToList();
    }

    /// <summary>
    /// Flat azonosító→objektum lookup minden kategória összes azonosítójából.
    /// Kollíziónál a később bejárt kategória nyer.
    /// </summary>
    public static Dictionary<string, T> Index<T>(
        IReadOnlyDictionary<string, IReadOnlyList<T>> sourcesByCategory)
    {
        // Ids from different category keys differ by prefix, so overwrites only happen if a
        // category repeats or Assign yields a duplicate id.
        var index = new Dictionary<string, T>();
        foreach (var (category, source) in sourcesByCategory)
        {
            foreach (var (id, item) in Assign(category, source))
            {
                index[id] = item;
            }
        }
        return index;
    }
}
