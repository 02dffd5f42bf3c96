using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Managers;

namespace MegabonkLevels;

/// One custom level the Map screen can offer.
public readonly record struct CustomMapEntry(
    string Path,
    string Title,
    string Description,
    EMap Map,
    IReadOnlyList<string>? AllowedCharacters = null);

/// Pure reshaping of a scanned folder's level files into what the Map screen shows:
/// titled levels only, the map description preferred over the description, sorted by title.
public static class CustomMapEntries
{
    /// <summary>
    /// Titles are compared ignoring case; a level with a blank title is left out, and a missing
    /// description becomes an empty string.
    /// </summary>
    public static IReadOnlyList<CustomMapEntry> From(
        IEnumerable<(string Path, LevelFile Level)> levels) =>
        levels
            .Where(l => !string.IsNullOrWhiteSpace(l.Level.Title))
            .Select(l => new CustomMapEntry(
                l.Path,
                l.Level.Title,
                l.Level.MapDescription ?? l.Level.Description ?? "",
                l.Level.Map,
                l.Level.AllowedCharacters))
            .OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
