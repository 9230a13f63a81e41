// Stand-in for the mod loader's logging (BepInEx.Logging): named log sources that write each line
// to the console as "[Level:Source] message".
using System;

namespace BepInEx.Logging;

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogDebug(object data) => Write("Debug", data);

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
}
