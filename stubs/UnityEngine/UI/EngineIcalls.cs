// Stand-in for the engine's native internal calls that the plugin resolves through
// IL2CPP.il2cpp_resolve_icall: ImageConversion::LoadImage_Injected and AudioClip's
// CreateUserSound_Injected, SetData_Injected and GetData_Injected. Each takes the engine object's
// native handle (the m_CachedPtr value at Pointer + 16) and finds the object by it.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace UnityEngine;

public static unsafe class EngineIcalls
{
    private static bool s_registered;

    // A span wrapper as the engine passes it: {begin, length in elements}.
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSpan
    {
        public IntPtr Begin;
        public int Length;
    }

    public static void Register()
    {
        if (s_registered) return;
        s_registered = true;
        IL2CPP.RegisterIcall("UnityEngine.ImageConversion::LoadImage_Injected",
            (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, byte, byte>)&LoadImage);
        IL2CPP.RegisterIcall("UnityEngine.AudioClip::CreateUserSound_Injected",
            (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, NativeSpan*, int, int, int, byte, void>)&CreateUserSound);
        IL2CPP.RegisterIcall("UnityEngine.AudioClip::SetData_Injected",
            (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, NativeSpan*, int, byte>)&SetData);
        IL2CPP.RegisterIcall("UnityEngine.AudioClip::GetData_Injected",
            (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, NativeSpan*, int, byte>)&GetData);
    }

    // The live engine object whose native handle is the given one.
    internal static T FindByHandle<T>(IntPtr handle) where T : Object
    {
        if (handle == IntPtr.Zero) return null;
        foreach (var o in Object.Live)
            if (o is T t && o.IsAlive && o.Pointer != IntPtr.Zero && Marshal.ReadIntPtr(o.Pointer + 16) == handle) return t;
        return null;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte LoadImage(IntPtr texture, IntPtr spanWrapper, byte markNonReadable)
    {
        try
        {
            var tex = FindByHandle<Texture2D>(texture);
            if (tex == null || spanWrapper == IntPtr.Zero) return 0;
            var span = *(NativeSpan*)spanWrapper;
            if (span.Begin == IntPtr.Zero || span.Length <= 0) return 0;
            var bytes = new ReadOnlySpan<byte>((void*)span.Begin, span.Length);
            return ImageConversion.LoadImage(tex, bytes, markNonReadable != 0) ? (byte)1 : (byte)0;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void CreateUserSound(IntPtr clip, NativeSpan* name, int frames, int channels, int frequency, byte stream)
    {
        try
        {
            var target = FindByHandle<AudioClip>(clip);
            if (target == null || frames <= 0 || channels <= 0 || frequency <= 0) return;
            if (name != null && name->Begin != IntPtr.Zero)
                target.name = new string((char*)name->Begin, 0, name->Length);
            // The stream byte is ignored, so the clip is set up to hold its samples in memory
            // whatever the caller asks.
            target.Setup(frames, channels, frequency);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte SetData(IntPtr clip, NativeSpan* data, int offsetFrames)
    {
        var target = FindByHandle<AudioClip>(clip);
        if (target == null || data == null || data->Begin == IntPtr.Zero) return 0;
        return target.Write(new ReadOnlySpan<float>((void*)data->Begin, data->Length), offsetFrames) ? (byte)1 : (byte)0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static byte GetData(IntPtr clip, NativeSpan* data, int offsetFrames)
    {
        var target = FindByHandle<AudioClip>(clip);
        if (target == null || data == null || data->Begin == IntPtr.Zero) return 0;
        return target.Read(new Span<float>((void*)data->Begin, data->Length), offsetFrames) ? (byte)1 : (byte)0;
    }
}
