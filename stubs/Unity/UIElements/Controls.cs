// Stand-in for the Unity engine (UI Toolkit controls): text elements, buttons, fields with their
// ChangeEvents, scroll views and the painter, which records nothing. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TemplateContainer : VisualElement
    {
    }

    public class TextElement : VisualElement
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        private readonly Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            _clickable = new Clickable(clickEvent);
            this.AddManipulator(_clickable);
        }

        public event Action clicked
        {
            add { _clickable.clicked += value; }
            remove { _clickable.clicked -= value; }
        }
    }

    // ---------------------------------------------------------------- fields

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField() { focusable = true; }

        public string label { get; set; }

        /// <summary>Setting a different value sends a ChangeEvent while the field is on a panel.</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel == null || EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                SendEvent(new ChangeEvent<TValueType> { newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { _value = newValue; }
    }

    public enum ScrollerVisibility { Auto = 0 }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() { SetValueWithoutNotify(string.Empty); }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? string.Empty);
        }

        /// <summary>What a keystroke does to the text: characters go in (up to maxLength), Backspace takes one out.</summary>
        internal void TypeKey(KeyCode key, char character)
        {
            var v = value;
            if (key == KeyCode.Backspace)
            {
                if (v.Length > 0) value = v.Substring(0, v.Length - 1);
                return;
            }
            if (character == '\0' || character == '\t' || ((character == '\n' || character == '\r') && !multiline)) return;
            if (character == '\r') character = '\n';
            if (maxLength >= 0 && v.Length >= maxLength) return;
            // Keys always append at the end, and Backspace always drops the last character,
            // whatever cursorIndex holds; Unity's field edits at the cursor.
            value = v + character;
            cursorIndex = selectIndex = value.Length;
        }
    }

    public class Toggle : BaseField<bool>
    {
        private readonly VisualElement _checkmark = new VisualElement { name = "unity-checkmark" };

        public Toggle()
        {
            _checkmark.AddToClassList("unity-toggle__checkmark");
            HierarchyInsert(0, _checkmark);
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = !value; });
            RegisterCallback<NavigationSubmitEvent>(_ => { if (enabledInHierarchy) value = !value; });
        }

        /// <summary>Where a click on the toggle lands: its check mark, as on screen.</summary>
        internal VisualElement ClickTarget => _checkmark;
    }

    public class Slider : BaseField<float>
    {
        public Slider() : this(0f, 10f) { }

        public Slider(float start, float end)
        {
            lowValue = start;
            highValue = end;
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }

        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue, lowValue, highValue));
        }

        internal static float Clamp(float v, float a, float b)
        {
            return a <= b ? Math.Clamp(v, a, b) : Math.Clamp(v, b, a);
        }
    }

    // ---------------------------------------------------------------- scrolling

    /// <summary>No layout, so nothing overflows: the range stays 0..0 and the value 0.</summary>
    public class Scroller : VisualElement
    {
        private float _value;

        public float lowValue { get; }
        public float highValue { get; }

        public float value
        {
            get => _value;
            set => _value = Slider.Clamp(value, lowValue, highValue);
        }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;

        public ScrollView()
        {
            var viewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            viewport.Add(_content);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            HierarchyInsert(0, viewport);
            HierarchyInsert(1, verticalScroller);
            HierarchyInsert(2, horizontalScroller);
        }

        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public override VisualElement contentContainer => _content;

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            // Any offset set here reads back as zero, because both scrollers clamp to 0..0; Unity
            // clamps against the laid-out content.
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }
    }

    // ---------------------------------------------------------------- custom drawing (records nothing)

    public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
    public enum FillRule { NonZero = 0, OddEven = 1 }
    public enum LineJoin { Miter = 0, Round = 2 }

    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }

    /// <summary>Never made here: generateVisualContent is not called, as nothing is drawn.</summary>
    public class MeshGenerationContext
    {
        private MeshGenerationContext() { }

        public Painter2D painter2D { get; } = new Painter2D();
    }
}
