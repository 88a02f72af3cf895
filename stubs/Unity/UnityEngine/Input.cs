// Stand-in for the Unity engine: the legacy Input manager, with its state set by the host
// (EngineHost) between frames, and KeyCode with Unity's names and numbers for keyboard and mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly List<(KeyCode key, bool down, bool tap)> s_queued = new List<(KeyCode, bool, bool)>();
        private static readonly List<KeyCode> s_releaseNextFrame = new List<KeyCode>();
        private static Vector3 s_mouse;
        private static Vector3 s_mouseQueued;
        private static Vector3 s_mouseDelta;
        private static float s_scroll;
        private static float s_scrollQueued;

        public static Vector3 mousePosition => s_mouse;
        public static bool anyKeyDown => s_down.Count > 0;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => s_held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// Unity's GetAxis smooths keyboard axes toward their target using the axis gravity and
        /// sensitivity. Here it returns the raw value, so Horizontal and Vertical jump straight
        /// between -1, 0 and 1.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        /// The default Input Manager axes: WASD/arrows, mouse movement (sensitivity 0.1) and the wheel.
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X":
                    return s_mouseDelta.x * 0.1f;
                case "Mouse Y":
                    return s_mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel":
                    return s_scroll * 0.1f;
                default:
                    throw new ArgumentException($"Input Axis {axisName} is not setup.\n To change the input settings use: Edit -> Settings -> Input");
            }
        }

        private static float Pair(KeyCode a, KeyCode b) => s_held.Contains(a) || s_held.Contains(b) ? 1f : 0f;

        internal static void QueueKey(KeyCode key, bool down, bool tap) => s_queued.Add((key, down, tap));
        internal static void QueueMouse(float x, float y) => s_mouseQueued = new Vector3(x, y, 0f);
        internal static void QueueScroll(float notches) => s_scrollQueued += notches;

        /// Applies what the host did since the last frame.
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyCode key in s_releaseNextFrame)
            {
                if (s_held.Remove(key)) s_up.Add(key);
            }
            s_releaseNextFrame.Clear();
            foreach ((KeyCode key, bool down, bool tap) in s_queued)
            {
                if (down)
                {
                    if (s_held.Add(key)) s_down.Add(key);
                    if (tap) s_releaseNextFrame.Add(key);
                }
                else if (s_held.Remove(key))
                {
                    s_up.Add(key);
                }
            }
            s_queued.Clear();
            s_mouseDelta = s_mouseQueued - s_mouse;
            s_mouse = s_mouseQueued;
            s_scroll = s_scrollQueued;
            s_scrollQueued = 0f;
        }

        internal static void Reset()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_queued.Clear();
            s_releaseNextFrame.Clear();
            s_mouse = s_mouseQueued = s_mouseDelta = Vector3.zero;
            s_scroll = s_scrollQueued = 0f;
        }
    }

    /// <summary>
    /// Unity also defines the joystick button codes, starting at 330, but none of them exist here.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightMeta = 309,
        RightCommand = 309,
        RightApple = 309,
        LeftMeta = 310,
        LeftCommand = 310,
        LeftApple = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
    }
}
