// Stand-in for the Unity engine (UI Toolkit element tree): hierarchy, names and classes, queries,
// inline style, enabled state, focus, event dispatch and the scheduler. No layout is computed.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }

        public abstract void Focus();
        public abstract void Blur();
    }

    /// <summary>A document's panel: only whether an element is on one matters here.</summary>
    public interface IPanel
    {
    }

    internal sealed class Panel : IPanel
    {
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panel space is screen space with y running down from the top (scale 1).</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            // Only the y axis is flipped and the panel is ignored, unlike Unity, which also
            // applies the panel's scaling.
            return new Vector2(screenPosition.x, Screen.height - screenPosition.y);
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        private readonly InlineStyle _style = new InlineStyle();
        private VisualElement _parent;
        private ResolvedStyle _resolved;

        internal IPanel OwnPanel;
        /// <summary>
        /// One static focused element is shared by every element and panel, unlike Unity, which
        /// keeps focus per panel in its focus controller.
        /// </summary>
        internal static VisualElement Focused;

        public VisualElement() { }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => NoCustomStyle.Instance;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(_sheets);

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>
        /// Does nothing, and generateVisualContent is never called, unlike Unity, which schedules a
        /// repaint that invokes that callback.
        /// </summary>
        public void MarkDirtyRepaint() { }

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e._parent) { if (!e.enabledSelf) return false; }
                return true;
            }
        }

        public void SetEnabled(bool value) { enabledSelf = value; }

        /// <summary>Not laid out: the inline left/top/width/height in pixels, zero where unset.</summary>
        public Rect layout => new Rect(_style.left.Pixels ?? 0f, _style.top.Pixels ?? 0f, _style.width.Pixels ?? 0f, _style.height.Pixels ?? 0f);

        /// <summary>
        /// Adds up the parents' inline left and top without transforms or computed layout, unlike
        /// Unity's worldBound.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var r = layout;
                float x = r.x, y = r.y;
                for (var p = _parent; p != null; p = p._parent) { var l = p.layout; x += l.x; y += l.y; }
                return new Rect(x, y, r.width, r.height);
            }
        }

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e.OwnPanel;
            }
        }

        // ------------------------------------------------------------ hierarchy

        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;

        public VisualElement ElementAt(int index) { return contentContainer == this ? _children[index] : contentContainer.ElementAt(index); }

        public IEnumerable<VisualElement> Children() { return (contentContainer == this ? _children : contentContainer._children).ToArray(); }

        public void Add(VisualElement child)
        {
            if (contentContainer != this) { contentContainer.Add(child); return; }
            HierarchyInsert(_children.Count, child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer != this) { contentContainer.Insert(index, element); return; }
            HierarchyInsert(index, element);
        }

        public void RemoveAt(int index)
        {
            if (contentContainer != this) { contentContainer.RemoveAt(index); return; }
            HierarchyRemove(_children[index]);
        }

        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var c in _children.ToArray()) HierarchyRemove(c);
        }

        public void RemoveFromHierarchy()
        {
            _parent?.HierarchyRemove(this);
        }

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        /// <summary>True when child is this element's descendant.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e._parent) { if (e._parent == this) return true; }
            return false;
        }

        /// <summary>Adds to this element itself, whatever its contentContainer (Unity's hierarchy.Add).</summary>
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child._parent == this)
            {
                var at = _children.IndexOf(child);
                _children.RemoveAt(at);
                if (at < index) index--;
            }
            else
            {
                child.RemoveFromHierarchy();
            }
            _children.Insert(index, child);
            child._parent = this;
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (Focused != null && (Focused == child || child.Contains(Focused))) Focused.Blur();
            _children.Remove(child);
            child._parent = null;
        }

        internal List<VisualElement> HierarchyChildren => _children;

        // ------------------------------------------------------------ classes

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) { _classes.Remove(className); }
        public bool ClassListContains(string cls) { return _classes.Contains(cls); }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        // ------------------------------------------------------------ focus

        public bool canGrabFocus => focusable && enabledInHierarchy && panel != null;

        public override void Focus()
        {
            if (!canGrabFocus || Focused == this) return;
            var old = Focused;
            Focused = this;
            // Only FocusOutEvent and FocusInEvent are sent, unlike Unity, which also sends
            // BlurEvent and FocusEvent.
            old?.SendEvent(new FocusOutEvent());
            SendEvent(new FocusInEvent());
        }

        public override void Blur()
        {
            if (Focused != this) return;
            Focused = null;
            SendEvent(new FocusOutEvent());
        }

        // ------------------------------------------------------------ events

        /// <summary>Trickles down from the root, runs the target's callbacks, then bubbles up.</summary>
        public override void SendEvent(EventBase e)
        {
            // The event is dispatched at once and even off a panel, unlike Unity, which queues it
            // in the panel's dispatcher.
            e.target ??= this;
            var path = new List<VisualElement>();
            for (var p = _parent; p != null; p = p._parent) path.Add(p);

            for (int i = path.Count - 1; i >= 0; i--)
            {
                path[i].InvokeCallbacks(e, TrickleDown.TrickleDown);
                if (e.isPropagationStopped) return;
            }

            InvokeCallbacks(e, TrickleDown.TrickleDown);
            InvokeCallbacks(e, TrickleDown.NoTrickleDown);
            if (e.isPropagationStopped) return;

            foreach (var p in path)
            {
                p.InvokeCallbacks(e, TrickleDown.NoTrickleDown);
                if (e.isPropagationStopped) return;
            }
        }

        // ------------------------------------------------------------ scheduler

        public IVisualElementScheduler schedule => new Scheduler(this);

        private static readonly List<ScheduledItem> Scheduled = new List<ScheduledItem>();

        private static long NowMs => (long)(Time.unscaledTime * 1000f);

        /// <summary>Runs once each scheduled item that is due and whose element is on a panel; the frame loop calls this.</summary>
        internal static void RunScheduled()
        {
            long now = NowMs;
            foreach (var item in Scheduled.ToArray())
            {
                if (item.Element.panel == null || now < item.Start + item.Delay) continue;
                Scheduled.Remove(item);
                item.Action();
            }
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;
            public Scheduler(VisualElement element) { _element = element; }

            public IVisualElementScheduledItem Execute(Action updateEvent)
            {
                var item = new ScheduledItem { Element = _element, Action = updateEvent, Start = NowMs };
                Scheduled.Add(item);
                return item;
            }
        }

        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            public VisualElement Element;
            public Action Action;
            public long Start, Delay;

            public IVisualElementScheduledItem StartingIn(long delayMs) { Delay = delayMs; return this; }
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    // ---------------------------------------------------------------- queries

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return Find<T>(e, name, className, null);
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
        {
            return Find<VisualElement>(e, name, className, null);
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className);
        }

        /// <summary>Depth-first, the root included; collects into all when given, else returns the first match.</summary>
        internal static T Find<T>(VisualElement e, string name, string className, List<T> all) where T : VisualElement
        {
            if (e == null) return null;
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                if (all == null) return t;
                all.Add(t);
            }
            foreach (var c in e.HierarchyChildren)
            {
                var found = Find(c, name, className, all);
                if (found != null) return found;
            }
            return null;
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public List<T> ToList()
        {
            var all = new List<T>();
            UQueryExtensions.Find(_root, _name, _className, all);
            return all;
        }
    }
}
