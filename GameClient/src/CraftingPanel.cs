/*
 * Each frame this component ticks a CraftingSession, copies its open state into the static IsOpen
 * flag, and shows or hides a UI Toolkit window that UiShell attaches on demand. The recipe rows
 * are rebuilt only when a hash changes; that hash covers the station, the recipe count, every bag
 * slot and the needed skill levels. Clicks on a row go back to the session as TryCraft or
 * TryCraftAll. Pointer callbacks on the slots keep a hover text that the status line and tooltip
 * show. The bag window is opened alongside the crafting window, and closed with it only if this
 * panel opened it.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The crafting window. It is titled with the station's name and lists the recipes the
    /// <see cref="CraftingSession"/> offers there, and it is shown while that session is open.
    ///
    /// Opening it opens the bag beside it; closing it closes the bag again, but only if it
    /// was this window that opened it.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class CraftingPanel : MonoBehaviour
    {
        /// <summary>
        /// Passed to UiShell.AttachWindow; the element names used with Require must exist inside
        /// this resource.
        /// </summary>
        private const string WindowResource = "UI/CraftingWindow";
        private const string WindowName = "crafting-window";

        /// <summary>
        /// The session owns the open state, station, recipe list and last craft result; this panel
        /// only reads them and forwards clicks.
        /// </summary>
        private readonly CraftingSession _session = new CraftingSession();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly Tooltip _tooltip = new Tooltip();
        private SimRunner _runner;
        private InventoryPanel _inventory;

        private VisualElement _window;
        private Label _title;
        private Label _status;
        private ScrollView _list;

        /// <summary>
        /// The signature the current rows were built from; compared against Signature() each shown
        /// frame.
        /// </summary>
        private int _built;
        /// <summary>
        /// False forces a rebuild even when the new signature happens to equal the stale _built,
        /// e.g. after the window was hidden or reattached.
        /// </summary>
        private bool _hasBuilt;
        /// <summary>
        /// Last strings written to the title and status labels, so SetText can skip unchanged
        /// assignments; EnsureWindow resets them to null for fresh labels.
        /// </summary>
        private string _titleText;
        private string _statusText;
        /// <summary>
        /// Status text for the hovered slot. _hoverOn records which slot set it, so a late leave
        /// event from another slot cannot clear a newer hover.
        /// </summary>
        private string _hover = string.Empty;
        private VisualElement _hoverOn;
        /// <summary>
        /// The shown state from the previous frame, used by FollowBag to act only on changes.
        /// </summary>
        private bool _wasOpen;
        /// <summary>
        /// True only while the bag is open because this panel toggled it.
        /// </summary>
        private bool _openedBag;

        public static bool IsOpen { get; private set; }

        public bool ContainsPointer(Vector2 guiPoint)
        {
            // A closed session or a not-yet-attached window never claims the pointer; otherwise
            // UiShell does the hit test on the GUI-space point.
            if (!_session.IsOpen || _window == null)
            {
                return false;
            }

            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>
        /// Asks the crafting session to close the window.
        /// </summary>
        public bool TryClose()
        {
            // The close button also routes here; it discards the result.
            return _session.TryClose(_runner.ActiveClient);
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            // Clears the static flag, hides the window and drops any tooltip so nothing lingers
            // while disabled.
            IsOpen = false;
            Show(false);
            ForgetHover();
        }

        private void Update()
        {
            // The session ticks first, so everything below reads this frame's state.
            _session.Update(_runner.ActiveClient, Time.deltaTime);
            IsOpen = _session.IsOpen;

            WorldClient client = _runner.ActiveClient;
            // The window is shown only when there is a ready client as well as an open session.
            bool shown = client != null && client.IsReady && _session.IsOpen;
            // Runs before EnsureWindow, so the bag follows the open state even when the window
            // cannot be attached yet.
            FollowBag(shown);

            if (!EnsureWindow())
            {
                return;
            }

            // Called before the early return, so a closing session hides the window.
            Show(shown);
            if (!shown)
            {
                // Ensures the next opening rebuilds rows rather than reusing ones from a previous
                // station.
                _hasBuilt = false;
                ForgetHover();
                return;
            }

            SetText(_title, string.IsNullOrEmpty(_session.DisplayName) ? "Crafting" : _session.DisplayName, ref _titleText);

            int signature = Signature();
            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                // The old slots are about to be removed and their leave events may never arrive,
                // so the hover is cleared first.
                ForgetHover();
                BuildRows(client);
            }

            // Refreshed every shown frame because hover and LastEnd change without any rebuild.
            RefreshStatus();
        }

        /// <summary>
        /// Opens the bag when the crafting window opens, if it was not open already, and
        /// closes it when the window closes only if it was opened here.
        /// </summary>
        private void FollowBag(bool open)
        {
            // Acting only on a change means a player who closes the bag while crafting is not
            // overridden every frame.
            if (open == _wasOpen)
            {
                return;
            }

            // Recorded before the null check, so a missing InventoryPanel still consumes the
            // change.
            _wasOpen = open;

            InventoryPanel inventory = BagWindow;
            if (inventory == null)
            {
                return;
            }

            if (open)
            {
                // If the bag was already open, _openedBag stays false and the bag is left open
                // when crafting closes.
                if (!inventory.IsShown)
                {
                    inventory.Toggle();
                    _openedBag = true;
                }
            }
            else
            {
                // The IsShown check matters because Toggle on a bag the player already closed
                // would reopen it.
                if (_openedBag && inventory.IsShown)
                {
                    inventory.Toggle();
                }

                _openedBag = false;
            }
        }
        private bool EnsureWindow()
        {
            // A window whose panel is null has been detached; it is attached again and every
            // lookup and binding below is redone.
            if (_window != null && _window.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
            {
                return false;
            }

            // Require logs and returns null for a missing element; SetText, BuildRows and
            // RefreshStatus each check their element for null.
            _title = Require<Label>("crafting-title");
            _status = Require<Label>("crafting-status");
            _list = Require<ScrollView>("crafting-recipes");
            _titleText = null;
            _statusText = null;

            // The window's labels show their text as written, without rich-text markup.
            foreach (Label text in _window.Query<Label>().ToList())
            {
                text.enableRichText = false;
            }

            Button close = Require<Button>("crafting-close");
            if (close != null)
            {
                close.clicked += () => TryClose();
            }

            _drag.Bind(_window, "crafting-header");
            // The tooltip is attached to the window's parent rather than to the window itself.
            _tooltip.Attach(_window.parent);
            _hasBuilt = false;
            // A freshly attached window starts hidden; Update shows it in the same frame when the
            // session is open.
            Show(false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError("CraftingWindow.uxml has no " + typeof(T).Name + " named '" + name + "'. CraftingPanel looks it up by that name, so the window will open with that part of it dead.");
            }
            return element;
        }

        private void Show(bool visible)
        {
            if (_window != null)
            {
                // DisplayStyle.None removes the window from layout rather than only making it
                // invisible.
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void BuildRows(WorldClient client)
        {
            if (_list == null)
            {
                return;
            }

            // The list is always cleared; an empty recipe list gets a single placeholder label.
            _list.Clear();
            IReadOnlyList<RecipeDef> recipes = _session.Recipes;
            if (recipes.Count == 0)
            {
                Label empty = UiShell.NewLabel("crafting__empty");
                empty.text = "Nothing is made here yet.";
                _list.Add(empty);
                return;
            }

            // A heading starts each run of recipes of one skill. Only say which skill when
            // the station makes recipes of more than one.
            bool groups = false;
            // groups turns true as soon as any recipe's skill differs from the first one's.
            for (int i = 1; i < recipes.Count; i++)
            {
                groups |= recipes[i].Requires.Skill != recipes[0].Requires.Skill;
            }

            SkillId lastSkill = 0;
            // A heading is added each time the skill changes from the previous recipe, so skills
            // ordered [A, A, B, A] give three headings: A, B, then A again.
            for (int i = 0; i < recipes.Count; i++)
            {
                RecipeDef recipe = recipes[i];
                if (groups && recipe.Requires.Skill != lastSkill)
                {
                    lastSkill = recipe.Requires.Skill;
                    Label heading = UiShell.NewLabel("crafting__skill");
                    heading.text = Skill.DisplayName(lastSkill);
                    _list.Add(heading);
                }

                _list.Add(NewRow(client, recipe));
            }
        }

        private VisualElement NewRow(WorldClient client, RecipeDef recipe)
        {
            ItemDefSet items = client.Items;
            // can and makeable are computed at build time and stay fixed until the signature
            // changes.
            CraftEnd can = CraftingSession.Check(recipe, Bag, Skills, items);
            int makeable = CraftingSession.CountMakeable(recipe, Bag, Skills, items);

            VisualElement row = new VisualElement();
            row.AddToClassList("recipe");
            // Any result other than CraftEnd.None dims the row, but its buttons still send their
            // crafts to the session.
            row.EnableInClassList("recipe--dim", can != CraftEnd.None);

            // Only the first output gets a slot; OutputsName adds "and more" when there are
            // others.
            ItemStack output = recipe.OutputAt(0);
            items.TryGet(output.ItemId, out ItemDef outputDef);
            Button outputSlot = NewSquare(outputDef, output.ItemId, output.Quantity, false, null, false,
                Detail(recipe, items, can));
            // Clicking the output slot crafts one, the same as the Make button.
            outputSlot.clicked += () => _session.TryCraft(client, recipe);
            row.Add(outputSlot);

            VisualElement body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("recipe__body");

            VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("recipe__head");

            Label name = UiShell.NewLabel("recipe__name");
            name.pickingMode = PickingMode.Ignore;
            name.text = OutputsName(recipe, items);
            head.Add(name);

            Label level = UiShell.NewLabel("recipe__level");
            level.pickingMode = PickingMode.Ignore;
            level.text = string.Format("{0} {1}", Skill.DisplayName(recipe.Requires.Skill), recipe.Requires.Level);
            level.EnableInClassList("recipe__level--short", can == CraftEnd.NeedsLevel);
            head.Add(level);

            body.Add(head);

            VisualElement inputs = new VisualElement();
            inputs.AddToClassList("recipe__inputs");
            for (int i = 0; i < recipe.InputCount; i++)
            {
                ItemStack input = recipe.InputAt(i);
                items.TryGet(input.ItemId, out ItemDef inputDef);
                // Shows 0 when the bag or its own inventory is missing.
                int have = Bag?.Own == null ? 0 : Bag.Own.CountOf(input.ItemId);
                // For example, having 12345 of an input that takes 5 shows "12k/5"; the label
                // turns short when have is below the quantity.
                string need = string.Format("{0}/{1}", Shorten(have), input.Quantity);
                inputs.Add(NewSquare(inputDef, input.ItemId, 0, true, need, have < input.Quantity,
                    string.Format("{0} — uses {1:N0}, you have {2:N0}", NameOf(inputDef, input.ItemId), input.Quantity, have)));
            }

            body.Add(inputs);
            row.Add(body);

            // Make one, or make as many as the materials and the bag allow.
            VisualElement actions = new VisualElement();
            actions.AddToClassList("recipe__actions");

            Button one = new Button { text = "Make" };
            one.AddToClassList("recipe__button");
            one.EnableInClassList("recipe__button--dim", can != CraftEnd.None);
            one.clicked += () => _session.TryCraft(client, recipe);
            actions.Add(one);

            // makeable 3 reads "All (3)"; 0 or 1 reads "All" and is dimmed.
            Button all = new Button { text = makeable > 1 ? string.Format("All ({0})", makeable) : "All" };
            all.AddToClassList("recipe__button");
            all.EnableInClassList("recipe__button--dim", makeable < 2);
            all.clicked += () => _session.TryCraftAll(client, recipe);
            actions.Add(all);

            row.Add(actions);
            return row;
        }

        private Button NewSquare(ItemDef def, int itemId, int quantity, bool small, string need, bool isShort, string detail)
        {
            Button slot = new Button();
            slot.AddToClassList("slot");
            // Inputs pass quantity 0, so they never get a count label, only the need label.
            slot.EnableInClassList("recipe__input", small);

            // The slot's children ignore the pointer, so hovers land on the slot itself.
            VisualElement placeholder = new VisualElement { pickingMode = PickingMode.Ignore };
            placeholder.AddToClassList("slot__icon");
            slot.Add(placeholder);

            Sprite icon = ItemIcons.Of(def);
            if (icon != null)
            {
                placeholder.style.backgroundImage = new StyleBackground(icon);
            }
            else
            {
                Label name = UiShell.NewLabel("slot__name");
                name.pickingMode = PickingMode.Ignore;
                name.text = NameOf(def, itemId);
                slot.Add(name);
            }

            if (quantity > 1)
            {
                Label count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;
                count.text = quantity.ToString("N0");
                slot.Add(count);
            }

            if (need != null)
            {
                Label label = UiShell.NewLabel("recipe__need");
                label.pickingMode = PickingMode.Ignore;
                label.text = need;
                label.EnableInClassList("recipe__need--short", isShort);
                slot.Add(label);
            }

            // Entering a slot takes over the hover. Leaving clears it only if this slot still
            // holds it, so entering the next slot before leaving the last keeps the newer hover.
            slot.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hoverOn = slot;
                _hover = detail;
                _tooltip.Show(def, itemId, slot);
            });
            slot.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (_hoverOn == slot)
                {
                    _hoverOn = null;
                    _hover = string.Empty;
                    _tooltip.Hide();
                }
            });
            return slot;
        }

        /// <summary>
        /// Builds the tooltip text for the output slot. For instance, inputs of 2 of an unknown
        /// item 9 and 1 of an unknown item 4 give "2 Item 9?, 1 Item 4?". Results not named in the
        /// switch, such as Unavailable, fall to the default text.
        /// </summary>
        private static string Detail(RecipeDef recipe, ItemDefSet items, CraftEnd can)
        {
            string needs = string.Empty;
            for (int i = 0; i < recipe.InputCount; i++)
            {
                ItemStack input = recipe.InputAt(i);
                items.TryGet(input.ItemId, out ItemDef def);
                needs += (i == 0 ? string.Empty : ", ") + input.Quantity + " " + NameOf(def, input.ItemId);
            }

            string makes = OutputsName(recipe, items);
            switch (can)
            {
                case CraftEnd.NeedsLevel:
                    return string.Format("{0} — needs {1} level {2}", makes, Skill.DisplayName(recipe.Requires.Skill), recipe.Requires.Level);
                case CraftEnd.MissingInputs:
                    return makes + " — needs " + needs;
                case CraftEnd.InventoryFull:
                    return makes + " — your bag has no room for it";
                default:
                    return makes + " — click to make one from " + needs;
            }
        }

        private static string OutputsName(RecipeDef recipe, ItemDefSet items)
        {
            ItemStack output = recipe.OutputAt(0);
            items.TryGet(output.ItemId, out ItemDef def);
            string name = NameOf(def, output.ItemId);
            if (output.Quantity > 1)
            {
                // For example, 3 of an item named X with a second output gives "3 × X and more".
                name = string.Format("{0} × {1}", output.Quantity, name);
            }

            return recipe.OutputCount > 1 ? name + " and more" : name;
        }

        private static string Shorten(int count)
        {
            // Integer division truncates: 10999 shows "10k", and 9999 is shown in full.
            return count < 10000 ? count.ToString() : string.Format("{0}k", count / 1000);
        }

        private static string NameOf(ItemDef def, int itemId)
        {
            // An id missing from the item set shows as "Item 9?" for id 9.
            return def == null ? string.Format("Item {0}?", itemId) : def.DisplayName;
        }

        private void RefreshStatus()
        {
            if (_status == null)
            {
                return;
            }

            string text;
            // A failed craft's message takes priority, then the hover text, then the hint. Only
            // the hint is muted, and only a failure message is marked as an alert.
            switch (_session.LastEnd)
            {
                case CraftEnd.NeedsLevel:
                    text = "Your level is too low to make that.";
                    break;
                case CraftEnd.MissingInputs:
                    text = "You do not have everything that takes.";
                    break;
                case CraftEnd.InventoryFull:
                    text = "Your bag is full.";
                    break;
                case CraftEnd.Unavailable:
                    text = "That cannot be made here.";
                    break;
                default:
                    text = string.Empty;
                    break;
            }

            bool alert = text.Length > 0;
            bool muted = false;
            if (!alert)
            {
                text = _hover;
                muted = text.Length == 0;
                if (muted)
                {
                    text = "Click a recipe to make one · All makes as many as you can";
                }
            }

            SetText(_status, text, ref _statusText);
            _status.EnableInClassList("statusline--alert", alert);
            _status.EnableInClassList("statusline--muted", muted);
        }

        /// <summary>
        /// Everything the rows are drawn from, folded into one number: the station, its
        /// recipes, the bag's slots and the levels of the skills the recipes need. The rows
        /// are rebuilt whenever it changes.
        /// </summary>
        private int Signature()
        {
            // A 17/31 polynomial hash; in C#'s default unchecked context it wraps on overflow.
            // Equal hashes skip the rebuild.
            Backpack bag = Bag;
            SkillSet skills = Skills?.Own;
            int hash = 17;
            hash = hash * 31 + _session.StationDefId;
            hash = hash * 31 + _session.Recipes.Count;

            for (int i = 0; i < Inventory.SlotCount; i++)
            {
                // A missing bag still contributes one default stack per slot, so the loop always
                // runs SlotCount times.
                ItemStack stack = bag?.Own == null ? default(ItemStack) : bag.Own.At(i);
                hash = hash * 31 + stack.ItemId;
                hash = hash * 31 + stack.Quantity;
            }

            for (int i = 0; i < _session.Recipes.Count; i++)
            {
                SkillId skill = _session.Recipes[i].Requires.Skill;
                // A missing skill book counts every level as 0; each recipe adds its level again,
                // even when several recipes share one skill.
                hash = hash * 31 + (skills == null ? 0 : skills.LevelOf(skill));
            }

            return hash;
        }

        private void ForgetHover()
        {
            _hover = string.Empty;
            _hoverOn = null;
            _tooltip.Hide();
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // A null label or unchanged text is skipped, avoiding needless label updates each
            // frame.
            if (label == null || value == last)
            {
                return;
            }

            label.text = value;
            last = value;
        }

        /// <summary>
        /// Either property is null when its panel is absent; the null is passed as is to Check and
        /// CountMakeable.
        /// </summary>
        private Backpack Bag => BagWindow == null ? null : BagWindow.Bag;
        private static SkillBook Skills => SkillsPanel.Instance == null ? null : SkillsPanel.Instance.Book;

        private InventoryPanel BagWindow
        {
            get
            {
                // The InventoryPanel lookup repeats on every access until one is found, then the
                // result is kept.
                if (_inventory == null)
                {
                    _inventory = GetComponent<InventoryPanel>();
                }

                return _inventory;
            }
        }
    }
}
