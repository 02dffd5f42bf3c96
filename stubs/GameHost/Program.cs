// The start: does the mod loader's part (paths, log, plugin Load) on the stand-in game and runs its
// frames. Usage: GameHost [--game-root DIR] [--frames N] [--seconds S]
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace GameHost;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = Directory.GetCurrentDirectory();
        int? frames = null;
        double? seconds = null;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--game-root":
                    root = value;
                    i++;
                    break;
                case "--frames":
                    frames = int.Parse(value, CultureInfo.InvariantCulture);
                    i++;
                    break;
                case "--seconds":
                    seconds = double.Parse(value, CultureInfo.InvariantCulture);
                    i++;
                    break;
                default:
                    Console.Error.WriteLine($"Unknown argument '{args[i]}'. Usage: GameHost [--game-root DIR] [--frames N] [--seconds S]");
                    return 2;
            }
        }

        try
        {
            Host.Start(root, Console.Out);
        }
        catch (Exception)
        {
            // Start has already written the failure to the log.
            return 1;
        }

        try
        {
            // A frame budget runs flat out; otherwise frames are paced at 60 per second of wall time.
            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!HostLoop.QuitRequested)
            {
                if (frames is { } limit && frame >= limit)
                    break;
                if (seconds is { } budget && clock.Elapsed.TotalSeconds >= budget)
                    break;
                HostLoop.Frame();
                frame++;
                if (frames is null)
                {
                    var due = TimeSpan.FromSeconds(frame / 60.0) - clock.Elapsed;
                    if (due > TimeSpan.Zero)
                        Thread.Sleep(due);
                }
            }
        }
        catch (Exception exception)
        {
            Host.HostLog.LogError($"Frame loop failed: {exception}");
            return 1;
        }
        return 0;
    }
}

/// <summary>
/// The start sequence, shared by the console program and the tests: set the game root, open the
/// log, boot the stand-in game, create the plugin and call its Load. Runs once per process.
/// </summary>
public static class Host
{
    private static readonly object Gate = new();
    private static LogWriter? _writer;
    private static Exception? _failure;

    public static BasePlugin? Plugin { get; private set; }

    /// <summary>The full game root the host was started with.</summary>
    public static string? GameRoot { get; private set; }

    /// <summary>The host's own log source ("BepInEx"), for load and frame-loop failures.</summary>
    public static ManualLogSource HostLog { get; } = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

    /// <summary>The log file lines go to: GAMEROOT/BepInEx/LogOutput.log.</summary>
    public static string? LogPath => _writer?.Path;

    public static BasePlugin Start(string gameRoot, TextWriter? echo)
    {
        lock (Gate)
        {
            if (Plugin != null)
                return Plugin;
            if (_failure != null)
                throw new InvalidOperationException("The plugin failed to load earlier in this process.", _failure);

            string root = Path.GetFullPath(gameRoot);
            GameRoot = root;
            Paths.GameRootPath = root;
            _writer = new LogWriter(Path.Combine(root, "BepInEx", "LogOutput.log"), echo);
            BepInEx.Logging.Logger.Listeners.Add(_writer);

            StandInGame.Boot(root);

            Assembly assembly = typeof(MegabonkLevels.MegabonkLevelsMod).Assembly;
            Type pluginType = assembly.GetTypes().Single(type =>
                typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null);
            var info = pluginType.GetCustomAttribute<BepInPlugin>()!;
            HostLog.LogMessage($"Loading [{info.Name} {info.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType)!;
            try
            {
                plugin.Load();
            }
            catch (Exception exception)
            {
                // Harmony patch failures surface here: PatchAll throws on the first patch it can't apply.
                HostLog.LogError($"Error loading [{info.Name} {info.Version}]: {exception}");
                _failure = exception;
                throw;
            }
            Plugin = plugin;
            return plugin;
        }
    }

    public static void RunFrames(int n)
    {
        for (int i = 0; i < n && !HostLoop.QuitRequested; i++)
            HostLoop.Frame();
    }

    /// <summary>Writes every log line to the log file and, if given, to the echo writer.</summary>
    private sealed class LogWriter : ILogListener
    {
        private readonly StreamWriter _file;
        private readonly TextWriter? _echo;

        public LogWriter(string path, TextWriter? echo)
        {
            Path = path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _file = new StreamWriter(stream) { AutoFlush = true };
            _echo = echo;
        }

        public string Path { get; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            string line = eventArgs.ToString();
            lock (this)
            {
                _file.WriteLine(line);
                _echo?.WriteLine(line);
            }
        }
    }
}
