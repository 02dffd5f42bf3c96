/*
 * Drives a runtime-built music track through the game's MusicController and reports each step as a
 * JsonObject. Play lazily creates one shared owner and switches it to a path. The sentinel Tone
 * path produces a generated sine tone, and any other path is decoded as an MP3. It then reports
 * the clip's length, format and round-trip error. Inspect reports the same surroundings without
 * playing anything. ReleaseIfInactive disposes the owner once the controller has moved to another
 * track, and the next Play builds a fresh one.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;

namespace MegabonkLevels;

/// <summary>
/// Proves one runtime clip enters the actual MusicTrack lifecycle path without mutating
/// ScriptableObject assets.
/// </summary>
internal static class MusicNativeProbe
{
    /// <summary>
    /// Sentinel compared by equality in both owner delegates to choose the generated tone over a
    /// file.
    /// </summary>
    private const string Tone = "<native-probe-tone>";
    /// <summary>
    /// Null until the first Play, and set back to null by ReleaseIfInactive.
    /// </summary>
    private static RuntimeMusicOwner<RuntimeMusicTrack>? _owner;

    /// <summary>
    /// Passes the owner a loader, a track factory and a disposer, each keyed on the same path
    /// string.
    /// </summary>
    private static RuntimeMusicOwner<RuntimeMusicTrack> CreateOwner() => new(
        static (path, cancellation) =>
            path == Tone ? CreateTone(cancellation) : Mp3Decoder.Decode(path, cancellation),
        // A real path is a decoded MP3, so its filename is the honest display name; the tone has none.
        static (path, audio) => new RuntimeMusicTrack(
            path == Tone ? "runtime-native-tone" : System.IO.Path.GetFileNameWithoutExtension(path),
            audio
        ),
        static track => track.Dispose()
    );

    /// <summary>The AudioClip internal calls that RuntimeAudioClip builds a clip through.</summary>
    private static readonly string[] ClipCalls = { "CreateUserSound_Injected", "SetData_Injected", "GetData_Injected" };

    internal static JsonObject PlayTone(ModLogger logger) => Play(Tone, logger);

    /// <summary>
    /// What the native path would meet, without playing anything: the platform check, whether
    /// each AudioClip internal call resolves, and the music controller's and probe track's state.
    /// </summary>
    internal static JsonObject Inspect()
    {
        var result = new JsonObject
        {
            ["action"] = "native-info",
            ["platform"] = RuntimeInformation.OSDescription,
            ["pointerSize"] = IntPtr.Size,
        };
        try
        {
            RuntimeAudioClip.EnsureSupported();
            result["supported"] = true;
        }
        catch (PlatformNotSupportedException error)
        {
            result["supported"] = false;
            result["unsupported"] = error.Message;
        }
        try
        {
            var calls = new JsonObject();
            foreach (var name in ClipCalls)
                calls[name] = IL2CPP.il2cpp_resolve_icall("UnityEngine.AudioClip::" + name) != IntPtr.Zero;
            result["icalls"] = calls;
            var music = MusicController.Instance;
            var source = music?.musicSource;
            var current = _owner?.Current;
            result["controller"] = music != null;
            result["source"] = source != null;
            result["sourceIsPlaying"] = source != null && source.isPlaying;
            result["sourceClip"] = source != null ? source.clip?.name : null;
            result["currentTrack"] = music != null ? music.currentTrack?.trackName : null;
            result["probeTrack"] = current?.Track?.trackName;
            // True only when the controller and a probe track both exist and the controller's
            // current track is the probe's track.
            result["probeTrackActive"] = current != null && music != null && music.currentTrack == current.Track;
        }
        catch (Exception error)
        {
            result["error"] = error.Message;
        }
        return result;
    }

    /// <summary>Plays an MP3 file through the runtime music path.</summary>
    internal static JsonObject PlayFile(string path, ModLogger logger) => Play(path, logger);

    private static PcmAudio CreateTone(CancellationToken cancellation)
    {
        // 88,200 frames is two seconds of mono audio at 44,100 Hz, and 441 frames is a 10 ms fade.
        const int frames = 44_100 * 2;
        const int fade = 441;
        int position = 0;
        return PcmAudio.Read(
            1,
            44_100,
            (buffer, count) =>
            {
                // Clamps each read to the frames still owed, so once all 88,200 have been
                // produced, further reads return 0.
                int length = Math.Min(count, frames - position);
                for (int i = 0; i < length; i++)
                {
                    int frame = position + i;
                    // Ramps up over the first 441 frames and down over the last 441: frame 0 gives
                    // 0, frame 220 about 0.5, frame 441 onward 1, and frame 88,199 gives 0 again.
                    double envelope = Math.Min(
                        1.0,
                        Math.Min(frame, frames - 1 - frame) / (double)fade
                    );
                    // A 440 Hz sine scaled to at most 0.12 amplitude, then shaped by the envelope.
                    buffer[i] = (float)(
                        0.12
                        * envelope
                        * Math.Sin(2.0 * Math.PI * 440.0 * frame / 44_100.0)
                    );
                }
                // The lambda captures position, so it carries over between successive buffer
                // requests.
                position += length;
                return length;
            },
            cancellation,
            PcmAudio.MaxSamples
        );
    }

    private static JsonObject Play(string path, ModLogger logger)
    {
        try
        {
            RuntimeAudioClip.EnsureSupported();
            var music = MusicController.Instance;
            // Both the controller and its music source must exist; otherwise the error is returned
            // in the JSON result below.
            if (music?.musicSource == null)
                throw new InvalidOperationException(
                    "start a run before the native clip probe"
                );
            // Reuses the existing owner so that successive plays switch within one owner.
            _owner ??= CreateOwner();
            _owner.Switch(path, static track => track.Play());
            RuntimeMusicTrack current = _owner.Current!;
            logger.Msg(
                $"MusicNativeProbe: playing normal MusicTrack,"
                    + $" {current.Clip.length:F3}s; PCM roundtrip error"
                    + $" {current.RoundtripMaxError}."
            );
            return new JsonObject
            {
                ["action"] = "native-play",
                ["length"] = current.Clip.length,
                ["sampleRate"] = current.SampleRate,
                ["channels"] = current.Channels,
                ["frames"] = current.Frames,
                ["roundtripMaxError"] = current.RoundtripMaxError,
                ["sourceIsPlaying"] = music.musicSource.isPlaying,
                ["sourceClip"] = music.musicSource.clip?.name,
            };
        }
        catch (Exception error)
        {
            logger.Warning(
                $"MusicNativeProbe: {error.GetType().Name}: {error.Message}"
            );
            // Keeps the same action key as a successful play, so callers can read either shape.
            return new JsonObject { ["action"] = "native-play", ["error"] = error.Message };
        }
    }

    /// <summary>Releases this probe's track once it is no longer the active MusicController track.</summary>
    internal static void ReleaseIfInactive()
    {
        var track = _owner?.Current;
        var music = MusicController.Instance;
        // Leaves the owner alone when it has no track or the controller is still on it; a missing
        // controller counts as inactive, so the owner is released.
        if (track == null
            || (music != null && music.currentTrack == track.Track))
            return;
        _owner!.Dispose();
        _owner = null;
    }
}
