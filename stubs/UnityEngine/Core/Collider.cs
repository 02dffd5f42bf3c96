// Stand-ins for UnityEngine's Collider and its kinds (BoxCollider, SphereCollider,
// CapsuleCollider, MeshCollider, CharacterController): each is a world-space axis-aligned box
// from its shape and transform; a MeshCollider's box comes from its mesh's bounds and its rays
// test the mesh's triangles.
namespace UnityEngine;

[Flags]
public enum CollisionFlags
{
    None = 0,
    Sides = 1,
    Above = 2,
    Below = 4,
}

public class Collider : Component
{
    public Collider() : base() { HostLoop.Register(this); }

    public Collider(IntPtr ptr) : base(ptr) { HostLoop.Register(this); }

    internal bool m_isTrigger;

    public bool enabled
    {
        get { return Me.m_enabled; }
        set { Me.m_enabled = value; }
    }

    public bool isTrigger
    {
        get { return ((Collider)Me).m_isTrigger; }
        set { ((Collider)Me).m_isTrigger = value; }
    }

    public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

    internal bool IsQueryable
    {
        get
        {
            var me = Me;
            var go = me.m_gameObject;
            return me.IsAlive && me.m_enabled && go != null && go.IsAlive && !go.IsPrefabAsset && go.activeInHierarchy;
        }
    }

    // The collider's world box; empty while disabled or inactive, as Unity reports it.
    public Bounds bounds => IsQueryable ? ((Collider)Me).WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

    internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

    /// <summary>
    /// Returns the nearest point on the world box. For a sphere, a capsule or a rotated box this
    /// point can lie off the surface, whereas Unity gives the nearest point on the collider's own
    /// shape.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

    // Casts against this collider only, ignoring layers.
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        return IsQueryable && ((Collider)Me).Cast(ray, maxDistance, out hitInfo);
    }

    /// <summary>
    /// Box, sphere, capsule and controller colliders all use this box test, whereas Unity tests
    /// each shape itself. A ray through the corner of a sphere's box hits here but misses in Unity.
    /// </summary>
    internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        if (!RayBox(ray, WorldBounds(), maxDistance, out float d, out Vector3 n)) return false;
        hit = new RaycastHit { m_Collider = (Collider)Me, distance = d, normal = n, point = ray.origin + ray.direction * d };
        return true;
    }

    // Slab test of a ray against a box: the entry distance and face normal. A ray that starts
    // inside the box does not hit it, as with Unity's colliders.
    internal static bool RayBox(Ray ray, Bounds box, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        Vector3 o = ray.origin, d = ray.direction, min = box.min, max = box.max;
        float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
            float di = i == 0 ? d.x : i == 1 ? d.y : d.z;
            float lo = i == 0 ? min.x : i == 1 ? min.y : min.z;
            float hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
            if (Math.Abs(di) < 1e-12f)
            {
                if (oi < lo || oi > hi) return false;
                continue;
            }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            float s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
            if (t2 < tFar) tFar = t2;
            if (tNear > tFar) return false;
        }
        if (axis < 0 || tNear < 0f || tNear > maxDistance) return false;
        distance = tNear;
        normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
        return true;
    }

    // The axis-aligned world box around a local box (centre, size) under a local-to-world mapping.
    internal static Bounds WorldBox(Func<Vector3, Vector3> toWorld, Vector3 center, Vector3 size)
    {
        var e = size * 0.5f;
        var b = new Bounds(toWorld(center - e), Vector3.zero);
        for (int i = 1; i < 8; i++)
            b.Encapsulate(toWorld(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
        return b;
    }

    internal static Bounds WorldBox(Matrix4x4 m, Vector3 center, Vector3 size) => WorldBox(m.MultiplyPoint3x4, center, size);
}

public class BoxCollider : Collider
{
    internal Vector3 m_Center;
    internal Vector3 m_Size = Vector3.one;

    public BoxCollider() : base() { }

    public BoxCollider(IntPtr ptr) : base(ptr) { }

    private BoxCollider Box => (BoxCollider)Me;

    public Vector3 center { get { return Box.m_Center; } set { Box.m_Center = value; } }

    public Vector3 size { get { return Box.m_Size; } set { Box.m_Size = value; } }

    internal override Bounds WorldBounds() => WorldBox(transform.TransformPoint, m_Center, m_Size);
}

public class SphereCollider : Collider
{
    internal Vector3 m_Center;
    internal float m_Radius = 0.5f;

    public SphereCollider() : base() { }

    public SphereCollider(IntPtr ptr) : base(ptr) { }

    private SphereCollider Sphere => (SphereCollider)Me;

    public Vector3 center { get { return Sphere.m_Center; } set { Sphere.m_Center = value; } }

    public float radius { get { return Sphere.m_Radius; } set { Sphere.m_Radius = value; } }

    internal override Bounds WorldBounds()
    {
        var s = transform.lossyScale;
        float r = m_Radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        return new Bounds(transform.TransformPoint(m_Center), new Vector3(2f * r, 2f * r, 2f * r));
    }
}

public class CapsuleCollider : Collider
{
    internal Vector3 m_Center;
    internal float m_Radius = 0.5f;
    internal float m_Height = 2f;
    internal int m_Direction = 1;

    public CapsuleCollider() : base() { }

    public CapsuleCollider(IntPtr ptr) : base(ptr) { }

    private CapsuleCollider Capsule => (CapsuleCollider)Me;

    public Vector3 center { get { return Capsule.m_Center; } set { Capsule.m_Center = value; } }

    public float radius { get { return Capsule.m_Radius; } set { Capsule.m_Radius = value; } }

    public float height { get { return Capsule.m_Height; } set { Capsule.m_Height = value; } }

    // 0 = X, 1 = Y, 2 = Z.
    public int direction { get { return Capsule.m_Direction; } set { Capsule.m_Direction = value; } }

    internal override Bounds WorldBounds()
    {
        float d = 2f * m_Radius, h = Math.Max(m_Height, d);
        var size = m_Direction == 0 ? new Vector3(h, d, d) : m_Direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
        return WorldBox(transform.TransformPoint, m_Center, size);
    }
}

public class MeshCollider : Collider
{
    internal Mesh m_Mesh;
    internal bool m_Convex;

    public MeshCollider() : base() { }

    public MeshCollider(IntPtr ptr) : base(ptr) { }

    private MeshCollider MeshMe => (MeshCollider)Me;

    public Mesh sharedMesh { get { return MeshMe.m_Mesh; } set { MeshMe.m_Mesh = value; } }

    /// <summary>
    /// Stored only: Cast tests the mesh's own triangles either way, whereas Unity tests the convex
    /// hull when this is true.
    /// </summary>
    public bool convex { get { return MeshMe.m_Convex; } set { MeshMe.m_Convex = value; } }

    internal override Bounds WorldBounds()
    {
        if (!m_Mesh) return new Bounds(transform.position, Vector3.zero);
        var local = m_Mesh.bounds;
        return WorldBox(transform.TransformPoint, local.center, local.size);
    }

    // The box first, then the mesh's triangles (both faces) when it has them.
    internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        if (!m_Mesh) return false;
        var box = WorldBounds();
        if (!box.Contains(ray.origin) && !RayBox(ray, box, maxDistance, out _, out _)) return false;
        var vertices = m_Mesh.vertices;
        var triangles = m_Mesh.triangles;
        if (vertices == null || triangles == null || triangles.Length < 3) return base.Cast(ray, maxDistance, out hit);
        var t = transform;
        Vector3 o = t.InverseTransformPoint(ray.origin);
        Vector3 d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
        float best = float.PositiveInfinity;
        int bestTri = -1;
        Vector3 bestNormal = Vector3.zero;
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) continue;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) continue;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) continue;
            float k = Vector3.Dot(e2, q) * inv;
            if (k < 0f || k >= best) continue;
            best = k;
            bestTri = i / 3;
            bestNormal = Vector3.Cross(e1, e2);
        }
        if (bestTri < 0) return false;
        Vector3 point = t.TransformPoint(o + d * best);
        float distance = Vector3.Distance(point, ray.origin);
        if (distance > maxDistance) return false;
        // Normals go through the inverse scale, then the rotation; they face the ray.
        var sc = t.lossyScale;
        Vector3 n = (t.rotation * new Vector3(bestNormal.x / NonZero(sc.x), bestNormal.y / NonZero(sc.y), bestNormal.z / NonZero(sc.z))).normalized;
        if (Vector3.Dot(n, ray.direction) > 0f) n = -n;
        hit = new RaycastHit { m_Collider = this, distance = distance, normal = n, point = point, triangleIndex = bestTri };
        return true;
    }

    private static float NonZero(float f) => f == 0f ? 1f : f;
}

public class CharacterController : Collider
{
    internal Vector3 m_Center;
    internal float m_Radius = 0.5f;
    internal float m_Height = 2f;
    internal Vector3 m_Velocity;
    internal bool m_Grounded;

    public CharacterController() : base() { }

    public CharacterController(IntPtr ptr) : base(ptr) { }

    private CharacterController Cc => (CharacterController)Me;

    public Vector3 center { get { return Cc.m_Center; } set { Cc.m_Center = value; } }

    public float radius { get { return Cc.m_Radius; } set { Cc.m_Radius = value; } }

    public float height { get { return Cc.m_Height; } set { Cc.m_Height = value; } }

    /// <summary>
    /// Stored only: Move never reads it, whereas Unity's controller will not climb slopes steeper
    /// than this.
    /// </summary>
    public float slopeLimit { get; set; } = 45f;

    public float stepOffset { get; set; } = 0.3f;

    public float skinWidth { get; set; } = 0.08f;

    public Vector3 velocity => Cc.m_Velocity;

    public bool isGrounded => Cc.m_Grounded;

    internal override Bounds WorldBounds()
    {
        float d = 2f * m_Radius;
        return WorldBox(transform.TransformPoint, m_Center, new Vector3(d, Math.Max(m_Height, d), d));
    }

    // Moves by motion, stopping on the first collider below when moving down (no side collision).
    public CollisionFlags Move(Vector3 motion)
    {
        // Only Below is ever returned, whereas Unity also reports Sides and Above when the
        // controller touches something there.
        var me = Cc;
        var t = me.transform;
        var start = t.position;
        var target = start + motion;
        var flags = CollisionFlags.None;
        me.m_Grounded = false;
        if (motion.y <= 0f)
        {
            float footOffset = me.m_Center.y - Math.Max(me.m_Height, 2f * me.m_Radius) * 0.5f;
            var probe = new Ray(new Vector3(target.x, start.y + footOffset + me.stepOffset, target.z), Vector3.down);
            float reach = me.stepOffset - motion.y + me.skinWidth;
            foreach (var hit in Physics.RaycastAll(probe, reach).OrderBy(h => h.distance))
            {
                if (hit.collider.gameObject == me.gameObject || hit.collider.isTrigger) continue;
                target.y = hit.point.y - footOffset;
                me.m_Grounded = true;
                flags |= CollisionFlags.Below;
                break;
            }
        }
        t.position = target;
        float dt = Time.deltaTime;
        me.m_Velocity = dt > 0f ? (target - start) / dt : Vector3.zero;
        return flags;
    }

    /// <summary>
    /// Adds speed.y to the motion as given, whereas Unity's SimpleMove ignores the y part of speed.
    /// </summary>
    public bool SimpleMove(Vector3 speed)
    {
        Move(speed * Time.deltaTime + Physics.gravity * Time.deltaTime);
        return isGrounded;
    }
}
