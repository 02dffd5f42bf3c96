// Stand-in for Il2CppSystem.Object: the root of the game's runtime object model.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object() { }

    public Object(IntPtr pointer) : base(pointer) { }

    // The runtime type of the object behind the pointer (the canonical object, not a wrapper).
    public Type GetIl2CppType() => Type.For((Canonical(Pointer) ?? this).GetType());

    public override string ToString() => (Canonical(Pointer) ?? this).GetType().FullName;
}
