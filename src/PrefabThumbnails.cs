using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Renders a prefab's mesh geometry into a small transparent preview image.
///
/// The mesh parts are copied from the prefab under a fresh object parked far below the
/// world. The proxy is measured, lit by a private light and drawn by a private camera
/// whose output goes to an offscreen render texture, never to the screen. The prefab
/// itself is never rendered, and the proxy and the rig are destroyed after the capture.
/// </summary>
public static class PrefabThumbnails
{
    /// <summary>Texture edge for every preview image.</summary>
    public const int Size = 128;

    /// <summary>The layer the proxy parts live on; the thumbnail light and camera cull to it alone.</summary>
    public const int ThumbnailLayer = 31;
    public const int SceneLayer = 0;

    /// <summary>
    /// Far enough below the world that the proxy and rig cannot overlap level geometry.
    /// </summary>
    static readonly Vector3 Far = new Vector3(0f, -5000f, 0f);

    /// <summary>Toward the camera: above and to one side, so a single candidate shows a 3D shape rather than a flat silhouette.</summary>
    static readonly Vector3 ViewDirection = new Vector3(1f, 0.8f, -1f).normalized;

    public static readonly ThumbnailCache<Texture2D> Cache = new ThumbnailCache<Texture2D>();

    /// <summary>Null when the prefab carries no mesh at all, when its bounds are empty or when the capture fails.</summary>
    public static Texture2D Render(GameObject prefab)
    {
        GameObject proxy = null;
        GameObject rig = null;
        // Saved before anything can fail, so the finally block always restores the level's own
        // setting.
        var savedFog = RenderSettings.fog;
        try
        {
            proxy = BuildProxy(prefab, ThumbnailLayer);
            if (proxy == null)
            {
                return null;
            }

            var bounds = ProxyBounds(proxy);
            // A degenerate box would make the camera distance zero and the clip planes collapse.
            if (bounds.size.sqrMagnitude < 1e-6f)
            {
                return null;
            }

            rig = new GameObject("MegabonkLevelsThumbnailRig");
            rig.transform.position = Far;

            // The level fog is part of the scene, not of this little room of its own, so it is
            // switched off around the capture and put back afterwards.
            RenderSettings.fog = false;

            // Returning from inside try still runs the finally block, so fog is restored and the
            // proxy and rig destroyed.
            return Capture(rig, bounds);
        }
        catch (Exception)
        {
            // A missing preview should never take the editor down.
            return null;
        }
        finally
        {
            RenderSettings.fog = savedFog;
            if (proxy != null)
            {
                // DestroyImmediate rather than Destroy, so the proxy is gone before another render
                // in the same frame.
                UnityEngine.Object.DestroyImmediate(proxy);
            }
            if (rig != null)
            {
                UnityEngine.Object.DestroyImmediate(rig);
            }
        }
    }

    /// <summary>
    /// Copies the prefab's meshes, lower LODs left out, under a parentless root parked far below the world.
    /// Each part keeps its pose relative to the prefab's root and lives on <paramref name="layer"/>, so a
    /// camera's layer mask decides who sees it. Null when nothing was copied.
    /// </summary>
    public static GameObject BuildProxy(GameObject prefab, int layer)
    {
        var proxy = new GameObject("MegabonkLevelsThumbnailProxy");
        proxy.transform.position = Far;

        var parts = 0;

        // Inactive children are included, so a part switched off in the prefab still appears in
        // the preview.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            // A filter with no renderer would draw nothing; lower LODs would duplicate the main
            // mesh on top of itself.
            if (renderer == null || filter.sharedMesh == null || IsLowerLod(filter.name))
            {
                continue;
            }
            AddPart(proxy.transform, prefab.transform, filter.transform, filter.sharedMesh, renderer.sharedMaterials, layer);
            parts++;
        }

        // Skinned meshes are copied as plain static meshes, in their bind pose.
        foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.sharedMesh == null || IsLowerLod(smr.name))
            {
                continue;
            }
            AddPart(proxy.transform, prefab.transform, smr.transform, smr.sharedMesh, smr.sharedMaterials, layer);
            parts++;
        }

        // An empty proxy is destroyed here, so callers never have to clean one up on the null
        // path.
        if (parts == 0)
        {
            UnityEngine.Object.DestroyImmediate(proxy);
            return null;
        }
        return proxy;
    }

    /// <summary>
    /// "LOD0" is kept as the full detail mesh; any other name containing "LOD" is dropped, case
    /// ignored.
    /// </summary>
    static bool IsLowerLod(string name) =>
        name.Contains("LOD", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("LOD0", StringComparison.OrdinalIgnoreCase);

    /// <summary>Adds one mesh part under the proxy root, placed where the source sits relative to the prefab's root.</summary>
    static void AddPart(Transform proxyRoot, Transform prefabRoot, Transform source, Mesh mesh, Material[] materials, int layer)
    {
        var part = new GameObject("Part") { layer = layer };
        // false keeps the local values set below rather than converting from world space.
        part.transform.SetParent(proxyRoot, false);
        part.transform.localPosition = prefabRoot.InverseTransformPoint(source.position);
        part.transform.localRotation = Quaternion.Inverse(prefabRoot.rotation) * source.rotation;
        // The world scale is used as the local scale, as the proxy root has no scale of its own.
        part.transform.localScale = source.lossyScale;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    /// <remarks>The renderers are read straight from the interop array rather than converted into a typed managed
    /// collection first.</remarks>
    static Bounds ProxyBounds(GameObject proxy)
    {
        var renderers = proxy.GetComponentsInChildren<Renderer>();
        // Seeded from the first renderer so the box does not grow to include the world origin;
        // BuildProxy never returns a proxy with no parts.
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers)
        {
            bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    static Texture2D Capture(GameObject rig, Bounds bounds)
    {
        var light = new GameObject("Light");
        light.transform.SetParent(rig.transform, false);
        light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        var sun = light.AddComponent<Light>();
        sun.type = LightType.Directional;

        // Only the thumbnail layer, so the light never touches the level.
        sun.cullingMask = 1 << ThumbnailLayer;
        sun.intensity = 1.1f;

        var cameraObject = new GameObject("Camera");
        cameraObject.transform.SetParent(rig.transform, false);
        var camera = cameraObject.AddComponent<Camera>();
        // Disabled so it only draws on the explicit Render call and never joins the normal frame
        // rendering.
        camera.enabled = false;
        camera.cullingMask = 1 << ThumbnailLayer;
        camera.clearFlags = CameraClearFlags.SolidColor;
        // Zero alpha gives the preview a transparent background.
        camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        camera.fieldOfView = 30f;

        var radius = bounds.extents.magnitude;
        // Distance at which a sphere of this radius fits the 30 degree view, with 5% margin.
        // Radius 1: 1 / sin 15° ≈ 3.86, then ≈ 4.06.
        var distance = radius / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
        // The near plane sits inside the bounding sphere but never below 0.01.
        camera.nearClipPlane = Mathf.Max(0.01f, distance - radius * 1.5f);
        camera.farClipPlane = distance + radius * 2f;
        cameraObject.transform.position = bounds.center + ViewDirection * distance;
        cameraObject.transform.LookAt(bounds.center);

        var target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
        var previousActive = RenderTexture.active;
        try
        {
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels reads from the active render texture, so this must be set first; the
            // previous one is restored in finally.
            RenderTexture.active = target;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            texture.Apply();

            // The texture owns its pixels once read back, so the render target can be returned.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
        finally
        {
            camera.targetTexture = null;
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(target);
        }
    }
}
