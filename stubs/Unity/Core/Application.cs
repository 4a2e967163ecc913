// Stand-in for UnityEngine.Application, Screen, SystemInfo and QualitySettings (Unity engine): the player's settings as the host sets them, written from src's calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        // The host runs a player, never the editor; it says whether it runs headless.
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get; set; }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        // The player's data folder is the host's working folder.
        public static string dataPath { get { return Directory.GetCurrentDirectory().Replace('\\', '/'); } }
        public static string streamingAssetsPath { get { return dataPath + "/StreamingAssets"; } }

        public static bool CanStreamedLevelBeLoaded(string levelName) { return SceneManagement.SceneManager.IsRegistered(levelName); }

        internal static bool HasLogHandlers { get { return logMessageReceived != null; } }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback cb = logMessageReceived;
            if (cb == null) return;
            // A handler that logs must not loop back into itself.
            if (s_InLog) return;
            s_InLog = true;
            try { cb(condition, stackTrace, type); }
            catch (Exception e) { Console.Error.WriteLine("Exception in log handler: " + e); }
            finally { s_InLog = false; }
        }

        [ThreadStatic] private static bool s_InLog;

        // Quit tells every behaviour, then raises quitting; the host stops on HostLoop.QuitRequested.
        public static void Quit() { Quit(0); }

        public static void Quit(int exitCode)
        {
            if (HostLoop.QuitRequested) return;
            HostLoop.QuitRequested = true;
            HostLoop.ExitCode = exitCode;
            HostLoop.Broadcast("OnApplicationQuit", null);
            quitting?.Invoke();
        }

        internal static void ClearHandlers()
        {
            logMessageReceived = null;
            quitting = null;
        }
    }

    public static partial class Screen
    {
        // The host sets the size; 1920x1080 unless it says otherwise.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class SystemInfo
    {
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
        // Memory sizes are in megabytes, as Unity reports them.
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        // No graphics device is present; the stand-in draws nothing.
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static int graphicsMemorySize { get { return 0; } }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
