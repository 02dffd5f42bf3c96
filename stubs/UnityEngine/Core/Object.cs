// Stand-in for UnityEngine's Object: the base of every engine object (name, instance id, hide
// flags, destruction, Instantiate, Find*). Its state lives in a shared ObjectCore so wrappers made
// by the pointer constructor see the same object.
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

// The per-object state shared by an object and every wrapper of it.
internal sealed class ObjectCore
{
    public int id;
    public string name = "";
    public HideFlags hideFlags;
    public bool destroyed;
    public Object owner;
}

public class Object : Il2CppSystem.Object
{
    private static int s_nextId = 1;
    // Every canonical object, in creation order (destroyed ones until the frame's end: check IsAlive).
    internal static readonly List<Object> Live = new List<Object>();

    internal ObjectCore core;

    public Object() : base() { if (core == null) InitCore(); }

    public Object(IntPtr ptr) : base(ptr) { if (core == null) InitCore(); }

    private void InitCore()
    {
        core = new ObjectCore { id = s_nextId++, owner = this };
        // m_CachedPtr: the native object handle sits at Pointer + 16.
        if (Pointer != IntPtr.Zero) Marshal.WriteIntPtr(Pointer + 16, new IntPtr(0x10000 + core.id * 16));
        Live.Add(this);
    }

    // The canonical object behind this one (itself unless a wrapper).
    internal Object Self => core?.owner ?? this;

    internal bool IsAlive => core != null && !core.destroyed;

    // A component's name is its GameObject's.
    public string name
    {
        get { return core.owner is Component c && c.m_gameObject != null ? c.m_gameObject.name : core.name; }
        set
        {
            if (core.owner is Component c && c.m_gameObject != null) c.m_gameObject.name = value;
            else core.name = value ?? "";
        }
    }

    public HideFlags hideFlags
    {
        get { return core.hideFlags; }
        set { core.hideFlags = value; }
    }

    public int GetInstanceID() => core.id;

    public override string ToString() => IsAlive ? $"{name} ({GetType().FullName})" : "null";

    public override bool Equals(object obj) => obj is Object o ? this == o : obj == null && !IsAlive;

    public override int GetHashCode() => core?.id ?? 0;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || !a.IsAlive;
        bool bNull = b is null || !b.IsAlive;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a.core, b.core);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !(o is null) && o.IsAlive;

    // Destroy takes effect at the end of the frame (HostLoop.Frame).
    public static void Destroy(Object obj)
    {
        if (!obj) return;
        HostLoop.PendingDestroy.Add(obj.Self);
    }

    // Destroyed at the end of the first frame at least t seconds (scaled time) from now.
    public static void Destroy(Object obj, float t)
    {
        if (t <= 0f) Destroy(obj);
        else if (obj) HostLoop.DelayedDestroy.Add((Time.time + t, obj.Self));
    }

    public static void DestroyImmediate(Object obj) => DestroyNow(obj);

    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        obj.Self.OnDestroyNow();
    }

    // Overridden by GameObject (destroys its tree) and Component (detaches from its object).
    internal virtual void OnDestroyNow()
    {
        MarkDestroyed();
    }

    // The native object handle (m_CachedPtr), zero once destroyed, as Unity clears it.
    public IntPtr m_CachedPtr => Pointer == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(Pointer + 16);

    internal void MarkDestroyed()
    {
        core.destroyed = true;
        if (Pointer != IntPtr.Zero) Marshal.WriteIntPtr(Pointer + 16, IntPtr.Zero);
        s_deadCount++;
    }

    private static int s_deadCount;

    // Drops destroyed objects from Live (readers skip them meanwhile); once a frame.
    internal static void CompactLive()
    {
        if (s_deadCount == 0) return;
        Live.RemoveAll(o => o.core.destroyed);
        s_deadCount = 0;
    }

    public static void DontDestroyOnLoad(Object target)
    {
        if (!target) return;
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        // Assets (prefabs) are in no scene and stay there.
        if (go == null || go.IsPrefabAsset) return;
        go.transform.root.gameObject.SetScene(SceneManagement.SceneManager.DontDestroyScene);
    }

    public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)CloneObject(original, parent, worldPositionStays);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var clone = (T)CloneObject(original, null, false);
        Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
        if (t != null) { t.position = position; t.rotation = rotation; }
        return clone;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        var clone = (T)CloneObject(original, parent, true);
        Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
        if (t != null) { t.position = position; t.rotation = rotation; }
        return clone;
    }

    private static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        original = original.Self;
        if (original is GameObject go) return GameObject.CloneTree(go, parent, worldPositionStays);
        if (original is Component c)
        {
            var goClone = GameObject.CloneTree(c.gameObject, parent, worldPositionStays);
            int index = c.gameObject.components.IndexOf(c);
            return goClone.components[index];
        }
        var copy = original.ShallowCopy();
        copy.name = original.name + "(Clone)";
        return copy;
    }

    // A memberwise copy that gets its own pointer and core.
    internal Object ShallowCopy()
    {
        var copy = (Object)Activator.CreateInstance(GetType(), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.AllocatePointer());
        var none = new Dictionary<Object, Object>();
        CopyFieldsTo(copy, v => GameObject.Remap(v, none));
        copy.core.name = core.name;
        copy.core.hideFlags = core.hideFlags;
        return copy;
    }

    // Copies this object's fields below UnityEngine.Object's own into target, remapping
    // references through map when given.
    internal void CopyFieldsTo(Object target, Func<object, object> map)
    {
        for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
        {
            if (t == typeof(Component) || t == typeof(Transform) || t == typeof(GameObject)) break;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = f.GetValue(this);
                if (map != null && value != null) value = map(value);
                f.SetValue(target, value);
            }
        }
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        => FindLive(typeof(T), includeInactive).Cast<T>().FirstOrDefault();

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        => (FindLive(typeof(T), false).Cast<T>().ToArray());

    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        => (FindLive(typeof(T), includeInactive).Cast<T>().ToArray());

    // Scene objects (GameObjects and components, not assets) that are alive and, unless
    // includeInactive, on active objects, as Unity's FindObjectsOfType reports them.
    internal static List<Object> FindLive(Type type, bool includeInactive)
    {
        var result = new List<Object>();
        foreach (var o in Live.ToArray())
        {
            if (!o.IsAlive || !type.IsInstanceOfType(o)) continue;
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null || go.IsPrefabAsset) continue;
            // Like Unity, objects marked DontSave (e.g. HideAndDontSave) are not reported.
            if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave || (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
            if (!includeInactive && !go.activeInHierarchy) continue;
            result.Add(o);
        }
        return result;
    }
}
