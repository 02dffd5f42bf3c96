/*
 * Converts the materials on a loaded pack prefab to shaders found in the game, following
 * per-shader plans from ShaderRemap. Apply walks every renderer, including inactive ones. For each
 * material, Remap builds one replacement per source material, cached by instance id, and fills it
 * through CopyProperties. Materials with no plan stay as they are.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MegabonkLevels;
public static class PackShaderRemap
{
  private static readonly Dictionary<int, Material> Remapped = new Dictionary<int, Material>();
  private static readonly HashSet<string> Warned = new HashSet<string>();
  public static void Apply(GameObject prefab, ModLogger logger)
  {
    foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
    {
      // sharedMaterials returns an array copy, so edits are written back in one assignment, and
      // only when some slot changed.
      var materials = renderer.sharedMaterials;
      var changed = false;
      for (var index = 0; index < materials.Length; index++)
      {
        var replacement = Remap(materials[index], prefab.name, logger);
        if (replacement == null) continue;
        materials[index] = replacement;
        changed = true;
      }
      if (changed) renderer.sharedMaterials = materials;
    }
  }
  private static Material Remap(Material source, string prefabName, ModLogger logger)
  {
    var sourceShader = source != null && source.shader != null ? source.shader.name : null;
    var plan = ShaderRemap.PlanFor(sourceShader);
    if (plan == null) return null;
    // A source shared by several prefabs is converted once; a null source is never cached and gets
    // a fresh material named after the prefab.
    if (source != null && Remapped.TryGetValue(source.GetInstanceID(), out var existing) && existing != null) return existing;
    var targetShader = Shader.Find(plan.TargetShader);
    if (targetShader == null)
    {
      logger.Warning($"Packs: shader '{plan.TargetShader}' not found; '{prefabName}' keeps its authoring materials.");
      return null;
    }
    // Unrecognized shaders still get the plan's default copies, warned once per prefab and shader
    // name.
    if (!plan.Recognized && Warned.Add(prefabName + ":" + sourceShader))
      logger.Warning($"Packs: '{prefabName}' uses unrecognized shader '{sourceShader ?? "(none)"}'; remapping with the default property copies.");
    var replacement = new Material(targetShader) { name = source != null ? source.name : prefabName + "-remapped" };
    foreach (var keyword in plan.BaseKeywords) replacement.EnableKeyword(keyword);
    if (source != null)
    {
      CopyProperties(source, replacement, plan);
      Remapped[source.GetInstanceID()] = replacement;
    }
    return replacement;
  }
  private static void CopyProperties(Material source, Material destination, ShaderRemapPlan plan)
  {
    foreach (var copy in plan.Copies)
    {
      if (!source.HasProperty(copy.From) || !destination.HasProperty(copy.To)) continue;
      bool present;
      if (copy.Kind == PropertyKind.Texture)
      {
        var texture = source.GetTexture(copy.From);
        present = texture != null;
        // A null texture is still copied over, but it leaves the keyword off.
        destination.SetTexture(copy.To, texture);
        destination.SetTextureScale(copy.To, source.GetTextureScale(copy.From));
        destination.SetTextureOffset(copy.To, source.GetTextureOffset(copy.From));
      }
      else
      {
        var color = source.GetColor(copy.From);
        // Alpha is ignored: (0, 0, 0, 1) counts as absent and leaves the plan's keyword off, while
        // (0.2, 0, 0, 1) enables it; the color is copied either way.
        present = color.r > 0f || color.g > 0f || color.b > 0f;
        destination.SetColor(copy.To, color);
      }
      if (present && copy.Keyword != null) destination.EnableKeyword(copy.Keyword);
    }
  }
}
