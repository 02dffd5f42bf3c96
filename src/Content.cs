/*
 * Turns the BepInEx game root and the directory of the assembly holding MegabonkLevelsMod into
 * typed paths. ModPaths builds one ModContentPaths from those two roots and hands out its paths
 * through static getters. The UserData, harness and test-level paths are derived from those roots.
 * ModLogger passes info, warning and error messages straight through to a ManualLogSource.
 */
using System.Reflection;
using BepInEx;

namespace MegabonkLevels;

/// <summary>The one place that maps Megabonk's on-disk layout to typed paths.</summary>
public sealed class ModContentPaths
{
    public ModContentPaths(string gameRoot, string pluginDirectory)
    {
        this.GameRoot = gameRoot;
        this.PluginDirectory = pluginDirectory;
    }

    public string GameRoot { get; }
    public string PluginDirectory { get; }
    /// <summary>
    /// Derived paths are not cached, so each read runs Path.Combine again on the stored roots.
    /// </summary>
    public string UserData => Path.Combine(this.GameRoot, "UserData");
    public string Harness => Path.Combine(this.GameRoot, "harness");
    public string TestLevel =>
        Path.Combine(this.PluginDirectory, "megabonklevels-test-level.mblevel.json");
}

/// <summary>A typed, namespaced adapter over BepInEx's ManualLogSource.</summary>
public sealed class ModLogger
{
    private readonly BepInEx.Logging.ManualLogSource _source;

    public ModLogger(BepInEx.Logging.ManualLogSource source)
    {
        _source = source;
    }

    /// <summary>
    /// Starts as null despite its non-nullable type, so it must be assigned before any caller reads
    /// it.
    /// </summary>
    internal static ModLogger Default { get; set; } = null!;

    public void Msg(string message) => _source.LogInfo(message);
    public void Warning(string message) => _source.LogWarning(message);
    public void Error(string message) => _source.LogError(message);
}

/// <summary>Static accessors for the mod's content paths.</summary>
internal static class ModPaths
{
    /// <summary>
    /// The null-forgiving operator only silences the compiler; a null directory would reach
    /// Path.Combine unchanged.
    /// </summary>
    private static readonly ModContentPaths Content = new(
        Paths.GameRootPath,
        Path.GetDirectoryName(typeof(MegabonkLevelsMod).Assembly.Location)!
    );

    public static string GameRootDirectory => Content.GameRoot;
    public static string UserDataDirectory => Content.UserData;
    public static string HarnessDirectory => Content.Harness;
    public static string TestLevel => Content.TestLevel;
}
