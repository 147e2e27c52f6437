// Stand-in for BepInEx's log source: each line is printed as [Level:Source] message.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource
    {
        // Every line logged by any source, for the host to watch.
        public static event Action<LogLevel, string, string> Logged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
