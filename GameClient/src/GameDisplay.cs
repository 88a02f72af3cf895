using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Whether the game fills the screen or floats in a window inside it, and the one place that
    /// makes a Unity window into that window.
    /// </summary>
    /// <remarks>
    /// Fullscreen here is a borderless fullscreen window, not exclusive fullscreen.
    /// </remarks>
    public static class GameDisplay
    {
        /// <summary>
        /// The PlayerPrefs key for the windowed choice; changing it forgets every player's saved
        /// choice and falls back to fullscreen.
        /// </summary>
        private const string WindowedKey = "glimgoria.display.windowed";

        /// <summary>The share of the display a window takes; <see cref="MinWindowedWidth"/> and
        /// <see cref="MinWindowedHeight"/> are the floor.</summary>
        private const float WindowedFraction = 0.8f;

        /// <summary>The smallest window the game asks for.</summary>
        private const int MinWindowedWidth = 1024;

        /// <summary>
        /// With the width floor, a 16:9 floor; on a 1280x720 display the floor wins, since
        /// 1024/1280 is exactly 0.8 and 576/720 is also 0.8.
        /// </summary>
        private const int MinWindowedHeight = 576;

        private static bool _loaded;
        private static bool _windowed;

        private static FullScreenMode _asked;
        private static int _askedWidth;
        private static int _askedHeight;
        /// <summary>
        /// Frames left before the read-back; zero means no check is pending and the handler is not
        /// subscribed.
        /// </summary>
        private static int _framesToVerify;

        /// <summary>
        /// How many frames after a request the resulting mode and size are read back and logged.
        /// </summary>
        private const int VerifyAfterFrames = 3;

        /// <summary>
        /// Windowed or fullscreen. Persists. Fullscreen is the default.
        /// </summary>
        public static bool Windowed
        {
            get
            {
                Load();
                return _windowed;
            }
            set
            {
                Load();
                // An unchanged value neither writes prefs nor re-applies the screen mode.
                if (_windowed == value)
                {
                    return;
                }

                _windowed = value;
                PlayerPrefs.SetInt(WindowedKey, value ? 1 : 0);
                PlayerPrefs.Save();
                Apply();
            }
        }

        /// <summary>
        /// Back to what a new installation gets: fullscreen.
        /// </summary>
        public static void ResetToDefaults()
        {
            Windowed = false;
        }

        /// <summary>
        /// Runs once per launch after the first scene loads, so the saved choice takes effect
        /// without anything reading Windowed first.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyOnLoad()
        {
            Load();
            Apply();
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }

            // Set before reading, so a missing key also counts as loaded and gives fullscreen.
            _loaded = true;
            _windowed = PlayerPrefs.GetInt(WindowedKey, 0) != 0;
        }

        private static void Apply()
        {
            // The editor's game view is not a real window, so nothing is resized there.
            if (Application.isEditor)
            {
                return;
            }

            if (!TryGetDisplaySize(out int displayWidth, out int displayHeight))
            {
                Debug.LogWarning("GameDisplay: no display size to work from; leaving the window as it is.");
                return;
            }

            var mode = _windowed ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;

            int width = displayWidth;
            int height = displayHeight;
            if (_windowed)
            {
                // Floor first, so the window never drops below the minimum size; cap second, so a
                // display smaller than the floor keeps its own size.
                float fraction = Mathf.Max(WindowedFraction,
                    Mathf.Max(MinWindowedWidth / (float)displayWidth,
                        MinWindowedHeight / (float)displayHeight));
                // Example: on a 1920x1080 display the floor ratios are about 0.53, so 0.8 wins and
                // the window is 1536x864; on an 800x600 display the ratio comes out above 1 and is
                // capped, so the window is the display's own size.
                fraction = Mathf.Min(fraction, 1f);

                width = Mathf.RoundToInt(displayWidth * fraction);
                height = Mathf.RoundToInt(displayHeight * fraction);
            }

            Debug.Log($"GameDisplay: asking for {mode} at {width}x{height} (display {displayWidth}x{displayHeight}; currently {Screen.fullScreenMode} at {Screen.width}x{Screen.height}).");

            // The mode is set on its own as well as through SetResolution, and a maintainer should
            // keep both.
            Screen.fullScreenMode = mode;
            Screen.SetResolution(width, height, mode);

            Verify(mode, width, height);
        }

        /// <summary>
        /// How big the display the main window is on is, in pixels, falling back to the current
        /// resolution when that is not known.
        /// </summary>
        private static bool TryGetDisplaySize(out int width, out int height)
        {
            DisplayInfo info = Screen.mainWindowDisplayInfo;
            width = info.width;
            height = info.height;
            // Either dimension at zero means the display info is unknown, so the current
            // resolution is tried instead.
            if (width > 0 && height > 0)
            {
                return true;
            }

            Resolution current = Screen.currentResolution;
            width = current.width;
            height = current.height;
            return width > 0 && height > 0;
        }

        private static void Verify(FullScreenMode mode, int width, int height)
        {
            _asked = mode;
            _askedWidth = width;
            _askedHeight = height;
            // Subscribes only when no check is pending, so repeated requests never add the handler
            // twice; a new request restarts the count and replaces what is checked.
            if (_framesToVerify == 0)
            {
                Application.onBeforeRender += CheckAfterFrames;
            }

            _framesToVerify = VerifyAfterFrames;
        }

        private static void CheckAfterFrames()
        {
            // Counts down once per rendered frame; the third frame after a request does the check.
            if (--_framesToVerify > 0)
            {
                return;
            }

            Application.onBeforeRender -= CheckAfterFrames;

            // Only the mode decides success; a size different from the one asked for is logged but
            // not warned about.
            bool achieved = Screen.fullScreenMode == _asked;
            string result = $"GameDisplay: {(achieved ? "now " : "STILL ")}{Screen.fullScreenMode} at {Screen.width}x{Screen.height} after asking for {_asked} at {_askedWidth}x{_askedHeight}.";

            if (achieved)
            {
                Debug.Log(result);
            }
            else
            {
                Debug.LogWarning(result);
            }
        }
    }
}
