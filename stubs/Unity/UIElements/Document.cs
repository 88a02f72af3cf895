// Stand-in for the Unity engine (UI Toolkit documents): UIDocument, VisualTreeAsset read from a
// .uxml file, and the host's view of the UI: print the screen, click, type, press keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>The client fills its documents from code (no source asset is set).</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;

        /// <summary>The document's root, on its own panel; made on first use.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null) _root = new TemplateContainer { name = "UIDocument-container", OwnPanel = new Panel() };
                return _root;
            }
        }

        /// <summary>As in Unity, a disabled document leaves its panel; enabling it again builds a new root.</summary>
        private void OnDisable()
        {
            if (_root == null) return;
            if (VisualElement.Focused != null && VisualElement.Focused.panel == _root.panel) VisualElement.Focused.Blur();
            _root.OwnPanel = null;
            _root = null;
        }

        // ------------------------------------------------------------ the host's view

        /// <summary>Active, enabled documents.</summary>
        private static List<VisualElement> Roots()
        {
            return FindObjectsByType<UIDocument>()
                .Where(d => d.enabled)
                .Select(d => d.rootVisualElement)
                .ToList();
        }

        private static bool Hidden(VisualElement e)
        {
            return e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden;
        }

        /// <summary>Visible elements of every document in tree order (hidden ones and their children left out).</summary>
        private static IEnumerable<VisualElement> Shown()
        {
            foreach (var root in Roots())
            {
                var stack = new Stack<VisualElement>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    var e = stack.Pop();
                    if (Hidden(e)) continue;
                    yield return e;
                    var children = e.HierarchyChildren;
                    for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
                }
            }
        }

        private static string Plain(string text, bool rich)
        {
            return GUI.Plain(text, rich).Replace("\n", " ").Trim();
        }

        private static string Caption(string text, string name)
        {
            return !string.IsNullOrEmpty(text) ? text : "#" + name;
        }

        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>How an element shows on the screen as one line, or null when it shows no text.</summary>
        private static string LineOf(VisualElement e)
        {
            string line;
            switch (e)
            {
                case Button b:
                    line = "[" + Caption(Plain(b.text, b.enableRichText), b.name) + "]";
                    break;
                case TextElement t:
                    line = Plain(t.text, t.enableRichText);
                    if (line.Length == 0) return null;
                    break;
                case TextField f:
                    var shown = f.isPasswordField ? new string(f.maskChar, f.value.Length) : f.value.Replace("\n", "\\n");
                    line = Caption(f.label, f.name) + ": [" + shown + (VisualElement.Focused == f ? "|" : "") + "]";
                    break;
                case Toggle g:
                    line = (g.value ? "[x] " : "[ ] ") + Caption(g.label, g.name);
                    break;
                case Slider s:
                    line = Caption(s.label, s.name) + ": " + F(s.value) + " (" + F(s.lowValue) + ".." + F(s.highValue) + ")";
                    break;
                default:
                    return null;
            }
            return e.enabledInHierarchy ? line : line + " (disabled)";
        }

        /// <summary>The text of every visible element of the active documents, one per line, in tree order.</summary>
        internal static string DescribeScreen()
        {
            var sb = new StringBuilder();
            foreach (var e in Shown())
            {
                var line = LineOf(e);
                if (line != null) sb.AppendLine(line);
            }
            return sb.ToString();
        }

        private static string TextOf(VisualElement e)
        {
            switch (e)
            {
                case TextElement t: return Plain(t.text, t.enableRichText);
                case Toggle g: return g.label;
                case TextField f: return f.label;
                case Slider s: return s.label;
                default: return null;
            }
        }

        private static VisualElement Find(string nameOrText, VisualElement within = null)
        {
            var shown = Shown().Where(e => e.enabledInHierarchy && (within == null || within.Contains(e))).ToList();
            var found = shown.FirstOrDefault(e => e.name == nameOrText)
                ?? shown.FirstOrDefault(e => TextOf(e) == nameOrText)
                ?? shown.FirstOrDefault(e => string.Equals(TextOf(e)?.Trim(), nameOrText.Trim(), StringComparison.OrdinalIgnoreCase));
            // A click lands on the first element under the pointer that picks.
            while (found != null && found.pickingMode == PickingMode.Ignore && found.parent != null) found = found.parent;
            return found;
        }

        /// <summary>
        /// Pointer down, focus, pointer up and (left button) a ClickEvent on the element found by
        /// name or text: a Button's clicked fires, a Toggle flips, a TextField takes the focus.
        /// When the whole text names nothing, its first word names an element and the rest one inside it.
        /// </summary>
        public static bool ClickElement(string nameOrText, int button)
        {
            var target = nameOrText == null ? null : Find(nameOrText);
            int space = nameOrText == null ? -1 : nameOrText.IndexOf(' ');
            var outer = target == null && space > 0 ? Shown().FirstOrDefault(e => e.name == nameOrText.Substring(0, space)) : null;
            if (outer != null) target = Find(nameOrText.Substring(space + 1), outer);
            if (target == null) return false;
            var hit = target is Toggle toggle ? toggle.ClickTarget : target;
            var center = target.worldBound.center;
            var at = new Vector3(center.x, center.y, 0f);
            // The pointer goes onto the element, as a hand's would; Input has it from the next frame.
            Input.QueueMouse(at.x, Screen.height - at.y);

            hit.SendEvent(PointerDownEvent.GetPooled(at, button));
            var focus = hit;
            while (focus != null && !focus.canGrabFocus) focus = focus.parent;
            if (focus != null) focus.Focus();
            else VisualElement.Focused?.Blur();

            var up = PointerUpEvent.GetPooled(at, button);
            (PointerCaptureHelper.GetCapturingElement(0) as VisualElement ?? hit).SendEvent(up);
            if (button == 0) hit.SendEvent(ClickEvent.GetPooled(at));
            return true;
        }

        /// <summary>Types into the focused TextField, one key per character (each sends its ChangeEvent).</summary>
        internal static bool TypeIntoFocused(string text)
        {
            if (VisualElement.Focused is not TextField field || text == null) return false;
            foreach (var c in text)
            {
                var evt = KeyDownEvent.GetPooled(c, KeyCode.None);
                field.SendEvent(evt);
                if (!evt.isPropagationStopped) field.TypeKey(KeyCode.None, c);
            }
            return true;
        }

        private static readonly List<KeyCode> s_pendingKeys = new List<KeyCode>();

        /// <summary>A key the host pressed, sent to the focused element in the next frame after
        /// Update, as the engine dispatches UI events after the scripts have seen the key.</summary>
        internal static void QueueKey(KeyCode key) => s_pendingKeys.Add(key);

        internal static void SendQueuedKeys()
        {
            KeyCode[] keys = s_pendingKeys.ToArray();
            s_pendingKeys.Clear();
            foreach (KeyCode key in keys) SendKey(key);
        }

        /// <summary>
        /// A KeyDownEvent to the focused element. Unless a callback stops it, a TextField takes the
        /// key, and Return/KeypadEnter then submit and Escape cancels (navigation events).
        /// </summary>
        private static void SendKey(KeyCode key)
        {
            var target = VisualElement.Focused;
            if (target == null) return;
            var c = CharOf(key);
            var evt = KeyDownEvent.GetPooled(c, key);
            target.SendEvent(evt);
            if (evt.isPropagationStopped) return;

            if (target is TextField field)
            {
                field.TypeKey(key, c);
                if (c == '\n' && field.multiline) return;
            }
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) target.SendEvent(new NavigationSubmitEvent());
            else if (key == KeyCode.Escape) target.SendEvent(new NavigationCancelEvent());
        }

        private static char CharOf(KeyCode key)
        {
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) return '\n';
            if (key == KeyCode.Space) return ' ';
            if (key == KeyCode.Tab) return '\t';
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)('a' + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)('0' + (key - KeyCode.Alpha0));
            return '\0';
        }
    }

    /// <summary>
    /// A layout read from a .uxml file; each Instantiate builds fresh elements from it. Only what the
    /// client's views use is read: its element kinds, and name, class, tooltip, text, label, the
    /// slider range and an inline display style.
    /// </summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _uxml;

        internal static VisualTreeAsset LoadFromFile(string path)
        {
            var asset = new VisualTreeAsset();
            try
            {
                asset._uxml = XDocument.Load(path).Root;
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is IOException)
            {
                Debug.LogError($"VisualTreeAsset: {path} is not readable UXML: {e.Message}");
            }
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            if (_uxml != null) Build(_uxml, container);
            return container;
        }

        private static void Build(XElement x, VisualElement parent)
        {
            foreach (var child in x.Elements())
            {
                var e = Create(child.Name.LocalName);
                Apply(child, e);
                parent.Add(e);
                Build(child, e);
            }
        }

        private static VisualElement Create(string kind)
        {
            switch (kind)
            {
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextField": return new TextField();
                case "Toggle": return new Toggle();
                case "Slider": return new Slider();
                case "ScrollView": return new ScrollView();
                default: return new VisualElement();
            }
        }

        private static float Float(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static void Apply(XElement x, VisualElement e)
        {
            foreach (var a in x.Attributes())
            {
                var v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (var c in v.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "tooltip": e.tooltip = v; break;
                    case "style":
                        if (v.Replace(" ", "").Contains("display:none")) e.style.display = DisplayStyle.None;
                        break;
                    case "text": if (e is TextElement t) t.text = v; break;
                    case "label":
                        if (e is TextField lf) lf.label = v;
                        else if (e is Toggle lg) lg.label = v;
                        else if (e is Slider ls) ls.label = v;
                        break;
                    case "low-value": if (e is Slider lo) lo.lowValue = Float(v); break;
                    case "high-value": if (e is Slider hi) hi.highValue = Float(v); break;
                }
            }
        }
    }
}
