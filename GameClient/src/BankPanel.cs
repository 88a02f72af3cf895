using System;
using UnityEngine;
using GameCore;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The bank drawn as UI Toolkit: a window on the shell holding the bank's
    /// slots, the take-size selector, the deposit buttons and a status line,
    /// driven by <see cref="BankSession.Entries"/> and its answers.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class BankPanel : MonoBehaviour, IBagCounter
    {
        private const string WindowResource = "UI/BankWindow";
        private const string WindowName = "bank-window";

        /// <summary>
        /// The "all" take size. The server clamps to the stack held, so this takes
        /// the whole of it without needing to know how many that is.
        /// </summary>
        private const int WholeSlot = int.MaxValue;
        private const int BulkWithdraw = 10;

        private readonly BankSession _session = new BankSession();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);

        private SimRunner _runner;
        private EntityRenderer _entities;
        private InventoryPanel _inventory;
        private EquipmentPanel _equipment;

        private VisualElement _window;
        private Label _title;
        private Label _used;
        private Label _status;
        private ScrollView _slots;
        private Button _takeOne;
        private Button _takeTen;
        private Button _takeAll;

        /// <summary>How many a click takes: one, ten or all.</summary>
        private int _take = 1;

        /// <summary>The signature <see cref="_slots"/> was built from.</summary>
        private int _built;

        /// <summary>Whether <see cref="_built"/> is real.</summary>
        private bool _hasBuilt;

        // Remembered so a repaint that changed nothing writes nothing — this runs in
        // Update, and UI Toolkit only re-measures text when it is set.
        private string _titleText;
        private string _usedText;
        private string _statusText;

        private string _hover = string.Empty;

        /// <summary>
        /// The element the pointer is over, so leaving it clears only the hover it
        /// set.
        /// </summary>
        private VisualElement _hoverOn;

        /// <summary>The item tooltip shown over a hovered slot.</summary>
        private readonly Tooltip _tooltip = new Tooltip();

        /// <summary>Whether the pointer is over this window while it is open.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // Closed or never attached means the pointer can't be over it, so a hidden window
            // never swallows clicks meant for the world.
            if (!_session.IsOpen || _window == null) return false;
            var shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>Asks the session to close the bank.</summary>
        public bool TryClose()
        {
            return _session.TryClose(_runner.ActiveClient);
        }

        /// <summary>See <see cref="IBagCounter.IsCounterOpen"/>.</summary>
        public bool IsCounterOpen => _session.IsOpen;

        /// <summary>Banks the given bag slot, as many as the take size asks for.</summary>
        public void HandOver(int bagSlot)
        {
            // The take size goes with the deposit too, so one selector governs both directions.
            _session.TryDeposit(_runner.ActiveClient, bagSlot, _take, Bag);
        }

        /// <summary>
        /// A bag slot that holds something is refused only when the bank has no
        /// room for it.
        /// </summary>
        public bool Refuses(int bagSlot)
        {
            // An empty slot or a missing bag reads as default, which is empty, so it is never
            // refused.
            var stack = Bag?.Own?.At(bagSlot) ?? default;
            return !stack.IsEmpty && !HasRoomFor(stack.ItemId);
        }

        /// <summary>
        /// Never: the bank holds no bag slot back.
        /// </summary>
        public bool Holds(int bagSlot)
        {
            return false;
        }

        public GameCore.BankSession Session => _session;
        public static bool IsOpen { get; private set; }
        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            IsOpen = false;
            Show(false);
            ForgetHover();
        }

        private void Update()
        {
            var client = _runner.ActiveClient;
            _session.Update(client, Time.deltaTime);
            // Mirrored into the static every frame so code without a reference to this panel can
            // ask whether the bank is open.
            IsOpen = _session.IsOpen;

            bool shown = client != null && client.IsReady && _session.IsOpen;
            // The session keeps ticking above even while the shell is missing, so a close or an
            // answer is not lost while the window can't be drawn.
            if (!EnsureWindow()) return;

            Show(shown);
            if (!shown)
            {
                // Dropping the built flag forces a full rebuild on the next open, so a reopened
                // bank never shows slots from the last visit.
                _hasBuilt = false;
                ForgetHover();
                return;
            }

            SetText(_title, Title(), ref _titleText);
            // Always shown against 120, the same slot count BuildBank draws and HasRoomFor treats
            // as full.
            SetText(_used, $"{_session.UsedSlots} / {Bank.SlotCount}", ref _usedText);

            int signature = Signature();
            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                // A rebuild destroyed the element the pointer was over, and nothing
                // else would have cleared the hover before it's next read.
                ForgetHover();
                BuildBank(client);
            }

            RefreshStatus(client);
        }

        // ==================================================================
        // The window lives on the shell; the tree comes and goes with the client.
        // ==================================================================

        private bool EnsureWindow()
        {
            // A window whose panel is null was on a tree that has since gone, so it is attached
            // again and every hook is looked up afresh.
            if (_window != null && _window.panel != null) return true;
            var shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _title = Require<Label>("bank-title");
            _used = Require<Label>("bank-used");
            _status = Require<Label>("bank-status");
            _slots = Require<ScrollView>("bank-slots");
            _titleText = null;
            _usedText = null;
            _statusText = null;
            // Item names and chat-free labels are still text from outside, so rich text is turned
            // off to keep a name's angle brackets from being read as markup.
            foreach (var text in _window.Query<TextElement>().ToList())
                text.enableRichText = false;

            _takeOne = Require<Button>("bank-take-one");
            _takeTen = Require<Button>("bank-take-ten");
            _takeAll = Require<Button>("bank-take-all");
            Bind(_takeOne, 1);
            Bind(_takeTen, BulkWithdraw);
            Bind(_takeAll, WholeSlot);
            RefreshTake();

            var depositBag = Require<Button>("bank-deposit-bag");
            Describe(depositBag, DescribeBag);
            if (depositBag != null)
                depositBag.clicked += () => _session.TryDepositBag(_runner.ActiveClient, Bag);

            var depositWorn = Require<Button>("bank-deposit-worn");
            Describe(depositWorn, DescribeWorn);
            if (depositWorn != null)
                depositWorn.clicked += () => _session.TryDepositWorn(_runner.ActiveClient, Worn);

            var close = Require<Button>("bank-close");
            if (close != null)
                close.clicked += () => TryClose();

            _drag.Bind(_window, "bank-header");
            _tooltip.Attach(_window.parent);
            // Fresh elements have no slots yet, so the next Update must build them whatever the
            // signature was.
            _hasBuilt = false;
            Show(false);
            return true;
        }

        // One name per dead hook, so the console says which part of the window
        // did not draw rather than that the window is dead.
        private T Require<T>(string name) where T : VisualElement
        {
            var element = _window.Q<T>(name);
            if (element == null)
                Debug.LogError("BankWindow.uxml has no " + typeof(T).Name + " named '" + name +
                    "'. BankPanel looks it up by that name, so the window will open with that part of it dead. " +
                    "Put the name back, or ask for the panel to be pointed at the new one.");
            return element;
        }

        private void Bind(Button button, int amount)
        {
            if (button == null) return;
            button.clicked += () =>
            {
                // Changing the size alters the signature, so the next Update rebuilds every slot
                // and each click closure picks up the new amount.
                _take = amount;
                RefreshTake();
            };
        }

        /// <summary>
        /// Writes the on state of the take-size buttons, naming just the class
        /// that shows which one is selected.
        /// </summary>
        private void RefreshTake()
        {
            _takeOne?.EnableInClassList("bank__take--on", _take == 1);
            _takeTen?.EnableInClassList("bank__take--on", _take == BulkWithdraw);
            _takeAll?.EnableInClassList("bank__take--on", _take == WholeSlot);
        }

		private void Describe(Button button, Func<string> detail)
        {
            if (button == null) return;
            // Buttons show a text detail, not an item, so any slot tooltip left up is hidden.
            button.RegisterCallback((PointerEnterEvent _) => { _hoverOn = button; _hover = detail(); _tooltip.Hide(); });
            // Only clears if this button still owns the hover; an enter on another element may
            // already have fired first.
            button.RegisterCallback((PointerLeaveEvent _) => { if (_hoverOn == button) { _hoverOn = null; _hover = string.Empty; } });
        }

        private void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ==================================================================
        // The slots.
        // ==================================================================

        /// <summary>
        /// One element per slot, in slot order. An empty slot still gets its
        /// element, so the grid keeps its shape whatever the bank holds.
        /// </summary>
        private void BuildBank(WorldClient client)
        {
            if (_slots == null) return;
            // Clearing and rebuilding every slot is paid for only when the signature changes, not
            // each frame.
            _slots.Clear();
            // Entries are in bank-slot order, so one pass walks sparse slot
            // numbers against the dense list.
            int at = 0;
            for (int i = 0; i < Bank.SlotCount; i++)
            {
                // Skips any entry whose slot is below i, so duplicate or out-of-range slot numbers
                // are passed over rather than drawn twice.
                while (at < _session.Entries.Count && _session.Entries[at].Slot < i)
                    at++;
                if (at >= _session.Entries.Count || _session.Entries[at].Slot != i)
                {
                    _slots.Add(NewSlot(null, 0, 0, dim: false, string.Empty, null));
                    continue;
                }

                var entry = _session.Entries[at];
                at++;
                int captured = entry.Slot;
                // Copied now because the closure runs later; reading _take then would use a size
                // that has not been drawn into the hover text yet.
                int amount = _take;
                _slots.Add(NewSlot(entry.Item, entry.ItemId, entry.Quantity, dim: false,
                    BankDetail(in entry), () => _session.TryWithdraw(client, captured, amount)));
            }
        }

        // ==================================================================
        // The hover detail.
        // ==================================================================

        private string DescribeBagSlot(WorldClient client)
        {
            var inventory = BagWindow;
            int slot = inventory != null ? inventory.HoveredSlot : -1;
            var backpack = Bag;
            if (slot == -1 || client == null || backpack?.Own == null) return string.Empty;

            var stack = backpack.Own.At(slot);
            if (stack.IsEmpty) return string.Empty;

            // A failed lookup leaves def null, which NameOf turns into a placeholder name.
            client.Items.TryGet(stack.ItemId, out var def);
            return BagDetail(def, stack.ItemId, stack.Quantity, HasRoomFor(stack.ItemId));
        }
        /// <summary>
        /// One slot: its icon, or its name where there is no icon, its count, its
        /// click and its hover.
        /// </summary>
        private Button NewSlot(ItemDef def, int itemId, int quantity, bool dim, string detail, System.Action clicked)
        {
            var slot = new Button();
            slot.AddToClassList("slot");
            slot.EnableInClassList("slot--dim", dim);
            slot.EnableInClassList("slot--empty", itemId == 0);
            // Empty slots pass a null action, which adds no handler, so clicking them does
            // nothing.
            slot.clicked += clicked;

            if (itemId != 0)
            {
                // Children ignore the pointer so enter and leave fire on the slot itself, not on
                // its icon or labels.
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");
                slot.Add(icon);

                var art = ItemIcons.Of(def);
                if (art != null)
                {
                    icon.style.backgroundImage = new StyleBackground(art);
                }
                else
                {
                    // No art: say the item's name rather than leave a blank slot.
                    var name = UiShell.NewLabel("slot__name");
                    name.pickingMode = PickingMode.Ignore;
                    name.text = NameOf(def, itemId);
                    slot.Add(name);
                }
            }

            if (quantity > 1)
            {
                var count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;
                count.text = Short(quantity);
                slot.Add(count);
            }

            slot.RegisterCallback((PointerEnterEvent _) => { _hoverOn = slot; _hover = detail; _tooltip.Show(def, itemId, slot); });
            slot.RegisterCallback((PointerLeaveEvent _) => { if (_hoverOn == slot) { _hoverOn = null; _hover = string.Empty; _tooltip.Hide(); } });
            return slot;
        }

        // Large stacks are shortened so the count fits the slot.
        private static string Short(int quantity)
        {
            // Integer division truncates: 2,750,000 shows as 2M and 456,789 as 456K; below 100,000
            // the full count with separators is shown, as in 99,999.
            if (quantity >= 1000000) return (quantity / 1000000) + "M";
            if (quantity >= 100000) return (quantity / 1000) + "K";
            return quantity.ToString("N0");
        }
        private string BankDetail(in BankSession.Entry entry)
        {
            string name = NameOf(entry.Item, entry.ItemId);
            string phrase = entry.Quantity > 1 ? $"{name} x{entry.Quantity:N0}" : name;
            if (entry.Quantity <= 1) return phrase + " — click to take it";

            // With the all size, int.MaxValue is never below a quantity, so shown equals the stack
            // and the text says take all.
            int shown = _take < entry.Quantity ? _take : entry.Quantity;
            return shown < entry.Quantity
                ? $"{phrase} — click to take {shown:N0}"
                : $"{phrase} — click to take all {entry.Quantity:N0}";
        }

        private string BagDetail(ItemDef def, int itemId, int quantity, bool room)
        {
            string name = NameOf(def, itemId);
            string phrase = quantity > 1 ? $"{name} x{quantity:N0}" : name;
            if (!room) return phrase + " — the bank has no room for it";

            var count = Bag?.Own?.CountOf(itemId) ?? quantity;
            // A bag count below the hovered stack can't be true, so the stack itself is the floor.
            if (count < quantity) count = quantity;
            if (count <= 1) return phrase + " — click to bank it";

            // The click banks what _take asks for, clamped to what is carried.
            int shown = _take < count ? _take : count;
            if (shown >= count)
                return count != quantity
                    ? $"{phrase} — click to bank all {count:N0} you are carrying"
                    : $"{phrase} — click to bank all {count:N0}";

            return count != quantity
                ? $"{phrase} — click to bank {shown:N0} of the {count:N0} you are carrying"
                : $"{phrase} — click to bank {shown:N0}";
        }

        private string DescribeBag()
        {
            int used = Bag?.Own?.UsedSlots ?? 0;
            if (used == 0) return "Bank the bag — there is nothing in your bag to put away";
            return used == 1
                ? "Bank the bag — puts away the one thing you are carrying"
                : $"Bank the bag — puts away everything you are carrying ({used} slots)";
        }

        private string DescribeWorn()
        {
            int used = Worn?.Worn?.UsedSlots ?? 0;
            if (used == 0) return "Bank worn gear — you are not wearing anything";
            return used == 1
                ? "Bank worn gear — takes off and puts away the one piece you are wearing"
                : $"Bank worn gear — takes off and puts away everything you are wearing ({used} pieces)";
        }

        private string Hint()
        {
            if (_take == WholeSlot) return "Click a bag slot to bank the stack · click a bank slot to take the lot";
            // Any size other than all or ten is one, the only other value the buttons set.
            string size = _take == BulkWithdraw ? "ten" : "one";
            return "Click a bag slot to bank " + size + " · click a bank slot to take " + size;
        }

        /// <summary>
        /// A bank with a free slot has room for anything; a full one only for an
        /// item it already holds.
        /// </summary>
        private bool HasRoomFor(int itemId)
        {
            // Under 120 used, some slot is free, so any item fits; at 120 only a stack already
            // held can grow.
            if (_session.UsedSlots < Bank.SlotCount) return true;
            for (int i = 0; i < _session.Entries.Count; i++)
                if (_session.Entries[i].ItemId == itemId) return true;
            return false;
        }

        /// <summary>
        /// Everything the slots are built from: the banker, the take size and
        /// every entry.
        /// </summary>
        private int Signature()
        {
            // Overflow is expected while mixing and must wrap rather than throw, whatever the
            // project's checked setting.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (int)_session.Banker.Kind;
                hash = hash * 31 + _session.Banker.Id.GetHashCode();
                // The take size is in the signature because every slot's hover text and click
                // amount depend on it.
                hash = hash * 31 + _take;
                // Counting entries keeps a list that lost a trailing entry from matching one that
                // did not.
                hash = hash * 31 + _session.Entries.Count;
                for (int i = 0; i < _session.Entries.Count; i++)
                {
                    var entry = _session.Entries[i];
                    hash = hash * 31 + entry.Slot;
                    hash = hash * 31 + entry.ItemId;
                    hash = hash * 31 + entry.Quantity;
                }
                return hash;
            }
        }

        private void ForgetHover()
        {
            _hover = string.Empty;
            _hoverOn = null;
            _tooltip.Hide();
        }

        private static string NameOf(ItemDef def, int itemId)
        {
            if (def == null) return $"Item {itemId}?";
            return def.DisplayName;
        }

        private string Title()
        {
            var entities = ResolveEntities();
            EntityTable.Known known = default;
            if (entities != null && _session.Banker.Kind == TargetKind.Entity
                && entities.Table.TryGet(_session.Banker.Id, out known)
                && !string.IsNullOrEmpty(known.DisplayName))
                return known.DisplayName + " — Bank";
            return "Bank";
        }

        private void RefreshStatus(WorldClient client)
        {
            if (_status == null) return;

            // A refusal from the server beats the hover and hint, and is styled as an alert.
            var alert = _session.LastEnd switch
            {
                BankEnd.Unavailable => "You cannot move that.",
                BankEnd.Full => "There was no room for that.",
                _ => string.Empty,
            };
            bool wins = alert.Length > 0;
            bool idle = false;

            if (!wins)
            {
                // Hovering a bank slot or button wins; otherwise the bag slot under the pointer in
                // the inventory window is described.
                alert = _hover.Length > 0 ? _hover : DescribeBagSlot(client);
                idle = alert.Length == 0;
                if (idle) alert = Hint();
            }

            SetText(_status, alert, ref _statusText);
            _status.EnableInClassList("statusline--alert", wins);
            _status.EnableInClassList("statusline--muted", idle);
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // Comparing to the last written string skips the label write, and the re-measure, when
            // nothing changed.
            if (label == null || value == last) return;
            label.text = value;
            last = value;
        }

        private Backpack Bag
        {
            get
            {
                var inventory = BagWindow;
                return inventory != null ? inventory.Bag : null;
            }
        }

        private InventoryPanel BagWindow
        {
            get
            {
                // A Unity null check, so a destroyed panel is looked up again rather than kept.
                if (_inventory == null) _inventory = GetComponent<InventoryPanel>();
                return _inventory;
            }
        }

        private Loadout Worn
        {
            get
            {
                if (_equipment == null) _equipment = GetComponent<EquipmentPanel>();
                return _equipment != null ? _equipment.Worn : null;
            }
        }
        private EntityRenderer ResolveEntities()
        {
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities;
        }
    }
}
