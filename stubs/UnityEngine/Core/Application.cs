// Stand-in for UnityEngine.Application, Debug, LogType, Cursor and CursorLockMode.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        /// <summary>
        /// A fixed string, unlike Unity, which reports the running engine's version.
        /// </summary>
        public static string unityVersion => "6000.0.0f1 (stand-in)";
        /// <summary>The stand-in reads it from UNITY_PERSISTENT_DATA_PATH, else a folder under the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", "SeldeTor");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The stand-in's own: set by Quit, read by the host.</summary>
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude)) b.Send("OnApplicationQuit");
        }

        /// <summary>
        /// Only logs the address, unlike Unity, which opens it in the default browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);

        public static bool CanStreamedLevelBeLoaded(string levelName) =>
            SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;

        internal static void Log(string message, string stackTrace, LogType type) => logMessageReceived?.Invoke(message, stackTrace, type);

        internal static void ResetState() { QuitRequested = false; ExitCode = 0; logMessageReceived = null; }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        /// <summary>
        /// The context object is dropped here, while Unity attaches it to the log entry.
        /// </summary>
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
