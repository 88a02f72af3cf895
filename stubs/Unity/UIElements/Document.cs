// Stand-in for the Unity engine (UI Toolkit documents): UIDocument, PanelSettings, VisualTreeAsset
// read from a .uxml file, and the host's view of the UI: print the screen, click, type, press keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject { }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        private VisualTreeAsset _visualTreeAsset;

        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_root == null) return;
                _root.Clear();
                _visualTreeAsset?.CloneTree(_root);
            }
        }

        /// <summary>The document's root, on its own panel; built on first use from visualTreeAsset.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new TemplateContainer { name = "UIDocument-container" };
                    new Panel(_root);
                    _visualTreeAsset?.CloneTree(_root);
                }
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

        /// <summary>Active, enabled documents, lowest sorting order first.</summary>
        private static List<VisualElement> Roots()
        {
            return FindObjectsByType<UIDocument>()
                .Where(d => d != null && d.enabled && d.gameObject.activeInHierarchy)
                .OrderBy(d => d.sortingOrder)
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

        private static readonly Regex Tags = new Regex("<[^>]*>");

        private static string Plain(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return (rich ? Tags.Replace(text, string.Empty) : text).Replace("\n", " ").Trim();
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
                    line = (g.value ? "[x] " : "[ ] ") + Caption(g.text ?? g.label, g.name);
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
        public static string DescribeScreen()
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
                case Toggle g: return g.text ?? g.label;
                case TextField f: return f.label;
                case Slider s: return s.label;
                default: return null;
            }
        }

        private static VisualElement Find(string nameOrText)
        {
            var shown = Shown().Where(e => e.enabledInHierarchy).ToList();
            var found = shown.FirstOrDefault(e => e.name == nameOrText)
                ?? shown.FirstOrDefault(e => TextOf(e) == nameOrText)
                ?? shown.FirstOrDefault(e => string.Equals(TextOf(e)?.Trim(), nameOrText.Trim(), StringComparison.OrdinalIgnoreCase));
            // A click lands on the first element under the pointer that picks.
            while (found != null && found.pickingMode == PickingMode.Ignore && found.parent != null) found = found.parent;
            return found;
        }

        /// <summary>Clicks a visible, enabled element found by name or by its text (left button).</summary>
        public static bool ClickElement(string nameOrText)
        {
            return ClickElement(nameOrText, 0);
        }

        /// <summary>
        /// Pointer down, focus, pointer up and (left button) a ClickEvent on the element found by
        /// name or text: a Button's clicked fires, a Toggle flips, a TextField takes the focus.
        /// </summary>
        public static bool ClickElement(string nameOrText, int button)
        {
            var target = nameOrText == null ? null : Find(nameOrText);
            if (target == null) return false;
            var hit = target is Toggle toggle ? toggle.ClickTarget : target;
            var center = target.worldBound.center;
            var at = new Vector3(center.x, center.y, 0f);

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
        public static bool TypeIntoFocused(string text)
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
        public static bool SendKey(KeyCode key)
        {
            var target = VisualElement.Focused;
            if (target == null) return false;
            var c = CharOf(key);
            var evt = KeyDownEvent.GetPooled(c, key);
            target.SendEvent(evt);
            if (evt.isPropagationStopped) return true;

            if (target is TextField field)
            {
                field.TypeKey(key, c);
                if (c == '\n' && field.multiline) return true;
            }
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) target.SendEvent(new NavigationSubmitEvent());
            else if (key == KeyCode.Escape) target.SendEvent(new NavigationCancelEvent());
            return true;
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

    /// <summary>A layout read from a .uxml file; each Instantiate builds fresh elements from it.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _uxml;
        private string _path;

        public static VisualTreeAsset LoadFromFile(string path)
        {
            var asset = ScriptableObject.CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset._path = path;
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
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public TemplateContainer CloneTree() { return Instantiate(); }

        public void CloneTree(VisualElement target)
        {
            if (_uxml == null || target == null) return;
            var templates = new Dictionary<string, string>();
            foreach (var child in _uxml.Elements()) Build(child, target, templates);
        }

        private void Build(XElement x, VisualElement parent, Dictionary<string, string> templates)
        {
            var kind = x.Name.LocalName;
            switch (kind)
            {
                case "Style":
                    return;
                case "Template":
                    templates[(string)x.Attribute("name") ?? ""] = (string)x.Attribute("src") ?? (string)x.Attribute("path");
                    return;
                case "AttributeOverrides":
                    return;
            }

            VisualElement e;
            if (kind == "Instance")
            {
                var id = (string)x.Attribute("template") ?? "";
                e = templates.TryGetValue(id, out var src) && src != null ? LoadFromFile(Resolve(src)).Instantiate() : new TemplateContainer(id);
            }
            else
            {
                e = Create(kind);
            }
            Apply(x, e);
            parent.Add(e);
            foreach (var child in x.Elements()) Build(child, e, templates);
        }

        private string Resolve(string src)
        {
            var q = src.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) src = src.Substring(0, q);
            const string project = "project://database/";
            if (src.StartsWith(project, StringComparison.Ordinal))
            {
                src = src.Substring(project.Length);
                if (src.StartsWith("Assets/", StringComparison.Ordinal)) return Path.Combine(Application.dataPath, src.Substring("Assets/".Length));
            }
            if (src.StartsWith("/Assets/", StringComparison.Ordinal)) return Path.Combine(Application.dataPath, src.Substring("/Assets/".Length));
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", src);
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
                case "Scroller": return new Scroller();
                case "Image": return new Image();
                case "TextElement": return new TextElement();
                case "TemplateContainer": return new TemplateContainer();
                default: return new VisualElement();
            }
        }

        private static bool Bool(string s) { return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase); }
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
                    case "picking-mode": e.pickingMode = Enum.Parse<PickingMode>(v, true); break;
                    case "focusable": e.focusable = Bool(v); break;
                    case "enabled": e.SetEnabled(Bool(v)); break;
                    case "style": ApplyStyle(v, e.style); break;
                    case "text":
                        if (e is TextElement t) t.text = v;
                        else if (e is Toggle g) g.text = v;
                        break;
                    case "enable-rich-text": if (e is TextElement r) r.enableRichText = Bool(v); break;
                    case "label":
                        if (e is TextField lf) lf.label = v;
                        else if (e is Toggle lg) lg.label = v;
                        else if (e is Slider ls) ls.label = v;
                        break;
                    case "value":
                        if (e is TextField vf) vf.SetValueWithoutNotify(v);
                        else if (e is Toggle vg) vg.SetValueWithoutNotify(Bool(v));
                        else if (e is Slider vs) vs.SetValueWithoutNotify(Float(v));
                        break;
                    case "low-value": if (e is Slider lo) lo.lowValue = Float(v); break;
                    case "high-value": if (e is Slider hi) hi.highValue = Float(v); break;
                    case "password":
                    case "is-password-field": if (e is TextField pf) pf.isPasswordField = Bool(v); break;
                    case "mask-character": if (e is TextField mf && v.Length > 0) mf.maskChar = v[0]; break;
                    case "max-length": if (e is TextField xf) xf.maxLength = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "multiline": if (e is TextField nf) nf.multiline = Bool(v); break;
                    case "readonly":
                    case "is-read-only": if (e is TextField rf) rf.isReadOnly = Bool(v); break;
                }
            }
        }

        /// <summary>The inline style declarations the stand-in keeps: display, visibility, position, opacity and pixel/percent sizes.</summary>
        private static void ApplyStyle(string css, IStyle style)
        {
            foreach (var declaration in css.Split(';'))
            {
                var colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                var key = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                var v = declaration.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "display": style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": style.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "position": style.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "opacity": if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var o)) style.opacity = o; break;
                    case "left": style.left = LengthOf(v); break;
                    case "top": style.top = LengthOf(v); break;
                    case "right": style.right = LengthOf(v); break;
                    case "bottom": style.bottom = LengthOf(v); break;
                    case "width": style.width = LengthOf(v); break;
                    case "height": style.height = LengthOf(v); break;
                }
            }
        }

        private static StyleLength LengthOf(string v)
        {
            if (v == "auto") return StyleKeyword.Auto;
            bool percent = v.EndsWith("%", StringComparison.Ordinal);
            var number = v.TrimEnd('%').Replace("px", "").Trim();
            if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return StyleKeyword.Null;
            return percent ? Length.Percent(f) : new Length(f);
        }
    }
}
