using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MegabonkLevels;

/// <summary>
/// Ordering for the playlist's track picker.
/// </summary>
/// <remarks>
/// Lexicographic order puts "10 - ..." between "1 - ..." and "2 - ...", so comparing the leading dotted numbers
/// numerically is what a numbered list of tracks means.
///
/// A name with no leading digits sorts after every numbered one, and such names compare ordinally among
/// themselves, which keeps the picker deterministic without inventing a position for a file that never declared one.
/// </remarks>
public static class TrackFileName
{
    /// <summary>
    /// Only leading digit groups count: "1.2 - x" matches "1.2", and "1. x" matches just "1".
    /// </summary>
    private static readonly Regex Prefix = new("^[0-9]+(\\.[0-9]+)*", RegexOptions.Compiled);

    public static IComparer<string> Comparer { get; } = Comparer<string>.Create(Compare);

    private static int Compare(string left, string right)
    {
        var leftPrefix = Prefix.Match(left).Value;
        var rightPrefix = Prefix.Match(right).Value;

        if (leftPrefix.Length == 0 || rightPrefix.Length == 0)
        {
            if (leftPrefix.Length != 0 || rightPrefix.Length != 0)
            {
                // Exactly one side is numbered here; the numbered one sorts first.
                return leftPrefix.Length != 0 ? -1 : 1;
            }

            return string.CompareOrdinal(left, right);
        }

        var leftParts = leftPrefix.Split('.');
        var rightParts = rightPrefix.Split('.');

        for (var index = 0; index < Math.Min(leftParts.Length, rightParts.Length); index++)
        {
            // Comparing lengths after trimming zeros keeps an arbitrarily long run of digits from overflowing
            // the way a direct parse would.
            var leftNumber = leftParts[index].TrimStart('0');
            var rightNumber = rightParts[index].TrimStart('0');

            var result = leftNumber.Length.CompareTo(rightNumber.Length);

            if (result == 0)
            {
                result = string.CompareOrdinal(leftNumber, rightNumber);
            }

            if (result != 0)
            {
                return result;
            }
        }

        // On a shared prefix the shorter one sorts first: "1" before "1.2". Equal numbers fall
        // back to the full name so "01 a" and "1 a" still order deterministically.
        var lengthResult = leftParts.Length.CompareTo(rightParts.Length);

        return lengthResult != 0 ? lengthResult : string.CompareOrdinal(left, right);
    }
}
