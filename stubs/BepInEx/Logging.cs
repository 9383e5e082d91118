// Stand-in for BepInEx's logging: named log sources whose events reach every registered listener
// and the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

internal enum LogLevel
{
    /// <summary>
    /// There is no Fatal level here, which BepInEx has above Error.
    /// </summary>
    Error,
    Warning,
    Message,
    Info,
    Debug
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public sealed class LogEventArgs : EventArgs
{
    internal LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    /// <summary>
    /// Level is private in this stub, whereas BepInEx makes it public so that listeners can filter
    /// on it.
    /// </summary>
    private LogLevel Level { get; }

    public object Data { get; }

    public ManualLogSource Source { get; }

    public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
}

public class ManualLogSource
{
    internal ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    private void Log(LogLevel level, object data) => Logger.Dispatch(new LogEventArgs(data, level, this));

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogMessage(object data) => Log(LogLevel.Message, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

    internal static void Dispatch(LogEventArgs eventArgs)
    {
        Console.WriteLine(eventArgs);
        foreach (var listener in Listeners)
        {
            listener.LogEvent(eventArgs.Source, eventArgs);
        }
    }
}
