// Stand-in helper for the game's placeholder art: the meshes, materials and primitive-shaped
// placeholder objects the stand-in content is built from (boxes, ramps, quads, triangle walls).
using UnityEngine;

internal static class StandInShapes
{
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    // One shared material per name, as the game's assets share theirs.
    internal static Material MaterialNamed(string name, Color color)
    {
        if (s_materials.TryGetValue(name, out var m) && m != null) return m;
        m = new Material(Shader.Find("Standard")) { name = name };
        m.color = color;
        s_materials[name] = m;
        return m;
    }

    internal static Mesh NewMesh(string name, Vector3[] vertices, int[] triangles)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        var uv = new Vector2[vertices.Length];
        for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(vertices[i].x, vertices[i].z);
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    // An axis-aligned box from min to max: 8 corners, 12 outward triangles.
    internal static Mesh Box(string name, Vector3 min, Vector3 max)
    {
        var v = new[]
        {
            new Vector3(min.x, min.y, min.z), new Vector3(max.x, min.y, min.z),
            new Vector3(max.x, min.y, max.z), new Vector3(min.x, min.y, max.z),
            new Vector3(min.x, max.y, min.z), new Vector3(max.x, max.y, min.z),
            new Vector3(max.x, max.y, max.z), new Vector3(min.x, max.y, max.z),
        };
        var t = new[]
        {
            4, 6, 5, 4, 7, 6, // top
            0, 1, 2, 0, 2, 3, // bottom
            0, 4, 5, 0, 5, 1, // -z
            2, 6, 7, 2, 7, 3, // +z
            1, 5, 6, 1, 6, 2, // +x
            3, 7, 4, 3, 4, 0, // -x
        };
        return NewMesh(name, v, t);
    }

    // A ramp tile: w wide, rising from y=0 at z=-w/2 to y=h at z=+w/2, with a slab below.
    internal static Mesh Ramp(string name, float w, float h, float thickness)
    {
        float a = w / 2f;
        var v = new[]
        {
            new Vector3(-a, -thickness, -a), new Vector3(a, -thickness, -a),
            new Vector3(a, -thickness, a), new Vector3(-a, -thickness, a),
            new Vector3(-a, 0f, -a), new Vector3(a, 0f, -a),
            new Vector3(a, h, a), new Vector3(-a, h, a),
        };
        var t = new[]
        {
            4, 6, 5, 4, 7, 6,
            0, 1, 2, 0, 2, 3,
            0, 4, 5, 0, 5, 1,
            2, 6, 7, 2, 7, 3,
            1, 5, 6, 1, 6, 2,
            3, 7, 4, 3, 4, 0,
        };
        return NewMesh(name, v, t);
    }

    // A right-triangle wall in the x=0 plane under a ramp side: h tall at z=+w/2 when rising, at
    // z=-w/2 otherwise.
    internal static Mesh TriangleWall(string name, float w, float h, bool rising)
    {
        float a = w / 2f;
        var v = rising
            ? new[] { new Vector3(0f, 0f, -a), new Vector3(0f, 0f, a), new Vector3(0f, h, a) }
            : new[] { new Vector3(0f, 0f, -a), new Vector3(0f, 0f, a), new Vector3(0f, h, -a) };
        return NewMesh(name, v, new[] { 0, 1, 2, 0, 2, 1 });
    }

    // A flat quad facing up, w by d, centred on the origin (4 vertices, 6 indices).
    internal static Mesh Quad(string name, float w, float d)
    {
        float a = w / 2f, b = d / 2f;
        var v = new[] { new Vector3(-a, 0f, -b), new Vector3(-a, 0f, b), new Vector3(a, 0f, b), new Vector3(a, 0f, -b) };
        return NewMesh(name, v, new[] { 0, 1, 2, 0, 2, 3 });
    }

    internal static GameObject WithMesh(GameObject go, Mesh mesh, Material material, bool meshCollider)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (meshCollider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    // A placeholder prop: a named root with a box model and a box collider of the given size
    // (width, height, depth), standing on its origin. A zUp prop is modelled with its height along
    // local +Z and its root turned -90 degrees about X, as the game's imported models are.
    internal static GameObject Prop(string name, Vector3 size, Color color, bool collider = true, bool zUp = false)
    {
        var go = new GameObject(name);
        var model = new GameObject(name + "_Model");
        model.transform.SetParent(go.transform, false);
        var local = zUp ? new Vector3(size.x, size.z, size.y) : size;
        var min = zUp ? new Vector3(-local.x / 2f, -local.y / 2f, 0f) : new Vector3(-local.x / 2f, 0f, -local.z / 2f);
        var max = zUp ? new Vector3(local.x / 2f, local.y / 2f, local.z) : new Vector3(local.x / 2f, local.y, local.z / 2f);
        WithMesh(model, Box(name + "_Mesh", min, max), MaterialNamed("m_" + name, color), false);
        if (zUp) go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        if (!collider) return go;
        var box = go.AddComponent<BoxCollider>();
        box.size = local;
        box.center = (min + max) / 2f;
        return go;
    }
}
