// Stand-in for BepInEx's logging: a ManualLogSource that prints "[Level  :Source] message" lines.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// There is no Fatal or Message level here, though BepInEx's LogLevel flags enum has both.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + _source + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
