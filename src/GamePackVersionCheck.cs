namespace MegabonkLevels;

/// <summary>
/// Compares the pack and kit versions a level was saved with against the installed packs'
/// manifests. The answers are only logged: the level still loads.
/// </summary>
public static class GamePackVersionCheck
{
    /// <summary>
    /// Null when the versions agree or either is unknown (null or blank, e.g. the pack or its
    /// manifest is not installed).
    /// </summary>
    public static string? MismatchWarning(string pack, string? savedVersion, string? installedVersion) =>
        Differ(savedVersion, installedVersion)
            ? $"Level was saved with pack '{pack}' version {savedVersion}, installed is {installedVersion}; its objects may differ."
            : null;

    /// <summary>
    /// The same check for the pack's kit version.
    /// </summary>
    public static string? KitMismatchWarning(string pack, string? savedKitVersion, string? installedKitVersion) =>
        Differ(savedKitVersion, installedKitVersion)
            ? $"Level was saved with kit version {savedKitVersion} of pack '{pack}', installed is {installedKitVersion}; its kit objects may differ."
            : null;

    private static bool Differ(string? saved, string? installed) =>
        !string.IsNullOrWhiteSpace(saved) && !string.IsNullOrWhiteSpace(installed) && saved != installed;
}
