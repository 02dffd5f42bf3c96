using UnityEngine;

namespace MegabonkLevels;

/// <summary>Disables the renderers and colliders of every child of a
/// spawned object whose name is listed, so that part neither shows nor
/// collides.</summary>
public static class ChildHider
{
    /// <summary>
    /// Matches exact, case-sensitive names at any depth, including inactive children and the root
    /// itself.
    /// </summary>
    public static void Hide(GameObject go, IReadOnlyList<string>? names, ModLogger? logger)
    {
        if (names == null || names.Count == 0)
        {
            return;
        }
        foreach (var transform in go.GetComponentsInChildren<Transform>(true))
        {
            if (names.Contains(transform.name))
            {
                // Only components on the named transform are disabled; its own children keep
                // rendering unless also listed.
                foreach (var renderer in transform.GetComponents<UnityEngine.Renderer>())
                {
                    renderer.enabled = false;
                }
                foreach (var collider in transform.GetComponents<Collider>())
                {
                    collider.enabled = false;
                }
                // Logs once per matching transform, so duplicate names log more than once.
                logger?.Msg($"LiveEdit: hid child '{transform.name}' of '{go.name}'");
            }
        }
    }
}
