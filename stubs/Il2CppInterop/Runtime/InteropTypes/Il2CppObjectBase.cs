// Stand-in for Il2CppInterop's Il2CppObjectBase: every interop object has a native pointer (here a
// small zeroed unmanaged block). The first object made for a pointer is the canonical one; an
// object made later with the same pointer is a wrapper that copies the canonical object's fields.
// The registry holds canonical objects weakly, as the runtime's GC would; blocks are never freed,
// so a pointer stays valid for the whole process.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    // Bytes in a plain object's block: header words plus m_CachedPtr at +16 and a spare word at +24.
    public const int BlockSize = 32;

    private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Registry = new();
    private static int _pruneAt = 4096;

    private readonly IntPtr _pointer;
    // A wrapper keeps its canonical object alive.
    private Il2CppObjectBase _canonical;

    public Il2CppObjectBase()
    {
        _pointer = AllocatePointer();
        lock (Registry)
            Register(_pointer, this);
    }

    public Il2CppObjectBase(IntPtr pointer)
    {
        _pointer = pointer;
        Il2CppObjectBase canonical;
        lock (Registry)
        {
            canonical = Lookup(pointer);
            if (canonical == null && pointer != IntPtr.Zero)
                Register(pointer, this);
        }
        if (canonical != null && !ReferenceEquals(canonical, this))
        {
            _canonical = canonical;
            CopyFieldsFrom(canonical);
        }
    }

    public IntPtr Pointer => _pointer;

    // True once the pointer has no canonical object any more (see Forget).
    public bool WasCollected
    {
        get
        {
            lock (Registry)
                return Lookup(_pointer) == null;
        }
    }

    public static IntPtr AllocatePointer()
    {
        IntPtr block = Marshal.AllocHGlobal(BlockSize);
        unsafe
        {
            new Span<byte>((void*)block, BlockSize).Clear();
        }
        return block;
    }

    public static Il2CppObjectBase Canonical(IntPtr pointer)
    {
        lock (Registry)
            return Lookup(pointer);
    }

    // Drops the canonical object for a pointer (the native object is gone).
    public static void Forget(IntPtr pointer)
    {
        lock (Registry)
            Registry.Remove(pointer);
    }

    private static Il2CppObjectBase Lookup(IntPtr pointer) =>
        Registry.TryGetValue(pointer, out var entry) && entry.TryGetTarget(out var canonical) ? canonical : null;

    private static void Register(IntPtr pointer, Il2CppObjectBase canonical)
    {
        Registry[pointer] = new WeakReference<Il2CppObjectBase>(canonical);
        if (Registry.Count < _pruneAt)
            return;
        foreach (var dead in Registry.Where(entry => !entry.Value.TryGetTarget(out _)).Select(entry => entry.Key).ToList())
            Registry.Remove(dead);
        _pruneAt = Math.Max(4096, Registry.Count * 2);
    }

    public T TryCast<T>() where T : Il2CppObjectBase
    {
        if (this is T self)
            return self;
        return Canonical(_pointer) as T;
    }

    public T Cast<T>() where T : Il2CppObjectBase =>
        TryCast<T>() ?? throw new InvalidCastException(
            $"Can't cast object of type {(Canonical(_pointer) ?? this).GetType().FullName} to type {typeof(T).FullName}");

    // Copies the instance fields of every class level this object shares with the canonical one.
    private void CopyFieldsFrom(Il2CppObjectBase canonical)
    {
        for (var level = GetType(); level != null && level != typeof(Il2CppObjectBase); level = level.BaseType)
        {
            if (!level.IsInstanceOfType(canonical))
                continue;
            foreach (var field in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(this, field.GetValue(canonical));
            }
        }
    }
}
