// Stand-in for Il2CppInterop's Il2CppType: the Il2CppSystem.Type of a managed interop type.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => From(typeof(T));

    public static Il2CppSystem.Type From(System.Type type) => Il2CppSystem.Type.For(type);

    public static Il2CppSystem.Type From(System.Type type, bool throwOnFailure) => From(type);
}
