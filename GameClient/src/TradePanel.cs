/*
 * Runs the trade window off a TradeSession it owns. Each frame Update steps the session with the
 * active client, copies its open state into the static IsOpen, posts any finished trade or new
 * request to chat, and then shows or hides the window and the request prompt. EnsureWindow
 * attaches the window through UiShell when needed and wires its buttons back to session calls. The
 * two offer lists are rebuilt only when Signature's hash of the session contents changes, and
 * SetText writes a label only when its text differs. As the bag's counter, a slot handed over is
 * taken back if already offered, and otherwise its whole stack is offered.
 */
using System.Collections.Generic;
using System.Linq;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The trading window. It draws the session, including an incoming request. It also sends the
    /// client's actions: accepting, cancelling, and offering or taking back items.
    ///
    /// Who is trading is always the session's answer, which this panel only reads.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class TradePanel : MonoBehaviour, IBagCounter
    {
        private const string WindowResource = "UI/TradeWindow";
        private const string WindowName = "trade-window";

        private void Awake() => _runner = GetComponent<SimRunner>();

        private void OnDisable()
        {
            // Clearing the static flag here means code that reads TradePanel.IsOpen does not see a
            // trade as open while this component is disabled; Show is null-safe, so this works
            // even if the window was never attached.
            IsOpen = false;
            Show(_window, false);
            Show(_prompt, false);
            ForgetHover();
        }

        private void Update()
        {
            // The session is stepped before EnsureWindow, so IsOpen, the end report and the
            // request announcement keep working even while no UiShell exists.
            _session.Update(_runner.ActiveClient, Time.deltaTime);
            IsOpen = _session.IsOpen;
            ReportEnd();

            WorldClient client = _runner.ActiveClient;
            bool ready = client != null && client.IsReady;
            bool isOpen = ready && _session.IsOpen;

            // EnsureWindow is retried every frame until it succeeds; until then nothing is shown.
            if (!EnsureWindow()) return;

            Show(_window, isOpen);
            Show(_prompt, ready && _session.HasRequest);
            if (ready && _session.HasRequest)
                SetText(_promptText, $"{_session.RequestedByName} wants to trade with you.", ref _promptTextText);
            AnnounceRequest(ready);

            if (!isOpen)
            {
                // Resetting this makes the next opening rebuild both lists, even if the new trade
                // hashes the same as the last one built.
                _hasBuilt = false;
                ForgetHover();
                return;
            }

            SetText(_title, $"Trading with {NameOfOther()}", ref _titleText);
            SetText(_theirHeading, $"{NameOfOther()}'s offer", ref _theirHeadingText);
            SetText(_youAccepted, _session.YouAccepted ? "You have accepted." : string.Empty, ref _youAcceptedText);
            SetText(_theyAccepted, _session.TheyAccepted ? $"{NameOfOther()} has accepted." : string.Empty, ref _theyAcceptedText);
            _youAccepted?.EnableInClassList("trade__accepted--yes", _session.YouAccepted);
            _theyAccepted?.EnableInClassList("trade__accepted--yes", _session.TheyAccepted);
            _accept?.EnableInClassList("trade__button--on", _session.YouAccepted);

            // Building clears and recreates every slot button, so it is done only when the hash
            // differs from the one last built.
            int signature = Signature();
            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                // The hovered slot is about to be removed, so its tooltip is dropped first rather
                // than left over a button that no longer exists.
                ForgetHover();
                BuildOffer(_yours, _session.Yours, client, mine: true);
                BuildOffer(_theirs, _session.Theirs, client, mine: false);
            }
        }

        private bool EnsureWindow()
        {
            // A root that has lost its panel has been detached from the UI, so the window is
            // attached again and every element is looked up afresh.
            if (_root != null && _root.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _root = _window.parent;
            _prompt = Require<VisualElement>("trade-prompt");
            _title = Require<Label>("trade-title");
            _theirHeading = Require<Label>("trade-their-heading");
            _youAccepted = Require<Label>("trade-you-accepted");
            _theyAccepted = Require<Label>("trade-they-accepted");
            _yours = Require<ScrollView>("trade-yours");
            _theirs = Require<ScrollView>("trade-theirs");
            _promptText = Require<Label>("trade-prompt-text");
            // Rich text is turned off on every text element, so names coming from the session are
            // shown as written and their tags are not read as markup.
            foreach (TextElement label in _root.Query<TextElement>().ToList())
                label.enableRichText = false;
            _accept = Require<Button>("trade-accept");
            if (_accept != null)
                _accept.clicked += () => _session.TrySetAccepted(_runner.ActiveClient, !_session.YouAccepted);
            Button cancel = Require<Button>("trade-cancel");
            if (cancel != null) cancel.clicked += () => TryClose();
            Button x = Require<Button>("trade-close");
            if (x != null) x.clicked += () => TryClose();
            Button promptAccept = Require<Button>("trade-prompt-accept");
            if (promptAccept != null) promptAccept.clicked += () => _session.TryAcceptRequest(_runner.ActiveClient);
            Button promptDecline = Require<Button>("trade-prompt-decline");
            if (promptDecline != null) promptDecline.clicked += () => _session.TryDeclineRequest(_runner.ActiveClient);

            _drag.Bind(_window, "trade-header");
            _tooltip.Attach(_root);
            _hasBuilt = false;
            // The cached texts belong to the old labels; clearing them makes SetText write to the
            // new ones even when the text is unchanged.
            _titleText = _theirHeadingText = _youAcceptedText = _theyAcceptedText = _promptTextText = null;
            Show(_window, false);
            Show(_prompt, false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged and returned as null; every caller checks for null, so
            // only that part of the window stops working.
            T element = _root.Q<T>(name);
            if (element == null)
                Debug.LogError($"TradeWindow.uxml has no {typeof(T).Name} named '{name}'. TradePanel looks it up by that name, so the window will open with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.");
            return element;
        }

        private void BuildOffer(ScrollView into, IReadOnlyList<TradeSession.Entry> entries,
            WorldClient client, bool mine)
        {
            if (into == null) return;
            into.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                TradeSession.Entry entry = entries[i];
                int captured = entry.BagSlot;
                // Only your own entries get a click action, which retracts that bag slot; the
                // other side's entries get null, and adding a null handler leaves the button with
                // no action.
                into.Add(NewSlot(entry.Item, entry.ItemId, entry.Quantity,
                    mine ? () => _session.TryRetract(client, captured) : (System.Action)null));
            }
        }

        private Button NewSlot(ItemDef def, int itemId, int quantity, System.Action clicked)
        {
            Button slot = new Button();
            slot.AddToClassList("slot");
            // An item id of 0 marks an empty slot: it gets the empty class and neither an icon nor
            // a name.
            slot.EnableInClassList("slot--empty", itemId == 0);
            slot.clicked += clicked;
            if (itemId != 0)
            {
                VisualElement picture = new VisualElement { pickingMode = PickingMode.Ignore };
                picture.AddToClassList("slot__icon");
                slot.Add(picture);
                Sprite icon = ItemIcons.Of(def);
                if (icon != null) picture.style.backgroundImage = new StyleBackground(icon);
                else
                {
                    // With no icon, the slot shows the def's name, or "Item 7?" for id 7 when
                    // there is no def.
                    Label name = UiShell.NewLabel("slot__name");
                    name.pickingMode = PickingMode.Ignore;
                    name.text = def != null ? def.DisplayName : $"Item {itemId}?";
                    slot.Add(name);
                }
            }
            // A count is drawn only for stacks of two or more.
            if (quantity > 1)
            {
                Label count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;
                count.text = quantity.ToString();
                slot.Add(count);
            }
            slot.RegisterCallback<PointerEnterEvent>(_ => { _hoverOn = slot; _tooltip.Show(def, itemId, slot); });
            slot.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                // Leaving hides the tooltip only if this slot is still the hovered one, so
                // entering a new slot before the old one reports leaving does not hide the new
                // tooltip.
                if (_hoverOn == slot) { _hoverOn = null; _tooltip.Hide(); }
            });
            return slot;
        }

        private void AnnounceRequest(bool live)
        {
            // The value is 0 whenever there is no live request. A chat line goes out only when it
            // changes to a nonzero id, so a request from character 42 is announced once, and again
            // only after it has gone back to 0.
            int asking = live && _session.HasRequest ? _session.RequestedByCharacterId : 0;
            if (asking == _announcedRequestFrom) return;
            _announcedRequestFrom = asking;
            if (asking != 0)
                ChatPanel.AddSystemLine($"{_session.RequestedByName} wants to trade with you.");
        }

        private void ReportEnd()
        {
            // Each new end serial is reported once; a serial equal to the last one shown is
            // ignored.
            if (_session.EndSerial == _shownEndSerial) return;
            _shownEndSerial = _session.EndSerial;
            string reason = Describe(_session.LastEnd);
            // End kinds with no message give an empty string and post nothing.
            if (reason.Length > 0) ChatPanel.AddSystemLine(reason);
        }

        /// <summary>
        /// Busy is told apart by whether a session is open here: if one is, the refusal is about
        /// you already trading.
        /// </summary>
        private string Describe(TradeEnd end) => end switch
        {
            TradeEnd.Completed => $"Trade with {NameOfOther()} complete.",
            TradeEnd.Declined => $"{NameOfOther()} declined to trade.",
            TradeEnd.Cancelled => "The trade was cancelled.",
            TradeEnd.Busy => _session.IsOpen ? "You are already trading." : "They are already trading with somebody.",
            TradeEnd.NoSuchCharacter => "They are not here any more.",
            TradeEnd.ThatIsYou => "That is you.",
            TradeEnd.OutOfRange => "You are too far apart to trade.",
            TradeEnd.Full => "There was not enough room for that. Nothing was traded.",
            TradeEnd.Changed => "Something on the table was no longer there. Nothing was traded.",
            TradeEnd.Failed => "That could not be saved. Nothing was traded.",
            _ => string.Empty,
        };

        private int Signature()
        {
            unchecked
            {
                // Mixes in the other character, both counts and every entry's slot, item and
                // quantity, wrapping on overflow. With character 5 and both lists empty: 17*31+5 =
                // 532, then 532*31 = 16492, then 16492*31 = 511252.
                int hash = 17;
                hash = hash * 31 + _session.OtherCharacterId;
                hash = hash * 31 + _session.Yours.Count;
                hash = hash * 31 + _session.Theirs.Count;
                for (int i = 0; i < _session.Yours.Count; i++)
                {
                    TradeSession.Entry e = _session.Yours[i];
                    hash = hash * 31 + e.BagSlot; hash = hash * 31 + e.ItemId; hash = hash * 31 + e.Quantity;
                }
                for (int i = 0; i < _session.Theirs.Count; i++)
                {
                    TradeSession.Entry e = _session.Theirs[i];
                    hash = hash * 31 + e.BagSlot; hash = hash * 31 + e.ItemId; hash = hash * 31 + e.Quantity;
                }
                return hash;
            }
        }

        /// <summary>
        /// "someone" stands in when the session has no name for the other side.
        /// </summary>
        private string NameOfOther() => string.IsNullOrEmpty(_session.OtherName) ? "someone" : _session.OtherName;

        private void ForgetHover()
        {
            _hoverOn = null;
            _tooltip.Hide();
        }

        private static void Show(VisualElement element, bool visible)
        {
            if (element != null) element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // last records what was written, so repeated frames with the same text do not touch
            // the label; a missing label leaves last unchanged.
            if (label == null || value == last) return;
            label.text = value;
            last = value;
        }

        private Backpack Bag
        {
            get
            {
                // The InventoryPanel is looked up on this GameObject the first time and kept after
                // that; with none, Bag is null.
                if (_inventory == null) _inventory = GetComponent<InventoryPanel>();
                return _inventory != null ? _inventory.Bag : null;
            }
        }

        private bool IsOffered(int bagSlot)
        {
            // A linear scan of your offer; it is used both for the retract check and for Holds.
            for (int i = 0; i < _session.Yours.Count; i++)
                if (_session.Yours[i].BagSlot == bagSlot) return true;
            return false;
        }

        /// <summary>Whether a GUI point is over the open trade window or the request prompt.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            UiShell shell = UiShell.Instance;
            if (shell == null) return false;
            // The window counts only while a trade is open, and the prompt only while a request is
            // pending, so hidden elements never swallow a click.
            if (_session.IsOpen && _window != null && shell.WindowContains(_window, guiPoint)) return true;
            return _session.HasRequest && _prompt != null && shell.WindowContains(_prompt, guiPoint);
        }

        /// <summary>Walks away: cancels the trade.</summary>
        public bool TryClose() => _session.TryCancel(_runner.ActiveClient);

        public TradeSession Session => _session;
        public bool IsCounterOpen => _session.IsOpen;

        /// <summary>
        /// A bag slot handed to the counter. A slot already on offer is taken back out of the offer.
        /// Any other slot offers its whole stack.
        /// </summary>
        public void HandOver(int bagSlot)
        {
            WorldClient client = _runner.ActiveClient;
            if (IsOffered(bagSlot))
            {
                _session.TryRetract(client, bagSlot);
                return;
            }
            // With no bag, or nothing in that slot, the handover does nothing.
            var stack = Bag?.Own?.At(bagSlot);
            // The whole stack's quantity is offered; there is no path here for offering part of a
            // stack.
            if (stack.HasValue && !stack.Value.IsEmpty) _session.TryOffer(client, bagSlot, stack.Value.Quantity);
        }

        /// <summary>Nothing is refused here.</summary>
        public bool Refuses(int bagSlot) => false;

        /// <summary>The slots on offer, so the bag draws them as held by the counter.</summary>
        public bool Holds(int bagSlot) => IsOffered(bagSlot);

        private SimRunner _runner;
        private InventoryPanel _inventory;
        private VisualElement _root;
        private VisualElement _window;
        private VisualElement _prompt;
        private Label _title;
        private Label _theirHeading;
        private Label _youAccepted;
        private Label _theyAccepted;
        private Label _promptText;
        private ScrollView _yours;
        private ScrollView _theirs;
        private Button _accept;
        /// <summary>
        /// The hash of the session contents as last built; it is meaningful only while _hasBuilt is
        /// true.
        /// </summary>
        private int _built;
        private bool _hasBuilt;
        private int _shownEndSerial;
        private string _titleText;
        private string _theirHeadingText;
        private string _youAcceptedText;
        private string _theyAcceptedText;
        private string _promptTextText;
        /// <summary>
        /// The character id last announced as asking to trade, or 0 for none.
        /// </summary>
        private int _announcedRequestFrom;
        private VisualElement _hoverOn;
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly Tooltip _tooltip = new Tooltip();

        /// <summary>
        /// This panel owns the session, and every trade action goes through it with the active
        /// client.
        /// </summary>
        private readonly TradeSession _session = new TradeSession();

        /// <summary>Whether a trade is open this frame.</summary>
        public static bool IsOpen { get; private set; }
    }
}
