// Stand-in for Il2CppSystem.Collections.IEnumerator: the runtime's enumerator, the kind of object
// the engine runs as a coroutine.
namespace Il2CppSystem.Collections;

public class IEnumerator : Object
{
    public IEnumerator() { }

    public IEnumerator(IntPtr pointer) : base(pointer) { }

    public virtual Object Current => null;

    public virtual bool MoveNext() => false;

    public virtual void Reset() { }
}
