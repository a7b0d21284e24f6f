// Stand-in for BepInEx.Logging: a named log source writing to the console; errors are also kept
// so that the host (or a test) can see whether any was logged.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public class ManualLogSource
{
    /// Every error logged by any source, as "source: message", until cleared.
    public static readonly List<string> Errors = new();
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    public void LogDebug(object data) => Log("Debug", data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) { Log("Error", data); Errors.Add($"{SourceName}: {data}"); }
}
