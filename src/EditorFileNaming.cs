using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels
{
    /// <summary>
    /// Pure file-name rules for the visual editor's save flow. Kept free of file
    /// and UI concerns so the rules are unit-testable.
    /// </summary>
    public static class EditorFileNaming
    {
        private const string LevelPrefix = "level";
        private const string Extension = ".mblevel.json";

        // Returns the final ".mblevel.json" file name, or throws ArgumentException
        // when a requested name already exists (overwrite must be asked, not silent).
        public static string NewLevelFileName(string? requested, IEnumerable<string> existing)
        {
            // Names are compared ignoring case, so "Level.mblevel.json" collides with
            // "level.mblevel.json".
            var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            if (requested != null)
            {
                // The requested name is normalized before the collision check, so " a b.json" is
                // checked as "a_b.mblevel.json".
                string normalized = NormalizeLevelFileName(requested);
                if (taken.Contains(normalized))
                    throw new ArgumentException($"level '{normalized}' already exists");
                return normalized;
            }
            // Picks the lowest free number: with untitled-1 and untitled-2 taken, this returns
            // "untitled-3.mblevel.json".
            int n = 1;
            while (true)
            {
                string candidate = $"untitled-{n}{Extension}";
                if (!taken.Contains(candidate))
                    return candidate;
                n++;
            }
        }

        // Sanitizes a user-typed name (or path) into a safe ".mblevel.json" file name.
        public static string NormalizeLevelFileName(string? rawName)
        {
            string work = (rawName ?? "").Trim();
            // The full extension is checked before the bare ".json", so "x.mblevel.json" does not
            // become "x.mblevel".
            if (work.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                work = work.Substring(0, work.Length - Extension.Length);
            else if (work.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                work = work.Substring(0, work.Length - ".json".Length);

            var chars = new System.Collections.Generic.List<char>(work.Length);
            bool underscore = false;
            foreach (char c in work)
            {
                // Any other character, path separators included, becomes one '_', and runs
                // collapse: "my  level/1" becomes "my_level_1".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    chars.Add(c); underscore = false;
                }
                else if (!underscore)
                {
                    chars.Add('_'); underscore = true;
                }
            }
            // Leading and trailing '_' are trimmed; a name left empty, such as "!!!", falls back
            // to "level.mblevel.json".
            work = new string(chars.ToArray()).Trim('_');
            if (work.Length == 0)
                work = LevelPrefix;
            return work + Extension;
        }

        // Case-insensitive sort with an ordinal tie-break, so the save list order
        // is deterministic across machines/cultures.
        public static IReadOnlyList<string> SortLevelNames(IEnumerable<string> names) =>
            names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ThenBy(n => n, StringComparer.Ordinal).ToList();

        // The painter name box edits the stem only; OK/Enter restores ".mblevel.json".
        public static string StemForForm(string fileName, int maxChars)
        {
            string stem = fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - Extension.Length)
                : fileName;
            // Truncates the stem only, so a name longer than maxChars is cut before the extension
            // is added back.
            return stem.Length > maxChars ? stem.Substring(0, maxChars) : stem;
        }
    }
}
