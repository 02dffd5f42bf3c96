using System;
using System.Collections.Generic;
using System.Linq;

namespace MegabonkLevels;

/// <summary>Packs are immutable once loaded, and the build has nothing serving which
/// bundles a level reads from it, so a pack is fetched at most once per level load.</summary>
public sealed class PackCatalog<T> where T : class
{
    private readonly Func<string, IReadOnlyDictionary<string, T>?> _loadPack;
    private readonly Func<string, PackManifest?> _loadManifest;
    private readonly Dictionary<string, (IReadOnlyDictionary<string, T>? Assets, PackManifest? Manifest)> _packs = [];

    public PackCatalog(
        Func<string, IReadOnlyDictionary<string, T>?> loadPack,
        Func<string, PackManifest?>? loadManifest = null)
    {
        _loadPack = loadPack;
        // Without a manifest loader every pack has no manifest, and assets are checked only
        // against the loaded map.
        _loadManifest = loadManifest ?? (_ => null);
    }

    public IReadOnlyCollection<string>? AssetNames(string pack) => Load(pack).Assets?.Keys.ToArray();

    public PackManifest? ManifestOf(string pack) => Load(pack).Manifest;

    private (IReadOnlyDictionary<string, T>? Assets, PackManifest? Manifest) Load(string pack)
    {
        if (!_packs.TryGetValue(pack, out var loaded))
        {
            var assets = _loadPack(pack);
            // The manifest is only loaded for packs that loaded; a missing pack is cached as null
            // too, so it is never retried.
            loaded = (assets, assets is null ? null : _loadManifest(pack));
            _packs[pack] = loaded;
        }
        return loaded;
    }

    public PackLookup<T> Resolve(CatalogId id)
    {
        if (id.Namespace != CatalogNamespace.Bundle)
        {
            throw new ArgumentException($"'{id.Serialize()}' is not a bundle catalogId.", nameof(id));
        }

        // A bundle: id is exactly its pack and its asset, which every place that
        // describes a model in a level file also means.
        var pack = id.Segments[0];
        var (assets, manifest) = Load(pack);
        if (assets is null)
        {
            return new PackLookup<T>(PackResolution.PackMissing, null);
        }
        // The map passed the scene filter, so an asset it doesn't name means the
        // pack and the level disagree. Checking here covers catalog index misses too.
        if (id.Segments.Count != 2)
        {
            // Anything other than exactly pack and asset segments cannot name an asset.
            return new PackLookup<T>(PackResolution.AssetMissing, null);
        }
        var asset = id.Segments[1];
        // When a manifest exists it must list the asset as well; without one the loaded map alone
        // decides.
        if (manifest is { } packManifest && !packManifest.Assets.Contains(asset))
        {
            return new PackLookup<T>(PackResolution.AssetMissing, null);
        }
        return assets.TryGetValue(asset, out var prefab)
            ? new PackLookup<T>(PackResolution.Found, prefab)
            : new PackLookup<T>(PackResolution.AssetMissing, null);
    }
}
