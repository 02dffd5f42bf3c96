/*
 * Builds an AudioClip from decoded PCM by calling Unity's internal native functions directly. A
 * clip object is constructed and sized by CreateUserSound, then filled block by block with
 * SetData, and each block is read back with GetData and compared. Every native call gets its data
 * through a temporarily pinned managed array, described by a pointer and a length. If any step
 * throws, the partly built clip is destroyed before the exception is rethrown.
 */
namespace MegabonkLevels;

using UnityEngine;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

/// <summary>Creates the concrete, Unity-owned AudioClip that MusicTrack expects.</summary>
internal static class RuntimeAudioClip
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CreateSound(IntPtr clip, ref NativeSpan name, int frames, int channels, int rate, byte stream);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte TransferData(IntPtr clip, ref NativeSpan data, int offset);
    private delegate void PinnedAction(ref NativeSpan span);
    /// <summary>
    /// This pointer-and-count pair is passed by reference to the native calls; Length counts
    /// elements (chars for the name, floats for samples), not bytes.
    /// </summary>
    private struct NativeSpan { public IntPtr Begin; public int Length; }

    internal static AudioClip Create(string name, PcmAudio audio, out float roundtripMaxError)
    {
        EnsureSupported();
        AudioClip? clip = null;
        try
        {
        var create = Resolve<CreateSound>("CreateUserSound_Injected");
        var write = Resolve<TransferData>("SetData_Injected");
        var read = Resolve<TransferData>("GetData_Injected");
        clip = AudioClip.Construct_Internal();
        // Every resolved native function takes this pointer as its first argument, so a clip
        // without one cannot be filled.
        var native = clip?.m_CachedPtr ?? IntPtr.Zero;
        if (native == IntPtr.Zero)
        {
            throw new InvalidOperationException("Clip construction returned no native object.");
        }

        var nameData = name.ToCharArray();
        WithPinned(nameData, nameData.Length, (ref NativeSpan span) => create(native, ref span, audio.Frames, audio.Channels, audio.SampleRate, stream: 0));
        roundtripMaxError = 0;
        var offset = 0;
        var readback = new float[PcmAudio.BlockSamples];
        // The offset counts frames, not samples: an illustrative 4096-sample stereo block moves it
        // forward by 2048.
        foreach (var block in audio.Blocks)
        {
            WithPinned(block, block.Length, (ref NativeSpan span) =>
            {
                if (write(native, ref span, offset) == 0)
                {
                    throw new InvalidOperationException("Native SetData returned false.");
                }
            });
            // The readback buffer is reused across blocks and pinned with the current block's
            // length, so a shorter final block compares only its own samples.
            WithPinned(readback, block.Length, (ref NativeSpan span) =>
            {
                if (read(native, ref span, offset) == 0)
                {
                    throw new InvalidOperationException("Native GetData returned false.");
                }
            });
            for (var i = 0; i < block.Length; i++)
            {
                var error = Math.Abs(readback[i] - block[i]);
                // A non-finite readback or a difference above 1e-4 stops creation; otherwise the
                // largest difference seen is reported through roundtripMaxError.
                if (!float.IsFinite(readback[i]) || error > 1e-4f)
                {
                    throw new InvalidOperationException($"PCM roundtrip mismatch at frame {offset}: {error}.");
                }
                roundtripMaxError = Math.Max(roundtripMaxError, error);
            }
            offset += block.Length / audio.Channels;
        }
        // HideAndDontSave hides the clip and keeps Unity's unused-asset cleanup from unloading it,
        // so it lives until it is destroyed explicitly.
        clip!.hideFlags = HideFlags.HideAndDontSave;
        return clip;
        }
        catch
        {
            if (clip != null)
            {
                UnityEngine.Object.Destroy(clip);
            }

            throw;
        }
    }

    internal static void EnsureSupported()
    {
        // Only 64-bit Windows passes this check; on any other platform, Create fails before any
        // native function is resolved.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException("Native clip ABI is verified only on the Win64 player; inspect the native platform first.");
        }
    }

    private static void WithPinned(Array data, int length, PinnedAction action)
    {
        // Pinning stops the garbage collector from moving the array while native code holds its
        // address, and the handle is freed even if the action throws.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var span = new NativeSpan { Begin = handle.AddrOfPinnedObject(), Length = length };
            action(ref span);
        }
        finally
        {
            handle.Free();
        }
    }

    private static T Resolve<T>(string name) where T : Delegate
    {
        // Internal calls are looked up by their full "UnityEngine.AudioClip::" name, and one that
        // cannot be resolved becomes a MissingMethodException.
        var pointer = IL2CPP.il2cpp_resolve_icall("UnityEngine.AudioClip::" + name);
        return pointer == IntPtr.Zero ? throw new MissingMethodException(name) : Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }
}
