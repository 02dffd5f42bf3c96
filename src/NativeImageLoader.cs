using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Decodes PNG or JPEG bytes into a texture through the engine's own ImageConversion internal
/// call, resolved once through IL2CPP.
/// </summary>
public static class NativeImageLoader
{
	private const string LoadImageIcall = "UnityEngine.ImageConversion::LoadImage_Injected";

	/// <summary>
	/// Byte sizes and offsets that must match the native layout the loader passes.
	/// </summary>
	private const int SpanWrapperSize = 16;
	private const int CachedPtrOffset = 16;

	private static LoadImageInjected? _loadImage;

	/// <summary>
	/// Cdecl matches the native function; byte stands in for the native boolean on both the flag
	/// and the result.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate byte LoadImageInjected(nint texture, nint spanWrapper, byte markNonReadable);

	/// <summary>
	/// True when the engine decoded the bytes into the texture; the texture stays readable.
	/// </summary>
	public static bool LoadImage(Texture2D texture, byte[] bytes)
	{
		if (_loadImage == null)
		{
			var pointer = IL2CPP.il2cpp_resolve_icall(LoadImageIcall);
			if (pointer == IntPtr.Zero) throw new MissingMethodException(LoadImageIcall);
			_loadImage = Marshal.GetDelegateForFunctionPointer<LoadImageInjected>(pointer);
		}

		// The wrapper's m_CachedPtr is the engine's native texture object.
		var native = Marshal.ReadIntPtr(texture.Pointer, CachedPtrOffset);
		if (native == IntPtr.Zero) return false;

		// The bytes stay pinned for the call only; the wrapper is {pointer, length}.
		var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
		var wrapper = Marshal.AllocHGlobal(SpanWrapperSize);
		try
		{
			Marshal.WriteIntPtr(wrapper, 0, handle.AddrOfPinnedObject());
			Marshal.WriteInt32(wrapper, IntPtr.Size, bytes.Length);
			return _loadImage(native, wrapper, 0) != 0;
		}
		finally
		{
			Marshal.FreeHGlobal(wrapper);
			handle.Free();
		}
	}
}
