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
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), Trace()); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, Text(message), Trace()); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }

        public static void LogException(Exception exception, Object context) { LogException(exception); }

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "Assertion failed", Trace());
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, Text(message), Trace());
        }

        // Lines are drawn only in the editor's scene view, which a player has not.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
