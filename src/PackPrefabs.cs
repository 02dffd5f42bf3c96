/*
 * Loads user level packs from folders under the game's UserData directory and serves their
 * prefabs, audio clips and attachment specs. A PackCatalog drives loading through LoadPack and
 * manifest reads through ReadManifest. LoadPack fills the Clips and Attachments maps as a side
 * effect, which is why the clip and attachment lookups first ask the catalog for asset names.
 * Failed lookups degrade to empty results or an inactive placeholder cube rather than throwing,
 * and each distinct problem is warned once through the shared Warned set. Initialize must supply
 * the logger before any pack loads or warns.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MegabonkLevels;
public static class PackPrefabs
{
  private const string PacksDirectoryName = "LevelPacks";
  private static readonly PackCatalog<GameObject> Catalog =
    new PackCatalog<GameObject>(LoadPack, ReadManifest);
  private static readonly Dictionary<string, IReadOnlyDictionary<string, AudioClip>> Clips =
    new Dictionary<string, IReadOnlyDictionary<string, AudioClip>>();
  private static readonly Dictionary<string, GameObject> Placeholders =
    new Dictionary<string, GameObject>();
  private static readonly Dictionary<string, IReadOnlyDictionary<string,
    IReadOnlyList<ObjectAttachmentSpec>>> Attachments =
      new Dictionary<string, IReadOnlyDictionary<string,
        IReadOnlyList<ObjectAttachmentSpec>>>();
  /// <summary>
  /// Keys carry prefixes ('manifest:', 'manifest-asset:', or a bare serialized path) so the
  /// different warning kinds stay apart.
  /// </summary>
  private static readonly HashSet<string> Warned = new HashSet<string>();
  private static GameObject _hiddenRoot;
  private static ModLogger _logger;
  public static void Initialize(ModLogger logger) { _logger = logger; }
  public static IReadOnlyList<ObjectAttachmentSpec> AttachmentsFor(CatalogId id)
  {
    // Bundle ids are expected as exactly two segments, pack then asset; any other id has no
    // attachments.
    if (id.Namespace != CatalogNamespace.Bundle || id.Segments.Count != 2)
      return System.Array.Empty<ObjectAttachmentSpec>();
    // Listing the pack's assets loads the pack, which fills its attachments.
    Catalog.AssetNames(id.Segments[0]);
    if (!Attachments.TryGetValue(id.Segments[0], out var perAsset) ||
      !perAsset.TryGetValue(id.Segments[1], out var specs))
      return System.Array.Empty<ObjectAttachmentSpec>();
    return specs;
  }
  public static GameObject Resolve(CatalogId id)
  {
    var lookup = Catalog.Resolve(id);
    if (lookup.Result == PackResolution.Found) return lookup.Prefab;
    var path = id.Serialize();
    // Warns only the first time a given path misses; every call still gets the placeholder.
    if (Warned.Add(path))
    {
      var cause = lookup.Result == PackResolution.PackMissing
        ? "pack '" + id.Segments[0] + "' is not installed"
        : "asset not found in its pack";
      _logger.Warning($"Packs: '{path}': {cause}; using a placeholder.");
      EditorTileTools.Warn("missing asset " + path);
    }
    return PlaceholderFor(path);
  }
  public static AudioClip ResolveClip(string pack, string asset)
  {
    // Listing the pack's assets loads the pack, which fills its clips.
    Catalog.AssetNames(pack);
    return Clips.TryGetValue(pack, out var assets) && assets.TryGetValue(asset, out var clip) ? clip : null;
  }
  public static IReadOnlyCollection<string> ClipNames(string pack)
  {
    Catalog.AssetNames(pack);
    return Clips.TryGetValue(pack, out var assets) ? assets.Keys.ToArray() : System.Array.Empty<string>();
  }
  // Each directory under UserData/LevelPacks is a pack; its bundles load
  // on demand.
  public static IReadOnlyList<PaletteEntry> ListEntries()
  {
    var root = Path.Combine(ModPaths.GameRootDirectory, "UserData", PacksDirectoryName);
    if (!Directory.Exists(root)) return System.Array.Empty<PaletteEntry>();
    // Build receives the catalog's asset-name and manifest lookups, so listing the palette can
    // trigger pack loads.
    var discovered = PackPaletteEntries.Build(
      Directory.GetDirectories(root).Select(Path.GetFileName).ToArray(),
      Catalog.AssetNames, Catalog.ManifestOf);
    foreach (var (pack, asset) in discovered.MissingFromBundle)
      if (Warned.Add("manifest-asset:" + pack + "/" + asset))
        _logger.Warning($"Packs: manifest of '{pack}' lists '{asset}' but its bundle does not hold it; not listed in the palette.");
    return discovered.Entries;
  }
  private static IReadOnlyDictionary<string, GameObject> LoadPack(string pack)
  {
    var directory = PackDirectory(pack);
    // A missing folder yields null rather than an empty map.
    if (!Directory.Exists(directory)) return null;
    var assets = new Dictionary<string, GameObject>();
    var attachmentsPath = Path.Combine(directory, "attachments.json");
    // Only ArgumentException from parsing is logged and skipped; without the file the pack has no
    // Attachments entry, and AttachmentsFor returns empty.
    if (File.Exists(attachmentsPath))
      try
      { Attachments[pack] = PackAttachments.Parse(File.ReadAllText(attachmentsPath)); }
      catch (System.ArgumentException exception)
      { _logger.Warning("Packs: invalid attachments for '" + pack + "': " + exception.Message); }
    var clips = new Dictionary<string, AudioClip>();
    // Registered before any bundle loads, so a pack whose bundles all fail still has an empty clip
    // map.
    Clips[pack] = clips;
    // Ordinal order keeps the load order stable across Directory.GetFiles listings.
    foreach (var path in Directory.GetFiles(directory)
      .Where(f => PackFiles.IsBundleFile(Path.GetFileName(f)))
      .OrderBy(f => f, System.StringComparer.Ordinal))
      try { LoadBundleInto(path, assets, clips); }
      catch (System.Exception exception)
      { _logger.Warning("Packs: could not load bundle '" + path + "': " + exception.Message); }
    _logger.Msg($"Packs: loaded pack '{pack}' with {assets.Count} prefab(s) and {clips.Count} clip(s).");
    return assets;
  }
  public static string ManifestVersion(string pack) => ReadManifest(pack)?.Version;
  public static string KitVersion(string pack) => ReadManifest(pack)?.KitVersion;
  public static PackManifest? Manifest(string pack) => ReadManifest(pack);
  /// <summary>
  /// Rereads and reparses the file on every call; a missing file returns null silently, while a bad
  /// one is warned once per pack and treated as absent.
  /// </summary>
  private static PackManifest? ReadManifest(string pack)
  {
    var path = Path.Combine(PackDirectory(pack), PackManifest.FileName);
    if (!File.Exists(path)) return null;
    try { return PackManifest.Parse(File.ReadAllText(path), pack); }
    catch (System.Exception exception)
    {
      if (Warned.Add("manifest:" + pack))
        _logger.Warning("Packs: ignoring manifest for '" + pack + "': " + exception.Message);
      return null;
    }
  }
  private static string PackDirectory(string pack)
  { return Path.Combine(ModPaths.GameRootDirectory, "UserData", PacksDirectoryName, pack); }
  private static void LoadBundleInto(string path, Dictionary<string, GameObject> assets, Dictionary<string, AudioClip> clips)
  {
    // Reading assetBundle on the async request makes Unity finish the load right there.
    var bundle = AssetBundle.LoadFromFileAsync(path).assetBundle;
    // A null bundle, such as one built for another platform, becomes an exception that LoadPack
    // logs before moving on to the next file.
    if (bundle == null) throw new System.InvalidOperationException("not a loadable AssetBundle for this platform");
    foreach (var asset in bundle.LoadAllAssetsAsync(Il2CppType.Of<Object>()).allAssets)
    {
      // TryCast yields null when the asset is not of that type; assets that are neither prefabs
      // nor clips are skipped.
      var prefab = asset.TryCast<GameObject>();
      if (prefab is not null)
      {
        PackShaderRemap.Apply(prefab, _logger);
        // Keeps Unity's unused-asset unloading from releasing the prefab while only these maps
        // hold it.
        prefab.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        // Same-named prefabs overwrite: with 'a.bundle' and 'b.bundle' both holding 'Wall', the
        // ordinal load order makes b's copy the one kept.
        assets[prefab.name] = prefab;
      }
      else
      {
        var clip = asset.TryCast<AudioClip>();
        if (clip is null) continue;
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        clips[clip.name] = clip;
      }
    }
  }
  private static GameObject PlaceholderFor(string key)
  {
    // The Unity null check recreates a placeholder that has since been destroyed.
    if (Placeholders.TryGetValue(key, out var existing) && existing != null) return existing;
    if (_hiddenRoot == null)
    {
      _hiddenRoot = new GameObject("MegabonkLevels.Placeholders");
      // An inactive root keeps every child cube inactive in the hierarchy, and DontDestroyOnLoad
      // keeps the root and its cubes across scene loads.
      _hiddenRoot.SetActive(false);
      Object.DontDestroyOnLoad(_hiddenRoot);
    }
    var placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
    placeholder.name = "Missing:" + key;
    placeholder.transform.SetParent(_hiddenRoot.transform, false);
    Placeholders[key] = placeholder;
    return placeholder;
  }
}
