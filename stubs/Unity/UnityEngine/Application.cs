// Stand-in for the Unity engine: Application (paths, frame rate, quit), Time (driven by the
// host's frame loop), Screen and Cursor.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string s_dataPath;
        private static string s_persistentDataPath;

        /// Set by Quit; the host's Run loop stops when it sees it.
        internal static bool QuitRequested;

        public static event Action onBeforeRender;

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();

        public static bool isEditor => false;
        /// <summary>
        /// Always true, unlike Unity, which reports whether the window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        /// The client's Assets folder: UNITY_DATA_PATH if set, else the first `GameClient/Assets`
        /// found walking up from the program's folder or the current directory.
        public static string dataPath => s_dataPath ??= FindDataPath();

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// UNITY_PERSISTENT_DATA_PATH if set, else a GameClient folder under the user's local app data.
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                            Environment.SpecialFolderOption.Create), "GameClient");
                    }
                    Directory.CreateDirectory(path);
                    s_persistentDataPath = path;
                }
                return s_persistentDataPath;
            }
        }

        private static string FindDataPath()
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
            if (!string.IsNullOrEmpty(fromEnvironment)) return Path.GetFullPath(fromEnvironment);
            string[] starts = { AppContext.BaseDirectory, Environment.CurrentDirectory };
            foreach (string relative in new[] { Path.Combine("GameClient", "Assets"), "GameClient" })
            {
                foreach (string start in starts)
                {
                    for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    {
                        string candidate = Path.Combine(dir.FullName, relative);
                        if (Directory.Exists(candidate)) return Path.Combine(dir.FullName, "GameClient", "Assets");
                    }
                }
            }
            return Path.Combine(AppContext.BaseDirectory, "Assets");
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) =>
            SceneManagement.SceneManager.IsRegistered(levelName);

        /// <summary>
        /// Only sets the flag for the host loop, unlike Unity, which shuts the player down.
        /// </summary>
        public static void Quit() { QuitRequested = true; }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        private static double s_time;

        /// Time is never scaled here, so the scaled and unscaled values are the same.
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)s_time;
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float delta)
        {
            frameCount++;
            deltaTime = delta;
            s_time += delta;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = 0f;
            s_time = 0.0;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, Windowed = 3 }

    public struct RefreshRate
    {
        public double value { get; internal set; }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public RefreshRate refreshRate;
    }

    public static class Screen
    {
        /// <summary>
        /// The display is always reported as 1920 by 1080 at 60 Hz, unlike Unity, which reports the
        /// real monitor.
        /// </summary>
        private static readonly RefreshRate s_refresh = new RefreshRate { value = 60.0 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static Resolution currentResolution =>
            new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = s_refresh };

        public static DisplayInfo mainWindowDisplayInfo =>
            new DisplayInfo { width = DisplayWidth, height = DisplayHeight, refreshRate = s_refresh };

        /// The size of the (imagined) monitor; the window starts at that size.
        private const int DisplayWidth = 1920;
        private const int DisplayHeight = 1080;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once, unlike Unity, which applies it at the end of the
            // frame.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        /// <summary>
        /// These only store the values and never touch the system cursor, unlike Unity.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
