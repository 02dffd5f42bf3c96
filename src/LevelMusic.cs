using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Audio.Music;
using Assets.Scripts.Managers;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Per-level background music and the in-game boombox radio. The level's track replaces the one
/// GetMusicTrackToPlay hands out; with a playlist the track turns over when the clip wraps, and
/// playback falls back to the stock music on any failure.
/// </summary>
public static class LevelMusic
{
    /// <summary>
    /// Playback has two modes: a runtime session for decoded track: files, or a pack bundle clip
    /// stepped by _radio. At most one of _runtime and _radio is set after Prepare.
    /// </summary>
    private static MusicTrack _track;
    private static ModLogger _logger;
    private static string _pack;
    private static CustomMusicLibrary _library = new();
    private static RadioPlaylist _radio;
    /// <summary>
    /// Native pointer of the track the radio last started, so it can be compared with what the
    /// controller plays.
    /// </summary>
    private static IntPtr _radioTrack;
    private static bool _playingOurs;
    private static float _lastTime;
    private static RuntimeMusicSession<RuntimeMusicTrack> _runtime;

    /// <summary>Discover the custom tracks on disk.</summary>
    public static void Initialize(ModLogger logger)
    {
        _logger = logger;
        _library = CustomMusicLibrary.Discover(
            System.IO.Path.Combine(ModPaths.UserDataDirectory, "CustomMusic"),
            message => logger.Warning(message));
        logger.Msg($"Music: discovered {_library.Names.Count} custom tracks.");
    }

    /// <summary>Drop the active level track and its reference.</summary>
    public static void Clear()
    {
        ReleasePlayback();
        Reference = null;
    }

    private static MusicTrack _bundleRadioTrack;
    private static bool _runtimeNeedsReload;

    /// <summary>
    /// Resets every field to the no-custom-music state; safe to call repeatedly.
    /// </summary>
    private static void ReleasePlayback()
    {
        _playingOurs = false;
        _runtimeNeedsReload = false;
        _radioTrack = IntPtr.Zero;
        _lastTime = 0;
        var runtime = _runtime;
        _runtime = null;
        // The session owns its tracks and disposes them itself, so _track is only dropped, not
        // destroyed.
        if (runtime != null)
        {
            _track = null;
            runtime.Dispose();
            _logger?.Msg("Music: released runtime session and prefetch.");
        }
        else
        {
            ReleaseBundleTrack(_track);
            _track = null;
        }
        ReleaseBundleTrack(_bundleRadioTrack);
        _bundleRadioTrack = null;
        _pack = null;
        _radio = null;
    }

    private static void ReleaseBundleTrack(MusicTrack track)
    {
        if (track == null)
        {
            return;
        }
        var controller = MusicController.Instance;
        // Stop and detach first when the controller is still playing this track, so it never holds
        // a destroyed object.
        if (controller != null && controller.currentTrack == track)
        {
            controller.musicSource?.Stop();
            if (controller.musicSource != null)
            {
                controller.musicSource.clip = null;
            }
            controller.currentTrack = null;
        }
        // Clears the clip reference so destroying the wrapper leaves the pack's clip intact.
        track.loop = null;
        UnityEngine.Object.Destroy(track);
    }

    /// <summary>The level's stored music reference.</summary>
    public static string Reference { get; private set; }
    internal static bool RuntimeActive => _runtime != null;

    /// <summary>Record the level's music reference and resolve it into a playable track.</summary>
    public static void Prepare(string reference, ModLogger logger)
    {
        // Any earlier level's music is released even when the new reference is null or invalid.
        ReleasePlayback();
        Reference = reference;
        _logger = logger;
        if (reference == null)
        {
            return;
        }
        try
        {
            if (!LevelMusicReference.TryParse(reference, out var parsed))
            {
                logger.Warning($"Music: '{reference}' is not a track:<name> or bundle:<pack>/<clip> id; using the stock music.");
                return;
            }
            if (parsed.IsRuntime)
            {
                RuntimeAudioClip.EnsureSupported();
                var owner = new RuntimeMusicOwner<RuntimeMusicTrack>(
                    (path, cancellationToken) => Mp3Decoder.Decode(path, cancellationToken),
                    (path, audio) => new RuntimeMusicTrack(System.IO.Path.GetFileNameWithoutExtension(path), audio),
                    track => track.Dispose());
                _runtime = new RuntimeMusicSession<RuntimeMusicTrack>(_library, owner);
                _runtime.Select(parsed.Asset, track => _track = track.Track);
                // Select invokes the callback before returning, so _track is set here.
                logger.Msg($"Music: using runtime track '{_track.trackName}' ({_runtime.Current.Clip.length:F3}s).");
                return;
            }
            var clip = PackPrefabs.ResolveClip(parsed.Pack, parsed.Asset);
            if (clip == null)
            {
                logger.Warning($"Music: no clip '{parsed.Asset}' in pack '{parsed.Pack}'; using the stock music.");
                return;
            }
            _pack = parsed.Pack;
            _radio = new RadioPlaylist(PackPrefabs.ClipNames(parsed.Pack));
            // Starts the playlist after the chosen clip so the first skip moves to the following
            // one.
            _radio.StartAfter(clip.name);
            _track = BuildTrack(clip);
            logger.Msg($"Music: using clip '{clip.name}' from pack '{parsed.Pack}' ({clip.length:F0}s).");
        }
        catch (Exception ex)
        {
            ReleasePlayback();
            logger.Warning($"Music: could not prepare '{reference}': {ex.Message}; using the stock music.");
        }
    }

    private static MusicTrack BuildTrack(AudioClip clip)
    {
        var track = ScriptableObject.CreateInstance(Il2CppType.Of<MusicTrack>()).Cast<MusicTrack>();
        // Never saved as an asset: keep it unsaveable and out of the cleanup paths.
        track.hideFlags = HideFlags.HideAndDontSave;
        track.trackName = clip.name;
        track.loop = clip;
        return track;
    }

    /// <summary>Skip to the next playlist clip, for the boombox's use action. False when the clip
    /// could not be resolved; callers check first that there is a playlist.</summary>
    private static bool PlayNext() => PlayStep("next", 0);

    /// <summary>
    /// One transport step: next, previous, or the 1-based clip number. False when the clip
    /// could not be resolved, in which case the current track keeps running.
    /// </summary>
    private static bool PlayStep(string action, int number)
    {
        if (_runtime != null)
        {
            // A runtime step always reports success; its failures surface as exceptions to the
            // caller.
            Action<RuntimeMusicTrack> assign = track =>
            {
                _radioTrack = track.Track.Pointer;
                track.Play();
            };
            switch (action)
            {
                case "prev": _runtime.PlayPrevious(assign); break;
                case "track": _runtime.PlayTrack(number, assign); break;
                default: _runtime.PlayNext(assign); break;
            }
            _track = _runtime.Current.Track;
            _lastTime = 0;
            _logger?.Msg($"Radio: playing runtime '{_track.trackName}'.");
            return true;
        }
        var name = action switch
        {
            "prev" => _radio.Previous(),
            "track" => _radio.Select(number),
            _ => _radio.Next()
        };
        // A null name from the playlist is treated like an unresolvable clip.
        var clip = name == null ? null : PackPrefabs.ResolveClip(_pack, name);
        if (clip == null)
        {
            _logger?.Warning($"Radio: no playable clip '{name}' in pack '{_pack}'.");
            return false;
        }
        var track = BuildTrack(clip);
        _radioTrack = track.Pointer;
            // The new track is released if playback throws, and the previous radio track is freed
            // only after the new one plays, so the controller never points at a destroyed track.
            try { MusicController.Instance.PlayMusicTrack(track); }
            catch { ReleaseBundleTrack(track); throw; }
            ReleaseBundleTrack(_bundleRadioTrack);
            _bundleRadioTrack = track;
        _lastTime = 0;
        _logger?.Msg($"Radio: playing '{clip.name}'.");
        return true;
    }

    private static bool HasPlaylist => (_radio != null || _runtime != null) && CustomLevelState.IsActive;
    private static IReadOnlyList<string> PlaylistNames => _runtime == null ? _radio.Names : _runtime.Names;
    private static int CurrentNumber => _runtime == null ? _radio.CurrentNumber : _runtime.CurrentNumber;

    /// <summary>Perform a music transport command on the active level.</summary>
    public static System.Text.Json.Nodes.JsonObject Transport(MusicArgs args)
    {
        // Play and pause act on the live source whether or not a custom playlist exists.
        if (args.Action is "play" or "pause")
        {
            var source = MusicController.Instance?.musicSource ?? throw new InvalidOperationException("no music source in the scene");
            var wasPlaying = source.isPlaying;
            string message;
            if (args.Action == "pause")
            {
                if (wasPlaying)
                {
                    source.Pause();
                }
                message = MusicTransportReply.Pause(wasPlaying);
            }
            else
            {
                if (!wasPlaying)
                {
                    source.UnPause();
                }
                message = MusicTransportReply.Resume(wasPlaying, source.isPlaying);
            }
            _logger?.Msg($"Music: {message}.");
            return new System.Text.Json.Nodes.JsonObject { ["message"] = message, ["playlist"] = HasPlaylist };
        }
        if (!HasPlaylist)
        {
            return new System.Text.Json.Nodes.JsonObject { ["message"] = "no custom playlist on this stage", ["playlist"] = false };
        }
        var tracks = PlaylistNames;
        string message2;
        switch (args.Action)
        {
            case "list":
                message2 = MusicTransportReply.List(tracks, CurrentNumber);
                break;
            case "now":
                message2 = MusicTransportReply.Now(tracks, CurrentNumber);
                break;
            default:
                // Only the upper bound is checked here; lower bounds are left to the playlist.
                Validate(args, tracks.Count);
                if (!PlayStep(args.Action, args.Track))
                {
                    throw new InvalidOperationException("the chosen track could not be played; see the log");
                }
                message2 = MusicTransportReply.Changed(tracks, CurrentNumber);
                break;
        }
        var names = new System.Text.Json.Nodes.JsonArray();
        foreach (var name in tracks) names.Add(name);
        return new System.Text.Json.Nodes.JsonObject
        {
            ["message"] = message2,
            ["playlist"] = true,
            ["count"] = tracks.Count,
            ["current"] = CurrentNumber,
            ["tracks"] = names,
        };
    }

    /// <summary>Throws for a 1-based track number the playlist does not have.</summary>
    private static void Validate(MusicArgs args, int count)
    {
        // Track numbers are 1-based, so a count of 5 accepts 5 and rejects 6.
        if (args.Action == "track" && args.Track > count)
        {
            throw new ArgumentException(MusicTransportReply.OutOfRange(args.Track, count));
        }
    }

    /// <summary>Per-frame: advance the playlist when the clip wraps, and notice a run that ended.</summary>
    public static void Tick()
    {
        // A run that ended releases the custom track on the next frame.
        if (!CustomLevelState.IsActive)
        {
            if (_track != null || _runtime != null)
            {
                Clear();
            }
            return;
        }
        // The controller's track, compared with the one the radio last started and the level's
        // own, says whether ours plays; when other music takes over from a runtime track, that
        // track is rebuilt before it is handed out again.
        var playing = MusicController.Instance?.currentTrack;
        var ours = playing != null && (playing.Pointer == _radioTrack || (_track != null && playing.Pointer == _track.Pointer));
        if (playing != null && !ours && _playingOurs && _runtime != null) _runtimeNeedsReload = true;
        if (ours && !_playingOurs) _lastTime = 0;
        _playingOurs = ours;
        if ((_radio == null && _runtime == null) || !_playingOurs)
        {
            return;
        }
        try
        {
            var source = MusicController.Instance?.musicSource;
            if (source == null || !source.isPlaying)
            {
                return; // stopped or between clips; nothing to advance
            }
            var time = source.time;
            // LoopWrapped compares the previous and current playback time to spot the clip
            // restarting; _lastTime is reset to 0 on every step so a fresh clip is not read as
            // wrapped.
            var wrapped = RadioPlaylist.LoopWrapped(_lastTime, time);
            _lastTime = time;
            if (wrapped)
            {
                _logger?.Msg("Radio: clip ended, moving to the next.");
                PlayNext();
            }
        }
        catch (Exception ex)
        {
            FallBack(ex);
        }
    }

    private static void FallBack(Exception ex)
    {
        ReleasePlayback();
        _logger?.Warning($"Music: playback failed: {ex.Message}; using the stock music.");
        try
        {
            MusicController.Instance?.PlayStageMusic();
        }
        catch (Exception stock)
        {
            _logger?.Warning($"Music: could not resume stock music: {stock.Message}.");
        }
    }

    /// <summary>The boombox's use action drives the playlist; selecting it shows the tag UI instead.</summary>
    [HarmonyPatch(typeof(InteractableBoombox), "Interact")]
    private static class BoomboxInteractPrefix
    {
        private static bool Prefix(ref bool __result)
        {
            // Without a custom playlist in an active level the stock boombox behaviour runs.
            if ((_radio == null && _runtime == null) || !CustomLevelState.IsActive)
            {
                return true;
            }
            try
            {
                if (!PlayNext())
                {
                    return true; // could not resolve a track; fall back to the vanilla tag
                }
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                // A runtime failure falls back to stock music but still consumes the interaction;
                // a bundle failure lets the stock interaction run.
                if (_runtime != null)
                {
                    FallBack(ex);
                    __result = true;
                    return false;
                }
                _logger?.Warning($"Radio: could not play the next clip: {ex.Message}; using the stock audio.");
                return true;
            }
        }
    }

    /// <summary>Drop the active level track before the stock main menu music starts.</summary>
    [HarmonyPatch(typeof(MusicController), "OnMainMenu")]
    private static class OnMainMenuPrefix
    {
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// The single handout point: every music setter assigns MusicUtility.CurrentTrack, and
    /// PlayMusicTrack falls back to GetMusicTrackToPlay when its argument is null (PlayStageMusic).
    /// </summary>
    [HarmonyPatch(typeof(MusicUtility), "GetMusicTrackToPlay")]
    private static class GetMusicTrackToPlayPrefix
    {
        private static bool Prefix(ref MusicTrack __result)
        {
            if (_track == null || !CustomLevelState.IsActive)
            {
                return true;
            }
            // After other music played, the runtime track is reselected by name before being
            // handed out again.
            if (_runtime != null && _runtimeNeedsReload)
            {
                try
                {
                    var name = _track.trackName;
                    _runtime.Select(name, track => _track = track.Track);
                    _radioTrack = IntPtr.Zero;
                    _runtimeNeedsReload = false;
                    _logger?.Msg($"Music: rebuilt runtime track '{name}' after external playback.");
                }
                catch (Exception ex)
                {
                    ReleasePlayback();
                    _logger?.Warning($"Music: could not rebuild runtime track: {ex.Message}; using the stock music.");
                    return true;
                }
            }
            __result = _track;
            return false;
        }
    }
}

/// <summary>A level music reference that resolves only within one engine-loaded pack binding.</summary>
public readonly record struct LevelMusicReference(string Pack, string Asset)
{
    /// <summary>True for a runtime track reference.</summary>
    public bool IsRuntime => Pack == null;

    /// <summary>Parse a canonical track: or bundle: id without access to engine state.</summary>
    public static bool TryParse(string value, out LevelMusicReference reference)
    {
        reference = default;
        if (value != null && value.StartsWith("track:", StringComparison.Ordinal))
        {
            var asset = value.Substring("track:".Length);
            if (string.IsNullOrWhiteSpace(asset) || asset.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || asset.Any(char.IsControl))
            {
                return false;
            }
            reference = new LevelMusicReference(null, asset);
            return true;
        }
        if (!CatalogId.TryParse(value, out var id, out _) || id.Namespace != CatalogNamespace.Bundle || id.Segments.Count != 2)
        {
            return false;
        }
        reference = new LevelMusicReference(id.Segments[0], id.Segments[1]);
        return true;
    }
}
