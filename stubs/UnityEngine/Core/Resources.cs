// Stand-ins for UnityEngine's Resources (FindObjectsOfTypeAll over every live object, scene
// objects, inactive ones and assets alike) and ScriptableObject (plain assets made by
// CreateInstance).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public static class Resources
{
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        => new Il2CppReferenceArray<T>(All(typeof(T)).Cast<T>().ToArray());

    // A plain array here: the plugin runs LINQ's Cast<Object>() over the result (DevHarness.cs:466),
    // which an interop array (an Il2CppObjectBase with its own Cast<T>) would shadow.
    public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => All(type.ManagedType).ToArray();

    private static IEnumerable<Object> All(Type type) => Object.Live.ToArray().Where(o => o.IsAlive && type.IsInstanceOfType(o));
}

public class ScriptableObject : Object
{
    public ScriptableObject() : base() { }

    public ScriptableObject(IntPtr ptr) : base(ptr) { }

    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => CreateInstance(type.ManagedType);

    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)HostLoop.Create(type);
        HostLoop.Send(so, "Awake");
        HostLoop.Send(so, "OnEnable");
        return so;
    }
}
