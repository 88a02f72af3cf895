/*
 * Keeps the diagnostics switch in PlayerPrefs, read lazily the first time Visible is touched and
 * written back only when a set changes it; both accessors call Load first so the cached flag is
 * never compared or returned before it is read.
 */
using GameCore;
using UnityEngine;

namespace GameClient
{
    // The one switch for the on-screen diagnostic overlays, remembered between runs. Off by default.
    public static class GameDiagnostics
    {
        private const string VisibleKey = "prividor.diagnostics.visible";

        private static bool _loaded;
        private static bool _visible;

        public static bool Visible
        {
            get
            {
                Load();
                return _visible;
            }
            set
            {
                Load();
                // An unchanged value returns early, so repeated sets cost no PlayerPrefs write or
                // Save.
                if (_visible == value)
                {
                    return;
                }

                _visible = value;
                PlayerPrefs.SetInt(VisibleKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static void ResetToDefaults() => Visible = false;

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            // A missing key reads as 0, so off; any stored nonzero value counts as on.
            _visible = PlayerPrefs.GetInt(VisibleKey, 0) != 0;
        }
    }
}
