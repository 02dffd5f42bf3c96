using System.Text.Json.Nodes;
using GameHost;
using Xunit;

// The plugin is static and owns the one frame loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegabonkLevels.Tests;

/// <summary>
/// The plugin, started once per test run the way GameHost starts it, in a fresh game root with the
/// dev harness armed and MEGABONK_DEV set; tests drive it by harness command files and frames.
/// </summary>
internal static class Game
{
    private static readonly Lazy<string> _root = new(StartOnce);
    private static int _drops;

    public static string Root => _root.Value;
    public static string Harness => Path.Combine(Root, "harness");
    public static string Levels => Path.Combine(Root, "UserData", "Levels");

    private static string StartOnce()
    {
        string root = Path.Combine(Path.GetTempPath(), $"megabonk-tests-{Environment.ProcessId}");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(Path.Combine(root, "harness"));
        File.WriteAllText(Path.Combine(root, "harness", "enabled"), "");
        Environment.SetEnvironmentVariable("MEGABONK_DEV", "1");
        Host.Start(root, null);
        Host.RunFrames(2);
        return root;
    }

    public static void Frames(int n)
    {
        _ = Root;
        Host.RunFrames(n);
    }

    public static string Log()
    {
        _ = Root;
        using var stream = new FileStream(Host.LogPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Drops one command file and runs frames until its result is written.</summary>
    public static JsonObject Run(string json, int maxFrames = 1800) => Drop(json, "json", maxFrames).Result!;

    /// <summary>Drops a file as it is, runs frames until it has a result, and says where it went.</summary>
    public static (JsonObject? Result, string Name) Drop(string text, string ext = "json", int maxFrames = 1800)
    {
        string name = $"{Interlocked.Increment(ref _drops):D4}-test.{ext}";
        string result = Path.Combine(Harness, "results", name);
        File.WriteAllText(Path.Combine(Harness, "commands", name), text);
        for (int i = 0; i < maxFrames && !File.Exists(result); i++) Host.RunFrames(1);
        Assert.True(File.Exists(result), $"no result for {text}");
        return (JsonNode.Parse(File.ReadAllText(result))!.AsObject(), name);
    }

    /// <summary>Runs a console line through the harness's console command.</summary>
    public static JsonObject Console(string line) =>
        Run(new JsonObject { ["command"] = "console", ["line"] = line }.ToJsonString());

    /// <summary>Runs frames until the log since <paramref name="from"/> holds the markers in order, then a
    /// few more; returns that part of the log.</summary>
    public static string Until(int from, string first, string? then = null, int maxFrames = 900)
    {
        bool Seen()
        {
            string log = Log()[from..];
            int at = log.IndexOf(first, StringComparison.Ordinal);
            return at >= 0 && (then == null || log.IndexOf(then, at, StringComparison.Ordinal) >= 0);
        }
        for (int i = 0; i < maxFrames && !Seen(); i++) Frames(1);
        Frames(3);
        Assert.True(Seen(), $"no '{first}' then '{then}' in:\n{Log()[from..]}");
        return Log()[from..];
    }
}
