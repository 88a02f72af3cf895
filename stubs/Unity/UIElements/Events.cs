// Stand-in for the Unity engine (UI Toolkit events): callbacks registered per event type and
// phase, dispatched by SendEvent with trickle-down and bubbling. Only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum MouseButton { LeftMouse = 0 }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>Every event the stand-in sends trickles down and bubbles up.</summary>
    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() { isPropagationStopped = true; }

        /// <summary>Set by the first Clickable to act on the event, so clickables further up leave it (Unity's stops the press).</summary>
        internal bool ClickableHandled;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    /// <summary>Holds the callbacks of one element; Unity's base of every element.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry
        {
            public Type Type;
            public Delegate Original;
            public Action<EventBase> Invoke;
            public TrickleDown Phase;
        }

        private List<Entry> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            // A null callback is quietly ignored here, whereas Unity throws an ArgumentException.
            if (callback == null) return;
            _callbacks ??= new List<Entry>();
            foreach (var e in _callbacks)
            {
                if (e.Type == typeof(TEventType) && e.Phase == useTrickleDown && Equals(e.Original, callback)) return;
            }
            _callbacks.Add(new Entry { Type = typeof(TEventType), Original = callback, Phase = useTrickleDown, Invoke = evt => callback((TEventType)evt) });
        }

        public abstract void SendEvent(EventBase e);

        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (_callbacks == null) return;
            var type = evt.GetType();
            foreach (var e in _callbacks.ToArray())
            {
                if (e.Type == type && e.Phase == phase) e.Invoke(evt);
            }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class NotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
    }

    // ---------------------------------------------------------------- pointer and mouse

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }

        public static T GetPooled(Vector3 position, int button = 0, int pointerId = 0)
        {
            // Every call makes a new event, and nothing is pooled or needs disposing, unlike
            // Unity, whose pool reuses instances once they are disposed.
            return new T { position = position, button = button, pointerId = pointerId };
        }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class ClickEvent : PointerEventBase<ClickEvent> { }

    // Registered for by the client, never sent here: no pointer moves over laid-out elements.
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { }
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { }
    public class MouseEnterEvent : EventBase<MouseEnterEvent> { }
    public class MouseLeaveEvent : EventBase<MouseLeaveEvent> { }

    // ---------------------------------------------------------------- keyboard, focus, navigation

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        public static T GetPooled(char c, KeyCode keyCode)
        {
            return new T { character = c, keyCode = keyCode };
        }
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }
    public class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    // ---------------------------------------------------------------- layout and style (never sent: no layout)

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }
    public class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent> { }

    // ---------------------------------------------------------------- pointer capture and manipulators

    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return Captures.TryGetValue(pointerId, out var h) && ReferenceEquals(h, handler);
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            // This only replaces the dictionary entry; no capture or capture-out events are sent,
            // unlike Unity.
            Captures[pointerId] = handler;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) Captures.Remove(pointerId);
        }

        internal static IEventHandler GetCapturingElement(int pointerId)
        {
            return Captures.TryGetValue(pointerId, out var h) ? h : null;
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    /// <summary>Calls its handler when its element is clicked (a ClickEvent) or submitted; added to one element once.</summary>
    public class Clickable : IManipulator
    {
        private VisualElement _target;

        public Clickable(Action handler) { clicked += handler; }

        public event Action clicked;

        public VisualElement target
        {
            get => _target;
            set
            {
                _target = value;
                // This acts on ClickEvent and submit; Unity's Clickable tracks pointer down and up
                // itself.
                _target.RegisterCallback<ClickEvent>(OnClick);
                _target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
            }
        }

        private void OnClick(ClickEvent evt) { Invoke(evt); }
        private void OnSubmit(NavigationSubmitEvent evt) { Invoke(evt); }

        private void Invoke(EventBase evt)
        {
            if (evt.ClickableHandled || _target == null || !_target.enabledInHierarchy) return;
            evt.ClickableHandled = true;
            clicked?.Invoke();
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            manipulator.target = ele;
        }
    }
}
