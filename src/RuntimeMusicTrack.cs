/*
 * Builds one playable music track: an AudioClip made from decoded PCM, plus a MusicTrack instance
 * whose loop clip is that AudioClip, both hidden and kept from being saved. Play hands the track
 * to the scene's MusicController. Dispose first detaches the clip and track from that controller
 * where they are in use, then destroys both.
 */
namespace MegabonkLevels;

using Assets.Scripts.Audio.Music;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime;

/// <summary>Wraps one runtime AudioClip in the concrete ScriptableObject that MusicController.PlayMusicTrack accepts.</summary>
internal sealed class RuntimeMusicTrack : IDisposable
{
    internal AudioClip? Clip { get; private set; }
    internal MusicTrack? Track { get; private set; }
    internal int Channels { get; }
    internal int SampleRate { get; }
    internal int Frames { get; }
    internal float RoundtripMaxError { get; }

    internal RuntimeMusicTrack(string name, PcmAudio audio)
    {
        Channels = audio.Channels;
        SampleRate = audio.SampleRate;
        Frames = audio.Frames;
        Clip = RuntimeAudioClip.Create(name, audio, out var roundtripMaxError);
        RoundtripMaxError = roundtripMaxError;
        try
        {
            // If anything fails after the clip is created, Dispose destroys the clip, so no
            // half-built pair is left behind.
            Track = ScriptableObject.CreateInstance(Il2CppType.Of<MusicTrack>()).Cast<MusicTrack>();
            Track.hideFlags = HideFlags.HideAndDontSave;
            Track.trackName = name;
            Track.loop = Clip;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Play()
    {
        if (Track == null)
        {
            throw new ObjectDisposedException(nameof(RuntimeMusicTrack));
        }
        var controller = MusicController.Instance;
        if (controller?.musicSource == null)
        {
            throw new InvalidOperationException("No MusicController music source in the scene.");
        }
        controller.PlayMusicTrack(Track);
    }

    public void Dispose()
    {
        var controller = MusicController.Instance;
        var source = controller?.musicSource;
        // The source is stopped and its clip cleared before destruction, so the controller is not
        // left holding a destroyed clip.
        if (Clip != null && source != null && source.clip == Clip)
        {
            source.Stop();
            source.clip = null;
        }
        if (Track != null && controller != null && controller.currentTrack == Track)
        {
            controller.currentTrack = null;
        }
        if (Track != null)
        {
            // The loop reference is cleared before the track is destroyed. Setting Track and Clip
            // to null makes a second Dispose do nothing and makes Play throw
            // ObjectDisposedException.
            Track.loop = null;
            UnityEngine.Object.Destroy(Track);
            Track = null;
        }
        if (Clip != null)
        {
            UnityEngine.Object.Destroy(Clip);
            Clip = null;
        }
    }
}
