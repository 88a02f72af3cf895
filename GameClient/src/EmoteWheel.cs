using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The emote wheel: hold a key, point somewhere, let go.
    ///
    /// Holding the key opens the wheel at the cursor; moving the mouse picks a slot by
    /// its angle from the centre; releasing <em>commits</em> -- the emote fires and the
    /// wheel shuts. Letting go with the pointer over the hub, beyond the ring, or over
    /// an empty slot cancels. A locked slot says what it needs instead of firing.
    ///
    /// Opened from the input-bar button instead, the wheel waits for a click rather
    /// than a release, and a click on the frame it opened is not taken as that click.
    ///
    /// The wheel is UI Toolkit: a window the shell attaches from UI/EmoteWheel and
    /// places at the cursor when it opens. The ring, the sectors and the pointer are
    /// painted by <see cref="WheelFace"/>; the icons are elements laid over it. When
    /// the shell tears the panel tree down, the next frame builds the window again.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class EmoteWheel : MonoBehaviour
    {
        /// <summary>
        /// The shell looks the window up by this resource path and name; both must match the UXML
        /// asset.
        /// </summary>
        private const string WindowResource = "UI/EmoteWheel";
        private const string WindowName = "emote-wheel";

        // The wheel's footprint on screen, centred at the cursor when it opens.
        private const float WheelSize = 360f;
        /// <summary>
        /// The pointer must be at least this far from the hub to pick a slot, so a small wobble
        /// near the centre still cancels.
        /// </summary>
        private const float HubRadius = 62f;
        private const float RingInner = 78f;
        /// <summary>
        /// Reach goes a little past the ring's outer edge so a pointer just over the rim still
        /// picks the slot.
        /// </summary>
        private const float RingOuter = 150f;
        /// <summary>
        /// How far the hovered tile and its glyph are pushed outwards; the face and the glyphs must
        /// use the same value to stay in line.
        /// </summary>
        private const float Lift = 6f;

        // Past this distance from the hub the pointer picks nothing.
        private const float Reach = 158f;

        // Where the icons sit and how large they, or the names standing in for them,
        // are drawn.
        private const float GlyphRadius = 114f;
        private const float IconSize = 32f;
        private const float LabelWidth = 72f;
        private const float LabelHeight = 40f;
        private const string IconFolder = "EmoteIcons/";
        private const string ShownClass = "emote-wheel--shown";

        // How long after the window is displayed the class that fades it in is added,
        // so the transition has a resolved style to start from.
        private const long OpeningDelayMs = 20L;

        // Classes for an icon, or for the name drawn when an emote has no icon.
        private const string IconClass = "emote-wheel__icon";
        private const string IconLitClass = "emote-wheel__icon--lit";
        private const string IconLockedClass = "emote-wheel__icon--locked";
        private const string LabelClass = "emote-wheel__label";
        private const string LabelLitClass = "emote-wheel__label--lit";
        private const string LabelLockedClass = "emote-wheel__label--locked";

        /// <summary>
        /// Shared by every wheel and kept for the whole run, so each icon is loaded at most once,
        /// including a null for a missing icon.
        /// </summary>
        private static readonly Dictionary<EmoteId, Texture2D> Icons =
            new Dictionary<EmoteId, Texture2D>();

        /// <summary>
        /// True while the wheel is open.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// The slot count drives the sector angles; _locked must hold at least as many entries, or
        /// indexing it will throw.
        /// </summary>
        private readonly EmoteId[] _slots = Emotes.DefaultSlots();

        /// <summary>
        /// Sized to eight; the face reads this same array, so lock changes reach it without being
        /// copied.
        /// </summary>
        private readonly bool[] _locked = new bool[Emotes.SlotCount];

        /// <summary>The slot under the cursor while open, -1 for the hub or beyond it.</summary>
        private int _hovered = -1;

        // Every screen point below is in UI panel coordinates (y-down, top-left);
        // Input.mousePosition is flipped into them in CursorPanelPoint.

        /// <summary>Where the wheel was opened; its hub. Panel coordinates.</summary>
        private Vector2 _centre;

        // Whether the window is displayed, so Show does not rewrite it every frame.
        private bool _shown;

        // Every reference below is rebuilt by EnsureWindow against the element the
        // shell attached.
        private VisualElement _window;

        /// <summary>
        /// Parallel to _glyphSlots: entry i is the glyph for slot _glyphSlots[i], and empty slots
        /// have no entry.
        /// </summary>
        private readonly List<VisualElement> _glyphs = new List<VisualElement>();

        private readonly List<int> _glyphSlots = new List<int>();

        private WheelFace _face;
        private Label _hubName;
        private Label _hubHint;

        private SimRunner _runner;

        /// <summary>
        /// Instance state; IsOpen mirrors it for other classes and is kept in step wherever this
        /// changes.
        /// </summary>
        private bool _open;

        // What opened the wheel, which decides what closes it: letting go of the key,
        // or a click.
        private Trigger _trigger;

        // Frame that opened the wheel; a click on that frame is the one that opened it.
        private int _openedFrame;

        private enum Trigger
        {
            None,
            Key,
            Button,
        }

        /// <summary>True while the wheel is open and the point is over its window.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            UiShell shell = UiShell.Instance;
            // Reports false when closed so callers do not treat clicks over a hidden window as the
            // wheel's.
            return _open && _window != null && shell != null
                && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>Opens or closes the wheel in click mode. The input-bar button calls
        /// this; in click mode the wheel stays open until a click, Escape, or the button
        /// is pressed again.</summary>
        public void Toggle()
        {
            if (_open)
            {
                Close();
            }
            else
            {
                OpenAtCursor(Trigger.Button);
            }
        }

        /// <summary>
        /// Closes the wheel if it is open -- the Escape seam. Reports whether it did, so
        /// the caller can stop Escape from falling through to close the panel under it.
        /// </summary>
        public bool TryClose()
        {
            if (!_open)
            {
                return false;
            }

            Close();
            return true;
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            // Cleared here because the static flag would otherwise keep reporting an open wheel
            // after this component stopped.
            IsOpen = false;
            _open = false;
            _trigger = Trigger.None;
            Show(false);
        }

        private void Update()
        {
            // A client that is not connected to a world has nothing to perform an
            // emote with, so the wheel never opens.
            WorldClient client = _runner.ActiveClient;
            // Close is called every frame while not ready, which also shuts a wheel that was open
            // when the connection dropped.
            if (client == null || !client.IsReady)
            {
                Close();
                return;
            }

            if (!EnsureWindow())
            {
                return;
            }

            if (!_open)
            {
                // Not opened while the HUD captures input or chat is typing, so typing the emote
                // key into a text field does not open the wheel.
                if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Emotes))
                {
                    OpenAtCursor(Trigger.Key);
                }
            }
            else
            {
                // Locks are re-read every open frame, so points earned while the wheel is open
                // unlock a slot right away.
                RefreshLocks(client);
                SetHovered(HoverIndex(CursorPanelPoint()));

                // Opened by the key, letting go of it commits; opened by the button,
                // the next click does -- but not one on the frame the wheel opened.
                bool released = _trigger == Trigger.Key
                    ? !Keybinds.Held(KeyAction.Emotes)
                    : Input.GetMouseButtonUp(0) && Time.frameCount != _openedFrame;
                if (released)
                {
                    Release(client);
                }
            }

            // Shown or hidden after the release is handled, so a committing frame ends hidden.
            Show(_open);
            IsOpen = _open;
        }

        // ------------------------------------------------------------------
        // Opening and closing
        // ------------------------------------------------------------------

        /// <summary>
        /// Opens the wheel centred on the cursor.
        /// </summary>
        private void OpenAtCursor(Trigger trigger)
        {
            UiShell shell = UiShell.Instance;
            if (shell == null || _window == null)
            {
                return;
            }

            Vector2 cursor = CursorPanelPoint();

            // A wheel half off the panel is half a wheel, so clamp the hub inside where
            // the wheel can fit.
            const float half = WheelSize / 2f;
            // NaN when there is no root or no resolved layout yet; clamping is then skipped.
            float panelW = shell.Root != null ? shell.Root.resolvedStyle.width : float.NaN;
            float panelH = shell.Root != null ? shell.Root.resolvedStyle.height : float.NaN;
            // A panel smaller than the wheel cannot hold it whole, so the cursor is used as is
            // rather than clamping to an inverted range.
            if (!float.IsNaN(panelW) && panelW > 2f * half)
            {
                cursor.x = Mathf.Clamp(cursor.x, half, panelW - half);
            }

            if (!float.IsNaN(panelH) && panelH > 2f * half)
            {
                cursor.y = Mathf.Clamp(cursor.y, half, panelH - half);
            }

            _centre = cursor;
            // The window is placed by its top-left corner, half the wheel size up and left of the
            // hub.
            _window.style.left = cursor.x - half;
            _window.style.top = cursor.y - half;

            _open = true;
            _trigger = trigger;
            // Remembered so the click that opened the wheel in button mode is not read as the
            // commit.
            _openedFrame = Time.frameCount;
            // Clears any hover left from the last opening so the hub does not start showing an old
            // pick.
            SetHovered(-1);

            UpdateHub();
        }

        /// <summary>
        /// Re-reads each slot's unlock state and repaints the moment any of them
        /// changed. Cheap every frame: a handful of comparisons.
        /// </summary>
        private void RefreshLocks(WorldClient client)
        {
            bool changed = false;
            for (int slot = 0; slot < _slots.Length; ++slot)
            {
                // An empty slot is never locked, so it stays a cancel rather than showing a
                // requirement.
                bool locked = _slots[slot] != EmoteId.None
                              && client.FeedbackPoints < Emotes.RequiredFeedbackPoints(_slots[slot]);

                if (_locked[slot] != locked)
                {
                    _locked[slot] = locked;
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }

            // The face shares the _locked array, so a repaint is all it needs to show the new
            // locks.
            _face?.MarkDirtyRepaint();
            PlaceGlyphs();
            UpdateHub();
        }

        /// <summary>
        /// The gesture finished: act on where the pointer is, then close.
        ///
        /// Only ever called on the frame the release is seen -- Close then clears the
        /// open state, so nothing here can fire twice for one release.
        /// </summary>
        private void Release(WorldClient client)
        {
            int hovered = _hovered;
            // Closed first, using the hover read before Close resets it to -1.
            Close();

            // The hub (-1), anything past the last slot and an empty slot are
            // "nothing was there", so cancel stays reachable without moving far.
            if (hovered < 0 || hovered >= _slots.Length || _slots[hovered] == EmoteId.None)
            {
                return;
            }

            if (_locked[hovered])
            {
                // A locked pick explains itself instead of firing, and the wheel still closes.
                Explain(_slots[hovered]);
                return;
            }

            Perform(client, _slots[hovered]);
        }

        /// <summary>
        /// Asks the server to perform one emote for the local player.
        /// </summary>
        private static void Perform(WorldClient client, EmoteId emote)
        {
            // Checked again, so a call with a client that stopped being ready sends nothing.
            if (client != null && client.IsReady)
            {
                client.Emote(emote);
            }
        }

        /// <summary>
        /// Says why a locked pick did nothing, through the notification panel, since
        /// the wheel is already shut. Feedback has no skill, so none is named.
        /// </summary>
        private void Explain(EmoteId emote)
        {
            // Looked up each time; without the panel on this object a locked pick stays silent.
            NotificationPanel notifications = GetComponent<NotificationPanel>();
            if (notifications == null)
            {
                return;
            }

            int points = Emotes.RequiredFeedbackPoints(emote);
            // One point gets its own wording; any other count, including zero, uses the numbered
            // form.
            notifications.Post(points == 1
                ? Emotes.DisplayName(emote) + " unlocks after your first feedback point."
                : string.Format("{0} unlocks at {1} feedback points.",
                    Emotes.DisplayName(emote), points),
                SkillId.None, null);
        }

        // ------------------------------------------------------------------
        // Geometry
        // ------------------------------------------------------------------

        /// <summary>
        /// Unity's mouse position flipped into the UI panel's coordinates, or the
        /// flipped screen point when the shell cannot map it.
        /// </summary>
        private Vector2 CursorPanelPoint()
        {
            // Unity's mouse position is y-up from the bottom-left; subtracting from the screen
            // height makes it y-down like the panel.
            Vector2 screen = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            UiShell shell = UiShell.Instance;
            // Falls back to the flipped screen point, which matches panel coordinates only when
            // the panel is unscaled.
            return shell != null && shell.TryGetPanelPoint(screen, out Vector2 panelPoint) ? panelPoint : screen;
        }

        /// <summary>Which slot a panel point is in, or -1 for the hub or beyond it.</summary>
        private int HoverIndex(Vector2 panelPoint)
        {
            int count = _slots.Length;
            if (count == 0)
            {
                return -1;
            }

            Vector2 offset = panelPoint - _centre;
            float distance = offset.magnitude;
            // The band between the hub and Reach picks a slot; inside the hub or past Reach is a
            // cancel.
            if (distance < HubRadius || distance > Reach)
            {
                return -1;
            }

            // Panel points are y-down, so the bearing runs clockwise on screen.
            float bearing = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
            float step = 360f / count;
            // Repeat wraps the bearing into 0..360 relative to the first sector's edge; the clamp
            // catches a result of exactly count from rounding at 360.
            return Mathf.Clamp(
                (int)(Mathf.Repeat(bearing - WedgeStart(count), 360f) / step),
                0,
                count - 1);
        }

        /// <summary>The bearing, in degrees, where the first sector begins: the first
        /// sector is centred straight up.</summary>
        private static float WedgeStart(int count)
        {
            // With 8 slots this is -112.5 degrees, so the first sector spans -112.5 to -67.5,
            // centred on -90, which is straight up in y-down coordinates.
            return -90f - 180f / count;
        }

        private void SetHovered(int index)
        {
            // Repaints only when the index changed or the face is out of step with it, as after a
            // rebuild.
            if (_hovered == index && _face != null && _face.Hovered == index)
            {
                return;
            }

            _hovered = index;
            if (_face != null)
            {
                _face.Hovered = index;
                _face.MarkDirtyRepaint();
            }

            PlaceGlyphs();
            UpdateHub();
        }

        /// <summary>
        /// The readout under the face: what the cursor is over, and what letting go
        /// or clicking there will do.
        /// </summary>
        private void UpdateHub()
        {
            if (_hubName == null || _hubHint == null)
            {
                return;
            }

            int index = _hovered;
            // Any index outside the slots is treated the same as the hub.
            bool beyond = index < 0 || index >= _slots.Length;
            bool empty = !beyond && _slots[index] == EmoteId.None;
            bool locked = !beyond && !empty && _locked[index];

            // Under the button there is no release to describe -- the next click is
            // the action.
            bool byButton = _trigger == Trigger.Button;

            string name;
            string hint;
            if (beyond)
            {
                name = "Emotes";
                hint = byButton
                    ? "Point, then click"
                    : "Point, then let go";
            }
            else if (empty)
            {
                name = "Empty slot";
                hint = byButton
                    ? "Click to cancel"
                    : "Let go to cancel";
            }
            else if (locked)
            {
                name = Emotes.DisplayName(_slots[index]);
                int points = Emotes.RequiredFeedbackPoints(_slots[index]);
                hint = points == 1
                    ? "Needs 1 feedback point"
                    : string.Format("Needs {0} feedback points", points);
            }
            else
            {
                name = Emotes.DisplayName(_slots[index]);
                hint = byButton
                    ? "Click to perform"
                    : "Let go to perform";
            }

            // Written only on change so hovering does not rebuild the text every frame.
            if (_hubName.text != name)
            {
                _hubName.text = name;
            }

            if (_hubHint.text != hint)
            {
                _hubHint.text = hint;
            }
        }

        // ------------------------------------------------------------------
        // The window
        // ------------------------------------------------------------------

        /// <summary>
        /// Attaches the wheel the first frame the shell has a say, and reports whether
        /// the element exists. A reference with no panel is the shell having torn the
        /// tree down under it, so the window is attached again.
        /// </summary>
        private bool EnsureWindow()
        {
            if (_window != null && _window.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                // The next frame asks again.
                return false;
            }

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
            {
                return false;
            }

            // Text read off the network (names, hints) must never carry markup.
            foreach (TextElement text in _window.Query<TextElement>().ToList())
            {
                text.enableRichText = false;
            }

            _hubName = _window.Q<Label>("emote-wheel-name");
            _hubHint = _window.Q<Label>("emote-wheel-hint");

            BuildFace();

            // Marked shown so that the Show below really hides the new window.
            _shown = true;
            Show(false);

            UpdateHub();
            return true;
        }

        /// <summary>
        /// Builds the painted face and one icon, or name, per filled slot.
        /// </summary>
        private void BuildFace()
        {
            // A rebuilt window holds no old face or glyphs, but the references are dropped here so
            // nothing stale is repositioned.
            _face?.RemoveFromHierarchy();
            foreach (VisualElement stale in _glyphs)
            {
                stale.RemoveFromHierarchy();
            }

            _glyphs.Clear();
            _glyphSlots.Clear();

            bool[] filled = new bool[_slots.Length];
            for (int slot = 0; slot < _slots.Length; ++slot)
            {
                filled[slot] = _slots[slot] != EmoteId.None;
            }

            // The face reads _locked by reference but receives its own filled array, so slot
            // contents are fixed until the next build.
            _face = new WheelFace(filled, _locked) { name = "emote-wheel-face" };
            _face.AddToClassList("emote-wheel__face");
            // Inserted first so the glyphs added after it draw on top.
            _window.Insert(0, _face);

            // An empty slot gets no glyph and shows as a bare sector.
            for (int slot = 0; slot < _slots.Length; ++slot)
            {
                if (_slots[slot] == EmoteId.None)
                {
                    continue;
                }

                VisualElement glyph;
                Texture2D icon = IconFor(_slots[slot]);
                if (icon != null)
                {
                    glyph = new VisualElement { name = "emote-wheel-icon-" + slot };
                    glyph.AddToClassList(IconClass);
                    glyph.style.backgroundImage = new StyleBackground(icon);
                }
                else
                {
                    // No icon: the wheel still names the emote rather than showing a
                    // blank sector.
                    Label fallback = new Label(Emotes.DisplayName(_slots[slot]))
                    {
                        name = "emote-wheel-label-" + slot,
                    };
                    fallback.enableRichText = false;
                    glyph = fallback;
                    glyph.AddToClassList(LabelClass);
                }

                // Glyphs ignore the pointer so they never take clicks or hover away from the
                // window.
                glyph.pickingMode = PickingMode.Ignore;
                glyph.style.position = Position.Absolute;
                _window.Add(glyph);

                _glyphs.Add(glyph);
                _glyphSlots.Add(slot);
            }

            PlaceGlyphs();
        }

        /// <summary>
        /// Positions every glyph on its sector and marks it lit or locked. The hovered,
        /// unlocked glyph is lifted outwards along with its tile.
        /// </summary>
        private void PlaceGlyphs()
        {
            int count = _slots.Length;
            if (count == 0)
            {
                return;
            }

            // The wheel is WheelSize across the window; its centre is all that matters.
            const float centre = WheelSize / 2f;
            float step = 360f / count;
            for (int i = 0; i < _glyphs.Count; ++i)
            {
                int slot = _glyphSlots[i];
                VisualElement glyph = _glyphs[i];
                bool labelled = glyph is Label;

                bool lit = slot == _hovered && !_locked[slot];
                // Same angle as the centre of the slot's sector in HoverIndex and the face, so
                // glyph, hit area and paint stay aligned.
                float angle = (WedgeStart(count) + step * (slot + 0.5f))
                    * Mathf.Deg2Rad;
                // Only an unlocked hovered glyph lifts, matching the face, which only lifts an
                // open tile.
                float radius = GlyphRadius + (lit ? Lift : 0f);

                float width = labelled ? LabelWidth : IconSize;
                float height = labelled ? LabelHeight : IconSize;
                glyph.style.left = centre + Mathf.Cos(angle) * radius - width / 2f;
                glyph.style.top = centre + Mathf.Sin(angle) * radius - height / 2f;

                glyph.EnableInClassList(labelled ? LabelLitClass : IconLitClass, lit);
                glyph.EnableInClassList(labelled ? LabelLockedClass : IconLockedClass, _locked[slot]);
            }
        }

        /// <summary>
        /// The art for a slot, null when it should fall back to the name. Loaded once
        /// per emote and then remembered, so hover repaints never hit Resources.
        /// </summary>
        private static Texture2D IconFor(EmoteId emote)
        {
            if (Icons.TryGetValue(emote, out Texture2D cached))
            {
                return cached;
            }

            // The enum name is the file name under Resources/EmoteIcons; a sprite is tried first,
            // then a plain texture.
            string path = IconFolder + emote.ToString();
            Sprite sprite = Resources.Load<Sprite>(path);
            Texture2D texture = (sprite != null) ? sprite.texture
                : Resources.Load<Texture2D>(path);
            // A missing icon is cached as null too, so the lookup is not repeated for it.
            Icons[emote] = texture;
            return texture;
        }

        // ------------------------------------------------------------------
        // Closed state and presentation
        // ------------------------------------------------------------------

        private void Close()
        {
            _open = false;
            _trigger = Trigger.None;
            IsOpen = false;

            // Resets the hover so the face and the hub show nothing picked the next time the wheel
            // opens.
            SetHovered(-1);
            Show(false);
        }

        /// <summary>
        /// Displays or hides the window. Showing it adds the fade-in class a moment
        /// later, once the window has a resolved style to transition from.
        /// </summary>
        private void Show(bool visible)
        {
            if (_window == null || visible == _shown)
            {
                return;
            }

            _shown = visible;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The class is removed even when showing, so each opening fades in again from the
            // start.
            _window.RemoveFromClassList(ShownClass);

            if (visible)
            {
                VisualElement window = _window;
                // The window is captured so a callback from a window that was since replaced
                // cannot style the new one.
                window.schedule.Execute(() =>
                {
                    // Skipped when the wheel closed or the window was rebuilt meanwhile.
                    if (_shown && _window == window)
                    {
                        window.AddToClassList(ShownClass);
                    }
                }).StartingIn(OpeningDelayMs);
            }
        }

        /// <summary>
        /// Paints the ring, the sectors, the lifted tile under the pointer, the hub and
        /// the needle pointing at the hovered slot. Colours come from the --bag custom
        /// properties when the stylesheet sets them.
        /// </summary>
        private sealed class WheelFace : VisualElement
        {
            private const float EdgeWidth = 2f;
            private const float WellInner = 83f;
            private const float WellOuter = 145f;
            private const float Spoke = 4f;
            private const float TileInner = 79f;
            private const float TileOuter = 149f;
            private const float TileGap = 2f;
            private const float NeedleTip = 75f;
            private const float NeedleBase = 58f;
            private const float NeedleHalfWidth = 8f;

            private static readonly CustomStyleProperty<Color> OpenProperty =
                new CustomStyleProperty<Color>("--bag");
            private static readonly CustomStyleProperty<Color> BandProperty =
                new CustomStyleProperty<Color>("--bag-band");
            private static readonly CustomStyleProperty<Color> WellProperty =
                new CustomStyleProperty<Color>("--bag-well");
            private static readonly CustomStyleProperty<Color> InkProperty =
                new CustomStyleProperty<Color>("--bag-ink");
            private static readonly CustomStyleProperty<Color> EdgeProperty =
                new CustomStyleProperty<Color>("--bag-edge");

            private readonly bool[] _filled;
            private readonly bool[] _locked;

            /// <summary>
            /// Defaults used until, or unless, the stylesheet supplies the --bag properties.
            /// </summary>
            private Color _open = new Color32(250, 195, 118, 255);
            private Color _band = new Color32(228, 177, 107, 255);
            private Color _well = new Color32(205, 159, 96, 255);
            private Color _ink = new Color32(46, 32, 16, 255);
            private Color _edge = Color.black;

            /// <summary>The slot under the pointer, -1 for none.</summary>
            public int Hovered = -1;

            public WheelFace(bool[] filled, bool[] locked)
            {
                _filled = filled;
                _locked = locked;
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Paint;
                RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            }

            /// <summary>
            /// Filled and unlocked; empty and locked slots both draw in the well colour.
            /// </summary>
            private bool IsOpen(int slot)
            {
                return _filled[slot] && !_locked[slot];
            }

            private void OnStyleResolved(CustomStyleResolvedEvent evt)
            {
                if (customStyle.TryGetValue(OpenProperty, out Color open))
                {
                    _open = open;
                }

                if (customStyle.TryGetValue(BandProperty, out Color band))
                {
                    _band = band;
                }

                if (customStyle.TryGetValue(WellProperty, out Color well))
                {
                    _well = well;
                }

                if (customStyle.TryGetValue(InkProperty, out Color ink))
                {
                    _ink = ink;
                }

                if (customStyle.TryGetValue(EdgeProperty, out Color edge))
                {
                    _edge = edge;
                }

                MarkDirtyRepaint();
            }

            private void Paint(MeshGenerationContext context)
            {
                int count = _filled.Length;
                if (count == 0)
                {
                    return;
                }

                Painter2D painter = context.painter2D;
                Vector2 centre = new Vector2(layout.width / 2f, layout.height / 2f);
                float step = 360f / count;
                float start = WedgeStart(count);
                // Only an open slot lifts; a hovered locked slot still gets the needle but keeps
                // its well.
                bool lifted = Hovered >= 0 && Hovered < count && IsOpen(Hovered);

                painter.lineJoin = LineJoin.Round;
                painter.lineWidth = EdgeWidth;
                painter.strokeColor = _edge;

                // The band between the two rings.
                painter.BeginPath();
                AddCircle(painter, centre, RingOuter);
                AddCircle(painter, centre, RingInner);
                painter.fillColor = _band;
                // Odd-even fill of two nested circles paints only the band between them.
                painter.Fill(FillRule.OddEven);

                painter.BeginPath();
                AddCircle(painter, centre, RingOuter);
                painter.Stroke();

                painter.BeginPath();
                AddCircle(painter, centre, RingInner);
                painter.Stroke();

                // The wells, except the one the lifted tile replaces.
                for (int slot = 0; slot < count; ++slot)
                {
                    if (lifted && slot == Hovered)
                    {
                        continue;
                    }

                    float from = start + step * slot;
                    painter.fillColor = IsOpen(slot) ? _open : _well;
                    Sector(painter, centre, WellInner, WellOuter, from, from + step, Spoke);
                    painter.Fill(FillRule.NonZero);
                }

                if (lifted)
                {
                    float from = start + step * Hovered;
                    // The tile is moved out along its own centre line by Lift, the same distance
                    // the glyph moves.
                    Vector2 shifted = Point(centre, Lift, (from + step / 2f) * Mathf.Deg2Rad);
                    painter.fillColor = _ink;
                    Sector(painter, shifted, TileInner, TileOuter, from, from + step, TileGap);
                    painter.Fill(FillRule.NonZero);
                    painter.Stroke();
                }

                painter.BeginPath();
                AddCircle(painter, centre, HubRadius);
                painter.fillColor = _open;
                painter.Fill(FillRule.NonZero);
                painter.Stroke();

                if (Hovered >= 0 && Hovered < count)
                {
                    float bearing = (start + step * (Hovered + 0.5f)) * Mathf.Deg2Rad;
                    // Half the angle the needle's base spans as seen from the centre, so its base
                    // is about twice NeedleHalfWidth wide.
                    float spread = Mathf.Atan(NeedleHalfWidth / NeedleBase);

                    painter.BeginPath();
                    painter.MoveTo(Point(centre, NeedleTip, bearing));
                    painter.LineTo(Point(centre, NeedleBase, bearing + spread));
                    painter.LineTo(Point(centre, NeedleBase, bearing - spread));
                    painter.ClosePath();
                    painter.fillColor = _ink;
                    painter.Fill(FillRule.NonZero);
                }
            }

            private static Vector2 Point(Vector2 centre, float radius, float radians)
            {
                return centre + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * radius;
            }

            private static void AddCircle(Painter2D painter, Vector2 centre, float radius)
            {
                painter.MoveTo(centre + new Vector2(radius, 0f));
                // Two half arcs are used because one arc from 0 to 360 degrees can start and end
                // at the same point and draw nothing.
                painter.Arc(centre, radius, 0f, 180f, ArcDirection.Clockwise);
                painter.Arc(centre, radius, 180f, 360f, ArcDirection.Clockwise);
                painter.ClosePath();
            }

            /// <summary>A ring sector from one bearing to another, in degrees, with its
            /// sides pulled in so neighbouring sectors leave a gap of even width.</summary>
            private static void Sector(
                Painter2D painter,
                Vector2 centre,
                float inner,
                float outer,
                float from,
                float to,
                float gap)
            {
                float half = gap / 2f;
                // The sides are trimmed by an angle that takes off half the gap at each radius, so
                // the gap keeps the same width from inner to outer edge rather than widening
                // outwards.
                float outerTrim = Mathf.Asin(half / outer) * Mathf.Rad2Deg;
                float innerTrim = Mathf.Asin(half / inner) * Mathf.Rad2Deg;

                painter.BeginPath();
                painter.Arc(centre, outer, from + outerTrim, to - outerTrim, ArcDirection.Clockwise);
                // The inner arc runs back the other way to close the sector into a single outline.
                painter.Arc(centre, inner, to - innerTrim, from + innerTrim, ArcDirection.CounterClockwise);
                painter.ClosePath();
            }
        }
    }
}
