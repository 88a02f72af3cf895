using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    // What happens to the camera when the player stops asking for it to turn.
    public enum CameraRecentre
    {
        // The view swings back behind the character as soon as the left button is let go.
        Always,

        // Only while walking: left still, the view keeps wherever it was left.
        WhenMoving,

        // Never: the view stays put until the mouse says otherwise.
        Never,
    }

    // The camera behaviour toggles, remembered between runs.
    public static class GameCamera
    {
        private const string RecentreKey = "prividor.camera.recentre";
        private const CameraRecentre DefaultRecentre = CameraRecentre.Always;

        private static bool _loaded;
        private static CameraRecentre _recentre;

        /// <summary>
        /// Read from PlayerPrefs on first use, then cached; setting the current value again writes
        /// nothing.
        /// </summary>
        public static CameraRecentre Recentre
        {
            get
            {
                Load();
                return _recentre;
            }
            set
            {
                Load();
                if (_recentre == value)
                {
                    return;
                }

                _recentre = value;
                PlayerPrefs.SetInt(RecentreKey, (int)value);
                // Saved right away so the choice survives a crash and not only a clean quit.
                PlayerPrefs.Save();
            }
        }

        public static void ResetToDefaults() => Recentre = DefaultRecentre;

        // Whether the camera swings back: always while steering, otherwise as the mode says. Pure
        // rather than reading state itself, so the toggle's rule can be tested without a motor.
        public static bool Recentres(CameraRecentre mode, bool steering, bool moving)
        {
            // Steering with the right button always recentres, whatever the mode.
            if (steering)
            {
                return true;
            }

            switch (mode)
            {
                case CameraRecentre.WhenMoving:
                    return moving;
                case CameraRecentre.Never:
                    return false;
                // Always and any unlisted value recentre.
                default:
                    return true;
            }
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            int stored = PlayerPrefs.GetInt(RecentreKey, (int)DefaultRecentre);
            // Any stored number outside the enum's range, from a hand edit or an older layout,
            // falls back to the default.
            _recentre = stored >= (int)CameraRecentre.Always && stored <= (int)CameraRecentre.Never
                ? (CameraRecentre)stored
                : DefaultRecentre;
        }

        public sealed class Choice
        {
            public CameraRecentre Mode;
            public string Name;
            public string Hint;
        }

        public static readonly IReadOnlyList<Choice> Choices = new[]
        {
            new Choice { Mode = CameraRecentre.Always, Name = "Always",
                Hint = "The camera swings back behind you as soon as you let go of the left button." },
            new Choice { Mode = CameraRecentre.WhenMoving, Name = "When moving",
                Hint = "The camera stays where you leave it until you walk, or steer with the right button." },
            new Choice { Mode = CameraRecentre.Never, Name = "Never",
                Hint = "The camera stays where you leave it until you drag it back, or steer with the right button." },
        };
    }
}
