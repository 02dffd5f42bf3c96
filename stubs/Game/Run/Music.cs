// Stand-in for the game's music: MusicController (the music source, its low-pass filter and
// volume, playing tracks, stage and menu music), MusicTrack (a named looping clip) and
// MusicUtility (the track a stage should play). No sound is produced; the AudioSource keeps the
// state.
using Assets.Scripts.Audio.Music;
using Assets.Scripts.Managers;
using UnityEngine;
using System.Runtime.CompilerServices;

public class MusicTrack : ScriptableObject
{
    public string trackName;
    public AudioClip loop;

    public MusicTrack() { }
    public MusicTrack(IntPtr ptr) : base(ptr) { }
}

public class MusicController : MonoBehaviour
{
    private static MusicController s_instance;

    public static MusicController Instance => s_instance != null ? s_instance : null;

    public AudioSource musicSource;
    public AudioLowPassFilter lowpassFilter;
    public MusicTrack currentTrack;
    public MusicTrack menuTrack;
    public float volumeMultiplier = 1f;
    public float desiredVolumeMultiplier = 1f;
    public float baseVolume = 0.5f;

    public MusicController() { }
    public MusicController(IntPtr ptr) : base(ptr) { }

    private MusicController Canon => (MusicController)(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Canonical(Pointer) ?? this);

    private void Awake()
    {
        s_instance = this;
        if (musicSource == null) musicSource = gameObject.AddComponent<AudioSource>();
        if (lowpassFilter == null) lowpassFilter = gameObject.AddComponent<AudioLowPassFilter>();
    }

    // Plays a track from its start; null means the track MusicUtility picks for the stage.
    public void PlayMusicTrack(MusicTrack track)
    {
        var me = Canon;
        if (track == null) track = MusicUtility.GetMusicTrackToPlay();
        if (track == null) return;
        me.currentTrack = track;
        MusicUtility.CurrentTrack = track;
        me.musicSource.clip = track.loop;
        me.musicSource.loop = true;
        me.musicSource.time = 0f;
        me.musicSource.Play();
    }

    public void PlayStageMusic() => Canon.PlayMusicTrack(null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMainMenu()
    {
        var me = Canon;
        MusicUtility.CurrentTrack = null;
        me.PlayMusicTrack(me.menuTrack);
    }

    // Eases the volume towards the desired level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (musicSource == null) return;
        volumeMultiplier = Mathf.MoveTowards(volumeMultiplier, desiredVolumeMultiplier, Time.unscaledDeltaTime);
        musicSource.volume = baseVolume * volumeMultiplier;
    }
}

namespace Assets.Scripts.Audio.Music
{
    public static class MusicUtility
    {
        // The track last chosen for play; the stage's track until something else is played.
        public static MusicTrack CurrentTrack;

        internal static readonly List<MusicTrack> StockTracks = new List<MusicTrack>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MusicTrack GetMusicTrackToPlay()
        {
            if (CurrentTrack != null) return CurrentTrack;
            var stage = MapController.currentStage;
            if (stage != null && stage.music != null) return stage.music;
            return StockTracks.Count > 0 ? StockTracks[0] : null;
        }

        // The stock track after the given one, round the list.
        internal static MusicTrack NextStockTrack(MusicTrack current)
        {
            if (StockTracks.Count == 0) return null;
            int i = current == null ? -1 : StockTracks.FindIndex(t => t == current);
            return StockTracks[(i + 1) % StockTracks.Count];
        }
    }
}
