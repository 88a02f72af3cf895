// Stand-in for the Unity engine's packages: TextMeshPro (and the uGUI Graphic it derives from),
// uGUI's EventSystem and the Input System's Mouse. Text components keep what is set on them and
// measure text with a fixed advance; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The last EventSystem enabled, as in Unity.</summary>
        public static EventSystem current { get; set; }

        public bool sendNavigationEvents { get; set; } = true;

        private void OnEnable() { current = this; }

        private void OnDisable()
        {
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Pointer
    {
        /// <summary>The stand-in has no system cursor to move.</summary>
        public void WarpCursorPosition(Vector2 position) { }
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, Baseline = 4098 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;

        /// <summary>A plain font asset with its own material (TMP always ships one).</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null)
                {
                    _default = new TMP_FontAsset();
                    _default.name = "LiberationSans SDF";
                    _default.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return _default;
            }
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Outline = "OUTLINE_ON";
        public static string Keyword_Underlay = "UNDERLAY_ON";

        /// <summary>
        /// Empty here, so the material's properties are never changed; TextMeshPro's version
        /// computes the shader's scale ratios from the face, outline and underlay settings.
        /// </summary>
        public static void UpdateShaderRatios(Material mat) { }
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }

    public class TMP_TextInfo
    {
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
    }

    /// <summary>Measured without a font: an em is fontSize / 10 local units, a glyph half an em wide.</summary>
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private Material _sharedMaterial;
        private readonly TMP_TextInfo _textInfo = new TMP_TextInfo();

        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial ?? font?.material;
            set => _sharedMaterial = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Built from fontSize alone and always one line, unlike TextMeshPro, which fills textInfo
        /// from the font's metrics when the mesh is generated: at fontSize 36 the em is 3.6, the
        /// ascender 2.88 and the descender -0.72.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                float em = fontSize * 0.1f;
                _textInfo.lineInfo[0].ascender = em * 0.8f;
                _textInfo.lineInfo[0].descender = -em * 0.2f;
                return _textInfo;
            }
        }

        /// <summary>
        /// Takes the longest line and the line count from GUI.Measure instead of the font's glyphs:
        /// for 10 characters on the longest of 2 lines at fontSize 36 with no spacing, this gives
        /// 10 * 1.8 = 18 wide and 2 * 3.6 = 7.2 high.
        /// </summary>
        public Vector2 GetPreferredValues(string text)
        {
            float em = fontSize * 0.1f;
            (int longest, int lines) = GUI.Measure(text ?? string.Empty);
            return new Vector2(longest * (em * 0.5f + characterSpacing * em * 0.01f), lines * em);
        }

        /// <summary>
        /// Does nothing here, whereas TextMeshPro rebuilds the mesh and textInfo at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder
        {
            get => GetComponent<MeshRenderer>()?.sortingOrder ?? 0;
            set
            {
                var r = GetComponent<MeshRenderer>();
                if (r != null) r.sortingOrder = value;
            }
        }
    }
}
