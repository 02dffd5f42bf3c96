using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

// Every UnityEngine.KeyCode name the mod accepts, and the whole test surface: no
// inputs/keys command can send a name outside this list.
public static class KeyNames
{
    /// <summary>
    /// Keys with no single-letter, digit or function-key pattern, listed by KeyCode name.
    /// </summary>
    static readonly string[] Named =
    [
        "UpArrow", "DownArrow", "LeftArrow", "RightArrow",
        "Escape", "Return", "Backspace", "Delete", "Space", "Tab",
        "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
        "BackQuote", "PageUp", "PageDown", "Home", "End"
    ];

    /// <summary>
    /// 26 letters, 10 top-row digits, 10 keypad digits, 12 function keys and the named keys, all
    /// spelled as KeyCode names.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        .. Enumerable.Range('A', 26).Select(c => ((char)c).ToString()),
        .. Enumerable.Range(0, 10).Select(i => $"Alpha{i}"),
        .. Enumerable.Range(0, 10).Select(i => $"Keypad{i}"),
        .. Enumerable.Range(1, 12).Select(i => $"F{i}"),
        .. Named
    ];

    static readonly HashSet<string> Valid = new(All);

    /// <summary>
    /// Null and names outside the list are invalid; matching is case sensitive.
    /// </summary>
    public static bool IsValid(string? name) => name != null && Valid.Contains(name);
}
