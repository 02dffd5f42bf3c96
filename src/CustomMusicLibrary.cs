/*
 * Maps custom track names to MP3 paths in one folder. Discover scans the folder, keeps files whose
 * extension is .mp3 in any case, drops reparse points and files it cannot inspect, then passes the
 * rest to FromFiles. FromFiles groups by file name without extension, ignoring case, rejects
 * collisions and unusable names, and fills both the lookup and Names. A scan failure gives a
 * warning and an empty library rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MegabonkLevels;

/// Resolves custom track names (MP3 file names without extension) to full paths inside
/// the custom music folder. Linked files, case-colliding names and invalid names are skipped.
public sealed class CustomMusicLibrary
{
    /// <summary>
    /// Keys ignore case, so Resolve("Boss") and Resolve("boss") return the same path.
    /// </summary>
    private readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();

    public string? Resolve(string? name) =>
        name is not null && _paths.TryGetValue(name, out var path) ? path : null;

    public static CustomMusicLibrary Discover(string folder, Action<string>? warning = null)
    {
        var library = new CustomMusicLibrary();
        string[] files;
        try
        {
            files = Directory.GetFiles(Path.GetFullPath(folder));
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder is not reported. Only a file sitting at the folder path gets a
            // warning.
            if (File.Exists(folder))
            {
                warning?.Invoke("Music: custom music folder is a file, not a directory.");
            }

            return library;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            warning?.Invoke("Music: could not scan custom music folder: " + ex.Message + ".");
            return library;
        }

        var concrete = new List<string>();
        foreach (var file in files
                     .Where(file => string.Equals(Path.GetExtension(file), ".mp3", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(file => file, StringComparer.Ordinal))
        {
            try
            {
                // Links and junctions are skipped, so every resolved path is an ordinary file in
                // the scanned folder.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    warning?.Invoke("Music: skipping linked file '" + Path.GetFileName(file) + "'.");
                    continue;
                }

                concrete.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warning?.Invoke($"Music: could not inspect '{Path.GetFileName(file)}': {ex.Message}.");
            }
        }

        return FromFiles(concrete, warning);
    }

    internal static CustomMusicLibrary FromFiles(IEnumerable<string> files, Action<string>? warning = null)
    {
        var library = new CustomMusicLibrary();
        foreach (var group in files
                     .OrderBy(file => file, StringComparer.Ordinal)
                     .GroupBy(file => Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase))
        {
            // "Theme.mp3" and "theme.mp3" form one group of two, so neither is added and the name
            // "Theme" resolves to nothing.
            if (group.Count() != 1)
            {
                warning?.Invoke("Music: ambiguous custom track '" + group.Key + "'; rename case-colliding files.");
                continue;
            }

            // Names containing a slash, backslash, colon or control character, or made only of
            // whitespace, are refused.
            if (string.IsNullOrWhiteSpace(group.Key) || group.Key.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                    || group.Key.Any(char.IsControl))
            {
                warning?.Invoke("Music: skipping invalid custom track name '" + group.Key + "'.");
                continue;
            }

            library._paths.Add(group.Key, group.Single());
        }

        // Names follows TrackFileName.Comparer, not the dictionary's enumeration order.
        library.Names = Array.AsReadOnly(library._paths.Keys
            .OrderBy(name => name, TrackFileName.Comparer)
            .ToArray());
        return library;
    }
}
