// Replacement of BepInEx's logging (BepInEx cannot be had from a registry here): a log source writes each
// line, with its level and source name, to the console and to the listeners a host adds.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Every logged line goes to these: the console by default.</summary>
        public static event Action<LogLevel, string, string> Listeners = (level, source, text) => Console.WriteLine("[" + level + " : " + source + "] " + text);
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Listeners?.Invoke(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
