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
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        /// The client's Assets folder: UNITY_DATA_PATH if set, else the first `001_GameClient/Assets`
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
            foreach (string relative in new[] { Path.Combine("001_GameClient", "Assets"), "001_GameClient" })
            {
                foreach (string start in starts)
                {
                    for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    {
                        string candidate = Path.Combine(dir.FullName, relative);
                        if (Directory.Exists(candidate)) return Path.Combine(dir.FullName, "001_GameClient", "Assets");
                    }
                }
            }
            return Path.Combine(AppContext.BaseDirectory, "Assets");
        }

        public static bool CanStreamedLevelBeLoaded(string levelName) =>
            SceneManagement.SceneManager.IsRegistered(levelName);

        public static void Quit() { QuitRequested = true; }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            deltaTime = unscaled * timeScale;
            unscaledTime += unscaled;
            timeAsDouble += deltaTime;
            time = (float)timeAsDouble;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = unscaledDeltaTime = 0f;
            time = unscaledTime = 0f;
            timeAsDouble = 0.0;
            timeScale = 1f;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public string name;
    }

    public static class Screen
    {
        private static readonly RefreshRate s_refresh = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static Resolution currentResolution =>
            new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = s_refresh };

        public static DisplayInfo mainWindowDisplayInfo =>
            new DisplayInfo { width = DisplayWidth, height = DisplayHeight, refreshRate = s_refresh, name = "Display" };

        /// The size of the (imagined) monitor; the window starts at that size.
        internal static int DisplayWidth = 1920;
        internal static int DisplayHeight = 1080;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            SetSize(width, height);
            fullScreenMode = fullscreenMode;
        }

        internal static void SetSize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
