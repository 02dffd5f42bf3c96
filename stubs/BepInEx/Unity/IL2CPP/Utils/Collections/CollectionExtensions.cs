// Stand-in for BepInEx.Unity.IL2CPP.Utils.Collections: wraps a managed enumerator as a runtime one
// so the engine can run it as a coroutine.
namespace BepInEx.Unity.IL2CPP.Utils.Collections;

public static class CollectionExtensions
{
    public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) =>
        self == null ? null : new ManagedIl2CppEnumerator(self);
}

// A runtime enumerator over a managed one. Yielded runtime objects pass through as they are, a
// yielded managed enumerator is wrapped in turn, anything else reads as null.
public class ManagedIl2CppEnumerator : Il2CppSystem.Collections.IEnumerator
{
    private readonly System.Collections.IEnumerator _enumerator;

    public ManagedIl2CppEnumerator() => _enumerator = Enumerable.Empty<object>().GetEnumerator();

    public ManagedIl2CppEnumerator(IntPtr pointer) : base(pointer) { }

    public ManagedIl2CppEnumerator(System.Collections.IEnumerator enumerator) => _enumerator = enumerator;

    private Il2CppSystem.Object _current;

    public override Il2CppSystem.Object Current => _current;

    public override bool MoveNext()
    {
        if (!_enumerator.MoveNext())
        {
            _current = null;
            return false;
        }
        _current = _enumerator.Current switch
        {
            Il2CppSystem.Object runtimeObject => runtimeObject,
            System.Collections.IEnumerator nested => new ManagedIl2CppEnumerator(nested),
            _ => null,
        };
        return true;
    }

    public override void Reset() => _enumerator.Reset();
}
