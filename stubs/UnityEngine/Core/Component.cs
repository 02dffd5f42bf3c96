// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: parts attached to a
// GameObject; behaviours carry an enabled flag and MonoBehaviours receive lifecycle messages and
// run coroutines (see HostLoop).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject m_gameObject;
    internal bool m_enabled = true;
    // Lifecycle bookkeeping (HostLoop).
    internal bool m_awoken;
    internal bool m_started;
    internal bool m_enableSent;

    public Component() : base() { }

    public Component(IntPtr ptr) : base(ptr) { }

    internal Component Me => (Component)Self;

    public GameObject gameObject => Me.m_gameObject;

    public Transform transform => Me.m_gameObject?.transform;

    public string tag
    {
        get { return gameObject.tag; }
        // Goes to the GameObject's setter, which in this stub keeps any string, whereas Unity
        // throws for a tag that is not defined in its tag list.
        set { gameObject.tag = value; }
    }

    public bool CompareTag(string tag) => gameObject.CompareTag(tag);

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);

    public Component GetComponent(Type type) => gameObject.GetComponent(type);

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();

    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

    internal override void OnDestroyNow()
    {
        var me = Me;
        if (!me.IsAlive) return;
        if (me is Transform)
        {
            // Destroying a Transform is refused by Unity; destroy its object instead.
            me.m_gameObject.OnDestroyNow();
            return;
        }
        var go = me.m_gameObject;
        if (go != null && go.IsAlive)
        {
            if (!go.IsPrefabAsset && go.activeInHierarchy) HostLoop.SendDisable(me);
            HostLoop.SendDestroy(me);
            go.Me.components.Remove(me);
        }
        MarkDestroyed();
    }
}

public class Behaviour : Component
{
    public Behaviour() : base() { }

    public Behaviour(IntPtr ptr) : base(ptr) { }

    public bool enabled
    {
        get { return Me.m_enabled; }
        set
        {
            var me = Me;
            if (me.m_enabled == value) return;
            me.m_enabled = value;
            var go = me.m_gameObject;
            if (go == null || go.IsPrefabAsset || !go.activeInHierarchy) return;
            if (value) HostLoop.SendAwakeEnable(me); else HostLoop.SendDisable(me);
        }
    }

    public bool isActiveAndEnabled => Me.m_enabled && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() : base() { HostLoop.Register(this); }

    public MonoBehaviour(IntPtr ptr) : base(ptr) { HostLoop.Register(this); }

    public bool useGUILayout { get; set; } = true;

    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        => HostLoop.StartCoroutine((MonoBehaviour)Me, routine);

    public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        => HostLoop.StartCoroutine((MonoBehaviour)Me, routine);

    public void StopCoroutine(Coroutine routine) => HostLoop.StopCoroutine(routine);

    public void StopAllCoroutines() => HostLoop.StopAllCoroutines((MonoBehaviour)Me);

    public static void print(object message) => Debug.Log(message);
}
