// Stand-in for the Unity engine (IMGUI): nothing is drawn; the text of labels, boxes and buttons
// is recorded for the frame, and a click the host places is seen by the next frame's GUI.Button.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }

        public string text { get; set; } = string.Empty;
        public Texture image { get; set; }
        public string tooltip { get; set; } = string.Empty;

        public static GUIContent none => new GUIContent(string.Empty);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>No font metrics: a character is half the font size wide, a line 1.25 of it high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            var text = GUI.Plain(content?.text, richText);
            int longest = 0, lines = 1, run = 0;
            foreach (var c in text)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                longest = Math.Max(longest, ++run);
            }
            return new Vector2(longest * size * 0.5f, lines * size * 1.25f);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        private static readonly List<string> Drawn = new List<string>();
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private static GUISkin _skin;
        private static Vector2? _pendingClick;
        private static Vector2? _click;

        public static GUISkin skin
        {
            get => _skin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => _skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { Record(text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Record(text, style); }
        public static void Label(Rect position, GUIContent content) { Record(content?.text, skin.label); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(content?.text, style); }

        public static void Box(Rect position, string text) { Record(text, skin.box); }
        public static void Box(Rect position, GUIContent content) { Record(content?.text, skin.box); }

        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text) { return Button(position, text, skin.button); }
        public static bool Button(Rect position, GUIContent content) { return Button(position, content?.text, skin.button); }

        /// <summary>Pressed when the click the host placed for this frame lies inside the (transformed) rect.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("[" + Plain(text, style != null && style.richText) + "]", null);
            if (!enabled || _click == null) return false;
            Vector2 a = matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            Vector2 b = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            var rect = Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
            if (!rect.Contains(_click.Value)) return false;
            _click = null;
            return true;
        }

        // ------------------------------------------------------------ the host's part

        /// <summary>Starts a frame's GUI: clears the recorded text and arms the click placed since the last frame.</summary>
        public static void BeginFrame()
        {
            Drawn.Clear();
            _click = _pendingClick;
            _pendingClick = null;
        }

        /// <summary>The labels of the last frame drawn, one per line (a shadow drawn under the same text counts once).</summary>
        public static string LastFrameText
        {
            get
            {
                var sb = new StringBuilder();
                string previous = null;
                foreach (var line in Drawn)
                {
                    if (line != previous) sb.AppendLine(line);
                    previous = line;
                }
                return sb.ToString();
            }
        }

        /// <summary>A click at a screen point (origin bottom-left, like Input.mousePosition) for the next frame's GUI.</summary>
        public static void ClickAt(Vector2 screenPoint)
        {
            _pendingClick = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

        internal static string Plain(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return rich ? Tags.Replace(text, string.Empty) : text;
        }

        private static void Record(string text, GUIStyle style)
        {
            var plain = Plain(text, style != null && style.richText).Trim();
            if (plain.Length > 0) Drawn.Add(plain.Replace("\n", " "));
        }
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var m = Matrix4x4.TRS(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }

    /// <summary>Editor drawing: keeps its colour and matrix, draws nothing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawMesh(Mesh mesh) { }
    }
}
