// Stand-in for part of the Unity engine: Application, Screen, SystemInfo and Debug (which writes to standard error).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    /// <summary>The running player. Paths can be set by the host before anything reads them.</summary>
    public static class Application
    {
        static string s_StreamingAssetsPath;
        static string s_PersistentDataPath;

        /// <summary>Always true: the stand-in is a running player, never the editor.</summary>
        public static bool isPlaying => true;

        public static RuntimePlatform platform =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer
            : Environment.OSVersion.Platform == PlatformID.MacOSX ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>Frames per second PlayerLoop.RunFrame() paces itself to; 0 or less runs as fast as it can.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Defaults to "StreamingAssets" beside the program.</summary>
        public static string streamingAssetsPath
        {
            get => s_StreamingAssetsPath ?? Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            set => s_StreamingAssetsPath = value;
        }

        /// <summary>Defaults to UnityCloudCSE under the user's local application data folder.</summary>
        public static string persistentDataPath
        {
            get => s_PersistentDataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "UnityCloudCSE");
            set => s_PersistentDataPath = value;
        }
    }

    /// <summary>The player's window size; the host sets it with SetResolution (default 1920 x 1080).</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class SystemInfo
    {
        /// <summary>True: read-backs complete (with the render targets' cleared contents) when their command buffer runs.</summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    /// <summary>Log messages go to standard error, one entry per call, prefixed by their kind for warnings and errors.</summary>
    public static class Debug
    {
        sealed class StandardErrorLogger : ILogger
        {
            public bool logEnabled { get; set; } = true;
        }

        public static ILogger unityLogger { get; } = new StandardErrorLogger();

        /// <summary>True: the stand-in behaves as a development build, so logging stays on.</summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        static void Write(LogType type, object message, Object context)
        {
            if (!unityLogger.logEnabled)
            {
                return;
            }

            var prefix = type switch
            {
                LogType.Warning => "Warning: ",
                LogType.Error => "Error: ",
                LogType.Assert => "Assert: ",
                LogType.Exception => "Exception: ",
                _ => string.Empty,
            };
            var suffix = context is null ? string.Empty : $" [{context.name}]";
            Console.Error.WriteLine(prefix + (message ?? "Null") + suffix);
        }
    }
}
