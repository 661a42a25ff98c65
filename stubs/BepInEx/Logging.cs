// Stand-in for BepInEx.Logging: log sources writing "[Level  :Source] text" to the console and BepInEx/LogOutput.log (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;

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

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    private static readonly object gate = new();
    private static string diskPath;

    public static readonly List<ManualLogSource> Sources = new();

    // Stubs-only: every line written since the last StartDiskLog, for tests and the example.
    public static readonly List<string> Lines = new();

    // Stubs-only: raised with each line after it is written.
    public static event Action<string> LineWritten;

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        lock (gate) Sources.Add(source);
        return source;
    }

    // Stubs-only: a fresh LogOutput.log at this path (called by Paths.SetRoot).
    public static void StartDiskLog(string path)
    {
        lock (gate)
        {
            diskPath = path;
            Lines.Clear();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
        }
    }

    internal static void Write(LogLevel level, string source, object data)
    {
        // BepInEx pads the level to 7 and right-aligns the source in 10 characters.
        string line = $"[{LevelName(level),-7}:{source,10}] {data}";
        lock (gate)
        {
            System.Console.Out.WriteLine(line);
            Lines.Add(line);
            if (diskPath != null)
            {
                try { File.AppendAllText(diskPath, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
        LineWritten?.Invoke(line);
    }

    private static string LevelName(LogLevel level)
    {
        // A combined level is shown by its most severe part.
        foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
            if ((level & l) != 0) return l.ToString();
        return level.ToString();
    }
}
