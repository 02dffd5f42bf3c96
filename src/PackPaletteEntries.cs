using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>
/// Lists the palette entries of the installed packs. Pure: the caller supplies each pack's loaded
/// asset names and its manifest, so no engine types appear here.
/// </summary>
public static class PackPaletteEntries
{
  /// <summary>
  /// One Pack entry, id <c>bundle:&lt;pack&gt;/&lt;asset&gt;</c>, per asset a loadable pack holds. As in
  /// PackCatalog.Resolve, a pack with a manifest lists only the assets its manifest names, and the
  /// manifest's assets its bundles lack come back in MissingFromBundle. Packs and assets are in
  /// ordinal order; a name that cannot form a two-segment id is left out.
  /// </summary>
  public static PackPaletteListing Build(string[] packFolderNames,
    Func<string, IReadOnlyCollection<string>?> assetNames, Func<string, PackManifest?> manifestOf)
  {
    var entries = new List<PaletteEntry>();
    var missing = new List<(string Pack, string Asset)>();
    foreach (var pack in packFolderNames.OrderBy(name => name, StringComparer.Ordinal))
    {
      // Null means the pack could not be loaded, so it offers nothing.
      var assets = assetNames(pack);
      if (assets is null) continue;
      var manifest = manifestOf(pack);
      foreach (var asset in assets.OrderBy(name => name, StringComparer.Ordinal))
      {
        if (manifest is { } listed && !listed.Assets.Contains(asset)) continue;
        if (CatalogId.TryParse("bundle:" + pack + "/" + asset, out var id, out _) && id.Segments.Count == 2)
          entries.Add(new PaletteEntry(id, asset, PaletteCategory.Pack, 0));
      }
      if (manifest is { } packManifest)
        foreach (var asset in packManifest.Assets.Where(a => !assets.Contains(a)))
          missing.Add((pack, asset));
    }
    return new PackPaletteListing(entries, missing);
  }
}
