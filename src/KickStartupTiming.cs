/*
 * Measures plugin loading intervals by listening to BepInEx log output, from construction until
 * the chainloader reports completion. After that it logs the elapsed time at each scene load and
 * unhooks itself at the scene named start.
 */
using System;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine.SceneManagement;

namespace MixKickingFightingStyle;

internal sealed class KickStartupTiming : ILogListener, IDisposable
{
    private readonly ManualLogSource _log;
    private string _previous;
    private long _started;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Turned off when the chainloader completes, while scene-load logging continues until Dispose.
    /// </summary>
    private bool _listening = true;

    internal KickStartupTiming(ManualLogSource log)
    {
        _log = log;
        Logger.Listeners.Add(this);
        SceneManager.sceneLoaded += SceneLoaded;
        _log.LogInfo("[StartupTrace] Begin observation at MixKicking Awake; earlier plugins are outside this trace.");
    }

    public void LogEvent(object sender, LogEventArgs args)
    {
        if (!_listening || args.Source.SourceName != "BepInEx") return;
        if (args.Data is not string message) return;
        // Each "Loading [" message closes the previous interval and opens a new one. If one
        // arrives at 120 ms and the next at 450 ms, the first interval is logged as 330 ms.
        if (message.StartsWith("Loading [", StringComparison.Ordinal))
        {
            FinishInterval();
            _previous = message;
            _started = _clock.ElapsedMilliseconds;
        }
        else if (message.StartsWith("Chainloader startup complete", StringComparison.Ordinal))
        {
            FinishInterval();
            _previous = null;
            _listening = false;
            _log.LogInfo($"[StartupTrace] Chainloader complete: {_clock.ElapsedMilliseconds} ms since MixKicking Awake. Intervals include dependency/loader work; they are not isolated CPU benchmarks.");
        }
    }

    /// <summary>
    /// Logs nothing when no interval is open.
    /// </summary>
    private void FinishInterval()
    {
        if (_previous != null) _log.LogInfo($"[StartupTrace] {_previous} -> next loader event: {_clock.ElapsedMilliseconds - _started} ms");
    }

    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        _log.LogInfo($"[StartupTrace] Scene loaded '{scene.name}': {_clock.ElapsedMilliseconds} ms since MixKicking Awake; boot bundle opens={KickAssetLoader.BundleOpenCount}");
        // A case-insensitive match on "start" unhooks both the log listener and the scene
        // callback.
        if (string.Equals(scene.name, "start", StringComparison.OrdinalIgnoreCase)) Dispose();
    }
    public void Dispose() { Logger.Listeners.Remove(this); SceneManager.sceneLoaded -= SceneLoaded; }
}
