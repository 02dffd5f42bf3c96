// Stand-in for Il2CppInterop's ClassInjector: records the managed types registered with the runtime.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<System.Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

    /// <summary>
    /// Only records the type here; the real injector builds a native class for it.
    /// </summary>
    public static void RegisterTypeInIl2Cpp(System.Type type)
    {
        lock (Registered)
            Registered.Add(type);
    }

    public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));

    public static bool IsTypeRegisteredInIl2Cpp(System.Type type)
    {
        lock (Registered)
            return Registered.Contains(type);
    }
}
