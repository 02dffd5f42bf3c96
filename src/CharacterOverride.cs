namespace MegabonkLevels;

/// <summary>Pins the selected character for a run a level requires one
/// for. Pure: the in-game setter is injected so the logic stays testable.</summary>
public static class CharacterOverride
{
    /// <summary>
    /// These ids are cast from the game's ECharacter values, so they must match that enum.
    /// </summary>
    public const int TonyMcZoomId = 13;
    public const int CalciumId = 1;

    /// <summary>TryParseName's inverse; falls back to the raw id for a
    /// character that has no name here.</summary>
    public static string DisplayName(int id) => id switch
    {
        CalciumId => "Calcium",
        TonyMcZoomId => "Tony McZoom",
        _ => $"character {id}",
    };

    /// <summary>Only Calcium and Tony McZoom are allowed.</summary>
    public static bool IsAllowed(int id) => id is CalciumId or TonyMcZoomId;

    /// <summary>Null for a name that is not recognised.</summary>
    public static int? TryParseName(string name) => name?.Trim().ToLowerInvariant() switch
    {
        "calcium" => CalciumId,
        "tony" or "tonymczoom" => TonyMcZoomId,
        _ => null,
    };

    /// <summary>A null return is success; otherwise a message that the run
    /// starts with the default character.</summary>
    public static string? TryApply(Action<int> setSelected, int id = TonyMcZoomId)
    {
        // Any exception from the setter is turned into a message rather than thrown, so a failed
        // pin never aborts loading.
        try
        {
            setSelected(id);
            return null;
        }
        catch (Exception ex)
        {
            return $"LevelLoader: could not select character {id}, run starts with the default character: {ex.Message}";
        }
    }
}

/// <summary>Dev control from a level's root meta.characterOverride.</summary>
public static class DevCharacter
{
    /// <summary>Null when dev mode is off; Tony when no name is given.</summary>
    public static int? Resolve(bool devEnabled, string? name)
    {
        if (!devEnabled)
        {
            return null;
        }
        // A blank name means the default pin, while an unrecognised name throws instead of
        // silently falling back.
        if (string.IsNullOrWhiteSpace(name))
        {
            return CharacterOverride.TonyMcZoomId;
        }
        return CharacterOverride.TryParseName(name)
            ?? throw new ArgumentException(
                $"'{name}' is not an allowed character (calcium, tonymczoom)");
    }
}

/// <summary>Which characters a level permits on the character screen.</summary>
public static class CharacterPolicy
{
    /// <summary>Null when nothing here is recognisable, so a typo cannot
    /// lock every character.</summary>
    public static IReadOnlyList<int>? AllowedIds(IReadOnlyList<string>? names)
    {
        // Unknown names are dropped and duplicates removed; ["tony", "TonyMcZoom", "x"] gives
        // [13].
        var ids = (names ?? [])
            .Select(CharacterOverride.TryParseName)
            .OfType<int>()
            .Distinct()
            .ToList();
        // An empty list would block every button, so it becomes null, which means unrestricted.
        return ids.Count == 0 ? null : ids;
    }

    public static IReadOnlyList<string> UnknownNames(IReadOnlyList<string>? names) => (names ?? [])
        .Where(name => CharacterOverride.TryParseName(name) == null)
        .ToList();

    /// <summary>Null allowedIds means no restriction.</summary>
    public static bool Permits(IReadOnlyList<int>? allowedIds, int id) =>
        allowedIds == null || allowedIds.Contains(id);

    /// <summary>Shown as a button's reason when it is greyed, so the
    /// screen tells the player what to change rather than leaving them
    /// with a reason-less refusal.</summary>
    public static string Refusal(IReadOnlyList<int> allowedIds, string? levelTitle) =>
        $"Pick {string.Join(" or ", allowedIds.Select(CharacterOverride.DisplayName))} for {levelTitle ?? "this level"}";
}
