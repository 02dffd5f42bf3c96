// Stand-in for Il2CppInterop's Il2CppReferenceArray<T>: an array of interop objects, kept as a
// managed array behind the object's pointer.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    private T[] _items;

    public Il2CppReferenceArray() => _items = Array.Empty<T>();

    public Il2CppReferenceArray(IntPtr pointer) : base(pointer) => _items ??= Array.Empty<T>();

    public Il2CppReferenceArray(long size) => _items = new T[size];

    public Il2CppReferenceArray(T[] array) => _items = (T[])array.Clone();

    public override int Length => _items.Length;

    public override T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public static implicit operator Il2CppReferenceArray<T>(T[] array) =>
        array == null ? null : new Il2CppReferenceArray<T>(array);
}
