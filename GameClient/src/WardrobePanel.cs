using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The new character's <b>Tailor</b>: a column of cyclers, a turning preview, and nothing else.
    ///
    /// <para>
    /// There is no Cancel and no Done that commits — the appearance is a direct command the instant a
    /// cycler is pressed.  Closing leaves the player where they are, because
    /// <see cref="WardrobeSession"/> is the one source of truth; there is nothing to undo.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class WardrobePanel : MonoBehaviour
    {
        /// <summary>
        /// Resource path and element name handed to the shell's attach; they must match the .uxml
        /// the shell loads.
        /// </summary>
        const string WindowResource = "UI/Wardrobe";
        const string WindowName = "wardrobe-window";
        /// <summary>
        /// A 10-pixel drag turns the figure 6 degrees.
        /// </summary>
        const float TurnDegreesPerPixel = CharacterPreview.DegreesPerPixel;

        // The class's handle on a name only the .uxml knows: one place to look, one message on
        // a miss.
        T Require<T>(string name) where T : VisualElement
        {
            // A miss returns null after logging, so every caller null-checks what it gets back.
            var found = _window.Q<T>(name);
            if (found == null)
                Debug.LogError(
                    $"Wardrobe.uxml has no {typeof(T).Name} named " +
                    $"'{name}'. {nameof(WardrobePanel)} looks it up by that name, so the mirror " +
                    $"will open with that part of it dead. Put the name back, or ask for the panel " +
                    $"to be pointed at the new one.", this);
            return found;
        }

        /// <summary>
        /// True while the player's own Tailor is open.  <c>InputHandler</c> reads this so walking,
        /// jumping and the action keys all sit out while a window has their attention (like
        /// every other window) -- not a tailor exception.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Created with the panel, so the session outlives any window the shell rebuilds.
        /// </summary>
        readonly WardrobeSession _session = new WardrobeSession();
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        readonly CharacterPreview _rig = new CharacterPreview("Tailor");

        SimRunner _runner;

        VisualElement _layer;
        VisualElement _window;

        ScrollView _cyclerColumn;
        Label _notice;

        VisualElement _preview;
        Label _previewCaption;
        RenderTexture _previewTexture;
        float _turnedFrom;
        /// <summary>
        /// -1 means no pointer is turning the preview; otherwise it holds the pointer id of the
        /// drag in progress.
        /// </summary>
        int _turningPointer = -1;

        /// <summary>
        /// One cycler row per worn slot: the slot, its row, its two arrows and the piece's readout.
        /// </summary>
        struct CyclerRow
        {
            public AppearanceSlot Slot;
            public VisualElement Root;
            public Button Back;
            public Button Forward;
            public Label Piece;
        }

        // The row for each garment slot.  The list never grows with what a Tailor sells: it is
        // the body being dressed, not the stock of the shop.
        readonly List<CyclerRow> _rows = new List<CyclerRow>();

        // What is painted now against the roster and choice the labels were last read from.
        // -1 means nothing has been painted for this session yet.
        int _painted = -1;
        /// <summary>
        /// Compared by reference: a different client object forces a repaint even at the same book
        /// version.
        /// </summary>
        WorldClient _paintedFor;

        // The little words the view last printed: every pass writes the same text back, and
        // dropping the repeats leaves the text field untouched.  `null` means nothing printed.
        string _noticePainted;

        /// <summary>
        /// Guaranteed by RequireComponent, so _runner is never null after Awake.
        /// </summary>
        void Awake() => _runner = GetComponent<SimRunner>();

        /// <summary>Leaving play drops every reference the window holds; if playmode is
        /// exited with the Tailor open, nothing used to clear it.</summary>
        void OnDisable()
        {
            // Cleared here so input handling is not left sitting out once play stops.
            IsOpen = false;
            _wasVisible = false;

            // Hiding also releases any pointer capture held mid-turn.
            Show(false);
            ShowPreview(false);
        }

        /// <summary>The rig owns a camera and a render texture.</summary>
        void OnDestroy() => _rig.Dispose();

        void Update()
        {
            var client = _runner.ActiveClient;
            // The session is advanced every frame, even with no window attached yet.
            _session.Update(client, Time.deltaTime);
            // Copied before the window check so IsOpen follows the session even while the shell is
            // missing.
            IsOpen = _session.IsOpen;

            if (!EnsureWindow())
                return;

            // The window shows only when a ready client exists and the session is open; any one
            // missing hides it.
            bool visible = client != null && client.IsReady && _session.IsOpen;

            // Front on, not left over from last time's turn.
            if (visible && !_wasVisible)
                _rig.FaceFront();
            _wasVisible = visible;

            Show(visible);
            if (!visible)
            {
                ShowPreview(false);
                return;
            }

            Refresh(client);
            RefreshPreview(client);
        }

        // ------------------------------------------------------------------ window assembly

        /// <summary>
        /// Attaches the window to the live shell once it exists: <c>UiShell.Awake</c> can
        /// run after this panel's, so the attach is retried until the shell is there.
        /// </summary>
        bool EnsureWindow()
        {
            // A window detached from its panel, such as after the shell rebuilds, counts as gone
            // and is attached again.
            if (_window != null && _window.panel != null)
                return true;

            var shell = UiShell.Instance;
            if (shell == null)
                return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
                return false;

            _layer = _window.parent;

            _cyclerColumn = Require<ScrollView>("wardrobe-cyclers");
            _notice = Require<Label>("wardrobe-notice");
            _preview = Require<VisualElement>("wardrobe-preview");
            _previewCaption = Require<Label>("wardrobe-preview-caption");

            // PointerDown starts a turn here; the drag itself is captured on this element.
            if (_preview != null)
            {
                // Registered before the cycler check, so a failed attach that is retried registers
                // them again on the new window.
                _preview.RegisterCallback<PointerDownEvent>(OnPreviewPointerDown);
                _preview.RegisterCallback<PointerMoveEvent>(OnPreviewPointerMove);
                _preview.RegisterCallback<PointerUpEvent>(OnPreviewPointerUp);
            }

            if (_cyclerColumn == null)
            {
                // Without the cycler column the window is useless, so it is detached and the
                // attach is tried again next frame.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            var close = Require<Button>("wardrobe-close");
            if (close != null) close.clicked += () => TryClose();
            var done = Require<Button>("wardrobe-done");
            if (done != null) done.clicked += () => TryClose();

            _drag.Bind(_window, "wardrobe-header");
            BuildRows();
            // Runs after BuildRows so the labels the rows just created are covered too; any text
            // that looks like markup is shown as written.
            foreach (var label in _layer.Query<TextElement>().ToList())
                label.enableRichText = false;

            // A session, and a window that may be a fresh one of the shell — nothing painted so far.
            _painted = -1;
            _paintedFor = null;
            _noticePainted = null;
            // Clearing this makes the next ShowPreview reassign the background on the fresh
            // element.
            _previewTexture = null;
            _turningPointer = -1;
            Show(false);

            return true;
        }

        /// <summary>
        /// The rows, built from the server's own slot order and label.
        ///
        /// <para>
        /// The order a Tailor lists garments in is the order the server's slots use, so there is
        /// nothing to sort, only a list to read out.
        /// </para>
        /// </summary>
        void BuildRows()
        {
            // Clears both the view and the bookkeeping so a rebuilt window never keeps rows from
            // an earlier one.
            _cyclerColumn.Clear();
            _rows.Clear();
            // Reset before the rows are built, so a row whose build fails leaves its readout null,
            // and Refresh skips nulls.
            _skinTone = null;
            _hairTone = null;
            _bodyType = null;

            // The body, the skin and the hair colour have no slot, so each gets a row of its own
            // ahead of the worn ones.
            BuildBodyRow();
            BuildSkinRow();
            BuildHairRow();

            // One row per entry of AppearanceSlots.Worn, in that order, after the three fixed
            // rows.
            for (int i = 0; i < AppearanceSlots.Worn.Length; i++)
            {
                var slot = AppearanceSlots.Worn[i];

                var row = new VisualElement { name = $"wardrobe-row-{slot}" };
                row.AddToClassList("wardrobe__row");

                var garment = UiShell.NewLabel("wardrobe__garment");
                garment.text = AppearanceSlots.Label(slot);

                var cycler = new VisualElement();
                cycler.AddToClassList("wardrobe__cycler");

                var back = new Button { text = "<", enableRichText = false };
                back.AddToClassList("wardrobe__arrow");
                var piece = UiShell.NewLabel("wardrobe__piece");
                var forward = new Button { text = ">", enableRichText = false };
                forward.AddToClassList("wardrobe__arrow");

                cycler.Add(back);
                cycler.Add(piece);
                cycler.Add(forward);
                row.Add(garment);
                row.Add(cycler);
                _cyclerColumn.Add(row);

                // The lambda captures this iteration's slot local, so each row cycles its own
                // slot.
                back.clicked += () => Cycle(slot, -1);
                forward.clicked += () => Cycle(slot, +1);

                _rows.Add(new CyclerRow
                {
                    Slot = slot,
                    Root = row,
                    Back = back,
                    Forward = forward,
                    Piece = piece,
                });
            }
        }

        /// <summary>The body's row.</summary>
        void BuildBodyRow()
        {
            var row = new VisualElement { name = "wardrobe-row-body" };
            row.AddToClassList("wardrobe__row");

            var garment = UiShell.NewLabel("wardrobe__garment");
            garment.text = "Body";

            var cycler = new VisualElement();
            cycler.AddToClassList("wardrobe__cycler");

            var back = new Button { text = "<", enableRichText = false };
            back.AddToClassList("wardrobe__arrow");
            _bodyType = UiShell.NewLabel("wardrobe__piece");
            var forward = new Button { text = ">", enableRichText = false };
            forward.AddToClassList("wardrobe__arrow");

            cycler.Add(back);
            cycler.Add(_bodyType);
            cycler.Add(forward);
            row.Add(garment);
            row.Add(cycler);
            _cyclerColumn.Add(row);

            back.clicked += () => CycleBody(-1);
            forward.clicked += () => CycleBody(+1);
        }

        /// <summary>The skin's row.</summary>
        void BuildSkinRow()
        {
            var row = new VisualElement { name = "wardrobe-row-skin" };
            row.AddToClassList("wardrobe__row");

            var garment = UiShell.NewLabel("wardrobe__garment");
            garment.text = "Skin";

            var cycler = new VisualElement();
            cycler.AddToClassList("wardrobe__cycler");

            var back = new Button { text = "<", enableRichText = false };
            back.AddToClassList("wardrobe__arrow");
            _skinTone = UiShell.NewLabel("wardrobe__piece");
            var forward = new Button { text = ">", enableRichText = false };
            forward.AddToClassList("wardrobe__arrow");

            cycler.Add(back);
            cycler.Add(_skinTone);
            cycler.Add(forward);
            row.Add(garment);
            row.Add(cycler);
            _cyclerColumn.Add(row);

            back.clicked += () => CycleSkin(-1);
            forward.clicked += () => CycleSkin(+1);
        }

        /// <summary>The hair colour's row.</summary>
        void BuildHairRow()
        {
            var row = new VisualElement { name = "wardrobe-row-hair-colour" };
            row.AddToClassList("wardrobe__row");

            var garment = UiShell.NewLabel("wardrobe__garment");
            garment.text = "Hair colour";

            var cycler = new VisualElement();
            cycler.AddToClassList("wardrobe__cycler");

            var back = new Button { text = "<", enableRichText = false };
            back.AddToClassList("wardrobe__arrow");
            _hairTone = UiShell.NewLabel("wardrobe__piece");
            var forward = new Button { text = ">", enableRichText = false };
            forward.AddToClassList("wardrobe__arrow");

            cycler.Add(back);
            cycler.Add(_hairTone);
            cycler.Add(forward);
            row.Add(garment);
            row.Add(cycler);
            _cyclerColumn.Add(row);

            back.clicked += () => CycleHair(-1);
            forward.clicked += () => CycleHair(+1);
        }

        /// <summary>The skin row's readout.</summary>
        Label _skinTone;

        /// <summary>The hair colour row's readout.</summary>
        Label _hairTone;

        /// <summary>The body row's readout.</summary>
        Label _bodyType;

        // ------------------------------------------------------------------ input

        /// <summary>Steps one worn slot's piece through its options.</summary>
        void Cycle(AppearanceSlot slot, int direction)
        {
            var client = _runner.ActiveClient;
            if (client == null)
                return;

            var chosen = Chosen(client);
            // The session gets the choice by ref and may change it; the copy here is not read
            // afterwards.
            _session.TryCycle(client, slot, ref chosen, direction);
        }

        /// <summary>The skin row's buttons.</summary>
        void CycleSkin(int direction)
        {
            var client = _runner.ActiveClient;
            if (client == null)
                return;

            _session.TryCycleSkinTone(client, Chosen(client).SkinTone, direction);
        }

        /// <summary>The body row's buttons.</summary>
        void CycleBody(int direction)
        {
            var client = _runner.ActiveClient;
            if (client == null)
                return;

            _session.TryCycleBodyType(client, Chosen(client).BodyType, direction);
        }

        /// <summary>The hair colour row's buttons.</summary>
        void CycleHair(int direction)
        {
            var client = _runner.ActiveClient;
            if (client == null)
                return;

            _session.TryCycleHairTone(client, Chosen(client).HairTone, direction);
        }

        /// <summary>The full choice the cyclers are taken from.</summary>
        Appearance Chosen(WorldClient client) => _runner.Appearances.Of(client.CharacterId).Chosen;

        // ------------------------------------------------------------------ view

        void Refresh(WorldClient client)
        {
            // Written every frame, but SetText only touches the label when the text actually
            // changes.
            SetText(_notice, _session.LastEnd == WardrobeEnd.OutOfRange ? "You are too far away." : string.Empty, ref _noticePainted);

            var book = _runner.Appearances;
            // Nothing changed since the last paint: same book version and the same client.
            if (_painted == book.Version && ReferenceEquals(_paintedFor, client))
                return;

            _painted = book.Version;
            _paintedFor = client;

            // What the hand shows is what is chosen, not what the mirror is waiting to hear about.
            var chosen = Chosen(client);
            if (_skinTone != null) _skinTone.text = SkinTones.Label(chosen.SkinTone);
            if (_bodyType != null) _bodyType.text = BodyTypes.Label(chosen.BodyType);
            if (_hairTone != null) _hairTone.text = HairTones.Label(chosen.HairTone);

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // An arrow is only useful when the slot has more than one option for the chosen
                // body type.
                bool movable = WardrobeSession.OptionCount(client, row.Slot, chosen.BodyType) > 1;
                // A piece of 0 means nothing is worn in this slot.
                bool worn = chosen.PieceOf(row.Slot) != 0;

                // A slot with one option and nothing worn has nothing to show, so its whole row is
                // hidden.
                row.Root.style.display = movable || worn ? DisplayStyle.Flex : DisplayStyle.None;
                if (!movable && !worn)
                    continue;

                row.Back.SetEnabled(movable);
                row.Forward.SetEnabled(movable);
                row.Piece.text = WardrobeSession.LabelFor(client, row.Slot, ref chosen);
            }
        }

        // ------------------------------------------------------------------ the preview

        /// <summary>
        /// Rebuilds the turning figure when the mirror opens and keeps its texture matched to the box
        /// it is drawn in, so a resolution change never stretches it.
        /// </summary>
        void RefreshPreview(WorldClient client)
        {
            var shell = UiShell.Instance;
            if (_preview == null || shell == null || !shell.TryGetGuiRect(_preview, out var guiRect))
            {
                ShowPreview(false);
                return;
            }

            // The texture follows the box's size, kept within sane bounds.
            int width = Mathf.Clamp(Mathf.RoundToInt(guiRect.width), 64, 2048);
            int height = Mathf.Clamp(Mathf.RoundToInt(guiRect.height), 64, 2048);
            // If the rig cannot be built at this size, the preview is hidden for this frame and
            // tried again on the next.
            if (!_rig.TryBuild(_runner, width, height))
            {
                ShowPreview(false);
                return;
            }

            _rig.SetVisible(true);
            _rig.Dress(_runner, client);
            ShowPreview(true);
        }

        void ShowPreview(bool visible)
        {
            // The rig is hidden even when there is no preview element, so it stops drawing either
            // way.
            if (!visible)
                _rig.SetVisible(false);

            if (_preview == null)
                return;

            var texture = visible ? _rig.Texture : null;
            // Skips the style write when the same texture, or none, is already shown, as happens
            // on most frames.
            if (ReferenceEquals(texture, _previewTexture))
                return;

            _previewTexture = texture;
            if (texture != null)
                _preview.style.backgroundImage = Background.FromRenderTexture(texture);
            else
                _preview.style.backgroundImage = StyleKeyword.None;

            if (_previewCaption != null)
                _previewCaption.style.display = texture != null ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void OnPreviewPointerDown(PointerDownEvent evt)
        {
            // Only the left button starts a turn; other buttons pass through.
            if (evt.button != (int)MouseButton.LeftMouse)
                return;

            _turningPointer = evt.pointerId;
            _turnedFrom = evt.position.x;
            // Capturing keeps move and up events coming here after the pointer leaves the box.
            _preview.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        void OnPreviewPointerMove(PointerMoveEvent evt)
        {
            if (_turningPointer != evt.pointerId)
                return;

            float x = evt.position.x;
            // Incremental: each move turns by the distance since the previous move, then rebases,
            // so drag right 10 pixels turns -6 degrees.
            _rig.Turn(-(x - _turnedFrom) * TurnDegreesPerPixel);
            _turnedFrom = x;
            evt.StopPropagation();
        }

        void OnPreviewPointerUp(PointerUpEvent evt)
        {
            // Events from any other pointer, or after the turn ended, are ignored.
            if (_turningPointer != evt.pointerId)
                return;

            if (_preview.HasPointerCapture(evt.pointerId))
                _preview.ReleasePointer(evt.pointerId);
            _turningPointer = -1;
            evt.StopPropagation();
        }

        // ------------------------------------------------------------------ plumbing

        bool _wasVisible;

        void Show(bool visible)
        {
            if (_window != null)
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Any hide during a drag ends the turn and frees the capture, so the next open starts
            // with no pointer held.
            if (!visible && _turningPointer >= 0)
            {
                // A close mid-drag must not strand the hold on the turning.
                if (_preview != null && _preview.HasPointerCapture(_turningPointer))
                    _preview.ReleasePointer(_turningPointer);
                _turningPointer = -1;
            }
        }

        public bool ContainsPointer(Vector2 guiPoint)
        {
            // Claims no pointer while the session is closed, even if a window is attached.
            if (!_session.IsOpen || _window == null)
                return false;

            var shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>Closes this window down for another's Escape.</summary>
        public bool TryClose() => _session.TryClose(_runner.ActiveClient);

        /// <summary>Writes only when the words are not already there.</summary>
        static void SetText(Label label, string value, ref string last)
        {
            // A null label or unchanged text writes nothing; last starts as null, so the first
            // non-null text always goes through.
            if (label == null || value == last)
                return;

            label.text = value;
            last = value;
        }
    }
}
