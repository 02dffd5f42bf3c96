/*
 * Maps key names to the character each one types, with and without shift, and turns a sequence of
 * key names into text. The table is built once when the type loads, and unknown names produce no
 * character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MegabonkLevels;

public static class KeyTextMapper
{
    static Dictionary<string, (char Unshifted, char Shifted)> BuildTable()
    {
        var table = new Dictionary<string, (char, char)>();
        // Letters type lower case unless shifted.
        for (var letter = 'A'; letter <= 'Z'; letter += (char)1)
        {
            table[letter.ToString()] = (char.ToLowerInvariant(letter), letter);
        }
        // Index d holds the shifted character for Alpha{d}, so Alpha1 with shift gives '!' and
        // Alpha0 gives ')'. Keypad digits type the same digit either way.
        const string shiftedDigits = ")!@#$%^&*(";
        for (var digit = 0; digit <= 9; digit += 1)
        {
            table[$"Alpha{digit}"] = ((char)('0' + digit), shiftedDigits[digit]);
            table[$"Keypad{digit}"] = ((char)('0' + digit), (char)('0' + digit));
        }
        table["Minus"] = ('-', '_');
        table["Equals"] = ('=', '+');
        table["LeftBracket"] = ('[', '{');
        table["RightBracket"] = (']', '}');
        table["Semicolon"] = (';', ':');
        table["Quote"] = ('\'', '"');
        table["Comma"] = (',', '<');
        table["Period"] = ('.', '>');
        table["Slash"] = ('/', '?');
        table["Backslash"] = ('\\', '|');
        table["BackQuote"] = ('`', '~');
        table["Space"] = (' ', ' ');
        table["KeypadPeriod"] = ('.', '.');
        table["KeypadMinus"] = ('-', '-');
        table["KeypadPlus"] = ('+', '+');
        table["KeypadMultiply"] = ('*', '*');
        table["KeypadDivide"] = ('/', '/');
        table["Backspace"] = ('\b', '\b');
        table["Return"] = ('\n', '\n');
        table["KeypadEnter"] = ('\n', '\n');
        return table;
    }

    static readonly Dictionary<string, (char Unshifted, char Shifted)> Table = BuildTable();

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Table or it would read
    /// null.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = [.. Table.Keys];

    public static char? CharFor(string? keyName, bool shift)
        => keyName != null && Table.TryGetValue(keyName, out var pair) ? shift ? pair.Shifted : pair.Unshifted : null;

    /// <summary>
    /// Shift applies to every key in the sequence, and names with no mapping are skipped, so H, I,
    /// F1 without shift give "hi".
    /// </summary>
    public static string TextFor(IEnumerable<string> keyNames, bool shift)
    {
        var text = new StringBuilder();
        foreach (var keyName in keyNames)
        {
            if (CharFor(keyName, shift) is { } c) text.Append(c);
        }
        return text.ToString();
    }
}
