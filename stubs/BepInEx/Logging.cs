/*
 * Stand-in for the plug-in loader's logging (BepInEx.Logging): a named log source that writes each
 * line to the console and raises LogEvent, and Logger, whose LogEvent gets the lines of every source,
 * so a host can collect them from before a plug-in starts.
 */
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public static class Logger
    {
        public static event EventHandler<LogEventArgs> LogEvent;

        internal static void Log(ManualLogSource source, LogEventArgs args) => LogEvent?.Invoke(source, args);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        void Log(LogLevel level, object data)
        {
            LogEventArgs args = new(data, level, this);
            Console.WriteLine(args);
            LogEvent?.Invoke(this, args);
            Logger.Log(this, args);
        }
    }
}
