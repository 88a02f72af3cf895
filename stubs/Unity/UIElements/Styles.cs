// Stand-in for the Unity engine (UI Toolkit styles): inline styles kept as plain values with
// Unity's implicit conversions. Stylesheets are not applied; resolved values read back what was set.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }

    public struct Length
    {
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        private Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        public float value { get; }
        public LengthUnit unit { get; }

        public static Length Percent(float value) { return new Length(value, LengthUnit.Percent); }
        public static implicit operator Length(float value) { return new Length(value); }
    }

    // Angles, translations, scales and backgrounds only feed drawing, so they keep nothing.
    public struct Angle
    {
        /// <summary>
        /// The float is dropped and the default Angle is returned, unlike Unity, whose Angle keeps
        /// the value in degrees.
        /// </summary>
        public static implicit operator Angle(float value) { return default; }
    }

    public struct Translate
    {
        /// <summary>
        /// Both lengths are ignored, so every Translate is the default, unlike Unity, which stores
        /// x and y.
        /// </summary>
        public Translate(Length x, Length y) { }
    }

    public struct Scale
    {
        /// <summary>
        /// The vector is ignored and the Scale stays default, unlike Unity, which keeps the given
        /// scale.
        /// </summary>
        public Scale(Vector3 scale) { }
    }

    public struct Background
    {
        /// <summary>
        /// The texture is dropped and an empty Background is returned, unlike Unity, which wraps
        /// the texture; the render-texture overload below does the same.
        /// </summary>
        public static Background FromTexture2D(Texture2D t) { return default; }
        public static Background FromRenderTexture(RenderTexture rt) { return default; }
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleEnum<T>(T v) { return new StyleEnum<T>(v); }
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) { return new StyleEnum<T>(keyword); }

        public bool Equals(StyleEnum<T> other) { return keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value); }
        public override bool Equals(object obj) { return obj is StyleEnum<T> s && Equals(s); }
        public override int GetHashCode() { return HashCode.Combine(value, keyword); }
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) { return !lhs.Equals(rhs); }
    }

    public struct StyleLength
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float v) { return new StyleLength(v); }
        public static implicit operator StyleLength(Length v) { return new StyleLength(v); }
        public static implicit operator StyleLength(StyleKeyword keyword) { return new StyleLength(keyword); }

        /// <summary>The value in pixels, or null when unset or not in pixels.</summary>
        internal float? Pixels => keyword == StyleKeyword.Undefined && value.unit == LengthUnit.Pixel ? value.value : (float?)null;
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }

        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleFloat(float v) { return new StyleFloat(v); }
        public static implicit operator StyleFloat(StyleKeyword keyword) { return new StyleFloat(keyword); }
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleColor(Color v) { return new StyleColor(v); }
        public static implicit operator StyleColor(StyleKeyword keyword) { return new StyleColor(keyword); }
    }

    public struct StyleBackground
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        /// <summary>
        /// The sprite is ignored and the value is an empty Background, unlike Unity, which keeps
        /// the sprite.
        /// </summary>
        public StyleBackground(Sprite v) : this(default(Background)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleBackground(Background v) { return new StyleBackground(v); }
        public static implicit operator StyleBackground(StyleKeyword keyword) { return new StyleBackground(keyword); }
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleTranslate(Translate v) { return new StyleTranslate(v); }
        public static implicit operator StyleTranslate(StyleKeyword keyword) { return new StyleTranslate(keyword); }
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleScale(Scale v) { return new StyleScale(v); }
        public static implicit operator StyleScale(StyleKeyword keyword) { return new StyleScale(keyword); }
    }

    /// <summary>An element's inline style. Every property starts unset (StyleKeyword.Null).</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
        float height { get; }
        Color backgroundColor { get; }
        Color borderTopColor { get; }
        Color borderBottomColor { get; }
    }

    /// <summary>Reads back the inline style (no stylesheets, no layout): unset sizes are zero.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _owner;
        public ResolvedStyle(VisualElement owner) { _owner = owner; }

        private IStyle S => _owner.style;

        /// <summary>
        /// Display and visibility come only from the inline style, falling back to Flex and
        /// Visible, unlike Unity, which resolves them through stylesheets and inheritance.
        /// </summary>
        public DisplayStyle display => S.display.keyword == StyleKeyword.Undefined ? S.display.value : DisplayStyle.Flex;
        public Visibility visibility => S.visibility.keyword == StyleKeyword.Undefined ? S.visibility.value : Visibility.Visible;
        /// <summary>
        /// Width and height read the inline pixel sizes through layout, not the computed layout
        /// Unity reports.
        /// </summary>
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;
        public Color backgroundColor => Of(S.backgroundColor, Color.clear);
        public Color borderTopColor => Of(S.borderTopColor, Color.clear);
        public Color borderBottomColor => Of(S.borderBottomColor, Color.clear);

        private static Color Of(StyleColor c, Color unset) { return c.keyword == StyleKeyword.Undefined ? c.value : unset; }
    }

    public struct CustomStyleProperty<T>
    {
        public CustomStyleProperty(string propertyName) { }
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
    }

    /// <summary>Stylesheets are not read, so no custom property is ever found.</summary>
    internal sealed class NoCustomStyle : ICustomStyle
    {
        public static readonly NoCustomStyle Instance = new NoCustomStyle();
        /// <summary>
        /// Always false with a default colour; Unity reads custom properties from the applied
        /// stylesheets.
        /// </summary>
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = default; return false; }
    }

    /// <summary>No .uss ships with the client, so Resources never loads one; the type is only named.</summary>
    public class StyleSheet : ScriptableObject
    {
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets;
        internal VisualElementStyleSheetSet(List<StyleSheet> sheets) { _sheets = sheets; }

        /// <summary>
        /// The sheet is only recorded and never changes any style, unlike Unity, which applies
        /// added sheets.
        /// </summary>
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !_sheets.Contains(styleSheet)) _sheets.Add(styleSheet); }
        public bool Contains(StyleSheet styleSheet) { return _sheets.Contains(styleSheet); }
    }
}
