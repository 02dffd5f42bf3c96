// Stand-in for Il2CppInterop's IL2CPP native API: here only internal-call lookup, served from a
// table the engine stand-in fills with function pointers.
namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    private static readonly Dictionary<string, IntPtr> Icalls = new();

    public static void RegisterIcall(string name, IntPtr fn)
    {
        lock (Icalls)
            Icalls[name] = fn;
    }

    public static IntPtr il2cpp_resolve_icall(string name)
    {
        lock (Icalls)
            return Icalls.TryGetValue(name, out var fn) ? fn : IntPtr.Zero;
    }
}
