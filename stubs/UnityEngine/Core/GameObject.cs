// Stand-in for UnityEngine's GameObject: a named node with a Transform, components, a layer and
// an active flag; it belongs to a scene through its root. Lifecycle messages go through HostLoop.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum PrimitiveType
{
    Sphere = 0,
    Capsule = 1,
    Cylinder = 2,
    Cube = 3,
    Plane = 4,
    Quad = 5,
}

public sealed class GameObject : Object
{
    internal List<Component> components;
    internal bool m_activeSelf;
    internal int m_layer;
    internal string m_tag;
    // Only meaningful on a root; 0 means no scene (an asset such as a prefab).
    internal int m_sceneHandle;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name) : base()
    {
        Setup(name);
        components.Add(new Transform(this));
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var t in components) AddComponent(t);
    }

    public GameObject(IntPtr ptr) : base(ptr)
    {
        if (components == null) { Setup(""); components.Add(new Transform(this)); }
    }

    // A GameObject without its Transform, for clones that copy their own.
    private GameObject(string name, bool bare) : base() { Setup(name); }

    private void Setup(string name)
    {
        this.name = name;
        components = new List<Component>();
        m_activeSelf = true;
        m_tag = "Untagged";
        m_sceneHandle = HostLoop.CreatingAssets ? 0 : SceneManager.GetActiveScene().handle;
    }

    internal GameObject Me => (GameObject)Self;

    public Transform transform => (Transform)Me.components[0];

    public GameObject gameObject => Me;

    public int layer
    {
        get { return Me.m_layer; }
        // Any int is stored, whereas Unity only accepts layers 0 to 31.
        set { Me.m_layer = value; }
    }

    public string tag
    {
        get { return Me.m_tag; }
        // Stores any string, whereas Unity throws when the tag is not defined.
        set { Me.m_tag = value; }
    }

    public bool CompareTag(string tag) => Me.m_tag == tag;

    public bool activeSelf => Me.m_activeSelf;

    // False for an asset (a prefab), as Unity reports it.
    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; ; t = t.m_parent)
            {
                var go = t.gameObject;
                if (!go.m_activeSelf) return false;
                if (t.m_parent == null) return go.m_sceneHandle != 0;
            }
        }
    }

    // This object and every parent active by their own flags.
    internal bool ActiveChain
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (!t.gameObject.m_activeSelf) return false;
            return true;
        }
    }

    public bool isStatic { get; set; }

    public Scene scene => new Scene(transform.root.gameObject.m_sceneHandle);

    // A root whose scene handle is 0 is an asset (a prefab): not found by FindObjectsOfType and
    // not ticked.
    internal bool IsPrefabAsset => transform.root.gameObject.Me.m_sceneHandle == 0;

    internal void SetScene(int handle) => Me.m_sceneHandle = handle;

    internal void SetScene(Scene scene) => Me.m_sceneHandle = scene.handle;

    public void SetActive(bool value)
    {
        var me = Me;
        if (me.m_activeSelf == value) return;
        // Objects below that change activeInHierarchy are exactly those that saw it before or
        // will see it after, given the parent's state.
        bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
        bool notify = parentActive && !me.IsPrefabAsset;
        if (!value && notify) HostLoop.SendDeactivated(me);
        me.m_activeSelf = value;
        if (value && notify) HostLoop.SendActivated(me);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = PrimitiveMesh(type);
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
            // Cylinder gets a MeshCollider here, whereas Unity gives its cylinder primitive a
            // CapsuleCollider.
            case PrimitiveType.Cylinder:
            case PrimitiveType.Plane:
            case PrimitiveType.Quad:
                go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
            default: go.AddComponent<BoxCollider>(); break;
        }
        return go;
    }

    // A box mesh with the primitive's extent (the renderer is not rebuilt, so its shape only
    // matters for bounds and rays).
    private static Mesh PrimitiveMesh(PrimitiveType type)
    {
        Vector3 e = type switch
        {
            PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(0.5f, 1f, 0.5f),
            PrimitiveType.Plane => new Vector3(5f, 0f, 5f),
            PrimitiveType.Quad => new Vector3(0.5f, 0.5f, 0f),
            _ => new Vector3(0.5f, 0.5f, 0.5f),
        };
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
        var mesh = new Mesh { name = type.ToString() };
        mesh.vertices = v;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    public static GameObject Find(string name)
    {
        // Compares the whole name, so a path such as a parent name, a slash and a child name finds
        // nothing here, whereas Unity's Find walks the path down the hierarchy.
        foreach (var o in FindLive(typeof(GameObject), false))
        {
            var go = (GameObject)o;
            if (go.name == name) return go;
        }
        return null;
    }

    // ---- components ----

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Il2CppSystem.Type componentType) => AddComponent(componentType.ManagedType);

    public Component AddComponent(Type type)
    {
        var me = Me;
        if (typeof(Transform).IsAssignableFrom(type))
        {
            // A RectTransform replaces the plain Transform and takes over its place in the tree.
            var old = (Transform)me.components[0];
            if (type.IsInstanceOfType(old)) return old;
            var replacement = (Transform)HostLoop.Create(type);
            replacement.m_gameObject = me;
            old.TransferTo(replacement);
            me.components[0] = replacement;
            old.MarkDestroyed();
            replacement.OnParentChanged();
            return replacement;
        }
        // Components a type requires ([RequireComponent]) come first, as in Unity.
        foreach (var attr in type.GetCustomAttributes<RequireComponent>(true))
            foreach (var required in new[] { attr.m_Type0, attr.m_Type1, attr.m_Type2 })
                if (required != null && me.GetComponent(required) == null) AddComponent(required);
        var c = (Component)HostLoop.Create(type);
        c.m_gameObject = me;
        me.components.Add(c);
        if (!me.IsPrefabAsset && me.activeInHierarchy) HostLoop.SendAwakeEnable(c);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.ManagedType);

    public Component GetComponent(Type type)
    {
        foreach (var c in Me.components)
            if (type.IsInstanceOfType(c) && c.IsAlive) return c;
        return null;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public Il2CppArrayBase<T> GetComponents<T>()
        => (Me.components.Where(c => c is T && c.IsAlive).Cast<T>().ToArray());

    public Il2CppArrayBase<Component> GetComponents(Il2CppSystem.Type type)
    {
        var t = type.ManagedType;
        return (Me.components.Where(c => t.IsInstanceOfType(c) && c.IsAlive).ToArray());
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
        => (T)(object)FindInTree(typeof(T), includeInactive).FirstOrDefault();

    public Component GetComponentInChildren(Il2CppSystem.Type type)
        => FindInTree(type.ManagedType, false).FirstOrDefault();

    public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive)
        => FindInTree(type.ManagedType, includeInactive).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        => (FindInTree(typeof(T), includeInactive).Cast<T>().ToArray());

    public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
        => (FindInTree(type.ManagedType, includeInactive).ToArray());

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.ActiveChain) continue;
            var c = t.gameObject.GetComponent(typeof(T));
            if (c != null) return (T)(object)c;
        }
        return default;
    }

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive)
    {
        var list = new List<T>();
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.ActiveChain) continue;
            list.AddRange(t.gameObject.GetComponents<T>());
        }
        return (list.ToArray());
    }

    // Depth-first over this object and its descendants, skipping inactive ones unless asked.
    internal IEnumerable<Component> FindInTree(Type type, bool includeInactive)
    {
        var me = Me;
        if (!includeInactive && !me.ActiveChain) yield break;
        foreach (var c in me.components.ToArray())
            if (c.IsAlive && type.IsInstanceOfType(c)) yield return c;
        foreach (var child in transform.m_children.ToArray())
            foreach (var c in child.gameObject.FindInTree(type, includeInactive))
                yield return c;
    }

    // ---- destruction and cloning ----

    internal override void OnDestroyNow()
    {
        var me = Me;
        if (!me.IsAlive) return;
        bool wasActive = !me.IsPrefabAsset && me.activeInHierarchy;
        foreach (var child in transform.m_children.ToArray()) child.gameObject.OnDestroyNow();
        foreach (var c in me.components.ToArray())
        {
            if (wasActive) HostLoop.SendDisable(c);
            HostLoop.SendDestroy(c);
            c.MarkDestroyed();
        }
        var t = transform;
        if (t.m_parent != null) t.m_parent.Me.m_children.Remove(t);
        MarkDestroyed();
    }

    // Instantiate of a GameObject: clones the tree, remaps references inside it, then wakes it.
    internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
    {
        var map = new Dictionary<Object, Object>();
        var root = CloneNode(original.Me, map);
        root.name = original.name + "(Clone)";
        Func<object, object> remap = v => Remap(v, map);
        foreach (var pair in map)
            if (pair.Key is Component c && !(c is Transform)) c.CopyFieldsTo(pair.Value, remap);
            else if (pair.Key is Transform tr) tr.CopyFieldsTo(pair.Value, remap);
        root.m_sceneHandle = HostLoop.CreatingAssets ? 0 : SceneManager.GetActiveScene().handle;
        var src = original.transform;
        if (parent != null)
        {
            if (worldPositionStays)
            {
                root.transform.SetParent(parent, false);
                root.transform.position = src.position;
                root.transform.rotation = src.rotation;
            }
            else root.transform.SetParent(parent, false);
        }
        if (!root.IsPrefabAsset && root.activeInHierarchy) HostLoop.SendActivated(root);
        return root;
    }

    private static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name, true);
        go.m_activeSelf = src.m_activeSelf;
        go.m_layer = src.m_layer;
        go.m_tag = src.m_tag;
        go.hideFlags = src.hideFlags;
        map[src] = go;
        foreach (var c in src.components)
        {
            if (!c.IsAlive) continue;
            var copy = (Component)HostLoop.Create(c.GetType());
            copy.m_gameObject = go;
            copy.m_enabled = c.m_enabled;
            go.components.Add(copy);
            map[c] = copy;
        }
        var st = src.transform;
        var ct = go.transform;
        ct.m_localPosition = st.m_localPosition;
        ct.m_localRotation = st.m_localRotation;
        ct.m_localScale = st.m_localScale;
        foreach (var child in st.m_children)
        {
            if (!child.gameObject.IsAlive) continue;
            var childClone = CloneNode(child.gameObject, map);
            childClone.transform.m_parent = ct;
            ct.m_children.Add(childClone.transform);
        }
        return go;
    }

    internal static object Remap(object value, Dictionary<Object, Object> map)
    {
        if (value is Object o) return map.TryGetValue(o.Self, out var m) ? m : value;
        if (value is Array arr)
        {
            var copy = (Array)arr.Clone();
            if (arr.GetType().GetElementType().IsValueType || arr.Rank != 1) return copy;
            for (int i = 0; i < copy.Length; i++)
                if (copy.GetValue(i) is Object e && map.TryGetValue(e.Self, out var me)) copy.SetValue(me, i);
            return copy;
        }
        // Lists are serialized by value in Unity: the clone gets its own list, elements remapped.
        var type = value.GetType();
        if (value is System.Collections.IEnumerable items && !(value is string) && type.IsGenericType
            && type.GetConstructor(Type.EmptyTypes) != null)
        {
            var add = type.GetMethod("Add", new[] { type.GetGenericArguments()[0] });
            if (add == null || type.GetGenericArguments().Length != 1) return value;
            var list = Activator.CreateInstance(type);
            foreach (var item in items) add.Invoke(list, new[] { item is Object e && map.TryGetValue(e.Self, out var me) ? me : item });
            return list;
        }
        return value;
    }
}
