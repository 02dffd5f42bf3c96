// Stand-in for Il2CppInterop's Il2CppStructArray<T>: an array of plain values kept in unmanaged
// memory in IL2CPP's array layout (length as a 64-bit word at +24, the elements from +32), so code
// that reads the array through its Pointer sees the same data as the indexer.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public const int LengthOffset = 24;
    public const int DataOffset = 32;

    public Il2CppStructArray() : this(0L) { }

    public Il2CppStructArray(IntPtr pointer) : base(pointer) { }

    public Il2CppStructArray(long size) : base(AllocateBlock(size)) { }

    public Il2CppStructArray(T[] array) : this(array.LongLength) => array.AsSpan().CopyTo(AsSpan());

    public override int Length => (int)*(long*)(Pointer + LengthOffset);

    public override T this[int index]
    {
        get
        {
            CheckIndex(index);
            return ((T*)(Pointer + DataOffset))[index];
        }
        set
        {
            CheckIndex(index);
            ((T*)(Pointer + DataOffset))[index] = value;
        }
    }

    public Span<T> AsSpan() => new((void*)(Pointer + DataOffset), Length);

    public static implicit operator Il2CppStructArray<T>(T[] array) =>
        array == null ? null : new Il2CppStructArray<T>(array);

    private void CheckIndex(int index)
    {
        if ((uint)index >= (uint)Length)
            throw new IndexOutOfRangeException();
    }

    private static IntPtr AllocateBlock(long size)
    {
        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size));
        long bytes = DataOffset + size * sizeof(T);
        IntPtr block = Marshal.AllocHGlobal((IntPtr)bytes);
        new Span<byte>((void*)block, DataOffset).Clear();
        new Span<T>((void*)(block + DataOffset), checked((int)size)).Clear();
        *(long*)(block + LengthOffset) = size;
        return block;
    }
}
