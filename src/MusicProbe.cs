/*
 * Decodes mp3 files and loops them, or reports on and controls the game's stock music, in response
 * to text actions from Run. A full decode with NLayer is kept in memory and streamed by an
 * injected OnAudioFilterRead component on the stock music source, while native playback is handed
 * to MusicNativeProbe. Static fields are shared between the main thread, where Run and its helpers
 * load _pcm and set _playing, and the audio thread, where Fill reads them and advances _frame,
 * _fillCalls, _fillTicks and _peak. Play must decode and Attach before _playing is set, and Detach
 * stops playback, drops held controls and destroys the component. A Harmony postfix reapplies held
 * pitch and cutoff after each MusicController.Update.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using NLayer;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Decides whether real decoded PCM can replace the stage music.
///
/// <para>
/// Two candidate paths exist and stock music files are <c>.mp3</c>:
/// </para>
/// <list type="bullet">
/// <item><description>Unity's native decoder, reached through <c>native-play</c>.</description></item>
/// <item><description>A managed decoder handing PCM to the playing
/// <c>AudioSource</c> via <c>OnAudioFilterRead</c>.</description></item>
/// </list>
///
/// <para>
/// <c>decode</c> and <c>play</c> report whether a managed decoder plus
/// <c>OnAudioFilterRead</c> work under MegabonkLevels; the remaining actions
/// control and report on the stock music source.
/// </para>
/// </summary>
public static class MusicProbe
{
	/// <summary>
	/// Reused by every decode pass for each ReadSamples chunk; it holds interleaved samples across
	/// all channels, so 8192 floats is 4096 stereo frames.
	/// </summary>
	private static readonly float[] ReadBuffer = new float[8192];

	/// <summary>
	/// Interleaved decoded samples with length _frames * _sourceChannels, or null after a native
	/// load, which keeps FillSpan silent.
	/// </summary>
	private static float[] _pcm;
	private static int _sourceChannels = 2;
	private static int _sourceRate;
	private static long _frames;
	/// <summary>
	/// Running frame counter, only accessed through Interlocked because the audio thread advances
	/// it. FillSpan wraps it with a modulo, so the track loops.
	/// </summary>
	private static long _frame;
	private static long _fillCalls;
	/// <summary>
	/// Sum of Stopwatch ticks spent inside FillSpan, divided by _fillCalls in
	/// FillMicrosecondsPerCall.
	/// </summary>
	private static long _fillTicks;
	/// <summary>
	/// Volatile because the main thread writes it and the audio thread polls it each callback.
	/// </summary>
	private static volatile bool _playing;
	private static string _loaded;
	private static string _error;
	private static int _decodeMs;
	private static float _peak;

	private static bool _structRegistered;
	private static bool _managedRegistered;
	private static bool _attached;
	/// <summary>
	/// Set on every Run call from the variant, but only read when Attach adds a new component.
	/// </summary>
	private static bool _useStructArray = true;
	private static MonoBehaviour _filter;
	/// <summary>
	/// A non-null value here is forced onto the source after every MusicController.Update,
	/// overriding what the game set that frame.
	/// </summary>
	private static float? _heldPitch;
	private static float? _heldCutoff;

	/// <summary>
	/// Reapplies held filter controls after the game updates the music source.
	/// </summary>
	[HarmonyPatch(typeof(MusicController), "Update")]
	private static class HeldControlsPatch
	{
		/// <summary>
		/// ReleaseIfInactive runs first on each Update, before the held values are reapplied.
		/// </summary>
		private static void Postfix(MusicController __instance)
		{
			MusicNativeProbe.ReleaseIfInactive();
			if (_heldPitch.HasValue && __instance.musicSource != null)
			{
				__instance.musicSource.pitch = _heldPitch.Value;
			}

			if (_heldCutoff.HasValue && __instance.lowpassFilter != null)
			{
				__instance.lowpassFilter.cutoffFrequency = _heldCutoff.Value;
			}
		}
	}

	public static JsonObject Run(
		string action,
		string path,
		string variant,
		float? value,
		ModLogger logger)
	{
		// Any variant other than "managed", including null, picks the Il2CppStructArray component.
		_useStructArray = variant != "managed";

		switch (action)
		{
			case "decode":
				return Decode(path, logger);

			case "native-info":
				return MusicNativeProbe.Inspect();

			case "native-tone":
				// The managed filter is destroyed and the held pitch and cutoff are cleared before
				// the native path takes over the source.
				Detach(logger);
				return MusicNativeProbe.PlayTone(logger);

			case "native-play":
				Detach(logger);
				return Play(path, logger, native: true);

			case "play":
				return Play(path, logger);

			case "stop":
				// Only the flag is cleared; the component stays attached, and FillSpan returns
				// without writing, so the engine's own buffer passes through.
				_playing = false;
				logger.Msg("MusicProbe: playback stopped, the stock clip plays again.");
				return Status();

			case "restart":
				return Restart(path, logger);

			case "duck":
				return SetDuck(logger, value);

			case "unduck":
				return SetDuck(logger, 1f);

			case "pause":
				return SetSourcePaused(true, logger);

			case "unpause":
				return SetSourcePaused(false, logger);

			case "pitch":
				return SetSourcePitch(value, logger);

			case "lowpass":
				return SetLowpass(value, logger);

			case "radio-next":
				var radio = UnityEngine.Object.FindObjectOfType<InteractableBoombox>();
				if (radio == null)
				{
					return Fail("no boombox in the scene");
				}

				radio.Interact();
				return Status();

			case "seek":
				var music = MusicController.Instance?.musicSource;
				// The position must be finite and within [0, clip length). For a 180 s clip, 179.9
				// is accepted and 180 is rejected.
				if (music?.clip == null || value is not { } position || !float.IsFinite(position) || position < 0f || position >= music.clip.length)
				{
					return Fail("seek needs a value in seconds within the current clip");
				}

				music.time = position;
				return Status();

			case "menu-music":
				MusicController.Instance.OnMainMenu();
				return Status();

			case "stage-music":
				MusicController.Instance.PlayStageMusic();
				return Status();

			case "mute":
				return SetStockMuted(true, logger);

			case "unmute":
				return SetStockMuted(false, logger);

			case "clip-null":
				return ClearStockClip(logger);

			case "detach":
				return Detach(logger);

			default:
				return Status();
		}
	}

	/// <summary>
	/// Decodes the whole file only to measure it; playback state is left untouched. The sample
	/// count is interleaved, so a 10 s stereo file at 44100 Hz reports 882000.
	/// </summary>
	private static JsonObject Decode(string path, ModLogger logger)
	{
		var resolved = Resolve(path);
		if (resolved is null)
		{
			return Fail($"no readable mp3 at '{path}'");
		}

		var stopwatch = Stopwatch.StartNew();
		try
		{
			// The using declaration disposes the decoder on both the success and the exception
			// path.
			using var mpeg = new MpegFile(resolved);
			long samples = 0;
			float peak = 0;

			while (true)
			{
				var read = mpeg.ReadSamples(ReadBuffer, 0, ReadBuffer.Length);
				if (read <= 0)
				{
					break;
				}

				for (var i = 0; i < read; i++)
				{
					var magnitude = Math.Abs(ReadBuffer[i]);
					if (magnitude > peak)
					{
						peak = magnitude;
					}
				}

				samples += read;
			}

			stopwatch.Stop();
			logger.Msg(
				$"MusicProbe: decoded '{Path.GetFileName(resolved)}': " +
				$"{mpeg.SampleRate} Hz, {mpeg.Channels} ch, {samples} samples, " +
				$"{mpeg.Duration.TotalSeconds:F1}s in {stopwatch.ElapsedMilliseconds} ms, peak {peak:F3}.");

			return new JsonObject
			{
				["action"] = "decode",
				["file"] = Path.GetFileName(resolved),
				["sampleRate"] = mpeg.SampleRate,
				["channels"] = mpeg.Channels,
				["samples"] = samples,
				["durationSec"] = Math.Round(mpeg.Duration.TotalSeconds, 2),
				["decodeMs"] = (int)stopwatch.ElapsedMilliseconds,
				["peak"] = Math.Round(peak, 4)
			};
		}
		catch (Exception ex)
		{
			logger.Warning($"MusicProbe: decode of '{resolved}' failed: {ex.GetType().Name}: {ex.Message}");
			return Fail($"decode failed: {ex.GetType().Name}: {ex.Message}");
		}
	}

	private static JsonObject Play(string path, ModLogger logger, bool native = false)
	{
		// A null path replays the last loaded file, but the failure message still shows the null
		// argument.
		var resolved = Resolve(path ?? _loaded);
		if (resolved is null)
		{
			return Fail($"no readable mp3 at '{path}'");
		}

		if (native)
		{
			var nativeStopwatch = Stopwatch.StartNew();
			var nativeResult = MusicNativeProbe.PlayFile(resolved, logger);
			// A null "error" in the native reply means success. Only then is the format copied,
			// and _pcm is cleared so the managed filter stays silent.
			_error = nativeResult["error"]?.GetValue<string>();
			if (_error is null)
			{
				_loaded = resolved;
				_pcm = null;
				_sourceChannels = nativeResult["channels"].GetValue<int>();
				_sourceRate = nativeResult["sampleRate"].GetValue<int>();
				_frames = nativeResult["frames"].GetValue<int>();
				_decodeMs = (int)nativeStopwatch.ElapsedMilliseconds;
			}

			return nativeResult;
		}

		var stopwatch = Stopwatch.StartNew();
		float[] pcm;
		int channels;
		int rate;

		try
		{
			using var mpeg = new MpegFile(resolved);
			channels = mpeg.Channels;
			rate = mpeg.SampleRate;
			// Samples stay interleaved in file order, matching the layout FillSpan indexes into.
			var buffer = new List<float>();

			while (true)
			{
				var read = mpeg.ReadSamples(ReadBuffer, 0, ReadBuffer.Length);
				if (read <= 0)
				{
					break;
				}

				for (var i = 0; i < read; i++)
				{
					buffer.Add(ReadBuffer[i]);
				}
			}

			pcm = buffer.ToArray();
		}
		catch (Exception ex)
		{
			_error = $"decode failed: {ex.GetType().Name}: {ex.Message}";
			logger.Warning($"MusicProbe: {_error} for '{resolved}'");
			return Fail(_error);
		}

		stopwatch.Stop();
		// Rejects a partial frame; for example, 1001 samples for 2 channels fail here before any
		// shared state changes, so the previous track stays loaded.
		if (channels <= 0 || pcm.Length % channels != 0)
		{
			return Fail($"decoder produced {pcm.Length} samples for {channels} channel(s)");
		}

		// The new track is published before Attach. If Attach fails, _pcm is replaced, but
		// _playing and the counters keep their old values.
		_pcm = pcm;
		_sourceChannels = channels;
		_sourceRate = rate;
		_frames = pcm.Length / channels;
		_decodeMs = (int)stopwatch.ElapsedMilliseconds;
		_loaded = resolved;
		_error = null;

		if (!Attach(logger))
		{
			return Fail("no MusicController music source in the scene to attach to");
		}

		// Counters are reset before _playing is set last, so the audio thread starts at frame 0
		// with fresh statistics.
		_frame = 0;
		_fillCalls = 0;
		_fillTicks = 0;
		_peak = 0f;
		_playing = true;

		logger.Msg(
			$"MusicProbe: playing '{Path.GetFileName(resolved)}' through OnAudioFilterRead " +
			$"({rate} Hz, {channels} ch, {_frames} frames, decoded in {_decodeMs} ms).");
		return Status();
	}

	/// <summary>
	/// "unduck" passes 1, and "duck" without a value falls back to 0.2.
	/// </summary>
	private static JsonObject SetDuck(ModLogger logger, float? value = null)
	{
		var controller = MusicController.Instance;
		if (controller == null)
		{
			return Fail("no MusicController in the scene");
		}

		try
		{
			// 0.2 ducks down, 1.0 restores. Setting both the target and the
			// current value avoids waiting for the controller's slow lerp.
			controller.desiredVolumeMultiplier = value ?? 0.2f;
			controller.volumeMultiplier = value ?? 0.2f;
		}
		catch (Exception ex)
		{
			return Fail($"duck threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg($"MusicProbe: music duck set to {value ?? 0.2f}.");
		return Status();
	}

	private static JsonObject SetSourcePaused(bool paused, ModLogger logger)
	{
		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		// Pause keeps the clip's timeline in place, so resuming later does not
		// lose the place.
		try
		{
			if (paused)
			{
				source.Pause();
			}
			else
			{
				source.UnPause();
			}
		}
		catch (Exception ex)
		{
			return Fail($"{(paused ? "Pause" : "UnPause")} threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg($"MusicProbe: music source {(paused ? "paused" : "unpaused")}.");
		return Status();
	}

	/// <summary>
	/// An optional new path is decoded and attached through Play first; a failure there returns
	/// Play's error unchanged.
	/// </summary>
	private static JsonObject Restart(string path, ModLogger logger)
	{
		if (path is not null)
		{
			var played = Play(path, logger);
			if (played["error"] is not null)
			{
				return played;
			}
		}

		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		// Returns at once when Play or an earlier call already attached a live component.
		if (!Attach(logger))
		{
			return Fail("no MusicController music source in the scene to attach to");
		}

		try
		{
			// Stop followed by Play restarts the stock clip from its start, alongside the reset of
			// the managed frame counter below.
			source.Stop();
			source.Play();
		}
		catch (Exception ex)
		{
			logger.Warning($"MusicProbe: restarting the music source threw: {ex.Message}");
			return Fail($"restart threw: {ex.GetType().Name}: {ex.Message}");
		}

		_frame = 0;
		_fillCalls = 0;
		_fillTicks = 0;
		_peak = 0f;
		_playing = true;
		logger.Msg("MusicProbe: music source restarted with the filter attached.");
		return Status();
	}

	private static JsonObject SetStockMuted(bool muted, ModLogger logger)
	{
		// Mute silences the stock source while keeping its clip and timeline
		// intact.
		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		try
		{
			source.mute = muted;
		}
		catch (Exception ex)
		{
			return Fail($"mute threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg($"MusicProbe: stock music source mute set to {muted}.");
		return Status();
	}

	private static JsonObject ClearStockClip(ModLogger logger)
	{
		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		try
		{
			// Clearing the clip also makes seek fail until a clip is assigned again.
			source.clip = null;
		}
		catch (Exception ex)
		{
			return Fail($"clearing the clip threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg("MusicProbe: stock music clip cleared.");
		return Status();
	}

	private static JsonObject SetSourcePitch(float? pitch, ModLogger logger)
	{
		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		// A missing value applies pitch 1 and clears the hold, so the postfix stops overriding the
		// game.
		var requested = pitch ?? 1f;
		try
		{
			_heldPitch = pitch;
			source.pitch = requested;
		}
		catch (Exception ex)
		{
			return Fail($"setting pitch threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg($"MusicProbe: music source pitch set to {requested}.");
		return Status();
	}

	private static JsonObject SetLowpass(float? cutoff, ModLogger logger)
	{
		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			return Fail("no MusicController music source in the scene");
		}

		AudioLowPassFilter filter;
		try
		{
			filter = source.gameObject.GetComponent<AudioLowPassFilter>();
		}
		catch (Exception ex)
		{
			return Fail($"looking up the lowpass filter threw: {ex.GetType().Name}: {ex.Message}");
		}

		if (filter == null)
		{
			return Fail("the music source object has no AudioLowPassFilter");
		}

		// A missing value applies a 22000 Hz cutoff and clears the hold, mirroring the reset in
		// SetSourcePitch.
		var requested = cutoff ?? 22000f;
		try
		{
			_heldCutoff = cutoff;
			filter.cutoffFrequency = requested;
		}
		catch (Exception ex)
		{
			return Fail($"setting cutoffFrequency threw: {ex.GetType().Name}: {ex.Message}");
		}

		logger.Msg($"MusicProbe: music lowpass cutoff set to {requested} Hz.");
		return Status();
	}

	/// <summary>
	/// Unity's null check on _filter also treats a destroyed component as absent, so a fresh
	/// component is added in that case.
	/// </summary>
	private static bool Attach(ModLogger logger)
	{
		if (_attached && _filter != null)
		{
			return true;
		}

		var source = MusicController.Instance?.musicSource;
		if (source == null)
		{
			logger.Warning("MusicProbe: MusicController has no music source; start a run first.");
			return false;
		}

		// Register the chosen variant once per process; both share the callback.
		var alreadyRegistered = _useStructArray ? _structRegistered : _managedRegistered;
		// Each variant has its own flag, so switching variants registers the other type once
		// without registering either twice.
		if (!alreadyRegistered)
		{
			if (_useStructArray)
			{
				ClassInjector.RegisterTypeInIl2Cpp<MusicFilterStruct>();
				_structRegistered = true;
			}
			else
			{
				ClassInjector.RegisterTypeInIl2Cpp<MusicFilter>();
				_managedRegistered = true;
			}

			logger.Msg($"MusicProbe: registered {(_useStructArray ? "MusicFilterStruct (Il2CppStructArray<float>)" : "MusicFilter (float[])")} with Il2CppInterop.");
		}

		// The variant is fixed when the component is added; changing it later has no effect until
		// Detach runs.
		_filter = _useStructArray
			? source.gameObject.AddComponent<MusicFilterStruct>()
			: source.gameObject.AddComponent<MusicFilter>();
		_attached = _filter != null;
		if (!_attached)
		{
			logger.Warning("MusicProbe: AddComponent<MusicFilter> returned null.");
		}

		return _attached;
	}

	/// <summary>
	/// This is safe to call when nothing is attached; it still clears the playing flag and the held
	/// pitch and cutoff.
	/// </summary>
	private static JsonObject Detach(ModLogger logger)
	{
		_playing = false;
		_heldPitch = null;
		_heldCutoff = null;
		if (_filter != null)
		{
			try
			{
				UnityEngine.Object.Destroy(_filter);
			}
			catch (Exception ex)
			{
				logger.Warning($"MusicProbe: detaching the filter threw: {ex.Message}");
			}

			_filter = null;
		}

		_attached = false;
		logger.Msg("MusicProbe: filter detached.");
		return Status();
	}

	/// <summary>
	/// Runtime values that cannot be judged from the bridge reply alone: whether
	/// the managed player is actually running, how many callbacks it has
	/// absorbed, and the state of the stock music it is riding on.
	/// </summary>
	private static JsonObject Status() => 
		AddSourceDiagnostics(new JsonObject
		{
			["action"] = "status",
			["playing"] = _playing,
			["attached"] = _attached,
			["file"] = _loaded is null ? null : Path.GetFileName(_loaded),
			["sampleRate"] = _sourceRate,
			["channels"] = _sourceChannels,
			["frames"] = _frames,
			["frame"] = Interlocked.Read(ref _frame),
			["fillCalls"] = Interlocked.Read(ref _fillCalls),
			["fillMicrosecondsPerCall"] = FillMicrosecondsPerCall(),
			["peak"] = Math.Round(_peak, 4),
			["decodeMs"] = _decodeMs,
			["error"] = _error,
			["levelMusicReference"] = LevelMusic.Reference,
			["runtimeSession"] = LevelMusic.RuntimeActive
		});

	/// <summary>
	/// Any exception becomes "probeWarning", and the fields already written before the throw are
	/// kept.
	/// </summary>
	private static JsonObject AddSourceDiagnostics(JsonObject result)
	{
		try
		{
		var controller = MusicController.Instance;
		var source = controller?.musicSource;
		if (source != null)
		{
			result["sourceVolume"] = Math.Round(source.volume, 3);
			result["sourceIsPlaying"] = source.isPlaying;
			result["sourcePitch"] = Math.Round(source.pitch, 3);
			result["heldPitch"] = _heldPitch;
			result["heldCutoff"] = _heldCutoff;
			result["sourceTime"] = Math.Round(source.time, 2);
			result["sourceMute"] = source.mute;
			result["sourceClip"] = source.clip?.name;
			result["volumeMultiplier"] = Math.Round(controller.volumeMultiplier, 3);
			result["desiredVolumeMultiplier"] = Math.Round(controller.desiredVolumeMultiplier, 3);
			result["stockTrack"] = controller.currentTrack?.trackName;
			var lowpass = source.gameObject.GetComponent<AudioLowPassFilter>();
			if (lowpass != null)
			{
				result["lowpassCutoff"] = Math.Round(lowpass.cutoffFrequency, 1);
			}

			var components = new JsonArray();
			foreach (var component in source.gameObject.GetComponents<Component>())
			{
				// Unity's bool conversion yields null for destroyed components instead of their
				// type name.
				components.Add(component ? component.GetType().Name : null);
			}

			result["components"] = components;
		}
		}
		catch (Exception ex)
		{
			result["probeWarning"] = ex.Message;
		}

		return result;
	}

	/// <summary>
	/// Worked example: 500 calls, 5,000,000 ticks and a Frequency of 10,000,000 give 5e12 / 500 /
	/// 1e7 = 1000 µs per call.
	/// </summary>
	private static double FillMicrosecondsPerCall()
	{
		var calls = Interlocked.Read(ref _fillCalls);
		if (calls == 0)
		{
			return 0;
		}

		var microseconds =
			Interlocked.Read(ref _fillTicks) * 1_000_000d / calls / Stopwatch.Frequency;
		return Math.Round(microseconds, 1);
	}

	/// <summary>
	/// Called on the audio thread once per buffer the engine needs.
	/// </summary>
	public static void Fill(float[] data, int channels)
	{
		// Calls are counted even while not playing, so fillCalls shows whether the callback fires
		// at all.
		Interlocked.Increment(ref _fillCalls);
		FillSpan(data, channels);
	}

	/// <summary>
	/// The same callback through the Il2Cpp array view. Writing straight into
	/// the buffer's storage avoids a copy on a realtime thread.
	/// </summary>
	public static void Fill(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int channels)
	{
		Interlocked.Increment(ref _fillCalls);
		FillSpan(data.AsSpan(), channels);
	}

	private static void FillSpan(Span<float> data, int channels)
	{
		// A local copy of _pcm keeps one array for the whole buffer, even if Play swaps in a new
		// one mid-callback.
		var pcm = _pcm;
		// Returning without writing leaves the engine's buffer, which holds the stock music,
		// unchanged.
		if (!_playing || pcm is null || channels <= 0 || _frames <= 0)
		{
			return;
		}

		try
		{
			var ticksStart = Stopwatch.GetTimestamp();
			var sourceChannels = _sourceChannels;
			// Worked example: 2048 floats with 2 output channels give 1024 frames. With _frames at
			// 1000 and frame at 990, i = 10 wraps the index to 0.
			var frames = data.Length / channels;
			var frame = Interlocked.Read(ref _frame);
			var peak = _peak;

			for (var i = 0; i < frames; i++)
			{
				// Index by the file's channel count; output channels the file
				// does not have are filled with silence.
				var index = (frame + i) % _frames * sourceChannels;
				for (var channel = 0; channel < channels; channel++)
				{
					// Source channels beyond the output count are skipped. A mono file feeding
					// stereo output fills channel 1 with silence.
					var value = channel < sourceChannels ? pcm[index + channel] : 0f;
					data[i * channels + channel] = value;
					var magnitude = value < 0 ? -value : value;
					if (magnitude > peak)
					{
						peak = magnitude;
					}
				}
			}

			_peak = peak;
			// Advanced by the whole buffer only after it is written, so Status never reports
			// frames that were not produced.
			Interlocked.Add(ref _frame, frames);
			Interlocked.Add(ref _fillTicks, Stopwatch.GetTimestamp() - ticksStart);
		}
		catch (Exception ex)
		{
			// A failing callback stops further writes and leaves its message for Status to report.
			_playing = false;
			_error = $"fill failed: {ex.GetType().Name}: {ex.Message}";
		}
	}

	/// <summary>
	/// Returns the first existing file among the path as given, then the path under the game root,
	/// then the path under UserData/CustomMusic.
	/// </summary>
	private static string Resolve(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		if (File.Exists(path))
		{
			return path;
		}

		foreach (var candidate in new[]
		{
			Path.Combine(ModPaths.GameRootDirectory, path),
			Path.Combine(ModPaths.GameRootDirectory, "UserData", "CustomMusic", path)
		})
		{
			if (File.Exists(candidate))
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>
	/// The reply carries only "error", which is what Restart checks to detect a failed Play.
	/// </summary>
	private static JsonObject Fail(string message) => new JsonObject { ["error"] = message };

	/// <summary>
	/// Filter component that receives <c>OnAudioFilterRead</c> with a managed
	/// <c>float[]</c> buffer.
	/// </summary>
	public class MusicFilter : MonoBehaviour
	{
		/// <summary>
		/// Il2CppInterop creates injected types through this pointer constructor.
		/// </summary>
		public MusicFilter(IntPtr ptr) : base(ptr)
		{
		}

		public void Start() =>
			ModLogger.Default.Msg($"MusicProbe: MusicFilter.Start on {name} ({GetInstanceID()}).");

		/// <summary>
		/// Receives the buffer as a managed array; Fill counts the call and writes into it through
		/// a span.
		/// </summary>
		public void OnAudioFilterRead(float[] data, int channels) => MusicProbe.Fill(data, channels);
	}

	/// <summary>
	/// The same callback through the Il2Cpp array view.
	/// </summary>
	public class MusicFilterStruct : MonoBehaviour
	{
		public MusicFilterStruct(IntPtr ptr) : base(ptr)
		{
		}

		public void Start() =>
			ModLogger.Default.Msg($"MusicProbe: MusicFilterStruct.Start on {name} ({GetInstanceID()}).");

		/// <summary>
		/// Passes the Il2Cpp array view on, so Fill writes into its storage without copying.
		/// </summary>
		public void OnAudioFilterRead(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int channels) =>
			MusicProbe.Fill(data, channels);
	}
}
