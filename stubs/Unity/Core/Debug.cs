// Stand-in for UnityEngine.Debug and LogType (Unity engine): logs go to standard error and to Application.logMessageReceived, written from src's calls.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        // A player is a development build only when the host says so; release by default.
        public static bool isDebugBuild { get; set; }

        private static readonly object s_Lock = new object();

        internal static void Write(LogType type, string message, string stackTrace)
        {
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : type == LogType.Assert ? "Assert: " : "Error: ";
            lock (s_Lock)
            {
                Console.Error.WriteLine(prefix + message);
                if (!string.IsNullOrEmpty(stackTrace) && type == LogType.Exception) Console.Error.WriteLine(stackTrace);
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        // Stack traces cost; they are taken only when someone listens for logs.
        private static string Trace() { return Application.HasLogHandlers ? Environment.StackTrace : ""; }

        private static string Text(object message) { return message == null ? "Null" : message.ToString(); }

        public static void Log(object message) { Write(LogType.Log, Text(message), Trace()); }
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), Trace()); }
        public static void LogError(object message) { Write(LogType.Error, Text(message), Trace()); }

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }
    }
}
