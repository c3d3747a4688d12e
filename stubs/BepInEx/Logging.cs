// Stand-in for the BepInEx mod loader: log sources and listeners (the loader adds a console listener).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// This enum has no None or All member, unlike BepInEx's LogLevel.
    /// </summary>
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        internal static void Write(ILogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(source, args);
        }
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// This listener prints every level, Debug included, while BepInEx's console shows only the
        /// levels its config allows.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
