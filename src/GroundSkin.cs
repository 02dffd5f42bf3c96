using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Repaints ground tiles with the materials of the level's ground zones.
/// </summary>
/// <remarks>
/// Lava additionally replaces the tile's mesh with a copy of a readable native Graveyard lava
/// mesh fitted over the tile.
/// </remarks>
public static class GroundSkin
{
    /// <summary>Name prefix of the renderers that draw a ground tile's block.</summary>
    private const string GroundMaterialPrefix = "m_topGrass";

    /// <summary>Loaded ground materials by name, gathered once.</summary>
    private static Dictionary<string, Material>? s_materials;

    /// <summary>Names already reported, so a bad reference is said once rather than per tile.</summary>
    private static readonly HashSet<string> s_missing = new();
    private static Mesh? s_nativeLava;
    private static Vector3Data[]? s_nativeVertices;
    public static void Apply(GameObject tile, int x, int z, IReadOnlyList<GroundZone> zones, ModLogger logger)
    {
        string? name = GroundZones.MaterialAt(zones, x, z);
        if (name is null)
            return;

        var material = Find(name);
        if (material == null)
        {
            if (s_missing.Add(name)) logger.Warning($"GroundSkin: no material named '{name}'; ground zone left as it was");
            return;
        }

        foreach (var renderer in tile.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mine = renderer.sharedMaterial;
            // Only renderers whose current material carries the ground prefix are repainted, which
            // leaves other parts of the tile as they are.
            if (mine == null || !mine.name.StartsWith(GroundMaterialPrefix)) continue;
            // A lava mesh that cannot be fitted only logs, once; the material is still applied
            // below.
            if (name == "LavaCrypt" && !ApplyNativeLava(renderer, logger) &&
                s_missing.Add("native:LavaCrypt"))
                logger.Warning("GroundSkin: no readable native Graveyard lava surface found; using material-only lava");
            renderer.sharedMaterial = material;
        }
    }

    private static bool ApplyNativeLava(MeshRenderer target, ModLogger logger)
    {
        var original = target.GetComponent<MeshFilter>();
        if (original == null) return false;
        if (s_nativeLava == null)
        {
            // Orders by mesh name with ordinal comparison, so the same source mesh is chosen each
            // run whatever order the objects come back in.
            var source = Resources.FindObjectsOfTypeAll<MeshRenderer>()
                .Where(r => r != null && r.sharedMaterial != null && r.sharedMaterial.name == "LavaCrypt")
                .Select(r => r.GetComponent<MeshFilter>())
                .Where(f => f != null && f.sharedMesh != null)
                .OrderBy(f => f.sharedMesh.name, StringComparer.Ordinal)
                .FirstOrDefault(f =>
                {
                    var mesh = f.sharedMesh;
                    // Only a readable quad of at most six vertices and two triangles with matching
                    // UVs is accepted, because its vertices are copied and refitted.
                    if (!mesh.name.StartsWith("pb_Mesh") || !mesh.isReadable || mesh.vertexCount > 6 ||
                        mesh.triangles.Length != 6 || mesh.uv.Length != mesh.vertexCount) return false;
                    if (mesh.uv.Any(v => !float.IsFinite(v.x) || !float.IsFinite(v.y))) return false;
                    // Vertices are taken into world space because the fit and the tile bounds are
                    // both in world space.
                    var points = mesh.vertices.Select(v => f.transform.TransformPoint(v))
                        .Select(v => new Vector3Data(v.x, v.y, v.z)).ToArray();
                    if (!NativeLavaGeometry.CanFit(points)) return false;
                    // The search runs until a mesh is found; if none fits, it runs again for the
                    // next lava tile.
                    s_nativeLava = mesh;
                    s_nativeVertices = points;
                    logger.Msg($"GroundSkin: native Graveyard lava mesh={mesh.name} vertices={mesh.vertexCount} uv={mesh.uv.Length}");
                    return true;
                });
        }
        if (s_nativeLava == null) return false;
        var tileBounds = target.bounds;
        var points = NativeLavaGeometry.Fit(
            s_nativeVertices!,
            new Vector3Data(tileBounds.center.x, tileBounds.center.y + 0.02f, tileBounds.center.z),
            tileBounds.size.x, tileBounds.size.z);
        var surface = UnityEngine.Object.Instantiate(s_nativeLava);
        surface.name = "NativeGraveyardLavaSurface";
        // The fitted points are in world space and are put back into the tile's local space for
        // its MeshFilter.
        surface.vertices = points.Select(v => target.transform.InverseTransformPoint(new Vector3(v.X, v.Y, v.Z))).ToArray();
        // FaceUp may reorder triangle winding so the normals point up after the refit.
        surface.triangles = NativeLavaGeometry.FaceUp(points, s_nativeLava.triangles.ToArray()).ToArray();
        surface.RecalculateBounds(); surface.RecalculateNormals();
        logger.Msg($"GroundSkin: lava surface normal={surface.normals[0].ToString("F3")}");
        // Each generated mesh is kept so ClearSurfaces can destroy it, because instantiated meshes
        // are not released with the tile.
        original.sharedMesh = surface; s_generatedSurfaces.Add(surface);
        return true;
    }

    private static readonly List<Mesh> s_generatedSurfaces = new();

    /// <summary>Discards surfaces generated for the previous custom level.</summary>
    public static void ClearSurfaces()
    {
        foreach (var surface in s_generatedSurfaces)
            if (surface != null) UnityEngine.Object.Destroy(surface);
        s_generatedSurfaces.Clear();
    }

    /// <summary>
    /// The loaded material with the given name, by way of a scan redone when the name is missing
    /// or its material was destroyed.
    /// </summary>
    private static Material? Find(string name)
    {
        // A cache miss or a destroyed material triggers a full rescan, so a name that is not
        // loaded anywhere rescans on every call.
        if (s_materials == null || !s_materials.TryGetValue(name, out var cached) || cached == null)
        {
            s_materials = new Dictionary<string, Material>();
            // FindObjectsOfTypeAll also reaches assets nothing currently displays.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && !s_materials.ContainsKey(m.name)) s_materials[m.name] = m;
        }
        return s_materials.TryGetValue(name, out var found) ? found : null;
    }
}

/// <summary>A rectangle of tiles sharing one ground material.</summary>
/// <remarks>Bounds on the tile grid.</remarks>
public readonly record struct GroundZone(string Material, int MinX, int MaxX, int MinZ, int MaxZ);
