// Stand-in for Il2CppInterop's Il2CppArrayBase<T>: an interop array with Length, an indexer and
// enumeration. It converts implicitly from and to a managed T[] (the latter a copy).
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
{
    protected Il2CppArrayBase() { }

    protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

    public abstract int Length { get; }

    public abstract T this[int index] { get; set; }

    public int Count => Length;

    public bool Contains(T item) => IndexOf(item) >= 0;

    public int IndexOf(T item)
    {
        var comparer = EqualityComparer<T>.Default;
        for (int i = 0; i < Length; i++)
        {
            if (comparer.Equals(this[i], item))
                return i;
        }
        return -1;
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        for (int i = 0; i < Length; i++)
            array[arrayIndex + i] = this[i];
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < Length; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public T[] ToArray()
    {
        var copy = new T[Length];
        CopyTo(copy, 0);
        return copy;
    }

    public static implicit operator Il2CppArrayBase<T>(T[] array) => array == null ? null : new ManagedArray(array);

    public static implicit operator T[](Il2CppArrayBase<T> array) => array?.ToArray();

    // An interop array over a managed array, for T[] converted to the base type.
    private sealed class ManagedArray : Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        public ManagedArray(T[] items) => _items = items;

        public override int Length => _items.Length;

        public override T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}
