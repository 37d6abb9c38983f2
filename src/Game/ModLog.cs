using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SpellBrigadeElements;

/// <summary>The plugin's log, on the BepInEx log source the plugin hands over at start.</summary>
internal static class ModLog
{
    private static ManualLogSource? _log;
    private static readonly HashSet<string> Once = new();
    private static readonly Dictionary<string, float> NextError = new();

    public static void Init(ManualLogSource log) => _log = log;

    public static void Info(string text) => _log?.LogInfo(text);

    public static void Warn(string text) => _log?.LogWarning(text);

    /// <summary>A step about to be taken, so a crash inside it shows where it was.</summary>
    public static void Step(string text) => _log?.LogDebug(text);

    public static void InfoOnce(string key, string text)
    {
        if (Once.Add(key)) Info(text);
    }

    public static void WarnOnce(string key, string text)
    {
        if (Once.Add(key)) Warn(text);
    }

    /// <summary>Logs an error under its key at most once per <paramref name="every"/> seconds of <paramref name="now"/>.</summary>
    public static void ErrorThrottled(string key, Exception e, float now, float every = 10f)
    {
        if (NextError.TryGetValue(key, out var next) && now < next) return;
        NextError[key] = now + every;
        _log?.LogError($"{key}: {e}");
    }
}
