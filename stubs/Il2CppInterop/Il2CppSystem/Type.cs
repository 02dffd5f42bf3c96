// Stand-in for Il2CppSystem.Type: the runtime's view of a type, wrapping the managed System.Type.
namespace Il2CppSystem;

public class Type : Object
{
    private static readonly Dictionary<System.Type, Type> Cache = new();

    public Type() { }

    public Type(IntPtr pointer) : base(pointer) { }

    private Type(System.Type managed) => ManagedType = managed;

    // The managed type this runtime type stands for.
    public System.Type ManagedType { get; private set; }

    public string Name => ManagedType?.Name;

    /// <summary>
    /// This is the managed name, such as Il2CppSystem.Object, whereas the runtime's own type
    /// reports System.Object.
    /// </summary>
    public string FullName => ManagedType?.FullName;

    public string Namespace => ManagedType?.Namespace;

    public Type BaseType => ManagedType?.BaseType == null ? null : For(ManagedType.BaseType);

    public bool IsAssignableFrom(Type other) => other != null && ManagedType != null && ManagedType.IsAssignableFrom(other.ManagedType);

    public static Type For(System.Type managed)
    {
        if (managed == null)
            return null;
        lock (Cache)
        {
            if (!Cache.TryGetValue(managed, out var type))
                Cache[managed] = type = new Type(managed);
            return type;
        }
    }

    public override string ToString() => FullName;
}
