// Stand-in for the game's save system: SaveManager (the loaded config and its save), the config
// with the player's preferences (the selected character) and control settings (look sensitivity,
// inverted axes), the per-map records the map selection shows, and ECharacter. The config lives
// in memory; SaveConfig keeps a JSON copy of what was saved.
using System.Text.Json;
using Assets.Scripts.Saves___Serialization.SaveFiles.Configs;
using Assets.Scripts.SaveSystem;
using Assets.Scripts.Settings___Saves.SaveFiles;
using UnityEngine;

public enum ECharacter
{
    Knight = 0,
    Calcium = 1,
    Ranger = 2,
    Monk = 3,
    Ninja = 4,
    Wizard = 5,
    Robot = 6,
    Cowboy = 7,
    Pirate = 8,
    Viking = 9,
    Samurai = 10,
    Clown = 11,
    Chef = 12,
    TonyMcZoom = 13,
}

public class SaveManager : MonoBehaviour
{
    private static SaveManager s_instance;

    public static SaveManager Instance => s_instance != null ? s_instance : null;

    public ConfigData config = new ConfigData();
    public int saveCount;
    public string savedConfigJson;

    public SaveManager() { }
    public SaveManager(IntPtr ptr) : base(ptr) { }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(s_instance, this)) s_instance = null;
    }

    public void SaveConfig()
    {
        var me = GameCanon.Of(this);
        var c = me.config;
        me.savedConfigJson = JsonSerializer.Serialize(new
        {
            selectedCharacter = c.preferences.selectedCharacter.ToString(),
            sensitivity = c.cfControlSettings.sensitivity,
            invertedHorizontal = c.cfControlSettings.inverted_horizontal_axis,
            invertedVertical = c.cfControlSettings.inverted_vertical_axis,
            maps = c.mapRecords.ToDictionary(p => p.Key.ToString(), p => new { p.Value.runs, p.Value.highscore, p.Value.fastestTime }),
        });
        me.saveCount++;
    }
}

namespace Assets.Scripts.Saves___Serialization.SaveFiles.Configs
{
    public class Preferences : Il2CppSystem.Object
    {
        public ECharacter selectedCharacter = ECharacter.Knight;

        public Preferences() { }
        public Preferences(IntPtr ptr) : base(ptr) { }
    }
}

namespace Assets.Scripts.SaveSystem
{
    public class ConfigData : Il2CppSystem.Object
    {
        public Preferences preferences = new Preferences();
        public CFControlSettings cfControlSettings = new CFControlSettings();
        // Runs, best score and fastest time per map (keyed by the map's eMap value).
        public Dictionary<int, MapRecord> mapRecords = new Dictionary<int, MapRecord>();

        public ConfigData() { }
        public ConfigData(IntPtr ptr) : base(ptr) { }

        public MapRecord RecordFor(int map)
        {
            if (!mapRecords.TryGetValue(map, out var record)) mapRecords[map] = record = new MapRecord();
            return record;
        }
    }

    public class MapRecord
    {
        public int runs;
        public int highscore;
        // Seconds of the fastest finished run, 0 when none.
        public float fastestTime;
    }
}

namespace Assets.Scripts.Settings___Saves.SaveFiles
{
    public class CFControlSettings : Il2CppSystem.Object
    {
        public float sensitivity = 1f;
        // 1 when the axis is inverted, 0 otherwise.
        public int inverted_horizontal_axis;
        public int inverted_vertical_axis;

        public CFControlSettings() { }
        public CFControlSettings(IntPtr ptr) : base(ptr) { }
    }
}

// The canonical object behind a wrapper made by the pointer constructor, so state changes made
// through a wrapper land on the object the game holds.
internal static class GameCanon
{
    public static T Of<T>(T o) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        => o == null ? null : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Canonical(o.Pointer) as T ?? o;
}
