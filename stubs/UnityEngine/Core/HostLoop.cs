// Stand-in for the Unity player loop: HostLoop.Frame runs one frame (time, Start, Update,
// coroutines, LateUpdate, end-of-frame coroutines, destruction); lifecycle messages are private
// instance methods found by name, as Unity sends them.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public static class HostLoop
{
    public const float FrameSeconds = 1f / 60f;

    // Set by Application.Quit.
    public static bool QuitRequested;

    // While true, new GameObjects (and Instantiate clones) are assets: in no scene, not ticked,
    // not found by FindObjectsOfType, but found by Resources.FindObjectsOfTypeAll (prefabs).
    public static bool CreatingAssets;

    internal static readonly List<Object> PendingDestroy = new List<Object>();
    internal static readonly List<(float Time, Object Target)> DelayedDestroy = new List<(float, Object)>();
    private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    private static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
    private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
    private static bool s_quitSent;
    private static double s_fixedTime;

    // Makes a GameObject tree an asset (a prefab): out of every scene and not ticked.
    public static void MarkAsset(GameObject go)
    {
        var root = go.transform.root.gameObject;
        if (root.activeInHierarchy && !root.IsPrefabAsset) SendDeactivated(root);
        root.SetScene(0);
    }

    public static void Frame()
    {
        Time.Advance();

        foreach (var b in Behaviours())
        {
            if (b.m_started || !b.isActiveAndEnabled) continue;
            b.m_started = true;
            Invoke(b, FrameMethods(b)[0]);
        }
        // Fixed steps follow scaled time (none while timeScale is 0), as Unity runs them.
        s_fixedTime += Time.deltaTime;
        // At most 8 fixed steps run in one frame, and any backlog still above one step afterwards
        // is dropped. For example, with fixedDeltaTime 0.02 and a 0.5 s frame, 8 steps use 0.16 s
        // and the remaining 0.34 s is reset to 0. Unity instead bounds the catch-up with
        // Time.maximumDeltaTime.
        for (int step = 0; s_fixedTime >= Time.fixedDeltaTime - 1e-6 && step < 8; step++)
        {
            s_fixedTime -= Time.fixedDeltaTime;
            RunPass(1);
            s_bodies.RemoveAll(r => !r.IsAlive);
            foreach (var r in s_bodies.ToArray())
            {
                var go = r.m_gameObject;
                if (go != null && go.activeInHierarchy) r.Step(Time.fixedDeltaTime);
            }
        }
        if (s_fixedTime > Time.fixedDeltaTime) s_fixedTime = 0;
        RunPass(2);

        foreach (var c in s_coroutines.ToArray())
            if (c.ReadyInUpdatePhase()) c.Step();

        RunPass(3);
        AudioSource.MixFrame(Time.unscaledDeltaTime);

        foreach (var c in s_coroutines.ToArray())
            if (c.waitEndOfFrame) { c.waitEndOfFrame = false; c.Step(); }

        foreach (var d in DelayedDestroy.ToArray())
        {
            if (d.Time > Time.time) continue;
            DelayedDestroy.Remove(d);
            PendingDestroy.Add(d.Target);
        }
        FlushDestroy();
        s_behaviours.RemoveAll(b => !b.IsAlive);
        Object.CompactLive();

        if (QuitRequested && !s_quitSent)
        {
            s_quitSent = true;
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled) Send(b, "OnApplicationQuit");
        }
    }

    // Sends one of the per-frame messages to every started, active and enabled behaviour.
    private static void RunPass(int message)
    {
        foreach (var b in Behaviours())
        {
            var method = FrameMethods(b)[message];
            if (method != null && b.m_started && b.isActiveAndEnabled) Invoke(b, method);
        }
    }

    internal static void FlushDestroy()
    {
        while (PendingDestroy.Count > 0)
        {
            var batch = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var o in batch) Object.DestroyNow(o);
        }
    }

    internal static void RequestQuit() => QuitRequested = true;

    // The behaviours alive at the start of a pass (scene objects and assets alike: callers check
    // isActiveAndEnabled, which is false on assets).
    private static IEnumerable<MonoBehaviour> Behaviours()
    {
        foreach (var b in s_behaviours.ToArray())
            if (b.IsAlive) yield return b;
    }

    // Makes an engine object of the given type with a fresh pointer.
    internal static Object Create(Type type)
    {
        if (type.IsAbstract) throw new ArgumentException($"Cannot create an instance of abstract type {type.Name}.");
        Object o;
        var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (ctor != null) o = (Object)ctor.Invoke(null);
        else o = (Object)Activator.CreateInstance(type, Il2CppObjectBase.AllocatePointer());
        return o;
    }

    // Called by the constructors of behaviours, colliders and bodies (canonical objects only).
    internal static void Register(Component c)
    {
        if (!ReferenceEquals(c.Self, c)) return;
        if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        else if (c is Collider col) Physics.Colliders.Add(col);
        else if (c is Rigidbody rb) s_bodies.Add(rb);
    }

    // ---- lifecycle messages ----

    internal static void SendActivated(GameObject go)
    {
        if (!go.m_activeSelf) return;
        foreach (var c in go.components.ToArray()) if (c.IsAlive) SendAwakeEnable(c);
        foreach (var child in go.transform.m_children.ToArray()) SendActivated(child.gameObject.Me);
    }

    internal static void SendDeactivated(GameObject go)
    {
        if (!go.m_activeSelf) return;
        foreach (var c in go.components.ToArray()) if (c.IsAlive) SendDisable(c, true);
        foreach (var child in go.transform.m_children.ToArray()) SendDeactivated(child.gameObject.Me);
    }

    internal static void SendAwakeEnable(Component c)
    {
        if (!(c is MonoBehaviour)) return;
        if (!c.m_awoken)
        {
            c.m_awoken = true;
            Send(c, "Awake");
            if (!c.IsAlive) return;
        }
        if (c.m_enabled && !c.m_enableSent && c.m_gameObject.activeInHierarchy)
        {
            c.m_enableSent = true;
            Send(c, "OnEnable");
        }
    }

    // Unity stops a behaviour's coroutines when its object is deactivated, not when the
    // behaviour is disabled.
    internal static void SendDisable(Component c, bool deactivating = false)
    {
        if (deactivating) StopAllCoroutines(c as MonoBehaviour);
        if (!c.m_enableSent) return;
        c.m_enableSent = false;
        Send(c, "OnDisable");
    }

    internal static void SendDestroy(Component c)
    {
        StopAllCoroutines(c as MonoBehaviour);
        if (c.m_awoken) Send(c, "OnDestroy");
    }

    private static readonly string[] s_frameMessages = { "Start", "FixedUpdate", "Update", "LateUpdate" };
    private static readonly Dictionary<Type, MethodInfo[]> s_frameMethods = new Dictionary<Type, MethodInfo[]>();

    private static MethodInfo[] FrameMethods(MonoBehaviour b)
    {
        var type = b.GetType();
        if (!s_frameMethods.TryGetValue(type, out var methods))
            s_frameMethods[type] = methods = s_frameMessages.Select(m => Find(type, m)).ToArray();
        return methods;
    }

    // A parameterless instance method of that name, public or not, on the type or a base below
    // MonoBehaviour.
    private static MethodInfo Find(Type type, string message)
    {
        if (s_methods.TryGetValue((type, message), out var method)) return method;
        for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
            method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        s_methods[(type, message)] = method;
        return method;
    }

    internal static void Send(Object target, string message) => Invoke(target, Find(target.GetType(), message));

    private static void Invoke(Object target, MethodInfo method)
    {
        if (method == null) return;
        try
        {
            var result = method.Invoke(target, null);
            // A Start that is a coroutine runs as one.
            if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
        }
        catch (TargetInvocationException e)
        {
            // Unity logs an exception thrown by a message and carries on with the frame.
            Debug.LogException(e.InnerException ?? e);
        }
    }

    // ---- coroutines ----

    internal static Coroutine StartCoroutine(MonoBehaviour owner, object routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        var c = new Coroutine(owner, routine);
        s_coroutines.Add(c);
        c.Step();
        return c;
    }

    internal static void StopCoroutine(Coroutine c)
    {
        if (c == null) return;
        c.done = true;
        s_coroutines.Remove(c);
    }

    internal static void StopAllCoroutines(MonoBehaviour owner)
    {
        if (owner is null) return;
        foreach (var c in s_coroutines.ToArray())
            if (ReferenceEquals(c.owner, owner)) StopCoroutine(c);
    }

    internal static void Finished(Coroutine c) => s_coroutines.Remove(c);
}

public class YieldInstruction : Il2CppSystem.Object
{
    public YieldInstruction() : base() { }

    public YieldInstruction(IntPtr ptr) : base(ptr) { }
}

public sealed class WaitForEndOfFrame : YieldInstruction
{
    public WaitForEndOfFrame() : base() { }

    public WaitForEndOfFrame(IntPtr ptr) : base(ptr) { }
}

/// <summary>
/// WaitForFixedUpdate has no case in Coroutine.Step, so a routine yielding it falls to the default
/// branch and resumes in the next frame's update phase. Unity resumes it right after the next fixed
/// step.
/// </summary>
public sealed class WaitForFixedUpdate : YieldInstruction
{
    public WaitForFixedUpdate() : base() { }

    public WaitForFixedUpdate(IntPtr ptr) : base(ptr) { }
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal float m_Seconds;

    public WaitForSeconds() : base() { }

    public WaitForSeconds(float seconds) : base() { m_Seconds = seconds; }

    public WaitForSeconds(IntPtr ptr) : base(ptr) { }
}

/// <summary>
/// Unity's WaitForSecondsRealtime is a CustomYieldInstruction driven by its own keepWaiting check.
/// Here it is a plain YieldInstruction that Coroutine.Step recognises by type and times against
/// Time.realtimeSinceStartupAsDouble.
/// </summary>
public sealed class WaitForSecondsRealtime : YieldInstruction
{
    public float waitTime { get; set; }

    public WaitForSecondsRealtime() : base() { }

    public WaitForSecondsRealtime(float time) : base() { waitTime = time; }

    public WaitForSecondsRealtime(IntPtr ptr) : base(ptr) { }
}

// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what it
// waits for.
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    private readonly Stack<object> _stack = new Stack<object>();
    internal bool done;
    internal bool waitEndOfFrame;
    private int _readyFrame;
    private float _untilTime = float.NegativeInfinity;
    private double _untilRealtime = double.NegativeInfinity;
    private Coroutine _waitFor;

    public Coroutine() : base() { }

    public Coroutine(IntPtr ptr) : base(ptr) { }

    internal Coroutine(MonoBehaviour owner, object routine) : base()
    {
        this.owner = owner;
        _stack.Push(routine);
    }

    internal bool ReadyInUpdatePhase()
    {
        if (done || waitEndOfFrame) return false;
        if (_waitFor != null) return _waitFor.done;
        return Time.frameCount >= _readyFrame && Time.time >= _untilTime && Time.realtimeSinceStartupAsDouble >= _untilRealtime;
    }

    // Runs the routine up to its next yield, then records what it waits for.
    internal void Step()
    {
        _waitFor = null;
        _untilTime = float.NegativeInfinity;
        _untilRealtime = double.NegativeInfinity;
        while (!done)
        {
            if (_stack.Count == 0) { Finish(); return; }
            var top = _stack.Peek();
            bool moved;
            object current;
            try
            {
                if (top is System.Collections.IEnumerator e) { moved = e.MoveNext(); current = moved ? e.Current : null; }
                else
                {
                    var il = (Il2CppSystem.Collections.IEnumerator)top;
                    moved = il.MoveNext();
                    current = moved ? il.Current : null;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                Finish();
                return;
            }
            if (!moved) { _stack.Pop(); continue; }
            switch (current)
            {
                case null:
                    _readyFrame = Time.frameCount + 1;
                    return;
                case WaitForEndOfFrame:
                    waitEndOfFrame = true;
                    return;
                case WaitForSeconds w:
                    _readyFrame = Time.frameCount + 1;
                    _untilTime = Time.time + w.m_Seconds;
                    return;
                case WaitForSecondsRealtime r:
                    _readyFrame = Time.frameCount + 1;
                    _untilRealtime = Time.realtimeSinceStartupAsDouble + r.waitTime;
                    return;
                case Coroutine other:
                    _waitFor = other;
                    if (other.done) continue;
                    return;
                case System.Collections.IEnumerator nested:
                    _stack.Push(nested);
                    continue;
                case Il2CppSystem.Collections.IEnumerator nestedIl:
                    _stack.Push(nestedIl);
                    continue;
                default:
                    // Any other yielded value waits one frame, as Unity does.
                    _readyFrame = Time.frameCount + 1;
                    return;
            }
        }
    }

    private void Finish()
    {
        done = true;
        HostLoop.Finished(this);
    }
}
