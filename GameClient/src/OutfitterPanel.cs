/*
 * Drives the Outfitter bench window, while an OutfitterSession holds the open state, the current
 * station kit and the last outcome. Update advances the session with the active client every
 * frame, mirrors its open flag into the static IsOpen, builds the window from the UXML resource on
 * first use, and shows it only while the client is ready and the session is open. The window has
 * one cycler row per slot in StationPartSlots.All, whose arrows ask the session to cycle that
 * slot, and a column listing parts still locked by skill level. Rows and the locked list are
 * repainted only when a hash of option counts and chosen parts, or the client, changes; the notice
 * is checked every frame.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The Outfitter's craft bench.
    /// <para>
    /// One cycler row per station part slot, and below them the parts still locked
    /// behind a skill level. Opened around <c>Resources/UI/Outfitter.uxml</c> with
    /// <c>WindowDrag</c> on the header.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class OutfitterPanel : MonoBehaviour
    {
        private const string WindowResource = "UI/Outfitter";
        private const string WindowName = "outfitter-window";

        /// <summary>
        /// The panel changes session state only through TryCycle and TryClose; everything it paints
        /// is read back from the session.
        /// </summary>
        private readonly OutfitterSession _session = new OutfitterSession();

        /// <summary>True while the bench is open.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// True when <paramref name="guiPoint"/> is over the open window.
        /// </summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // Tests the session's open flag rather than the window's display style.
            if (!_session.IsOpen || _window == null) return false;
            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>
        /// Asks the session to close the bench.
        /// </summary>
        public bool TryClose()
        {
            return _session.TryClose(_runner.ActiveClient);
        }

        /// <summary>
        /// One cycler row: its slot, its arrows and the label naming the current piece.
        /// </summary>
        private struct CyclerRow
        {
            public StationPartSlot Slot;
            public VisualElement Root;
            public Button Back, Forward;
            public Label Piece;
        }

        private SimRunner _runner;

        private VisualElement _layer;
        private VisualElement _window;
        private ScrollView _cyclerColumn;
        private ScrollView _lockedColumn;
        private Label _notice;
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly List<CyclerRow> _rows = new List<CyclerRow>();
        /// <summary>
        /// Signature of the last paint; it is compared only while _hasPainted is set, so a value
        /// left over from a closed bench never skips a paint.
        /// </summary>
        private int _painted;
        private bool _hasPainted;
        /// <summary>
        /// A different client forces a repaint even when its signature happens to match.
        /// </summary>
        private WorldClient _paintedFor;
        private string _noticePainted;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            // Cleared so other code does not treat the bench as open while this component is off.
            IsOpen = false;
            Show(false);
        }

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            // The session advances before the window is built, so IsOpen stays current even when
            // the UI shell is missing.
            _session.Update(client, Time.deltaTime);
            IsOpen = _session.IsOpen;

            if (!EnsureWindow()) return;

            bool showing = client != null && client.IsReady && _session.IsOpen;
            Show(showing);
            // Clearing the flag makes the next opening repaint everything, since the kit or skills
            // may have changed while hidden.
            if (!showing) { _hasPainted = false; return; }

            Refresh(client);
        }

        private bool EnsureWindow()
        {
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // The layer is the window's parent; removing it on failure means the next call
            // attaches a fresh window.
            _layer = _window.parent;
            _cyclerColumn = Require<ScrollView>("outfitter-cyclers");
            _lockedColumn = Require<ScrollView>("outfitter-locked");
            _notice = Require<Label>("outfitter-notice");
            // Only the cycler column is essential; a missing locked column or notice is logged by
            // Require and then tolerated, since BuildLocked and SetText return on null.
            if (_cyclerColumn == null)
            {
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            Button close = Require<Button>("outfitter-close");
            // Handlers are added when a window is built, so each rebuilt window gets its own set.
            if (close != null) close.clicked += () => TryClose();
            Button done = Require<Button>("outfitter-done");
            if (done != null) done.clicked += () => TryClose();

            _drag.Bind(_window, "outfitter-header");

            BuildRows();

            // Runs after BuildRows, so the generated row labels and arrows have rich text turned
            // off too.
            foreach (TextElement text in _layer.Query<TextElement>().ToList()) text.enableRichText = false;

            _hasPainted = false;
            _paintedFor = null;
            _noticePainted = null;
            Show(false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged and returned as null; each caller decides whether it can
            // do without it.
            T found = _window.Q<T>(name);
            if (found == null)
            {
                Debug.LogError("Outfitter.uxml has no " + typeof(T).Name + " named '" + name + "'. " +
                    "OutfitterPanel looks it up by that name, so the bench will open with " +
                    "that part of it dead. Put the name back, or ask for the panel to be " +
                    "pointed at the new one.", this);
            }
            return found;
        }

        /// <summary>
        /// One row per slot, in <see cref="GameCore.StationPartSlots.All"/> order.
        /// </summary>
        private void BuildRows()
        {
            _cyclerColumn.Clear();
            _rows.Clear();

            foreach (StationPartSlot slot in StationPartSlots.All)
            {
                // Each row's arrow handlers capture this copy, so every pair cycles its own slot.
                StationPartSlot local = slot;
                VisualElement row = new VisualElement { name = "outfitter-row-" + slot };
                row.AddToClassList("wardrobe__row");

                Label garment = UiShell.NewLabel("wardrobe__garment");
                garment.text = StationPartSlots.Label(slot);

                VisualElement cycler = new VisualElement();
                cycler.AddToClassList("wardrobe__cycler");

                Button back = new Button { text = "<", enableRichText = false };
                back.AddToClassList("wardrobe__arrow");
                Label piece = UiShell.NewLabel("wardrobe__piece");
                Button forward = new Button { text = ">", enableRichText = false };
                forward.AddToClassList("wardrobe__arrow");

                cycler.Add(back);
                cycler.Add(piece);
                cycler.Add(forward);

                row.Add(garment);
                row.Add(cycler);
                _cyclerColumn.Add(row);

                back.clicked += () => Cycle(local, -1);
                forward.clicked += () => Cycle(local, +1);

                _rows.Add(new CyclerRow { Slot = slot, Root = row, Back = back, Forward = forward, Piece = piece });
            }
        }

        /// <summary>
        /// Null when there is no SkillsPanel; passed on to the session unchanged.
        /// </summary>
        private static SkillSet Skills { get { return SkillsPanel.Instance != null ? SkillsPanel.Instance.Book.Own : null; } }

        private void Cycle(StationPartSlot slot, int direction)
        {
            WorldClient client = _runner.ActiveClient;
            // Unlike Update, a click needs only a client, not a ready one.
            if (client == null) return;
            // Nothing is repainted here; any change to the kit reaches the screen on the next
            // Refresh through the signature.
            _session.TryCycle(client, slot, Skills, direction);
        }

        private void Refresh(WorldClient client)
        {
            // Set before the signature check, so a new outcome shows even when no part has
            // changed.
            SetText(_notice, NoticeFor(_session.LastEnd), ref _noticePainted);

            SkillSet skills = Skills;
            int signature = Signature(client, skills);
            if (_hasPainted && signature == _painted && ReferenceEquals(_paintedFor, client)) return;

            _painted = signature;
            _hasPainted = true;
            _paintedFor = client;

            StationKit kit = _session.Kit;
            foreach (CyclerRow row in _rows)
            {
                // Arrows are disabled when the slot offers one option or none.
                bool cycles = OutfitterSession.OptionCount(client, row.Slot, skills) > 1;
                (row.Back as VisualElement).SetEnabled(cycles);
                (row.Forward as VisualElement).SetEnabled(cycles);
                // The kit is read once per paint and handed to each label lookup by reference.
                row.Piece.text = OutfitterSession.LabelFor(client, row.Slot, ref kit);
            }

            BuildLocked(client, skills);
        }

        private void BuildLocked(WorldClient client, SkillSet skills)
        {
            if (_lockedColumn == null) return;
            // The locked list is rebuilt from scratch on every repaint.
            _lockedColumn.Clear();

            bool any = false;
            foreach (StationPartSlot slot in StationPartSlots.All)
            {
                int count = OutfitterSession.CountLocked(client, slot, skills);
                for (int i = 0; i < count; i++)
                {
                    StationPartDef part = OutfitterSession.LockedForSlot(client, slot, skills, i);
                    if (part == null) continue;

                    Label row = UiShell.NewLabel("outfitter__locked-row");
                    row.text = part.DisplayName + " - " + Skill.DisplayName(part.Requires.Skill) + " " + part.Requires.Level;
                    _lockedColumn.Add(row);
                    any = true;
                }
            }

            // With no locked part in any slot, a single placeholder row fills the column.
            if (!any)
            {
                Label nothing = UiShell.NewLabel("outfitter__locked-row");
                nothing.text = "Nothing left to earn.";
                _lockedColumn.Add(nothing);
            }
        }

        private int Signature(WorldClient client, SkillSet skills)
        {
            // Overflow wraps instead of throwing, which a rolling hash needs.
            unchecked
            {
                // Example: two slots with 2 and 3 options, parts 0 and 1, give 17*31+2=529,
                // 529*31+0=16399, 16399*31+3=508372, 508372*31+1=15759533.
                int hash = 17;
                foreach (StationPartSlot slot in StationPartSlots.All)
                {
                    hash = hash * 31 + OutfitterSession.OptionCount(client, slot, skills);
                    hash = hash * 31 + _session.Kit.PartOf(slot);
                }
                return hash;
            }
        }

        private static string NoticeFor(OutfitterEnd end)
        {
            switch (end)
            {
                case OutfitterEnd.OutOfRange: return "You are too far away.";
                case OutfitterEnd.NeedsLevel: return "You have not reached the level for that part yet.";
                // Every other outcome clears the notice to an empty string.
                default: return string.Empty;
            }
        }

        private static void SetText(Label label, string text, ref string painted)
        {
            if (label == null || text == painted) return;
            label.text = text;
            painted = text;
        }

        private void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
