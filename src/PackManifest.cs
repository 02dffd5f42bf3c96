/*
 * Parses a pack's manifest text into an immutable record and answers whether a listed asset
 * belongs to the pack's kit. Parse reads the required fields through two helpers and ties the id
 * to the folder name the caller passes. It then reads the optional kit fields, enforcing that a
 * kit version comes with usable prefixes. Every rejection surfaces as InvalidOperationException,
 * with JSON errors kept as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;
using System.Text.Json.Nodes;
namespace MegabonkLevels;
// Round-trip contract for `manifest.json`. Field matching is exact and
// case-sensitive; missing required fields are rejected, and invalid JSON
// is rejected with a clear message. Paths are supplied by the caller; the
// parser never touches the filesystem.
public readonly record struct PackManifest(
  string Id,
  string Name,
  string Author,
  string Version,
  IReadOnlyList<string> Assets,
  string KitVersion = null,
  IReadOnlyList<string> KitAssetPrefixes = null)
{
  public const string FileName = "manifest.json";
  public static PackManifest Parse(string json, string packFolder)
  {
    JsonObject root;
    try
    {
      // A document that is the literal null parses to no node and is reported as empty.
      root = JsonNode.Parse(json)?.AsObject()
        ?? throw new System.InvalidOperationException("manifest is empty or not a JSON object.");
    }
    catch (JsonException exception)
    { throw new System.InvalidOperationException("manifest is not valid JSON: " + exception.Message, exception); }
    var id = RequireString(root, "id");
    var name = RequireString(root, "name");
    var author = RequireString(root, "author");
    var version = RequireString(root, "version");
    var assets = RequireAssets(root, "assets");
    // Ordinal equality: a pack in folder 'forest' whose manifest says 'Forest' is rejected.
    if (id != packFolder)
      throw new System.InvalidOperationException($"manifest id '{id}' does not match its pack folder '{packFolder}'.");
    // kitAssetPrefixes may appear without kitVersion, and is then only read as a string list; the
    // emptiness checks below apply only when kitVersion is present.
    string kitVersion = root.ContainsKey("kitVersion") ? RequireString(root, "kitVersion") : null;
    var kitPrefixes = root.ContainsKey("kitAssetPrefixes")
      ? RequireAssets(root, "kitAssetPrefixes") : (IReadOnlyList<string>)System.Array.Empty<string>();
    if (kitVersion != null && (string.IsNullOrWhiteSpace(kitVersion) || kitPrefixes.Count == 0
      || kitPrefixes.Any(string.IsNullOrWhiteSpace)))
      throw new System.InvalidOperationException("kitVersion requires nonempty kitAssetPrefixes.");
    return new PackManifest(id, name, author, version, assets, kitVersion, kitPrefixes);
  }
  /// <summary>
  /// True only when the asset is listed in Assets and starts with some kit prefix, compared
  /// ordinally: with prefixes ['kit_'], a listed 'kit_wall' matches but 'Kit_wall' does not.
  /// </summary>
  public bool IsKitAsset(string asset)
  { return Assets.Contains(asset) && KitAssetPrefixes != null && KitAssetPrefixes.Any(prefix => asset.StartsWith(prefix, System.StringComparison.Ordinal)); }
  private static string RequireString(JsonObject root, string field)
  {
    // An explicit JSON null, an object or an array is not a JsonValue and is reported as missing;
    // a number or boolean fails deserialization below instead.
    if (root[field] is not JsonValue value)
      throw new System.InvalidOperationException("manifest is missing required string field '" + field + "'.");
    try { return JsonSerializer.Deserialize<string>(value) ?? string.Empty; }
    catch (JsonException exception)
    { throw new System.InvalidOperationException("manifest field '" + field + "' must be a string.", exception); }
  }
  private static IReadOnlyList<string> RequireAssets(JsonObject root, string field)
  {
    if (root[field] is not JsonArray array)
      throw new System.InvalidOperationException("manifest is missing required array field '" + field + "'.");
    var values = new List<string>();
    foreach (var item in array)
    {
      string value;
      try { value = JsonSerializer.Deserialize<string>(item) ?? string.Empty; }
      catch (JsonException exception)
      { throw new System.InvalidOperationException("manifest field '" + field + "' must be a list of strings.", exception); }
      if (item is not JsonValue) throw new System.InvalidOperationException("manifest field '" + field + "' must be a list of strings.");
      values.Add(value);
    }
    return values;
  }
}
