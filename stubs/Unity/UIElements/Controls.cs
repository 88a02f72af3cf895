// Stand-in for the Unity engine (UI Toolkit controls): text elements, buttons, fields with their
// ChangeEvents, scroll views and the painter, which records nothing. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }

    public class TextElement : BindableElement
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
        private Clickable _clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null) this.RemoveManipulator(_clickable);
                _clickable = value;
                if (_clickable != null) this.AddManipulator(_clickable);
            }
        }

        public event Action clicked
        {
            add { _clickable.clicked += value; }
            remove { _clickable.clicked -= value; }
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public Color tintColor { get; set; } = Color.white;
    }

    // ---------------------------------------------------------------- fields

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField(string label) { this.label = label; focusable = true; }

        public string label { get; set; }

        protected TValueType rawValue { get => _value; set => _value = value; }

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
                using var evt = ChangeEvent<TValueType>.GetPooled(previous, _value);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { _value = newValue; }
    }

    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label) { }

        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label) { rawValue = string.Empty; }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(label)
        {
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
        }

        public string text => value;

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? string.Empty);
        }

        /// <summary>What a keystroke does to the text: characters go in (up to maxLength), Backspace takes one out.</summary>
        internal void TypeKey(KeyCode key, char character)
        {
            if (isReadOnly) return;
            var v = value ?? string.Empty;
            if (key == KeyCode.Backspace)
            {
                if (v.Length > 0) value = v.Substring(0, v.Length - 1);
                return;
            }
            if (character == '\0' || character == '\t' || ((character == '\n' || character == '\r') && !multiline)) return;
            if (character == '\r') character = '\n';
            if (maxLength >= 0 && v.Length >= maxLength) return;
            value = v + character;
            cursorIndex = selectIndex = value.Length;
        }
    }

    public class Toggle : BaseField<bool>
    {
        private readonly VisualElement _checkmark = new VisualElement { name = "unity-checkmark" };

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            _checkmark.AddToClassList("unity-toggle__checkmark");
            HierarchyInsert(0, _checkmark);
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = !value; });
            RegisterCallback<NavigationSubmitEvent>(_ => { if (enabledInHierarchy) value = !value; });
        }

        public string text { get; set; }

        /// <summary>Where a click on the toggle lands: its check mark, as on screen.</summary>
        internal VisualElement ClickTarget => _checkmark;
    }

    public class Slider : BaseField<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end) : this(null, start, end) { }

        public Slider(string label, float start = 0f, float end = 10f) : base(label)
        {
            lowValue = start;
            highValue = end;
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }
        public float range => Math.Abs(highValue - lowValue);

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

    public class Scroller : VisualElement
    {
        private float _value;

        public Scroller() { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged = null)
        {
            this.lowValue = lowValue;
            this.highValue = highValue;
            this.valueChanged = valueChanged;
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }
        public Action<float> valueChanged { get; set; }

        public float value
        {
            get => _value;
            set
            {
                var v = Slider.Clamp(value, lowValue, highValue);
                if (v.Equals(_value)) return;
                _value = v;
                valueChanged?.Invoke(v);
            }
        }
    }

    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            contentViewport.Add(_content);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            HierarchyInsert(0, contentViewport);
            HierarchyInsert(1, verticalScroller);
            HierarchyInsert(2, horizontalScroller);
        }

        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public override VisualElement contentContainer => _content;

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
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
    public enum LineJoin { Miter = 0, Bevel = 1, Round = 2 }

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

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
