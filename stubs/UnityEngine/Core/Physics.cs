// Stand-in for UnityEngine's Physics queries: every enabled collider on an active object is a
// world-space axis-aligned box from its bounds (a MeshCollider's from its mesh's bounds, refined
// to the mesh's triangles for rays when the mesh has them). Raycasts hit the nearest box face.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

public struct RaycastHit
{
    internal Collider m_Collider;

    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }

    public int triangleIndex { get; set; }

    public Collider collider => m_Collider;

    public Transform transform => m_Collider?.transform;

    public Rigidbody rigidbody => m_Collider?.attachedRigidbody;
}

public struct LayerMask
{
    private static readonly string[] s_names = new string[32];

    static LayerMask()
    {
        s_names[0] = "Default";
        s_names[1] = "TransparentFX";
        s_names[2] = "Ignore Raycast";
        s_names[4] = "Water";
        s_names[5] = "UI";
    }

    private int m_Mask;

    public int value
    {
        get { return m_Mask; }
        set { m_Mask = value; }
    }

    public static implicit operator int(LayerMask mask) => mask.m_Mask;

    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

    public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }

    // Names a game layer (the stand-in game's own layers).
    public static void SetLayerName(int layer, string name) => s_names[layer] = name;
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;

    internal static readonly List<Collider> Colliders = new List<Collider>();

    public static bool queriesHitTriggers { get; set; } = true;

    public static bool autoSyncTransforms { get; set; } = true;

    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

    // Collider boxes are computed from the transforms on every query, so they are always in sync.
    public static void SyncTransforms() { }

    // The colliders a query can see.
    internal static IEnumerable<Collider> Active(int layerMask, QueryTriggerInteraction qti)
    {
        Colliders.RemoveAll(c => !c.IsAlive);
        bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        foreach (var c in Colliders.ToArray())
        {
            if (!c.IsQueryable) continue;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.isTrigger && !triggers) continue;
            yield return c;
        }
    }

    // ---- Raycast ----

    public static bool Raycast(Vector3 origin, Vector3 direction)
        => Raycast(new Ray(origin, direction), out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        => Raycast(new Ray(origin, direction), out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        => Raycast(new Ray(origin, direction), out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Ray ray)
        => Raycast(ray, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, float maxDistance)
        => Raycast(ray, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, float maxDistance, int layerMask)
        => Raycast(ray, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        => Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        bool found = false;
        foreach (var c in Active(layerMask, queryTriggerInteraction))
        {
            if (c.Cast(ray, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance))
            {
                hitInfo = hit;
                found = true;
            }
        }
        return found;
    }

    // ---- RaycastAll ----

    public static RaycastHit[] RaycastAll(Ray ray)
        => RaycastAll(ray, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        => RaycastAll(ray, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        => RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        => RaycastAll(new Ray(origin, direction), maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

    // Every collider the ray crosses, in no particular order (as Unity's RaycastAll).
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = new List<RaycastHit>();
        foreach (var c in Active(layerMask, queryTriggerInteraction))
            if (c.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
        return hits.ToArray();
    }

    // ---- overlaps ----

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius)
        => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask)
        => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var found = new List<Collider>();
        // The sphere is tested against each collider's axis-aligned bounds, not its shape as in
        // Unity. Take a unit-radius sphere collider at the origin and a query of radius 1 at (1.6,
        // 1.6, 0): the query touches the box corner (1, 1, 0) at about 0.85 and is reported,
        // though the two spheres' centres are about 2.26 apart and Unity reports no overlap.
        foreach (var c in Active(layerMask, queryTriggerInteraction))
            if ((c.ClosestPointOnBounds(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
        return new Il2CppReferenceArray<Collider>(found.ToArray());
    }

    public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

    // The box is oriented by orientation; its world AABB is tested against each collider's box.
    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents)
        => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);

    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        => OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);

    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        => OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);

    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var box = Collider.WorldBox(Matrix4x4.TRS(center, orientation, Vector3.one), Vector3.zero, halfExtents * 2f);
        var found = new List<Collider>();
        foreach (var c in Active(layerMask, queryTriggerInteraction))
            if (c.bounds.Intersects(box)) found.Add(c);
        return new Il2CppReferenceArray<Collider>(found.ToArray());
    }

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

    // ---- sphere casts: the box grown by the radius, hit by the centre's ray ----

    public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        bool found = false;
        foreach (var c in Active(layerMask, queryTriggerInteraction))
        {
            var b = c.bounds;
            // Bounds.Expand adds its amount to the size, so doubling the radius grows each extent
            // by the radius; a unit cube with radius 0.5 becomes a box of size 2. The grown box
            // keeps square edges, unlike Unity's swept sphere, so a sphere passing diagonally near
            // a corner can be reported as a hit.
            b.Expand(radius * 2f);
            if (!Collider.RayBox(ray, b, maxDistance, out float d, out Vector3 n)) continue;
            if (found && d >= hitInfo.distance) continue;
            var centre = ray.origin + ray.direction.normalized * d;
            // The point is the spot on the collider's bounds closest to the sphere's centre at the
            // hit distance, while the normal comes from the grown box.
            hitInfo = new RaycastHit { m_Collider = c, distance = d, normal = n, point = c.ClosestPointOnBounds(centre) };
            found = true;
        }
        return found;
    }

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        => SphereCast(new Ray(origin, direction), radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        => SphereCast(new Ray(origin, direction), radius, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

    /// <summary>
    /// The position and rotation arguments are ignored, and the collider's current pose is used.
    /// Unity instead evaluates the collider as if it were placed at that position and rotation.
    /// </summary>
    public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        => collider.ClosestPoint(point);
}
