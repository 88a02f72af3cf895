using UnityEngine;

namespace GameClient
{
    // Two frame rates, not one, because each is right for a different situation.
    //
    // In focus vSync is on and the target is the display's own refresh rate, never above the
    // ceiling. In the background vSync is off and drawing slows to the background rate: the world
    // keeps simulating and the connection keeps being pumped while the window is away.
    public class FpsLimiter : MonoBehaviour
    {
        [Tooltip("Frames per second while the window is focused and vSync is not doing the limiting. "
                 + "Never raised above what the display can show. 0 means uncapped.")]
        [SerializeField] private int ceilingFps = 244;

        [Tooltip("Frames per second while the window is in the background. The world keeps simulating "
                 + "and the connection keeps being pumped; only drawing slows down.")]
        [SerializeField] private int backgroundFps = 10;

        // Below this nothing the display reports is believable: no monitor runs under 20 Hz.
        private const double MinBelievableHz = 20;

        private void Awake()
        {
            Apply(Application.isFocused);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            Apply(hasFocus);
        }

        private void Apply(bool hasFocus)
        {
            if (hasFocus)
            {
                // One vSync interval per frame; the target frame rate below only matters where
                // vSync is not honoured.
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = DisplayFps();
                return;
            }

            QualitySettings.vSyncCount = 0;
            // 0 or below means no background cap; -1 lets the platform choose its default rate.
            Application.targetFrameRate = backgroundFps > 0 ? backgroundFps : -1;
        }

        // The refresh rate of the window's display, read from the display info first and the current
        // resolution second; the ceiling where neither gives a believable number.
        private int DisplayFps()
        {
            // A ceiling of 0 or below means uncapped, so the display rate is not read at all.
            if (ceilingFps <= 0)
            {
                return -1;
            }

            double hz;
            RefreshRate read = Screen.mainWindowDisplayInfo.refreshRate;
            hz = read.value;
            if (!IsBelievable(hz))
            {
                hz = Screen.currentResolution.refreshRateRatio.value;
            }

            if (!IsBelievable(hz))
            {
                return ceilingFps;
            }

            // Rounded up, so a display reporting 59.94 Hz gets 60, and never above the ceiling.
            return Mathf.Min(Mathf.CeilToInt((float)hz - 0.01f), ceilingFps);
        }

        private static bool IsBelievable(double hz) =>
            !double.IsNaN(hz) && !double.IsInfinity(hz) && hz >= MinBelievableHz;
    }
}
