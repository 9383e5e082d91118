// Stand-in for BepInEx's logging: named log sources whose events reach every registered listener
// and the console.
using System;
using System.Collections.Generic;
using System.Linq;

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
    All = 63
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }

    public LogLevel Level { get; }

    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Dispatch(new LogEventArgs(data, level, this));

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogMessage(object data) => Log(LogLevel.Message, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

    internal static void Dispatch(LogEventArgs eventArgs)
    {
        Console.WriteLine(eventArgs);
        ILogListener[] listeners;
        lock (Listeners)
        {
            listeners = Listeners.ToArray();
        }
        foreach (var listener in listeners)
        {
            listener.LogEvent(eventArgs.Source, eventArgs);
        }
    }
}
