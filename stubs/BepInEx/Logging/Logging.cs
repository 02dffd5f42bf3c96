// Stand-in for BepInEx.Logging: log sources, levels and the listeners that receive every line.
namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public interface ILogSource
{
    string SourceName { get; }
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }

    // BepInEx's line format: "[Info   :Source] message".
    public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
}

public static class Logger
{
    private static readonly List<ILogListener> listeners = new();

    public static ICollection<ILogListener> Listeners => listeners;

    /// <summary>
    /// In BepInEx, CreateLogSource also adds the new source to Logger.Sources. This stub keeps no
    /// sources list, so ManualLogSource.Log hands every line to the listeners itself through
    /// Dispatch.
    /// </summary>
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    internal static void Dispatch(object sender, LogEventArgs eventArgs)
    {
        ILogListener[] current;
        lock (listeners)
            current = listeners.ToArray();
        foreach (var listener in current)
            listener.LogEvent(sender, eventArgs);
    }
}

public class ManualLogSource : ILogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data)
    {
        var eventArgs = new LogEventArgs(data, level, this);
        LogEvent?.Invoke(this, eventArgs);
        Logger.Dispatch(this, eventArgs);
    }

    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
