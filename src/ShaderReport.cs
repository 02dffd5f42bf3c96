/*
 * Builds a JSON report of shader availability and use. It records which candidate shader names
 * Shader.Find resolves, which shaders the scene's renderers use (with a slot count and a property
 * list for each), and the most common keyword sets on MK toon Standard materials. Build runs both
 * scans and attaches the keyword summary from MkKeywordSets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;

namespace MegabonkLevels
{
    // Named shaders alone do not distinguish a working material from an invisible placeholder;
    // the in-scene report carries the shader and property names that do.
    public static class ShaderReport
    {
        /// <summary>
        /// Each name becomes a key under "found", set to true or false depending on whether
        /// Shader.Find returns a shader.
        /// </summary>
        private static readonly string[] Candidates =
        {
            "MK/Toon/Built-in/Standard/Simple",
            "MK/Toon/Built-in/Standard/Simple + Outline",
            "MK/Toon/Built-in/Standard/Physically Based + Outline",
            "MK/Toon/Built-in/Particles/Simple",
            "Toon/Lit Tri Planar Normal",
            "Toon/Lit Tri Planar Noise Blend",
            "Unlit/Texture",
            "Unlit/Color",
            "UnlitVertexColor",
            "Standard",
            "Standard (Specular setup)",
            "Legacy Shaders/Diffuse",
            "Legacy Shaders/VertexLit",
        };

        public static JsonObject Build()
        {
            var found = new JsonObject();
            foreach (var name in Candidates) found[name] = Shader.Find(name) != null;

            // Keyed by shader name; the property list is captured on first sighting and reused,
            // while the count grows.
            var inScene = new Dictionary<string, (int Materials, List<string> Properties)>();
            foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    // Empty material slots and shaderless materials are skipped rather than
                    // counted.
                    if (material == null || material.shader == null) continue;
                    var shader = material.shader;
                    // Counts material slots, not distinct materials: one material shared by two
                    // renderers adds 2.
                    var known = inScene.TryGetValue(shader.name, out var record) ? record : (0, PropertyNames(shader));
                    inScene[shader.name] = (known.Item1 + 1, known.Item2);
                }
            }
            var inSceneJson = new JsonObject();
            // Shaders used by the most slots come first in the output.
            foreach (var (name, record) in inScene.OrderByDescending(m => m.Value.Materials))
            {
                inSceneJson[name] = new JsonObject
                {
                    ["materials"] = record.Materials,
                    ["properties"] = new JsonArray(record.Properties.Select(p => (JsonNode)p).ToArray()),
                };
            }
            return new JsonObject
            {
                ["found"] = found,
                ["inScene"] = inSceneJson,
                ["mkKeywordSets"] = MkKeywordSets(),
            };
        }

        // Which keyword sets the loaded toon materials actually carry, counted as whole sets
        // together with whether they have an albedo map; the twelve most common.
        private static JsonObject MkKeywordSets()
        {
            var sets = new Dictionary<string, int>();
            // FindObjectsOfTypeAll also returns loaded materials that no scene renderer uses,
            // unlike the in-scene pass above.
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material.shader == null || !material.shader.name.StartsWith("MK/Toon/Built-in/Standard/")) continue;
                var albedo = material.HasProperty("_AlbedoMap") && material.GetTexture("_AlbedoMap") != null;
                // Keywords are sorted so the same set in any order groups together, e.g.
                // "MK/Toon/Built-in/Standard/Simple | albedo=True | _A,_B".
                var key = $"{material.shader.name} | albedo={albedo} | {string.Join(",", material.shaderKeywords.OrderBy(k => k))}";
                sets[key] = sets.TryGetValue(key, out var count) ? count + 1 : 1;
            }
            var json = new JsonObject();
            // Keeps at most twelve sets, ordered by count, or fewer when fewer exist.
            foreach (var (key, count) in sets.OrderByDescending(c => c.Value).Take(12)) json[key] = count;
            return json;
        }

        private static List<string> PropertyNames(Shader shader)
        {
            var names = new List<string>();
            for (var index = 0; index < shader.GetPropertyCount(); index++)
            {
                // Each entry reads "name:type", where type is the ShaderPropertyType enum name.
                names.Add($"{shader.GetPropertyName(index)}:{shader.GetPropertyType(index)}");
            }
            return names;
        }
    }
}
