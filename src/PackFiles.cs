using System.IO;

namespace MegabonkLevels;

public static class PackFiles
{
    /// <summary>Built pack files have no extension, while the mod's own bundles are
    /// named for what they hold; a bundle somebody imported into their own collection
    /// can carry its original name. The import goes through the build's shader fix
    /// before landing here, so leaving those out would disable an entire pack until
    /// they were stripped off by hand.</summary>
    public static bool IsBundleFile(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // An empty name is rejected outright, and the extension check ignores case, so ".BUNDLE"
        // also counts.
        return fileName.Length > 0 && (extension.Length == 0 || extension.Equals(".bundle", System.StringComparison.OrdinalIgnoreCase));
    }
}
