// Stand-in for UnityEngine's audio: AudioClip (samples kept in memory), AudioSource (clip, time,
// pitch, volume, play state) and AudioLowPassFilter. No sound is made; each frame
// AudioSource.MixFrame advances the playing sources and hands a buffer of the clip's samples to the
// OnAudioFilterRead filters on their objects, as Unity's mixer does.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class AudioClip : Object
{
    // Interleaved samples; made on the first write, silence until then.
    internal float[] m_data;
    internal int m_samples;
    internal int m_channels = 1;
    internal int m_frequency = 44100;

    public AudioClip() : base() { }

    public AudioClip(IntPtr ptr) : base(ptr) { }

    private AudioClip Me => (AudioClip)Self;

    // An empty native clip, sized later by the CreateUserSound internal call.
    public static AudioClip Construct_Internal() => new AudioClip();

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
        if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
        // The stream flag is ignored here. Unity can make a streamed clip, but every clip in this
        // stub keeps all its samples in memory.
        var clip = new AudioClip { name = name };
        clip.Setup(lengthSamples, channels, frequency);
        return clip;
    }

    internal void Setup(int frames, int channels, int frequency)
    {
        var me = Me;
        me.m_samples = frames;
        me.m_channels = channels;
        me.m_frequency = frequency;
        me.m_data = null;
    }

    public float length => Me.m_frequency > 0 ? (float)Me.m_samples / Me.m_frequency : 0f;

    internal int Frequency => Me.m_frequency;

    // Interleaved samples written from a frame offset; false when they don't fit.
    internal bool Write(ReadOnlySpan<float> source, int offsetFrames)
    {
        var me = Me;
        long start = (long)offsetFrames * me.m_channels;
        if (offsetFrames < 0 || start + source.Length > (long)me.m_samples * me.m_channels) return false;
        me.m_data ??= new float[(long)me.m_samples * me.m_channels];
        source.CopyTo(me.m_data.AsSpan((int)start));
        return true;
    }

    internal bool Read(Span<float> target, int offsetFrames)
    {
        var me = Me;
        long start = (long)offsetFrames * me.m_channels;
        if (offsetFrames < 0 || start + target.Length > (long)me.m_samples * me.m_channels) return false;
        if (me.m_data == null) target.Clear();
        else me.m_data.AsSpan((int)start, target.Length).CopyTo(target);
        return true;
    }

    // The sample of one channel at a frame (channels beyond the clip's repeat its last one).
    internal float Sample(long frame, int channel)
    {
        var me = Me;
        if (me.m_data == null || frame < 0 || frame >= me.m_samples) return 0f;
        return me.m_data[frame * me.m_channels + Math.Min(channel, me.m_channels - 1)];
    }
}

public class AudioSource : Behaviour
{
    // The mixer's output: 48 kHz stereo.
    internal const int OutputRate = 48000;
    internal const int OutputChannels = 2;

    private static readonly List<AudioSource> s_sources = new List<AudioSource>();
    private static readonly Dictionary<Type, MethodInfo> s_filterMethods = new Dictionary<Type, MethodInfo>();

    internal AudioClip m_clip;
    internal double m_time;
    internal bool m_playing;
    internal bool m_paused;
    internal float m_pitch = 1f;
    internal float m_volume = 1f;
    internal bool m_loop;
    internal bool m_mute;
    internal float[] m_buffer = Array.Empty<float>();
    internal Il2CppStructArray<float> m_structBuffer;

    public AudioSource() : base() { s_sources.Add(this); }

    public AudioSource(IntPtr ptr) : base(ptr)
    {
        if (Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Canonical(ptr) == this) s_sources.Add(this);
    }

    private AudioSource Me => (AudioSource)Self;

    // A new clip stops the source and rewinds it.
    public AudioClip clip
    {
        get { return Me.m_clip; }
        set
        {
            var me = Me;
            if (me.m_clip == value) return;
            me.m_clip = value;
            me.m_time = 0;
            me.m_playing = false;
            me.m_paused = false;
        }
    }

    public bool isPlaying => Me.m_playing && !Me.m_paused && Me.m_clip != null;

    public float time
    {
        get { return (float)Me.m_time; }
        set
        {
            var me = Me;
            me.m_time = Math.Clamp(value, 0f, me.m_clip != null ? me.m_clip.length : 0f);
        }
    }

    public float pitch
    {
        get { return Me.m_pitch; }
        set { Me.m_pitch = Math.Clamp(value, -3f, 3f); }
    }

    public float volume
    {
        get { return Me.m_volume; }
        set { Me.m_volume = Mathf.Clamp01(value); }
    }

    public bool loop
    {
        get { return Me.m_loop; }
        set { Me.m_loop = value; }
    }

    public bool mute
    {
        get { return Me.m_mute; }
        set { Me.m_mute = value; }
    }

    // Plays from the start, or resumes a paused source.
    public void Play()
    {
        var me = Me;
        if (me.m_clip == null) return;
        if (!me.m_paused) me.m_time = 0;
        me.m_playing = true;
        me.m_paused = false;
    }

    public void Stop()
    {
        var me = Me;
        me.m_playing = false;
        me.m_paused = false;
        me.m_time = 0;
    }

    public void Pause()
    {
        if (Me.m_playing) Me.m_paused = true;
    }

    public void UnPause() => Me.m_paused = false;

    // One frame of the mixer: every playing source on an active object advances by dt x pitch,
    // and the filters on its object read (and may replace) that stretch of its signal.
    internal static void MixFrame(float dt)
    {
        // Unity calls OnAudioFilterRead on its audio thread, in fixed-size blocks at the device's
        // output rate. This runs on the caller's thread once per frame, always at 48 kHz, with a
        // block sized by dt: for example, dt of 1/60 s gives 800 frames, or 1600 floats.
        int frames = (int)Math.Round(OutputRate * dt);
        s_sources.RemoveAll(s => !s.IsAlive);
        foreach (var source in s_sources.ToArray())
        {
            if (!source.isPlaying || !source.enabled || source.gameObject == null || !source.gameObject.activeInHierarchy) continue;
            source.Mix(frames, dt);
        }
    }

    private void Mix(int frames, float dt)
    {
        var clip = m_clip;
        int clipFrames = (int)Math.Round(clip.length * clip.Frequency);
        if (m_buffer.Length != frames * OutputChannels) m_buffer = new float[frames * OutputChannels];
        double step = clip.Frequency * (double)m_pitch / OutputRate;
        double start = m_time * clip.Frequency;
        for (int i = 0; i < frames; i++)
        {
            long frame = (long)(start + i * step);
            if (m_loop && clipFrames > 0) frame = ((frame % clipFrames) + clipFrames) % clipFrames;
            for (int c = 0; c < OutputChannels; c++) m_buffer[i * OutputChannels + c] = clip.Sample(frame, c);
        }
        RunFilters();

        m_time += dt * m_pitch;
        float length = clip.length;
        if (m_time >= length || m_time < 0)
        {
            if (m_loop && length > 0f) m_time = ((m_time % length) + length) % length;
            else { m_playing = false; m_time = 0; }
        }
    }

    private void RunFilters()
    {
        foreach (var component in gameObject.GetComponents<MonoBehaviour>())
        {
            if (component == null || !component.isActiveAndEnabled) continue;
            var method = FilterMethod(component.GetType());
            if (method == null) continue;
            bool structArray = method.GetParameters()[0].ParameterType != typeof(float[]);
            object buffer = m_buffer;
            if (structArray)
            {
                if (m_structBuffer == null || m_structBuffer.Length != m_buffer.Length) m_structBuffer = new Il2CppStructArray<float>((long)m_buffer.Length);
                m_buffer.AsSpan().CopyTo(m_structBuffer.AsSpan());
                buffer = m_structBuffer;
            }
            try
            {
                method.Invoke(component, new[] { buffer, OutputChannels });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            if (structArray) m_structBuffer.AsSpan().CopyTo(m_buffer);
        }
    }

    private static MethodInfo FilterMethod(Type type)
    {
        if (s_filterMethods.TryGetValue(type, out var method)) return method;
        for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var ps = m.GetParameters();
                if (m.Name == "OnAudioFilterRead" && ps.Length == 2 && ps[1].ParameterType == typeof(int)
                    && (ps[0].ParameterType == typeof(float[]) || ps[0].ParameterType == typeof(Il2CppStructArray<float>)))
                {
                    method = m;
                    break;
                }
            }
        }
        return s_filterMethods[type] = method;
    }
}

public class AudioLowPassFilter : Behaviour
{
    /// <summary>
    /// The cutoff is only stored and clamped; unlike Unity's filter, it never changes the mixed
    /// signal.
    /// </summary>
    internal float m_cutoffFrequency = 5000f;

    public AudioLowPassFilter() : base() { }

    public AudioLowPassFilter(IntPtr ptr) : base(ptr) { }

    public float cutoffFrequency
    {
        get { return ((AudioLowPassFilter)Self).m_cutoffFrequency; }
        set { ((AudioLowPassFilter)Self).m_cutoffFrequency = Math.Clamp(value, 10f, 22000f); }
    }
}
