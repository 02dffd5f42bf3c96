using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// One-shot material roster for an object family — which shader, which
/// keywords and which texture slots the stock pieces of that family use, so a
/// custom piece can be compared with the stock materials field by field.
/// </summary>
public static class MaterialDump
{
    /// <summary>Renderers under any transform whose name contains this are dumped by default.</summary>
    public const string DefaultObject = "Warehouse";

    /// <summary>
    /// The texture slots the roster reports; slots a material doesn't have are
    /// filtered out by <see cref="Material.HasProperty(string)"/>.
    /// </summary>
    private static readonly string[] TextureProperties = { "_MainTex", "_AlbedoMap", "_BaseMap" };

    private static readonly string[] ColorProperties = { "_Color", "_AlbedoColor" };

    /// <summary>
    /// Gathers the distinct materials carried by renderers under any transform
    /// whose name contains the filter, case-insensitively — sharedMaterials
    /// rather than materials, so reading them doesn't create instance copies.
    /// Only active renderers are found, so the dump belongs in a loaded scene.
    /// </summary>
    public static JsonObject Build(string objectName)
    {
        // Only null falls back to the default; an empty string matches every transform, since
        // every name contains it.
        var filter = objectName ?? DefaultObject;
        var seen = new HashSet<int>();
        var materials = new JsonArray();
        var shaders = new Dictionary<string, int>();
        var keywordSets = new Dictionary<string, int>();
        var withoutTexture = 0;
        var renderers = 0;

        // FindObjectsOfType skips inactive objects, so renderers in disabled hierarchies never
        // appear in the roster.
        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!HasAncestorNamed(renderer.transform, filter))
                continue;

            renderers++;

            foreach (var material in renderer.sharedMaterials)
            {
                // A material shared by several renderers is described once, while every matching
                // renderer is still counted.
                if (material == null || !seen.Add(material.GetInstanceID()))
                    continue;

                var entry = Describe(material);
                materials.Add(entry);

                Count(shaders, entry["shader"].GetValue<string>());
                Count(
                    keywordSets,
                    string.Join(" ", entry["keywords"].AsArray().Select(k => k.GetValue<string>())));

                // A material counts as untextured when every slot it has is null, or when it has
                // none of the reported slots.
                if (!entry["textures"].AsObject().Any(t => t.Value != null))
                    withoutTexture++;
            }
        }

        return new JsonObject
        {
            ["object"] = filter,
            ["renderers"] = renderers,
            ["materialCount"] = materials.Count,
            ["withoutTexture"] = withoutTexture,
            ["shaders"] = ToObject(shaders),
            ["keywordSets"] = ToObject(keywordSets),
            ["materials"] = materials,
        };
    }

    /// <summary>
    /// Whether the transform or any ancestor of it carries the filter in its
    /// name, case-insensitively.
    /// </summary>
    private static bool HasAncestorNamed(Transform transform, string filter)
    {
        for (var current = transform; current != null; current = current.parent)
        {
            if (current.name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// One material's used fields. Texture slots are listed by name with null
    /// where the material has the slot but no texture; slots it lacks are
    /// left out. Keywords are sorted so equal sets are spelled the same.
    /// </summary>
    private static JsonObject Describe(Material material)
    {
        var textures = new JsonObject();
        foreach (var property in TextureProperties.Where(material.HasProperty))
            textures[property] = material.GetTexture(property)?.name;

        var colors = new JsonObject();
        foreach (var property in ColorProperties.Where(material.HasProperty))
        {
            var color = material.GetColor(property);
            // Components are written with up to two decimals, so 0.5 gives "0.5" and 1 gives "1";
            // nearby colours can print alike.
            colors[property] = $"{color.r:0.##},{color.g:0.##},{color.b:0.##},{color.a:0.##}";
        }

        return new JsonObject
        {
            ["name"] = material.name,
            ["shader"] = material.shader != null ? material.shader.name : "(none)",
            ["keywords"] = new JsonArray(
                material.shaderKeywords.OrderBy(k => k, StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
            ["textures"] = textures,
            ["colors"] = colors,
            ["renderQueue"] = material.renderQueue,
        };
    }

    private static void Count(Dictionary<string, int> counts, string key)
        => counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;

    private static JsonObject ToObject(Dictionary<string, int> counts)
    {
        var json = new JsonObject();
        // Ordered by count, most common first; equal counts keep no guaranteed order.
        foreach (var (key, count) in counts.OrderByDescending(c => c.Value))
            json[key] = count;
        return json;
    }
}
