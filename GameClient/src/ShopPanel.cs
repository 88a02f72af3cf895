using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The shop window: the keeper's stock, the player's purse and a status line, drawn as a UI Toolkit window attached to the
    /// shared shell. The trading rules live in GameCore's ShopSession; this panel only shows the session and forwards clicks to it.
    /// Buying is done by clicking a stock slot, selling by handing a bag slot over through IBagCounter.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class ShopPanel : MonoBehaviour, IBagCounter
    {
        const string WindowResource = "UI/ShopWindow";
        const string WindowName = "shop-window";

        /// True while the shop session is open; refreshed at the top of Update.
        public static bool IsOpen { get; private set; }

        readonly ShopSession _session = new ShopSession();
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        /// The slot currently under the pointer, as one short line (the item, what it would sell for, what a click will do) so the
        /// keeper's line can always speak about the thing the player is pointing at. '' between slots.
        string _hover = string.Empty;
        readonly Tooltip _tooltip = new Tooltip();

        SimRunner             _runner;
        EntityRenderer        _entities;
        InventoryPanel        _inventory;
        VisualElement         _window;
        Label                 _title;
        Label                 _purse;
        Label                 _status;
        ScrollView            _stock;
        int                   _built;
        bool                  _hasBuilt;
        string                _titleText;
        string                _purseText;
        string                _statusText;
        VisualElement         _hoverOn;

        public bool ContainsPointer(Vector2 guiPoint)
        {
            // Pointer hits count only while a session is open and the window exists, so a hidden
            // window never swallows clicks.
            if (!_session.IsOpen || _window == null) return false;
            var shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        public bool TryClose() => _session.TryClose(_runner.ActiveClient);

        public bool IsCounterOpen => _session.IsOpen;

        public void HandOver(int bagSlot)
        {
            _session.TrySell(_runner.ActiveClient, bagSlot, Bag);
        }

        /// <summary>
        /// A sell price of zero or less means the merchant refuses the item; BagDetail applies the
        /// same test when it words the line.
        /// </summary>
        public bool Refuses(int bagSlot) => _session.SellPriceOf(bagSlot, Bag, _runner.ActiveClient) <= 0;

        /// <summary>
        /// The counter never keeps bag items for itself, so no bag slot is ever reported as held
        /// here.
        /// </summary>
        public bool Holds(int bagSlot) => false;

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        void OnDisable()
        {
            // Clearing the static flag here keeps other code from seeing a shop as open while this
            // component is disabled.
            IsOpen = false;
            Show(false);
            ForgetHover();
        }

        void Update()
        {
            _session.Update(_runner.ActiveClient, Time.deltaTime);
            IsOpen = _session.IsOpen;
            var client = _runner.ActiveClient;
            bool reachable = client != null && client.IsReady && _session.IsOpen;

            if (!EnsureWindow()) return;

            Show(reachable);
            // When the session closes or the client isn't ready, _hasBuilt is cleared so the next
            // open always rebuilds, even if the signature happens to match the last one built.
            if (!reachable)
            {
                _hasBuilt = false;
                ForgetHover();
                return;
            }

            SetText(_title, Title(), ref _titleText);
            SetText(_purse, Purse(), ref _purseText);

            // Signature hashes the stock count, the keeper's kind and id, and the item id and
            // quantity of bag slots 0 to 29. A change that keeps all of these equal, such as a
            // price change alone, does not rebuild the stock, so the dimming and the prices shown
            // stay as they were.
            int mark = Signature();
            if (!_hasBuilt || mark != _built)
            {
                _built    = mark;
                _hasBuilt = true;
                // Rebuilding clears the old slot buttons, so the hover state pointing at one of
                // them is dropped first; otherwise _hoverOn would hold a detached element and
                // _hover would describe a slot that no longer exists.
                ForgetHover();
                BuildStock(client);
            }
            RefreshStatus(client);
        }

        // ---- window shell --------------------------------------------------------------------------------------------------------

        bool EnsureWindow()
        {
            // A window that lost its panel has been detached from the shell, so it is fetched and
            // wired again instead of being reused.
            if (_window != null && _window.panel != null) return true;
            var root = UiShell.Instance;
            if (root == null) return false;

            _window = root.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _title  = Require<Label>("shop-title");
            _purse  = Require<Label>("shop-purse");
            _status = Require<Label>("shop-status");
            _stock  = Require<ScrollView>("shop-stock");
            _titleText = _purseText = _statusText = null;

            // UXML labels ship with rich text ON, and these strings carry item and resource names. A bare '<' must never be parsed as a
            // tag; these are display-only strings, so plain text is the right setting rather than relying on existing content staying safe.
            foreach (var label in _window.Query<Label>().ToList())
                label.enableRichText = false;

            var close = Require<Button>("shop-close");
            if (close != null) close.clicked += () => TryClose();

            _drag.Bind(_window, "shop-header");
            _tooltip.Attach(_window.parent);
            // A freshly attached window has an empty stock view, so the next reachable frame must
            // build it whatever the old signature was.
            _hasBuilt = false;
            // The window starts hidden; Update decides visibility each frame from whether the
            // session is reachable.
            Show(false);
            return true;
        }

        T Require<T>(string name) where T : VisualElement
        {
            var element = _window.Q<T>(name);
            if (element == null)
                Debug.LogError("ShopWindow.uxml has no " + typeof(T).Name + " named '" + name + "'. ShopPanel looks it up by that name, " +
                    "so the window will open with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.");
            return element;
        }

        void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// Build the keeper's stock; rebuilt whenever the window's signature changes.
        void BuildStock(WorldClient client)
        {
            if (_stock == null) return;
            _stock.Clear();

            for (int n = 0; n < _session.Stock.Count; n++)
            {
                ShopSession.StockEntry entry = _session.Stock[n];
                bool canBuy = _session.CanAfford(ref entry, Bag);
                // The lambda takes a copy made inside the loop, so each button buys its own entry
                // and not the last value of the loop variable. TryBuy receives it by ref, so
                // changes it makes land on this copy and never on _session.Stock.
                ShopSession.StockEntry captured = entry;
                // Passing 0 as quantity hides the count badge on stock slots. The affordability
                // behind the dim flag is read only at build time, so a change in what the player
                // can afford shows up only when the signature changes.
                _stock.Add(NewSlot(entry.Item, entry.Item.Id, 0, entry.Price, !canBuy, string.Format("{0} — {1} {2}", entry.Item.DisplayName, entry.Price, CurrencyName), () => _session.TryBuy(client, ref captured, Bag)));
            }
        }

        /// The line for the bag slot the player is pointing at, with what this merchant would pay for it.
        string DescribeBagSlot(WorldClient client)
        {
            var win  = BagWindow;
            int slot = win != null ? win.HoveredSlot : -1;
            var bag  = Bag;
            // HoveredSlot is -1 when the pointer is over no bag slot. Any missing piece gives an
            // empty line, which lets RefreshStatus fall back to the hint.
            if (slot == -1 || client == null || bag?.Own == null) return string.Empty;

            var mine = bag.Own.At(slot);
            if (mine.IsEmpty) return string.Empty;

            // A failed lookup leaves def unset, and NameOf then falls back to "Item <id>?" rather
            // than failing.
            client.Items.TryGet(mine.ItemId, out var def);
            int price = _session.SellPriceOf(slot, bag, client);
            return BagDetail(def, mine.ItemId, mine.Quantity, price);
        }

        static string Hint() => "Click something in your bag to sell it · click something here to buy it";

        Button NewSlot(ItemDef def, int itemId, int quantity, int price, bool dim, string detail, System.Action clicked)
        {
            var slot = new Button();
            slot.AddToClassList("slot");
            slot.EnableInClassList("slot--dim",   dim);
            slot.EnableInClassList("slot--empty", itemId == 0);
            slot.clicked += clicked;

            if (itemId != 0)
            {
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");
                slot.Add(icon);

                var sprite = ItemIcons.Of(def);
                if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
                else
                {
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
                count.text = quantity.ToString("N0");
                slot.Add(count);
            }
            if (price > 0)
            {
                var tag = UiShell.NewLabel("slot__price");
                tag.pickingMode = PickingMode.Ignore;
                tag.text = price.ToString("N0");
                slot.Add(tag);
            }

            slot.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hoverOn = slot;
                _hover   = detail;
                _tooltip.Show(def, itemId, slot);
            });
            slot.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                // Only the slot that set the hover may clear it. This keeps a leave event from the
                // previous slot, arriving after the enter on the next one, from wiping the new
                // line.
                if (_hoverOn == slot) { _hoverOn = null; _hover = string.Empty; _tooltip.Hide(); }
            });
            return slot;
        }

        /// A content signature of a rendered window: the stock, the keeper, and every bag slot the window draws. Keyed on the values
        /// rather than on identity, so rebuilding a snapshot wholesale with the same contents costs nothing and the window never
        /// rebuilds itself every frame out of references that always change.
        int Signature()
        {
            var bag  = Bag;
            int hash = 17;
            hash = hash * 31 + _session.Stock.Count;
            hash = hash * 31 + (int)_session.Keeper.Kind;
            hash = hash * 31 + _session.Keeper.Id.GetHashCode();
            // A missing bag or Own yields default stacks, so a window with no bag still hashes
            // thirty empty slots and gives a stable signature rather than failing.
            for (int n = 0; n < Inventory.SlotCount; n++) { var stack = bag?.Own?.At(n) ?? default; hash = hash * 31 + stack.ItemId.GetHashCode(); hash = hash * 31 + stack.Quantity; }
            return hash;
        }

        string BagDetail(ItemDef def, int itemId, int quantity, int price)
        {
            string name = NameOf(def, itemId);
            string what = quantity > 1 ? string.Format("{0} x{1:N0}", name, quantity) : name;
            return price > 0
                ? string.Format("{0} — sells for {1:N0} {2}", what, price, CurrencyName)
                : what + " — this merchant will not buy it";
        }

        void ForgetHover() { _hover = string.Empty; _hoverOn = null; _tooltip.Hide(); }

        static string NameOf(ItemDef def, int itemId) => def != null ? def.DisplayName : "Item " + itemId + "?";

        string CurrencyName => _session.Currency != null ? _session.Currency.DisplayName : "currency";

        string Title()
        {
            var entities = ResolveEntities();
            EntityTable.Known row = default;
            // The keeper's own name is added only for an actor that the entity table knows, and
            // only when both names are non-empty; otherwise the title falls back to the session
            // name or "Shop".
            if (entities != null && _session.Keeper.Kind == TargetKind.Entity
                && entities.Table.TryGet(_session.Keeper.Id, out row)
                && !string.IsNullOrEmpty(row.DisplayName) && !string.IsNullOrEmpty(_session.DisplayName))
                return row.DisplayName + " — " + _session.DisplayName;
            return !string.IsNullOrEmpty(_session.DisplayName) ? _session.DisplayName : "Shop";
        }

        string Purse() => string.Format("Purse: {0:N0} {1}", _session.CurrencyHeld(Bag), CurrencyName);

        void RefreshStatus(WorldClient client)
        {
            if (_status == null) return;
            bool alert = false;
            // A failure from the last deal takes priority over hover text and is styled as an
            // alert. Otherwise the line shows the hovered stock slot, then the hovered bag slot,
            // and finally the muted hint when neither gives text.
            string text = _session.LastEnd switch
            {
                ShopEnd.InventoryFull    => "Your bag is full.",
                ShopEnd.CannotAfford => "You cannot afford that.",
                _                  => string.Empty,
            };
            alert = text.Length > 0;

            bool muted = false;
            if (!alert)
            {
                text  = _hover.Length > 0 ? _hover : DescribeBagSlot(client);
                muted = text.Length == 0;
                if (muted) text = Hint();
            }
            SetText(_status, text, ref _statusText);
            _status.EnableInClassList("statusline--alert", alert);
            _status.EnableInClassList("statusline--muted", muted);
        }

        static void SetText(Label label, string value, ref string last)
        {
            // Comparing against the last text written skips redundant label writes on the frames
            // where nothing changed.
            if (label == null || value == last) return;
            label.text = value;
            last       = value;
        }

        Backpack Bag
        {
            get { var w = BagWindow; return w != null ? w.Bag : null; }
        }

        /// The bag window on the same object, looked up once and cached.
        InventoryPanel BagWindow
        {
            get
            {
                // A Unity null check on the cached reference, so a destroyed component is looked
                // up again.
                if (_inventory == null) _inventory = GetComponent<InventoryPanel>();
                return _inventory;
            }
        }

        EntityRenderer   ResolveEntities() { if (_entities == null) _entities = GetComponent<EntityRenderer>(); return _entities; }
    }
}
