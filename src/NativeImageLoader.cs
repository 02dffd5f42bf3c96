using System.Runtime.InteropServices;

namespace MegabonkLevels;

public static class NativeImageLoader
{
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
}
