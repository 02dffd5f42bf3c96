// Stand-in for UnityEngine's Mesh, MeshFilter, Renderer and its kinds (MeshRenderer,
// SkinnedMeshRenderer, LineRenderer, ParticleSystemRenderer) and RenderSettings. Nothing is drawn:
// meshes keep their geometry and bounds, renderers their materials, flags and world bounds.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Mesh : Object
{
    internal Vector3[] m_vertices = Array.Empty<Vector3>();
    internal Vector3[] m_normals = Array.Empty<Vector3>();
    internal Vector2[] m_uv = Array.Empty<Vector2>();
    internal int[] m_triangles = Array.Empty<int>();
    internal Bounds m_bounds;

    public Mesh() : base() { }

    public Mesh(IntPtr ptr) : base(ptr) { }

    private Mesh Me => (Mesh)Self;

    // Arrays are copied in and out, as Unity's accessors do.
    public Vector3[] vertices
    {
        get { return (Vector3[])Me.m_vertices.Clone(); }
        set { Me.m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
    }

    public Vector3[] normals
    {
        get { return (Vector3[])Me.m_normals.Clone(); }
        set { Me.m_normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
    }

    public Vector2[] uv
    {
        get { return (Vector2[])Me.m_uv.Clone(); }
        set { Me.m_uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
    }

    // Setting triangles recalculates the bounds, as Unity does.
    public int[] triangles
    {
        get { return (int[])Me.m_triangles.Clone(); }
        set
        {
            var me = Me;
            var tris = value ?? Array.Empty<int>();
            foreach (int index in tris)
                if (index < 0 || index >= me.m_vertices.Length)
                    throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
            me.m_triangles = (int[])tris.Clone();
            me.RecalculateBounds();
        }
    }

    public int vertexCount => Me.m_vertices.Length;

    /// <summary>
    /// This is always true in this stub. In Unity, a mesh imported without Read/Write enabled
    /// reports false.
    /// </summary>
    public bool isReadable => true;

    public Bounds bounds
    {
        get { return Me.m_bounds; }
        set { Me.m_bounds = value; }
    }

    public void RecalculateBounds()
    {
        var me = Me;
        if (me.m_vertices.Length == 0) { me.m_bounds = default; return; }
        Vector3 min = me.m_vertices[0], max = me.m_vertices[0];
        foreach (var v in me.m_vertices)
        {
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        me.m_bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Area-weighted face normals summed per vertex.
    public void RecalculateNormals()
    {
        var me = Me;
        var normals = new Vector3[me.m_vertices.Length];
        for (int i = 0; i + 2 < me.m_triangles.Length; i += 3)
        {
            int a = me.m_triangles[i], b = me.m_triangles[i + 1], c = me.m_triangles[i + 2];
            Vector3 n = Vector3.Cross(me.m_vertices[b] - me.m_vertices[a], me.m_vertices[c] - me.m_vertices[a]);
            normals[a] += n;
            normals[b] += n;
            normals[c] += n;
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        me.m_normals = normals;
    }
}

public class MeshFilter : Component
{
    internal Mesh m_mesh;

    public MeshFilter() : base() { }

    public MeshFilter(IntPtr ptr) : base(ptr) { }

    private MeshFilter MeFilter => (MeshFilter)Self;

    public Mesh sharedMesh
    {
        get { return MeFilter.m_mesh; }
        set { MeFilter.m_mesh = value; }
    }
}

public class Renderer : Component
{
    internal Material[] m_materials = Array.Empty<Material>();

    public Renderer() : base() { }

    public Renderer(IntPtr ptr) : base(ptr) { }

    private Renderer MeRenderer => (Renderer)Self;

    public bool enabled
    {
        get { return Me.m_enabled; }
        set { Me.m_enabled = value; }
    }

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public bool receiveShadows { get; set; } = true;

    /// <summary>
    /// This is always false in this stub. In Unity, it is true for a renderer that static batching
    /// has combined.
    /// </summary>
    public bool isPartOfStaticBatch => false;

    public Material sharedMaterial
    {
        get { var m = MeRenderer.m_materials; return m.Length > 0 ? m[0] : null; }
        set { MeRenderer.SetSlot(0, value); }
    }

    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get { return new Il2CppReferenceArray<Material>(MeRenderer.m_materials); }
        set
        {
            var me = MeRenderer;
            me.m_materials = value == null ? Array.Empty<Material>() : value.ToArray();
        }
    }

    // Reading material gives this renderer its own copy of its first material, once.
    public Material material
    {
        get { return MeRenderer.Instance(0); }
        set { MeRenderer.SetSlot(0, value); }
    }

    private void SetSlot(int index, Material value)
    {
        var materials = (Material[])m_materials.Clone();
        if (materials.Length <= index) Array.Resize(ref materials, index + 1);
        materials[index] = value;
        m_materials = materials;
    }

    private Material Instance(int index)
    {
        if (m_materials.Length <= index || m_materials[index] == null) return null;
        var source = m_materials[index];
        if (source.m_instanceOwner != this)
        {
            var copy = new Material(source) { name = source.name + " (Instance)" };
            copy.m_instanceOwner = this;
            SetSlot(index, copy);
        }
        return m_materials[index];
    }

    // The world-space box of what the renderer draws.
    public Bounds bounds
    {
        get { return MeRenderer.WorldBounds(); }
    }

    internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

    internal virtual Bounds WorldBounds() => Transformed(LocalBounds(), transform);

    // An axis-aligned world box around a local box's eight corners.
    internal static Bounds Transformed(Bounds local, Transform t)
    {
        if (t == null) return local;
        Vector3 e = local.extents;
        Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vector3 max = -min;
        for (int i = 0; i < 8; i++)
        {
            var corner = local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            var w = t.TransformPoint(corner);
            min = Vector3.Min(min, w);
            max = Vector3.Max(max, w);
        }
        return new Bounds((min + max) * 0.5f, max - min);
    }
}

public class MeshRenderer : Renderer
{
    public MeshRenderer() : base() { }

    public MeshRenderer(IntPtr ptr) : base(ptr) { }

    internal override Bounds LocalBounds()
    {
        var filter = gameObject?.GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}

public class SkinnedMeshRenderer : Renderer
{
    internal Mesh m_sharedMesh;

    public SkinnedMeshRenderer() : base() { }

    public SkinnedMeshRenderer(IntPtr ptr) : base(ptr) { }

    public Mesh sharedMesh
    {
        get { return ((SkinnedMeshRenderer)Self).m_sharedMesh; }
        set { ((SkinnedMeshRenderer)Self).m_sharedMesh = value; }
    }

    internal override Bounds LocalBounds()
        => m_sharedMesh != null ? m_sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
}

/// <summary>
/// Nothing simulates particles here, so this renderer's bounds are the base zero-size box at its
/// transform's position. In Unity, the bounds enclose the live particles.
/// </summary>
public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderer() : base() { }

    public ParticleSystemRenderer(IntPtr ptr) : base(ptr) { }
}

public class LineRenderer : Renderer
{
    internal Vector3[] m_positions = Array.Empty<Vector3>();

    public LineRenderer() : base() { }

    public LineRenderer(IntPtr ptr) : base(ptr) { }

    private LineRenderer MeLine => (LineRenderer)Self;

    public bool loop { get; set; }

    public bool useWorldSpace { get; set; } = true;

    public float startWidth { get; set; } = 1f;

    public float endWidth { get; set; } = 1f;

    public Color startColor { get; set; } = Color.white;

    public Color endColor { get; set; } = Color.white;

    public int positionCount
    {
        get { return MeLine.m_positions.Length; }
        set { Array.Resize(ref MeLine.m_positions, Math.Max(0, value)); }
    }

    public void SetPosition(int index, Vector3 position)
    {
        var me = MeLine;
        if (index < 0 || index >= me.m_positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
        me.m_positions[index] = position;
    }

    // The box around the points, widened by half the line width.
    internal override Bounds WorldBounds()
    {
        if (m_positions.Length == 0) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
        Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vector3 max = -min;
        foreach (var p in m_positions)
        {
            var w = useWorldSpace || transform == null ? p : transform.TransformPoint(p);
            min = Vector3.Min(min, w);
            max = Vector3.Max(max, w);
        }
        float half = Math.Max(startWidth, endWidth) / 2f;
        var pad = new Vector3(half, half, half);
        return new Bounds((min + max) * 0.5f, max - min + pad * 2f);
    }
}

public static class RenderSettings
{
    public static bool fog { get; set; }
}
