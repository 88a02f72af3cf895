// Stand-in for the Unity engine (IMGUI): nothing is drawn; the text of labels and boxes is
// recorded for the frame.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1 }

    /// <summary>
    /// Unity has nine anchors, from UpperLeft to LowerRight. Only four are given here, with the
    /// same numbers Unity uses.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        /// <summary>
        /// Unlike Unity, where GUIContent.text can also be set, the text here is fixed when the
        /// content is built.
        /// </summary>
        public string text { get; }

        /// <summary>
        /// Each read builds a new empty GUIContent, while Unity keeps one shared instance in this
        /// static member.
        /// </summary>
        public static GUIContent none => new GUIContent(string.Empty);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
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
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();

        /// <summary>No font metrics: a character is half the font size wide, a line 1.25 of it high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            (int longest, int lines) = GUI.Measure(GUI.Plain(content?.text, richText));
            return new Vector2(longest * size * 0.5f, lines * size * 1.25f);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        private static readonly List<string> Drawn = new List<string>();
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private static GUISkin _skin;

        public static GUISkin skin => _skin ??= new GUISkin();

        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { Record(text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Record(text, style); }

        public static void Box(Rect position, GUIContent content) { Record(content?.text, skin.box); }

        /// <summary>
        /// The texture is never drawn and leaves no record for the frame, whereas Unity draws it
        /// into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        // ------------------------------------------------------------ the host's part

        /// <summary>Starts a frame's GUI: clears the recorded text.</summary>
        internal static void BeginFrame()
        {
            Drawn.Clear();
        }

        /// <summary>The labels of the last frame drawn, one per line (a shadow drawn under the same text counts once).</summary>
        internal static string LastFrameText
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

        /// <summary>The text without its rich-text tags (when rich).</summary>
        internal static string Plain(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return rich ? Tags.Replace(text, string.Empty) : text;
        }

        /// <summary>Characters in the longest line, and the number of lines (IMGUI and TextMeshPro measure with it).</summary>
        internal static (int longest, int lines) Measure(string text)
        {
            int longest = 0, lines = 1, run = 0;
            foreach (var c in text)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                longest = Math.Max(longest, ++run);
            }
            return (longest, lines);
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
