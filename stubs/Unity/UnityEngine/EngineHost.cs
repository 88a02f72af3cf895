// Stand-in for the Unity engine: the host's side. A player or a test drives the engine through
// this class: scenes by name, frames (one at a time or at Application.targetFrameRate until
// Application.Quit), device input, and "the screen" as text.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// A scene is a builder that creates its objects; SceneManager.LoadSceneAsync finds it by name.
        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        /// Loads a registered scene at once: the current scene's objects are destroyed, then the builder runs.
        public static void LoadScene(string name) => SceneManager.Load(name);

        public static string ActiveScene => SceneManager.ActiveName;

        /// True once the game called Application.Quit.
        public static bool QuitRequested => Application.QuitRequested;

        /// The frame length at Application.targetFrameRate (60 frames a second when it is not set).
        public static float FrameTime => 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);

        /// One frame of FrameTime seconds: Starts, Update, coroutines, LateUpdate, OnGUI, then the
        /// objects destroyed during the frame go.
        public static void Step() => Step(FrameTime);

        public static void Step(float deltaTime) => PlayerLoop.Frame(deltaTime);

        /// Runs frames until the condition holds or timeoutSeconds of real time pass (for waits
        /// on background work such as web requests). Returns whether the condition held.
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Step();
                Thread.Sleep(1);
            }
            return true;
        }

        /// Runs frames in real time at Application.targetFrameRate until Application.Quit, calling
        /// beforeEachFrame first in each (where a player feeds its input). Saves PlayerPrefs at the end.
        public static void Run(Action beforeEachFrame = null)
        {
            var clock = Stopwatch.StartNew();
            double last = -FrameTime;
            while (!Application.QuitRequested)
            {
                beforeEachFrame?.Invoke();
                if (Application.QuitRequested) break;
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(now - last, 1.0 / 3.0));
                last = now;
                double wait = now + FrameTime - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            PlayerPrefs.Save();
        }

        /// A fresh start of the program: every object destroyed, time, input and scenes reset, and
        /// PlayerPrefs read again from their file on next use.
        public static void Restart()
        {
            PlayerLoop.DestroyScene(true);
            SceneManager.Reset();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Forget();
            Application.QuitRequested = false;
        }

        /// Adds a layer to the project's (imagined) Tags and Layers settings; returns its number.
        public static int DefineLayer(string name) => LayerMask.Define(name);

        // ---- input: what the host does is seen by the game's next frame ----

        /// Down on the next frame, up on the one after; the focused UI element gets it in that frame after Update.
        public static void PressKey(KeyCode key)
        {
            Input.QueueKey(key, true, true);
            if (!IsMouse(key)) UIDocument.QueueKey(key);
        }

        public static void HoldKey(KeyCode key)
        {
            Input.QueueKey(key, true, false);
            if (!IsMouse(key)) UIDocument.QueueKey(key);
        }

        public static void ReleaseKey(KeyCode key) => Input.QueueKey(key, false, false);

        private static bool IsMouse(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

        /// Screen pixels with the origin at the bottom left, as Input.mousePosition.
        public static void MoveMouse(float x, float y) => Input.QueueMouse(x, y);

        /// Moves the mouse there and presses a button.
        public static void Click(float x, float y, int button = 0)
        {
            MoveMouse(x, y);
            PressKey(KeyCode.Mouse0 + button);
        }

        /// Mouse wheel notches (positive away from the user) for the next frame.
        public static void Scroll(float notches) => Input.QueueScroll(notches);

        /// Clicks the visible UI Toolkit element with that name or text with a mouse button (0 left,
        /// 1 right); false when there is none.
        public static bool ClickElement(string nameOrText, int button = 0) => UIDocument.ClickElement(nameOrText, button);

        /// Types into the focused text field.
        public static bool TypeText(string text) => UIDocument.TypeIntoFocused(text);

        /// The text of every visible UI Toolkit element in tree order, then the IMGUI labels of the last frame.
        public static string ScreenText() => UIDocument.DescribeScreen() + GUI.LastFrameText;
    }
}
