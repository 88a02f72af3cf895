using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The client's window system. Owns one UI Toolkit <see cref="UIDocument"/>, drawn above the
    /// game, and gives windows somewhere to live.
    ///
    /// A window can be any size and anywhere, overlap, and be moved by its own header; see
    /// <see cref="WindowDrag"/>. The document root ignores picking, so outside a window clicks
    /// still reach the world beneath it.
    ///
    /// The stylesheet is the Glimgoria theme (<c>Resources/UI/Glimgoria</c>).
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class UiShell : MonoBehaviour
    {
        /// <summary>The theme every window is styled with.</summary>
        public const string ThemeResource = "UI/Glimgoria";

        private static UiShell _instance;
        private UIDocument _document;
        private VisualElement _prepared;        // the document root we last turned pass-through
        private StyleSheet _theme;

        /// <summary>Null only if no UiShell has been instantiated.</summary>
        public static UiShell Instance => _instance;

        /// <summary>
        /// The window host — <c>UIDocument.rootVisualElement</c>.
        ///
        /// Re-fetched every call rather than cached, because the document's root can be rebuilt;
        /// a root not seen before is prepared once before it is handed out.
        /// </summary>
        public VisualElement Root
        {
            get
            {
                var root = _document != null ? _document.rootVisualElement : null;
                if (root == null) { return null; }
                // A rebuilt document hands back a new root object. Comparing by reference catches
                // this, so each new root is made pass-through and themed exactly once.
                if (!ReferenceEquals(root, _prepared))
                {
                    Prepare(root);
                    _prepared = root;
                }
                return root;
            }
        }

        private void Awake()
        {
            _document = GetComponent<UIDocument>();
            // The most recently awakened shell becomes Instance.
            _instance = this;
        }

        private void OnDestroy()
        {
            // The static is cleared only by the shell that owns it, so destroying an older shell
            // does not null a newer one.
            if (ReferenceEquals(_instance, this)) { _instance = null; }
        }

        /// <summary>
        /// Builds a window from a layout in Resources and parents it into the tree. The returned
        /// element is what the window reads and writes; the caller decides whether it starts out
        /// showing.
        ///
        /// The windows are children of the one window host, so they stack above the world for free.
        /// </summary>
        /// <param name="resourcePath">Resources/ path, .uxml stripped.</param>
        /// <param name="windowName">Name of the window element inside the layout.</param>
        public VisualElement AttachWindow(string resourcePath, string windowName)
        {
            var root = Root;
            if (root == null) { return null; }

            var layout = Resources.Load<VisualTreeAsset>(resourcePath);
            if (layout == null)
            {
                Debug.LogError($"UiShell: no window layout at Resources/{resourcePath}.uxml.");
                return null;
            }

            // The instantiated layout is a full-screen carrier that ignores picking; the named
            // element inside it is the window.
            var carrier = layout.Instantiate();
            // The carrier is full-screen, so it must not pick, or it would block the world
            // everywhere.
            carrier.pickingMode = PickingMode.Ignore;
            carrier.style.position = Position.Absolute;
            carrier.style.left = 0;
            carrier.style.top = 0;
            carrier.style.right = 0;
            carrier.style.bottom = 0;
            root.Add(carrier);

            var window = carrier.Q(windowName);
            if (window == null)
            {
                Debug.LogError(carrier.childCount == 0
                    ? $"Resources/{resourcePath}.uxml produced no elements at all, so it did not parse — the name UiShell " +
                      $"then fails to find ('{windowName}') is a symptom and not the cause. Check the file is well-formed XML. " +
                      $"The usual cause here is a comment containing a double hyphen, which XML forbids and which every " +
                      $"modifier class in Glimgoria.uss contains."
                    : $"Resources/{resourcePath}.uxml has no element named '{windowName}', which is the one the panel " +
                      $"showing it looks for. Put the name back on the outermost element of that layout.");
                // On failure the carrier is removed again, so no empty full-screen element is left
                // in the host.
                carrier.RemoveFromHierarchy();
                return null;
            }

            return window;
        }

        /// <summary>
        /// Creates a full-screen overlay that does not take clicks.
        /// </summary>
        public VisualElement AttachLayer(string className)
        {
            var root = Root;
            if (root == null) { return null; }

            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.AddToClassList(className);
            layer.style.position = Position.Absolute;
            layer.style.left = 0;
            layer.style.top = 0;
            layer.style.right = 0;
            layer.style.bottom = 0;
            root.Add(layer);
            return layer;
        }

        /// <summary>
        /// Hides every child of the window host except the one or two given.
        /// </summary>
        public void HideWindowsExcept(VisualElement keep, VisualElement alsoKeep = null)
        {
            var root = Root;
            if (root == null) { return; }
            foreach (var child in root.Children())
            {
                var show = ReferenceEquals(child, keep) || ReferenceEquals(child, alsoKeep);
                // StyleKeyword.Null drops the inline value and lets the stylesheet's display
                // apply, instead of forcing Flex.
                child.style.display = show
                    ? new StyleEnum<DisplayStyle>(StyleKeyword.Null)
                    : new StyleEnum<DisplayStyle>(DisplayStyle.None);
            }
        }

        public void RestoreWindows()
        {
            var root = Root;
            if (root == null) { return; }
            foreach (var child in root.Children())
            {
                // RestoreWindows clears only the inline display. A window whose stylesheet hides
                // it stays hidden.
                child.style.display = StyleKeyword.Null;
            }
        }

        // ------------------------------------------------------------------ coordinates

        /// <summary>
        /// Converts a point in GUI space (origin at the TOP-left, the space Event.mousePosition is
        /// reported in) into the panel's space, whichever way that space's own y axis runs — see
        /// <see cref="TryProbe"/>.
        /// </summary>
        public bool TryGetPanelPoint(Vector2 guiPoint, out Vector2 panelPoint)
        {
            panelPoint = default;
            var panel = Root?.panel;
            if (panel == null) { return false; }
            if (!TryProbe(panel, out var origin, out var spanX, out var spanY, out var probeStartsAtTheTop)) { return false; }

            // ScreenToPanel takes a bottom-left Screen point, so the GUI y is flipped unless the
            // probe showed the panel already runs top-down.
            var screenPoint = new Vector2(guiPoint.x, probeStartsAtTheTop ? guiPoint.y : Screen.height - guiPoint.y);
            panelPoint = RuntimePanelUtils.ScreenToPanel(panel, screenPoint);
            return true;
        }

        /// <summary>Whether a point is over a window's rendered rect — outside it the click reaches the world.</summary>
        public bool WindowContains(VisualElement element, Vector2 guiPoint)
        {
            return TryGetGuiRect(element, out var rect) && rect.Contains(guiPoint);
        }

        /// <summary>
        /// The element's resolved rect in GUI space (origin at the top-left).
        ///
        /// Panel coordinates are not screen pixels, so they cannot be handed to IMGUI directly;
        /// the element's bounds are mapped through the panel's probed origin and span.
        /// </summary>
        public bool TryGetGuiRect(VisualElement element, out Rect rect)
        {
            rect = default;
            if (element == null || element.panel == null) { return false; }

            // A hidden window has no rect, so a click where it would be still reaches the world.
            if (element.resolvedStyle.display == DisplayStyle.None) { return false; }

            var world = element.worldBound;
            if (world.width <= 0f || world.height <= 0f) { return false; }

            if (!TryProbe(element.panel, out var origin, out var spanX, out var spanY, out var probeStartsAtTheTop))
            {
                return false;
            }

            // Worked example on a 1920x1080 screen: with origin.y = 1080 and spanY = -1080, an
            // element at world.yMin = 100 gives topEdge = (100 - 1080) / -1080 ≈ 0.907. The flip
            // below then turns that into a top of (1 - 0.907) * 1080 ≈ 100.
            var topEdge = (world.yMin - origin.y) / spanY;      // fraction of the screen from the probe's origin
            var bottomEdge = (world.yMax - origin.y) / spanY;
            var left = (world.xMin - origin.x) / spanX * Screen.width;
            var right = (world.xMax - origin.x) / spanX * Screen.width;

            var top = (probeStartsAtTheTop ? topEdge : 1f - topEdge) * Screen.height;
            var bottom = (probeStartsAtTheTop ? bottomEdge : 1f - bottomEdge) * Screen.height;

            // With a negative span the computed top can come out larger than the bottom, so
            // Min/Max reorder the edges into a valid rect.
            rect = Rect.MinMaxRect(
                Mathf.Min(left, right), Mathf.Min(top, bottom),
                Mathf.Max(left, right), Mathf.Max(top, bottom));
            return true;
        }

        /// <summary>
        /// Derives the panel's screen-to-panel map from the panel itself by probing two screen
        /// corners. The mapping is treated as separable — x maps only x, y maps only y — so the
        /// origin and the axis spans are all there is. A positive y span means the panel's y runs
        /// the same way as the probe. Re-derived on every call, like Root above.
        /// </summary>
        private static bool TryProbe(IPanel panel, out Vector2 atOrigin, out float spanX, out float spanY, out bool probeStartsAtTheTop)
        {
            atOrigin = RuntimePanelUtils.ScreenToPanel(panel, Vector2.zero);
            var atFarCorner = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(Screen.width, Screen.height));
            spanX = atFarCorner.x - atOrigin.x;
            spanY = atFarCorner.y - atOrigin.y;
            // The sign of the y span gives the panel's y direction: positive means panel y grows
            // downward like GUI space, negative means it grows upward like Screen space.
            probeStartsAtTheTop = spanY > 0f;

            // A near-zero span means the panel has no usable size yet. Returning false here keeps
            // TryGetGuiRect from dividing by it.
            return !Mathf.Approximately(spanX, 0f) && !Mathf.Approximately(spanY, 0f);
        }

        // ------------------------------------------------------------------ theme

        public static Label NewLabel(string className = null)
        {
            // Rich text off, on purpose: label text can be server data or player names, and
            // markup in it must not render as styling.
            var label = new Label { enableRichText = false };
            if (!string.IsNullOrEmpty(className)) { label.AddToClassList(className); }
            return label;
        }

        private void Prepare(VisualElement root)
        {
            // The root spans the screen. Without Ignore it would eat every click meant for the
            // world.
            root.pickingMode = PickingMode.Ignore;
            // The theme is loaded lazily and kept, so later roots reuse the same asset.
            if (_theme == null) { _theme = Resources.Load<StyleSheet>(ThemeResource); }
            // The Contains check keeps the sheet from being added twice to the same root.
            if (_theme != null && !root.styleSheets.Contains(_theme)) { root.styleSheets.Add(_theme); }
        }
    }

    /// <summary>
    /// Window dragging — a window is moved by its header, is kept reachable on screen, and its
    /// position is remembered in PlayerPrefs under the window's name.
    /// </summary>
    public sealed class WindowDrag
    {
        /// <param name="anchor">
        /// <c>Top</c>: the window is positioned by its top edge. <c>Bottom</c>: it is positioned by
        /// its bottom edge, measured from the parent's bottom, so it grows upward.
        /// </param>
        public WindowDrag(Anchor anchor = Anchor.Top)
        {
            _anchor = anchor;
        }

        public enum Anchor { Top, Bottom }

        private const float VisibleMargin = 48f;
        private const string PrefsPrefix = "glimgoria.window.";

        private readonly Anchor _anchor;
        private VisualElement _window;
        private VisualElement _handle;

        private Vector2 _placed;                // top-left in the parent's space, or the flipped bottom offset for a Bottom window
        private bool _hasPlacement;
        private bool _loaded;

        // The drag, in panel space: where the handle was, and where the container was.
        private Vector2 _grabbedAt;
        private Vector2 _grabbedFrom;
        private bool _dragging;

        /// <summary>
        /// Disables moving — the position is kept and pointer presses on the header are not taken.
        /// The clamp that keeps a window reachable stays.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// Only the header receives the grab, so a press anywhere else reaches the window's content.
        /// </summary>
        public void Bind(VisualElement window, string handleName)
        {
            // The old binding is cleared first, so a failed bind leaves nothing draggable.
            _window = null;
            _handle = null;
            _dragging = false;
            if (window == null) { return; }

            var handle = window.Q<VisualElement>(handleName);
            if (handle == null)
            {
                Debug.LogWarning($"The layout for '{window.name}' has no element named '{handleName}', so that window cannot be moved. Not fatal — everything else about it works — but this is usually a header that was renamed rather than a decision.");
                return;
            }
            _window = window;
            _handle = handle;

            // The saved position is read only once per WindowDrag. A later Bind keeps the live
            // placement instead of reverting to the stored one.
            if (!_loaded)
            {
                Load(window.name);
                _loaded = true;
            }

            handle.RegisterCallback<PointerDownEvent>(OnPointerDown);
            handle.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            handle.RegisterCallback<PointerUpEvent>(OnPointerUp);

            // At bind time the window has no measured size yet, so a saved position is applied
            // once its geometry is known.
            var container = window;
            container.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            // Nothing is applied until a position exists, either loaded or dragged, and the
            // pointer owns the position during a drag.
            if (!_hasPlacement || _dragging) { return; }
            if (!TryMeasure(out var topLeft, out var bounds, out var parent)) { return; }

            // Re-clamp to whatever size it really is, but not while the pointer owns the position.
            // _placed is stored flipped for a Bottom window, so flip it back before comparing.
            var curBottom = Flip(_placed, bounds, parent);
            // Place changes style, and that raises another GeometryChangedEvent. The 0.5 tolerance
            // stops the handler from re-placing forever over sub-pixel differences.
            if (Vector2.Distance(topLeft, Clamp(curBottom)) > 0.5f) { Place(curBottom); }
        }

        // ------------------------------------------------------------------ drag

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (Locked || _window == null || _handle == null) { return; }
            // Presses on header buttons and toggles must reach those controls, so they never start
            // a drag.
            if (PressBelongsToAControl(evt.target as VisualElement)) { return; }
            if (!TryMeasure(out var topLeft, out var bounds, out var parent)) { return; }

            // The drag keeps the grab point and the start position. Each move then places the
            // window at start plus total pointer delta, so no error builds up between steps.
            _grabbedAt = evt.position;
            _grabbedFrom = topLeft;
            _dragging = true;
            // Capture keeps move and up events coming to the handle after the pointer leaves the
            // header.
            _handle.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            // Without the capture check, moves from another pointer, or after capture was lost,
            // would move the window.
            if (!_dragging || _handle == null || !_handle.HasPointerCapture(evt.pointerId)) { return; }
            Place(_grabbedFrom + ((Vector2)evt.position - _grabbedAt));
            evt.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // An up event is handled only for the pointer this handle captured.
            if (_handle == null || !_handle.HasPointerCapture(evt.pointerId)) { return; }
            _handle.ReleasePointer(evt.pointerId);
            // Prefs are written once, at the end of a real drag, not on every move.
            if (_dragging) { _dragging = false; Save(); }
            evt.StopPropagation();
        }

        /// <summary>
        /// Presses on buttons and toggles inside the header reach those controls instead of
        /// starting a drag. The climb stops at the handle.
        /// </summary>
        private bool PressBelongsToAControl(VisualElement target)
        {
            // The climb stops at the handle, so controls outside the header never block a drag.
            for (var e = target; e != null && !ReferenceEquals(e, _handle); e = e.parent)
            {
                if (e is Button || e is Toggle) { return true; }
            }
            return false;
        }

        // ------------------------------------------------------------------ placement

        /// <summary>
        /// Moves the window so its top-left sits at the clamped position, anchoring it by its top
        /// or bottom edge and clearing the opposite edge.
        /// </summary>
        private void Place(Vector2 wanted)
        {
            if (_window == null || !TryMeasure(out _, out var bounds, out var parent)) { return; }

            var topLeft = Clamp(wanted);
            // A Bottom window stores its offset from the parent's bottom. That keeps the saved
            // value meaningful when the window's height changes.
            _placed = Flip(topLeft, bounds, parent);
            _hasPlacement = true;

            _window.style.left = topLeft.x;
            _window.style.right = StyleKeyword.Auto;

            // worldBound includes the translate. Zeroing it makes left/top the only offset, so
            // TryMeasure reads back the position that was set.
            _window.style.translate = new Translate(0f, 0f);

            if (_anchor == Anchor.Bottom)
            {
                _window.style.top = StyleKeyword.Auto;
                _window.style.bottom = _placed.y;
            }
            else
            {
                _window.style.top = _placed.y;
                _window.style.bottom = StyleKeyword.Auto;
            }
        }

        /// <summary>
        /// Mirrors a position from the parent's bottom edge for a Bottom window. The flip is its own
        /// inverse.
        /// </summary>
        private Vector2 Flip(Vector2 point, Rect bounds, Rect parent)
        {
            if (_anchor != Anchor.Bottom) { return point; }
            // Example: parent height 600, window height 200 and top 300 give a bottom offset of
            // 600 - 300 - 200 = 100. Applying the flip again to 100 gives 300 back.
            return new Vector2(point.x, parent.height - point.y - bounds.height);
        }

        /// <summary>
        /// Keeps at least part of the handle inside the parent, so a window can never be lost
        /// off-screen with no way to grab it again. The reachable portion is the margin, or the
        /// handle's own size when it is smaller.
        /// </summary>
        private Vector2 Clamp(Vector2 wanted)
        {
            // Before layout there is nothing to clamp against, so the wanted position passes
            // through unchanged.
            if (!TryMeasure(out _, out _, out var parent) || !TryHandleWithinWindow(out var handle))
            {
                return wanted;
            }
            // When the handle is narrower than the margin, the whole handle is what must stay
            // visible; it can be no more than that.
            var safeMargin = Mathf.Min(VisibleMargin, handle.width);
            var safeMarginY = Mathf.Min(VisibleMargin, handle.height);

            // Example: parent width 800, handle xMin 0, xMax 300 and margin 48 allow x from -252
            // to 752, so at least 48 px of header stays visible. The y lower bound keeps the
            // header's top from rising above the parent's top.
            return new Vector2(
                Mathf.Clamp(wanted.x, safeMargin - handle.xMax, parent.width - safeMargin - handle.xMin),
                Mathf.Clamp(wanted.y, -handle.yMin, parent.height - safeMarginY - handle.yMin));
        }

        /// <summary>
        /// The window's top-left relative to its parent, with the window's and the parent's
        /// rendered bounds. False while either has not been laid out yet.
        /// </summary>
        private bool TryMeasure(out Vector2 at, out Rect bounds, out Rect parent)
        {
            at = default;
            bounds = default;
            parent = default;
            if (_window == null || _window.parent == null || _window.panel == null) { return false; }

            bounds = _window.worldBound;
            parent = _window.parent.worldBound;
            if (bounds.width <= 0f || bounds.height <= 0f || parent.width <= 0f || parent.height <= 0f)
            {
                return false;  // not laid out yet — GeometryChangedEvent comes back around with a real size
            }

            // Both rects are world-space, so subtracting the parent's corner gives the
            // parent-relative position that left/top expect.
            at = new Vector2(bounds.xMin - parent.xMin, bounds.yMin - parent.yMin);
            return true;
        }

        private bool TryHandleWithinWindow(out Rect within)
        {
            within = default;
            if (_window == null || _handle == null || _handle.panel == null) { return false; }

            var handle = _handle.worldBound;
            var bound = _window.worldBound;
            if (handle.width <= 0f || handle.height <= 0f) { return false; }

            // The handle rect is expressed relative to the window's top-left, which Clamp needs to
            // bound the window position.
            within = new Rect(handle.xMin - bound.xMin, handle.yMin - bound.yMin, handle.width, handle.height);
            return true;
        }

        // ------------------------------------------------------------------ persistence

        private void Load(string windowName)
        {
            // The keys are per window name. Windows that share a name share one saved position.
            var xKey = PrefsPrefix + windowName + ".x";
            var yKey = PrefsPrefix + windowName + ".y";
            // Both keys must exist. A half-written pair is ignored rather than half-applied.
            if (!PlayerPrefs.HasKey(xKey) || !PlayerPrefs.HasKey(yKey)) { return; }

            _placed = new Vector2(PlayerPrefs.GetFloat(xKey), PlayerPrefs.GetFloat(yKey));
            _hasPlacement = true;
        }

        private void Save()
        {
            if (_window == null) { return; }
            PlayerPrefs.SetFloat(PrefsPrefix + _window.name + ".x", _placed.x);
            PlayerPrefs.SetFloat(PrefsPrefix + _window.name + ".y", _placed.y);
            // PlayerPrefs.Save flushes to disk now, so the position survives an abrupt exit.
            PlayerPrefs.Save();
        }
    }
}
