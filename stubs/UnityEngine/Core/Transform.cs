// Stand-in for UnityEngine's Transform: a node's local position, rotation and scale under its
// parent, with world values computed up the parent chain, children, and sibling order.
using System.Collections;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform m_parent;
    internal List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    public Transform() : base() { }

    public Transform(IntPtr ptr) : base(ptr) { }

    internal Transform(GameObject go) : base() { m_gameObject = go; }

    internal new Transform Me => (Transform)Self;

    // Hands this transform's place in the tree over to a replacement (a RectTransform).
    internal void TransferTo(Transform other)
    {
        var me = Me;
        other.m_localPosition = me.m_localPosition;
        other.m_localRotation = me.m_localRotation;
        other.m_localScale = me.m_localScale;
        other.m_parent = me.m_parent;
        if (me.m_parent != null)
        {
            var siblings = me.m_parent.Me.m_children;
            siblings[siblings.IndexOf(me)] = other;
        }
        other.m_children = me.m_children;
        foreach (var child in other.m_children) child.Me.m_parent = other;
        me.m_children = new List<Transform>();
        me.m_parent = null;
    }

    // Called after the parent changes; RectTransform re-lays itself out against the new parent.
    internal virtual void OnParentChanged() { }

    public Transform parent
    {
        get { return Me.m_parent; }
        set { SetParent(value, true); }
    }

    public Transform root
    {
        get
        {
            var t = Me;
            while (t.m_parent != null) t = t.m_parent.Me;
            return t;
        }
    }

    public int childCount => Me.m_children.Count;

    public Transform GetChild(int index) => Me.m_children[index];

    public IEnumerator GetEnumerator() => Me.m_children.ToList().GetEnumerator();

    public int GetSiblingIndex() => Me.m_parent == null ? RootSiblings().IndexOf(Me) : Me.m_parent.Me.m_children.IndexOf(Me);

    public void SetSiblingIndex(int index)
    {
        var me = Me;
        // Root objects keep their order here, whereas Unity reorders them among the scene's roots.
        if (me.m_parent == null) return;
        var list = me.m_parent.Me.m_children;
        list.Remove(me);
        list.Insert(Math.Clamp(index, 0, list.Count), me);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    private List<Transform> RootSiblings()
        => gameObject.scene.GetRootGameObjects().Select(g => g.transform.Me).ToList();

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var me = Me;
        newParent = newParent?.Me;
        if (me.m_parent == newParent) return;
        for (var p = newParent; p != null; p = p.m_parent)
            if (p == me) return; // can't parent under its own descendant
        var go = me.gameObject;
        bool wasActive = go.activeInHierarchy && !go.IsPrefabAsset;
        Vector3 worldPos = position;
        Quaternion worldRot = rotation;
        Vector3 worldScale = lossyScale;
        int oldScene = go.transform.root.gameObject.Me.m_sceneHandle;
        if (me.m_parent != null) me.m_parent.Me.m_children.Remove(me);
        me.m_parent = newParent;
        if (newParent != null) newParent.m_children.Add(me);
        else go.SetScene(oldScene);
        if (worldPositionStays)
        {
            position = worldPos;
            rotation = worldRot;
            Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
        }
        me.OnParentChanged();
        bool nowActive = go.activeInHierarchy && !go.IsPrefabAsset;
        if (!wasActive && nowActive) HostLoop.SendActivated(go);
        else if (wasActive && !nowActive) HostLoop.SendDeactivated(go);
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;

    public Transform Find(string n)
    {
        // A path such as "a/b" walks down by name.
        Transform t = Me;
        foreach (var part in n.Split('/'))
        {
            t = t.m_children.FirstOrDefault(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public bool IsChildOf(Transform parent)
    {
        parent = parent?.Me;
        for (var t = Me; t != null; t = t.m_parent) if (t == parent) return true;
        return false;
    }

    public void DetachChildren()
    {
        foreach (var c in Me.m_children.ToArray()) c.SetParent(null, true);
    }

    // ---- local values ----

    public Vector3 localPosition
    {
        get { return Me.m_localPosition; }
        set { Me.m_localPosition = value; }
    }

    public Quaternion localRotation
    {
        get { return Me.m_localRotation; }
        set { Me.m_localRotation = value; }
    }

    public Vector3 localScale
    {
        get { return Me.m_localScale; }
        set { Me.m_localScale = value; }
    }

    public Vector3 localEulerAngles
    {
        get { return Me.m_localRotation.eulerAngles; }
        set { Me.m_localRotation = Quaternion.Euler(value); }
    }

    // ---- world values ----

    public Vector3 position
    {
        get
        {
            var me = Me;
            return me.m_parent == null ? me.m_localPosition : me.m_parent.TransformPoint(me.m_localPosition);
        }
        set
        {
            var me = Me;
            me.m_localPosition = me.m_parent == null ? value : me.m_parent.InverseTransformPoint(value);
        }
    }

    public Quaternion rotation
    {
        get
        {
            var me = Me;
            return me.m_parent == null ? me.m_localRotation : me.m_parent.rotation * me.m_localRotation;
        }
        set
        {
            var me = Me;
            me.m_localRotation = me.m_parent == null ? value : Quaternion.Inverse(me.m_parent.rotation) * value;
        }
    }

    public Vector3 eulerAngles
    {
        get { return rotation.eulerAngles; }
        set { rotation = Quaternion.Euler(value); }
    }

    public Vector3 lossyScale
    {
        get
        {
            var me = Me;
            var s = me.m_localScale;
            if (me.m_parent == null) return s;
            var p = me.m_parent.lossyScale;
            return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
        }
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        Me.m_localPosition = localPosition;
        Me.m_localRotation = localRotation;
    }

    public Vector3 forward
    {
        get { return rotation * Vector3.forward; }
        set { rotation = Quaternion.LookRotation(value); }
    }

    public Vector3 right
    {
        get { return rotation * Vector3.right; }
        set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
    }

    public Vector3 up
    {
        get { return rotation * Vector3.up; }
        set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var me = Me;
            var local = Matrix4x4.TRS(me.m_localPosition, me.m_localRotation, me.m_localScale);
            return me.m_parent == null ? local : me.m_parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p)
    {
        for (var t = Me; t != null; t = t.m_parent)
        {
            var s = t.m_localScale;
            p = t.m_localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + t.m_localPosition;
        }
        return p;
    }

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var me = Me;
        if (me.m_parent != null) p = me.m_parent.InverseTransformPoint(p);
        p = Quaternion.Inverse(me.m_localRotation) * (p - me.m_localPosition);
        var s = me.m_localScale;
        return new Vector3(Div(p.x, s.x), Div(p.y, s.y), Div(p.z, s.z));
    }

    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

    public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

    public void Translate(Vector3 translation) => position += rotation * translation;

    public void Translate(Vector3 translation, Space relativeTo)
        => position += relativeTo == Space.World ? translation : rotation * translation;

    public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);

    public void Rotate(Vector3 eulers, Space relativeTo)
    {
        if (relativeTo == Space.World) rotation = Quaternion.Euler(eulers) * rotation;
        else Rotate(eulers);
    }

    public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        var dir = worldPosition - position;
        if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
    }
}

public enum Space
{
    World = 0,
    Self = 1,
}
