using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The bag window: thirty cells, a context menu and a drag ghost beside it, and the column of recent
    /// pickups that sits next to the window and shows whether or not the bag is open.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class InventoryPanel : MonoBehaviour
    {
        private const string WindowResource = "UI/Inventory";
        private const string WindowName = "inventory-window";
        private const float DragThresholdPixels = 4f;
        private const double PickupFadeSeconds = 0.6;
        private const long PickupEnterDelayMs = 20;
        private const long PickupBumpMs = 120;

        private readonly Backpack _backpack = new Backpack();
        private readonly InventoryMenu _menu = new InventoryMenu();

        private SimRunner _runner;
        private CombatHud _hud;
        private bool _open;
        private int _pressedSlot = -1;
        private Vector2 _pressPoint;
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly Tooltip _tooltip = new Tooltip();

        // The UI Toolkit tree, and its last-applied state so every refresh is a diff.
        private VisualElement _layer;
        private VisualElement _window;
        private VisualElement _grid;
        private Label _used;
        private VisualElement _pickups;
        private VisualElement _menuBox;
        private VisualElement _ghost;
        private Label _ghostName;
        private readonly List<SlotView> _slots = new List<SlotView>();
        private int _menuSlot = -1;
        private ItemOption[] _menuOptions;
        private Vector2 _menuAnchor;
        private bool _menuShown;
        private readonly ContextMenuPlacement _placement = new ContextMenuPlacement();
        private int _ghostSlot = -1;
        private bool _pickupsShown;
        private readonly List<PickupView> _pickupViews = new List<PickupView>();
        private string _usedText;
        private int _hoveredSlot = -1;

        /// <summary>
        /// Which bag cell the pointer rests on, or -1; always -1 while the bag is closed.
        ///
        /// It comes from the same <c>SlotAt</c> that decides what a click picks up, so an empty cell
        /// counts as well.
        /// </summary>
        public int HoveredSlot => _open ? _hoveredSlot : -1;

        /// <summary>The mirrored bag. Safe to Get before this has ever drawn.</summary>
        public Backpack Bag => _backpack;

        public bool IsShown => _open;

        /// <summary>
        /// True while the pointer is over the window or the context menu.
        /// </summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            var shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }
            // Either the window or the menu box counts. The menu box sits outside the window.
            return (_window != null && shell.WindowContains(_window, guiPoint))
                   || (_menuBox != null && shell.WindowContains(_menuBox, guiPoint));
        }

        /// <summary>
        /// Closes the open menu, if any, and says whether it did. It never closes the window, so one
        /// press closes the menu and the next can close the window.
        /// </summary>
        public bool TryCloseMenu()
        {
            if (!_menu.IsOpen)
            {
                return false;
            }
            _menu.CloseMenu();
            HideMenu();
            return true;
        }

        public void Toggle()
        {
            _open = !_open;
            // Any toggle, whether by the key, the close button or the counter, forgets that a
            // counter opened the bag. FollowCounter sets the flag again right after its own
            // toggle.
            _openedForCounter = false;
            if (!_open)
            {
                _menu.Dismiss();
                _pressedSlot = -1;
            }
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        // The counters on this object, looked up once and asked each frame which one is open.
        private IBagCounter[] _counters;
        private bool _counterWasOpen;
        private bool _openedForCounter;

        /// <summary>A counter opens the bag, and shutting the counter closes the bag it opened.</summary>
        ///
        /// The edges are what matters. Only the open done here is remembered, and any Toggle by the
        /// player forgets it, so a bag the player handled themselves is left alone when the counter closes.
        private void FollowCounter()
        {
            bool shopping = OpenCounter() != null;
            // Only a change in the counter's state does anything. A bag the player closes while
            // the counter stays open stays closed.
            if (shopping == _counterWasOpen)
            {
                return;
            }
            _counterWasOpen = shopping;

            if (shopping)
            {
                if (!_open)
                {
                    // Toggle clears _openedForCounter, so the flag has to be set after the call,
                    // not before it.
                    Toggle();
                    _openedForCounter = true;
                }
                return;
            }

            // The bag is closed only if this method opened it and it is still open.
            if (_openedForCounter && _open)
            {
                Toggle();
            }
            _openedForCounter = false;
        }

        private IBagCounter OpenCounter()
        {
            // The lookup runs again while the array is empty. A counter added later is then still
            // found, at the cost of a GetComponents call each time while there is none.
            if (_counters == null || _counters.Length == 0)
            {
                _counters = GetComponents<IBagCounter>();
            }
            for (int i = 0; i < _counters.Length; i++)
            {
                if (_counters[i] != null && _counters[i].IsCounterOpen)
                {
                    return _counters[i];
                }
            }
            return null;
        }

        // Eat is the one delayed verb: the combat HUD's ability book decides whether it may go now.
        // With no book there is nothing to wait for.
        private bool CanEatNow(WorldClient client)
        {
            if (_hud == null)
            {
                _hud = GetComponent<CombatHud>();
            }
            var book = _hud != null ? _hud.Book : null;
            // The book is asked at the latest server tick. With no HUD or no book, eating is
            // always allowed.
            return book == null || book.CanEat(client.LatestServerTick);
        }

        private void OnDisable()
        {
            // Disabling hides everything and drops the plates. Re-enabling builds them again from
            // the feed.
            Show(false);
            HideMenu();
            HideGhost();
            HideTooltip();
            if (_pickups != null)
            {
                _pickups.style.display = DisplayStyle.None;
                _pickupsShown = false;
                ClearPickups();
            }
        }

        private void Update()
        {
            var client = _runner.ActiveClient;

            _backpack.Update(client, Time.deltaTime);
            _menu.Update(client, _backpack.Own);

            if (client == null)
            {
                // With no client the bag is forced shut. A Toggle can still set it again, but it
                // is not shown until a client is ready.
                _open = false;
            }

            if (!EnsureWindow())
            {
                return;
            }

            // A drag cannot outlive the button that started it: a release the grid never saw drops
            // what is left, and the press goes with it.
            if (_menu.IsDragging && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
            {
                _menu.CancelDrag();
                _pressedSlot = -1;
            }

            // A left click off the menu, or a right click off both the window and the menu, closes it.
            if (_menu.IsOpen)
            {
                Vector2 gui = GuiPointer();
                bool onMenu = UiShell.Instance != null && UiShell.Instance.WindowContains(_menuBox, gui);
                // A right click inside the window but off the menu is left to the cell's own
                // handler, which toggles or moves the menu.
                if ((Input.GetMouseButtonDown(0) && !onMenu)
                    || (Input.GetMouseButtonDown(1) && !ContainsPointer(gui)))
                {
                    _menu.CloseMenu();
                }
            }

            // The key is the player's to bind, like every other root window.
            if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Inventory))
            {
                Toggle();
            }

            // While a counter is open the bag is open too.
            FollowCounter();

            bool ready = client != null && client.IsReady;

            RefreshPickups(client, ready);

            // Pickups have already been refreshed above, so they post even while the window is
            // hidden.
            bool show = ready && _open;
            Show(show);

            if (!show)
            {
                HideMenu();
                HideGhost();
                HideTooltip();
                _hoveredSlot = -1;
                return;
            }

            RefreshSlots(client);
            RefreshHeader();
            RefreshMenu(client);
            RefreshGhost(client);
        }
        private bool EnsureWindow()
        {
            // An element whose panel is null has been taken out of the tree. The whole window is
            // then attached and looked up again.
            if (_window != null && _window.panel != null)
            {
                return true;
            }

            var shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
            {
                return false;
            }

            _layer = _window.parent;
            _grid = Require<VisualElement>("inventory-grid");
            _used = Require<Label>("inventory-count");
            _usedText = null;

            // Without the grid there is no bag to draw, so the window is thrown out and asked for again
            // on the next frame. Without the others the bag works and says less about itself, which is
            // worth a message and not a retry.
            if (_grid == null)
            {
                // The window's parent is removed, not just the window, so the next attach does not
                // add a second layer beside the first.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }
            // A rebuilt layer no longer holds the old plates, so the list of plate views is
            // emptied to match.
            ClearPickups();
            _pickupsShown = false;

            // Resolved out of the layer, not out of the window: Inventory.uxml declares this sibling
            // BESIDE the window, because a pickup posts whether or not the bag is open and a child of a
            // panel hidden by display:none cannot be drawn inside it.
            _pickups = _layer.Q<VisualElement>("inventory-pickups");
            if (_pickups == null)
            {
                Debug.LogError(
                    "Inventory.uxml has no element named 'inventory-pickups'. That is the column the "
                    + "'Raw trout x1' plates go in, so pickups will happen silently. It belongs beside "
                    + "'inventory-window' rather than inside it, because a pickup is announced whether or "
                    + "not the bag is open.",
                    this);
            }

            var close = Require<Button>("inventory-close");
            if (close != null)
            {
                close.clicked += Toggle;
            }

            _drag.Bind(_window, "inventory-header");
            BuildSlots();
            BuildFloatingParts();

            // Text here is shown as written, so a stray "<color" renders as itself.
            foreach (var text in _layer.Query<TextElement>().ToList())
            {
                // This runs once per attach over the text present at that time. Labels made later,
                // such as menu entries and plates, set enableRichText themselves or rely on their
                // own default.
                text.enableRichText = false;
            }

            Show(false);
            HideMenu();
            HideGhost();
            HideTooltip();
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError(
                    $"Inventory.uxml has no {typeof(T).Name} named '{name}'. InventoryPanel looks it up by "
                    + "that name, so the bag will open with that part of it dead. Put the name back, or ask "
                    + "for the panel to be pointed at the new one.",
                    this);
            }
            return element;
        }

        /// <summary>
        /// The thirty cells. A cell is a box with an icon, a name for the icons that have none, and a
        /// count in the corner; the press is registered on the cell itself, so no child of it ever has
        /// to pass it on.
        /// </summary>
        private void BuildSlots()
        {
            _grid.Clear();
            _slots.Clear();

            // Thirty cells. The header's "n / 30" counts against the same number.
            for (int i = 0; i < Inventory.SlotCount; i++)
            {
                var root = new VisualElement { name = $"inventory-slot-{i + 1}" };
                root.AddToClassList("slot");

                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");

                var name = UiShell.NewLabel("slot__name");
                name.pickingMode = PickingMode.Ignore;

                var count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;

                root.Add(icon);
                root.Add(name);
                root.Add(count);
                _grid.Add(root);

                // A for loop shares one variable across all passes, so each callback needs its own
                // copy. Without it every cell would report the final value of i.
                int captured = i;
                root.RegisterCallback<PointerDownEvent>(evt => OnSlotPointerDown(captured, evt));

                // -1 in ItemId and Quantity means never painted. The first RefreshSlots then sees
                // a change for any stack that does not carry -1 in both.
                _slots.Add(new SlotView
                {
                    Root = root,
                    Icon = icon,
                    Name = name,
                    Count = count,
                    ItemId = -1,
                    Quantity = -1,
                });
            }

            // The move and the up live on the grid. Pointer capture is what makes a drop that lands off
            // the grid still arrive here, and on the slot the drag began from.
            _grid.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            _grid.RegisterCallback<PointerUpEvent>(OnPointerUp);
            _grid.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                _hoveredSlot = -1;
                HideTooltip();
            });
        }

        /// <summary>
        /// The context menu and the drag ghost live in the layer, outside the window: a child of the
        /// window is clipped to its rounded rect, so a menu inside it could not stick out past the window.
        /// </summary>
        private void BuildFloatingParts()
        {
            _menuBox = new VisualElement();
            _menuBox.AddToClassList(
                "context-menu");
            _layer.Add(_menuBox);
            _placement.Attach(_menuBox, _layer);

            _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
            _ghost.AddToClassList("bag-drag");

            _ghostName = UiShell.NewLabel("slot__name");
            _ghostName.pickingMode = PickingMode.Ignore;
            _ghost.Add(_ghostName);
            _layer.Add(_ghost);

            // The tooltip lives over the whole layer, so it is not confined to the window's rounded rect.
            _tooltip.Attach(_layer);
        }

        /// <summary>Right opens or closes the menu, or cancels a drag; left marks the press a click or drag starts from.</summary>
        private void OnSlotPointerDown(int slot, PointerDownEvent evt)
        {
            // Button 1 is the right button. It never starts a press, so a right click in the
            // middle of a drag cancels the drag and does nothing else.
            if (evt.button == 1)
            {
                if (_menu.IsDragging)
                {
                    _menu.CancelDrag();
                    _pressedSlot = -1;
                }
                else
                {
                    _menu.ToggleMenu(_backpack.Own, slot);
                    if (_menu.IsOpen)
                    {
                        _menuAnchor = evt.position;
                        // A tooltip over the menu would hide the verbs being chosen.
                        HideTooltip();
                    }
                }
                // Stopping the event keeps the right click from reaching anything under the cell.
                evt.StopPropagation();
                return;
            }

            if (evt.button != 0)
            {
                return;
            }

            _pressedSlot = slot;
            _pressPoint = evt.position;
            // Capturing on the grid sends the move and the up to the grid even when the pointer
            // has left it, and even when it has left the window.
            _grid.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// A drag begins only once the press has <see cref="DragThresholdPixels"/> behind it, so a
        /// click that moves the mouse a pixel is still a click. While a drag is up the ghost follows
        /// the pointer, and the tooltip is gone — it would sit under the very thing the eye is after.
        /// </summary>
        private void OnPointerMove(PointerMoveEvent evt)
        {
            var point = (Vector2)evt.position;

            if (_pressedSlot != -1 && !_menu.IsDragging)
            {
                // Squared distances are compared. A threshold of 4 pixels means a move of more
                // than 16 in squared length, for example 3 across and 3 down gives 18.
                if ((point - _pressPoint).sqrMagnitude > DragThresholdPixels * DragThresholdPixels
                    && !_menu.BeginDrag(_backpack.Own, _pressedSlot))
                {
                    // A drag that cannot begin also ends the press, so the release that follows is
                    // not taken as a click.
                    _pressedSlot = -1;
                }
            }

            if (_menu.IsDragging)
            {
                MoveGhost(point);
                _hoveredSlot = -1;
                HideTooltip();
                return;
            }

            _hoveredSlot = SlotAt(point);
            RefreshTooltip(point);
        }

        /// <summary>
        /// A drag under way is resolved first; otherwise the release is a click on the cell the press
        /// began on, and <see cref="InventoryMenu"/> decides what that click asks for.
        /// </summary>
        private void OnPointerUp(PointerUpEvent evt)
        {
            if (evt.button != 0)
            {
                return;
            }

            // Capture is released first, before the outcome is decided, so an early return cannot
            // leave the grid holding the pointer.
            if (_grid.HasPointerCapture(evt.pointerId))
            {
                _grid.ReleasePointer(evt.pointerId);
            }

            // The press is read into a local and cleared at once, so every path out of this method
            // leaves no press behind.
            int pressed = _pressedSlot;
            _pressedSlot = -1;
            var client = _runner.ActiveClient;
            var point = (Vector2)evt.position;
            var counter = OpenCounter();

            // A drag ends in a move, a drop or a sale, or in nothing at all.
            if (_menu.IsDragging)
            {
                int overSlot = SlotAt(point);
                // Off the grid but still over the window or the menu is not a drop.
                bool onPanel = Within(_window, point) || Within(_menuBox, point);
                // ContainsPointer, not the window's own rect: a drag INTO the shop has to land in the
                // shop, wherever its edges are.
                bool atCounter = counter != null && counter.ContainsPointer(GuiPointer());
                if (_menu.TryResolveDrag(
                        _backpack.Own,
                        overSlot,
                        onPanel,
                        atCounter,
                        out ItemRequest dragged) && client != null)
                {
                    switch (dragged.Verb)
                    {
                        case ItemOption.Move:
                            client.MoveItem(dragged.BagSlot, dragged.ToSlot);
                            break;
                        case ItemOption.Drop:
                            client.DropItem(dragged.BagSlot);
                            break;
                        case ItemOption.HandOver:
                            if (counter != null)
                            {
                                counter.HandOver(dragged.BagSlot);
                            }
                            break;
                    }
                }
                HideGhost();
                evt.StopPropagation();
                return;
            }

            if (pressed == -1)
            {
                return;
            }

            // What the left button did to this cell. Eat is the one verb that is not instant, so it
            // alone asks CanEat.
            _backpack.TryGetSlot(client, pressed, out ItemStack stack, out ItemDef def);
            // The open counter is passed in so that a click can mean "sell" while shopping.
            if (_menu.TrySlotClicked(_backpack.Own, pressed, def, counter != null, out ItemRequest request) && client != null)
            {
                switch (request.Verb)
                {
                    // Move and Read send nothing on a plain click. The request still goes through
                    // TrySlotClicked, which may record state in InventoryMenu.
                    case ItemOption.Move:
                        break;
                    case ItemOption.Read:
                        break;
                    case ItemOption.Use:
                        client.UseItem(request.BagSlot, request.ToSlot);
                        break;
                    case ItemOption.HandOver:
                        if (counter != null)
                        {
                            counter.HandOver(request.BagSlot);
                        }
                        break;
                    case ItemOption.Equip:
                        EquipOrExplain(client, request.BagSlot, def);
                        break;
                    case ItemOption.Eat:
                        if (CanEatNow(client))
                        {
                            client.EatItem(request.BagSlot);
                        }
                        break;
                }
            }
            evt.StopPropagation();
        }

        /// <summary>
        /// Gear with a skill demand the player does not meet is refused here first, with a notice that
        /// says what it needs; everything else goes to the server as an equip.
        /// </summary>
        private static void EquipOrExplain(WorldClient client, int bagSlot, ItemDef def)
        {
            if (client == null)
            {
                return;
            }

            // Only gear with a demand is checked here. Anything else, including a null def, goes
            // straight to the server as an equip.
            if (def is GearDef gear && !gear.Requires.IsEmpty)
            {
                // With no skills panel, skills is null, and CanEquip decides what that means.
                var skills = SkillsPanel.Instance != null ? SkillsPanel.Instance.Book?.Own : null;
                if (!Equipment.CanEquip(gear, skills))
                {
                    NotificationPanel.Instance?.Post(
                        $"You need {Skill.DisplayName(gear.Requires.Skill)} {gear.Requires.Level} "
                        + $"to wear {gear.DisplayName}.",
                        gear.Requires.Skill);
                    return;
                }
            }

            client.Equip(bagSlot);
        }

        /// <summary>The index of the cell the point is over, or -1. Every cell has a rect — empty ones too.</summary>
        private int SlotAt(Vector2 point)
        {
            // The first cell whose rect holds the point wins. With cells that do not overlap this
            // is the only one.
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Root.worldBound.Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>True when the point is over the element whose rect is being read; false while it is hidden.</summary>
        private static bool Within(VisualElement element, Vector2 point)
        {
            // display:None is checked first because a hidden element keeps its last worldBound.
            return element != null
                && element.resolvedStyle.display != DisplayStyle.None
                && element.worldBound.Contains(point);
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        private void RefreshSlots(WorldClient client)
        {
            // Read once per refresh, not per slot: the counter cannot change inside one frame.
            var counter = OpenCounter();

            for (int i = 0; i < _slots.Count; i++)
            {
                SlotView view = _slots[i];
                _backpack.TryGetSlot(client, i, out ItemStack stack, out ItemDef def);

                // One repaint per slot, and only on the frame its contents actually change.
                if (view.ItemId != stack.ItemId || view.Quantity != stack.Quantity)
                {
                    view.ItemId = stack.ItemId;
                    view.Quantity = stack.Quantity;
                    // SlotView is a struct, so view is a copy. Writing it back stores the new
                    // ItemId and Quantity. Without this the stored values never change, and every
                    // cell would repaint on every frame.
                    _slots[i] = view;
                    Paint(view, stack, def);
                }

                // Besides the menu's own armed cell, an open counter marks the filled cells it holds and
                // dims the ones it refuses.
                bool array = counter != null && !stack.IsEmpty;
                view.Root.EnableInClassList("slot--armed", _menu.ArmedSlot == i || (array && counter.Holds(i)));
                view.Root.EnableInClassList("slot--dim", array && counter.Refuses(i));
                view.Icon.EnableInClassList("slot__icon--dragged", _menu.DraggedSlot == i);
            }
        }

        /// <summary>
        /// The cell's face: an icon when there is one, the name only until then, and a count only when
        /// there are two or more to count. A single is not marked, because silence is what tells the
        /// eye there is just one.
        /// </summary>
        private static void Paint(in SlotView view, in ItemStack stack, ItemDef def)
        {
            view.Root.EnableInClassList("slot--empty", stack.IsEmpty);

            if (stack.IsEmpty)
            {
                view.Icon.style.backgroundImage = StyleKeyword.None;
                view.Name.text = string.Empty;
                view.Count.text = string.Empty;
                return;
            }

            Sprite icon = ItemIcons.Of(def);
            if (icon != null)
            {
                view.Icon.style.backgroundImage = new StyleBackground(icon);
                view.Name.text = string.Empty;
            }
            else
            {
                view.Icon.style.backgroundImage = StyleKeyword.None;
                // When there is no icon, the name stands in its place.
                view.Name.text = NameOf(stack.ItemId, def);
            }

            // N0 groups thousands by the current culture. For example 12345 shows as "12,345", and
            // a quantity of 1 shows nothing.
            view.Count.text = stack.Quantity > 1 ? stack.Quantity.ToString("N0") : string.Empty;
        }

        private static string NameOf(int itemId, ItemDef def)
        {
            // With no definition the id is shown, for example "Item 512?".
            return def == null ? $"Item {itemId}?" : def.DisplayName;
        }

        private void RefreshHeader()
        {
            bool armed = _menu.IsArmed;
            // SetText compares the new string with the last one applied, so the label is written
            // only when the text changes. The string itself is still built every frame.
            SetText(_used, armed ? "use on what?" : $"{_backpack.Own.UsedSlots} / {Inventory.SlotCount}", ref _usedText);
            _used?.EnableInClassList("bag__used--armed", armed);
        }

        /// <summary>
        /// The floating menu follows the right-click that opened it. A slot with no verbs closes the
        /// menu, and so does the pointer leaving it.
        /// </summary>
        private void RefreshMenu(WorldClient client)
        {
            if (!_menu.IsOpen)
            {
                HideMenu();
                return;
            }

            int slot = _menu.OpenSlot;
            _backpack.TryGetSlot(client, slot, out _, out ItemDef def);
            ItemOption[] options = ItemOptions.For(def);
            // Verbs come from the definition alone. A cell with no verbs closes the menu on the
            // same frame.
            if (options.Length == 0)
            {
                _menu.CloseMenu();
                HideMenu();
                return;
            }

            // Rebuilt only when the slot or the option set changes.
            if (_menuSlot != slot || _menuOptions != options)
            {
                _menuSlot = slot;
                _menuOptions = options;
                BuildMenuEntries(slot, options);
            }

            // The display style is written only on the change, not every frame.
            if (!_menuShown)
            {
                _menuShown = true;
                _menuBox.style.display = DisplayStyle.Flex;
            }

            // The menu is placed every frame from the stored right-click point, and that point
            // changes only when a menu opens.
            _placement.Place(_menuAnchor);

            // ContextMenu-like: move the pointer off and it goes.
            if (_placement.PointerHasLeft())
            {
                _menu.CloseMenu();
                HideMenu();
            }
        }

        private void BuildMenuEntries(int slot, ItemOption[] options)
        {
            _menuBox.Clear();
            for (int i = 0; i < options.Length; i++)
            {
                ItemOption option = options[i];
                var entry = new Button { text = ItemOptions.Label(option), enableRichText = false };
                entry.AddToClassList("context-menu__entry");
                // slot is captured at build time. An entry always acts on the cell the menu was
                // built for, and it reads that cell's stack again at click time.
                entry.clicked += () =>
                {
                    var client = _runner.ActiveClient;
                    _backpack.TryGetSlot(client, slot, out ItemStack stack, out ItemDef def);
                    // TryChoose carries the demand and the destination, so a menu entry cannot drift
                    // from the verb the slot's own click runs.
                    if (!_menu.TryChoose(option, slot, def, out ItemRequest request))
                    {
                        return;
                    }

                    switch (request.Verb)
                    {
                        case ItemOption.Equip:
                            EquipOrExplain(client, slot, def);
                            break;
                        case ItemOption.Drop:
                            if (client != null)
                            {
                                client.DropItem(request.BagSlot);
                            }
                            break;
                        case ItemOption.Eat:
                            if (client != null && CanEatNow(client))
                            {
                                client.EatItem(request.BagSlot);
                            }
                            break;
                        // ReadItem is skipped when there is no client, but the book is still
                        // opened. The cast gives null for a definition that is not a ReadableDef.
                        case ItemOption.Read:
                            // The read is asked first, and the book opened alongside it.
                            client?.ReadItem(request.BagSlot);
                            var book = GetComponent<ReadingPanel>();
                            if (book != null)
                            {
                                book.Open(def as ReadableDef);
                            }
                            break;
                    }
                };
                _menuBox.Add(entry);
            }
        }

        private void HideMenu()
        {
            // The style is written only while the menu is shown. The fields below are reset either
            // way, so the next RefreshMenu rebuilds its entries.
            if (_menuBox != null && _menuShown)
            {
                _menuBox.style.display = DisplayStyle.None;
            }
            _menuSlot = -1;
            _menuOptions = null;
            _menuShown = false;
            // Forgetting the placement clears what it tracked about the pointer for this menu.
            _placement.Forget();
        }

        /// <summary>
        /// The floating ghost: the picked-up item under the pointer, following it while the button is
        /// still down. It is gone the moment the drag resolves.
        /// </summary>
        private void RefreshGhost(WorldClient client)
        {
            if (!_menu.IsDragging
                || !_backpack.TryGetSlot(client, _menu.DraggedSlot, out ItemStack stack, out ItemDef def))
            {
                HideGhost();
                return;
            }

            // The ghost's face is set once per dragged cell. After that only MoveGhost moves it.
            if (_ghostSlot == _menu.DraggedSlot)
            {
                return;
            }
            _ghostSlot = _menu.DraggedSlot;

            _ghost.style.display = DisplayStyle.Flex;

            Sprite icon = ItemIcons.Of(def);
            if (icon != null)
            {
                _ghost.style.backgroundImage = new StyleBackground(icon);
                _ghost.EnableInClassList("bag-drag--blank", false);
                _ghostName.text = string.Empty;
            }
            else
            {
                _ghost.style.backgroundImage = StyleKeyword.None;
                _ghost.EnableInClassList("bag-drag--blank", true);
                _ghostName.text = NameOf(stack.ItemId, def);
            }
        }

        private void MoveGhost(Vector2 point)
        {
            if (_ghost == null)
            {
                return;
            }
            // Before layout the width resolves to 0, so 32 is used as the half size. A 48-pixel
            // ghost is moved back by 24 on each axis, which centres it on the pointer.
            float half = _ghost.resolvedStyle.width > 0f ? _ghost.resolvedStyle.width * 0.5f : 32f;
            _ghost.style.translate = new Translate(new Length(point.x - half), new Length(point.y - half));
        }

        private void HideGhost()
        {
            // The style is written only while a ghost is up.
            if (_ghost != null && _ghostSlot != -1)
            {
                _ghost.style.display = DisplayStyle.None;
            }
            _ghostSlot = -1;
        }

        /// <summary>
        /// The tooltip follows the pointer over a filled cell. Nothing is shown while a menu is open:
        /// the menu is what is being asked about, and a second panel over it would answer both.
        /// </summary>
        private void RefreshTooltip(Vector2 point)
        {
            var client = _runner.ActiveClient;
            // While the menu is open, every move hides the tooltip.
            if (_menu.IsOpen)
            {
                HideTooltip();
                return;
            }

            int slot = SlotAt(point);
            // A failed lookup counts as nothing to show, which covers empty cells.
            if (slot == -1 || !_backpack.TryGetSlot(client, slot, out ItemStack stack, out ItemDef def))
            {
                HideTooltip();
                return;
            }

            // The cell is the placement rect.
            _tooltip.Show(def, stack.ItemId, _slots[slot].Root);
        }

        private void HideTooltip()
        {
            _tooltip.Hide();
        }

        // ------------------------------------------------------------------
        // Pickups
        // ------------------------------------------------------------------

        /// <summary>One pickup's plate: the serial names it, the number counts it.</summary>
        private sealed class PickupView
        {
            public int Serial;
            public VisualElement Root;
            public Label Count;
            public int Quantity;
            public bool Leaving;
        }

        /// <summary>
        /// The feed's pickups, reconciled with the plates on hand. Matching is by serial: every serial
        /// the feed no longer lists is taken out, a new one gets a plate, a changed quantity is
        /// repainted, and a pickup close to its end is marked as leaving.
        /// </summary>
        private void RefreshPickups(WorldClient client, bool ready)
        {
            if (_pickups == null)
            {
                return;
            }
            IReadOnlyList<Backpack.Pickup> pickups = _backpack.Pickups;

            // The column shows only with a ready client and at least one pickup. Readiness, not
            // whether the bag is open, decides this.
            bool shown = ready && pickups.Count > 0;
            if (shown != _pickupsShown)
            {
                _pickupsShown = shown;
                _pickups.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!shown)
            {
                if (_pickupViews.Count > 0)
                {
                    ClearPickups();
                }
                return;
            }

            // Out first, so the plates still listed keep their order.
            for (int i = _pickupViews.Count - 1; i >= 0; i--)
            {
                if (!IsStillListed(pickups, _pickupViews[i].Serial))
                {
                    _pickupViews[i].Root.RemoveFromHierarchy();
                    _pickupViews.RemoveAt(i);
                }
            }

            for (int i = 0; i < pickups.Count; i++)
            {
                Backpack.Pickup pickup = pickups[i];
                // A plate is reused only when the one at the same index carries the same serial.
                // Otherwise a new plate is made and added at the end.
                PickupView view = i < _pickupViews.Count && _pickupViews[i].Serial == pickup.Serial
                    ? _pickupViews[i]
                    : AddPickup(client, pickup);

                if (view.Quantity != pickup.Quantity)
                {
                    // A new plate starts at Quantity 0, so its first count is painted without a
                    // bump.
                    bool repainted = view.Quantity > 0;
                    view.Quantity = pickup.Quantity;
                    view.Count.text = $"x{pickup.Quantity:N0}";
                    if (repainted)
                    {
                        Bump(view.Count);
                    }
                }

                // SecondsLeft at or below 0.6 marks the plate as leaving. The class is toggled
                // only on the change.
                bool leaving = _backpack.SecondsLeft(pickup) <= PickupFadeSeconds;
                if (leaving != view.Leaving)
                {
                    view.Leaving = leaving;
                    view.Root.EnableInClassList("bag-pickup--out", leaving);
                }
            }
        }

        private static bool IsStillListed(IReadOnlyList<Backpack.Pickup> pickups, int serial)
        {
            for (int i = 0; i < pickups.Count; i++)
            {
                if (pickups[i].Serial == serial)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One pickup's plate: its icon (or initial), its name, and its count.
        /// </summary>
        private PickupView AddPickup(WorldClient client, in Backpack.Pickup pickup)
        {
            ItemDef def = null;
            // Without a client, def stays null and the plate shows "Item n?".
            client?.Items.TryGet(pickup.ItemId, out def);

            var root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("bag-pickup");

            var well = new VisualElement { pickingMode = PickingMode.Ignore };
            well.AddToClassList("bag-pickup__well");

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("bag-pickup__icon");
            well.Add(icon);

            string name = NameOf(pickup.ItemId, def);
            Sprite sprite = ItemIcons.Of(def);
            if (sprite != null)
            {
                icon.style.backgroundImage = new StyleBackground(sprite);
            }
            else
            {
                var initial = UiShell.NewLabel("bag-pickup__initial");
                initial.pickingMode = PickingMode.Ignore;
                // With no icon the first letter stands in, for example "raw trout" gives "R". An
                // empty name shows "?".
                initial.text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
                well.Add(initial);
            }

            var label = UiShell.NewLabel("bag-pickup__name");
            label.pickingMode = PickingMode.Ignore;
            label.text = name;

            var count = UiShell.NewLabel("bag-pickup__count");
            count.pickingMode = PickingMode.Ignore;

            root.Add(well);
            root.Add(label);
            root.Add(count);
            _pickups.Add(root);

            // The entering class is added a moment later, so the change runs the transition.
            root.schedule.Execute(() => root.AddToClassList("bag-pickup--in")).StartingIn(PickupEnterDelayMs);

            var view = new PickupView { Serial = pickup.Serial, Root = root, Count = count };
            _pickupViews.Add(view);
            return view;
        }

        /// <summary>
        /// A count that has just changed stands out for a beat. The first paint of a plate is not a change.
        /// </summary>
        private static void Bump(Label count)
        {
            count.AddToClassList("bag-pickup__count--bumped");
            // The class comes off after 120 ms. A second change inside that time adds the class
            // again and schedules another removal.
            count.schedule.Execute(() => count.RemoveFromClassList("bag-pickup__count--bumped")).StartingIn(PickupBumpMs);
        }

        /// <summary>
        /// Removes every plate at once, without animation.
        /// </summary>
        private void ClearPickups()
        {
            for (int i = 0; i < _pickupViews.Count; i++)
            {
                _pickupViews[i].Root.RemoveFromHierarchy();
            }
            _pickupViews.Clear();
        }

        private void Show(bool visible)
        {
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// The pointer in GUI space: the same frame as <see cref="Input.mousePosition"/>, but y measured
        /// down from the top.
        /// </summary>
        private static Vector2 GuiPointer()
        {
            // Input measures y up from the bottom. On a screen 1080 high, a mouse y of 100 becomes
            // 980.
            return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // last is updated only after a write. An unchanged value, or a missing label, writes
            // nothing.
            if (label == null || value == last)
            {
                return;
            }
            label.text = value;
            last = value;
        }

        private struct SlotView
        {
            public VisualElement Root;
            public VisualElement Icon;
            public Label Name;
            public Label Count;
            public int ItemId;
            public int Quantity;
        }
    }
}
