/*
 * Tracks the barrel the local player carries and runs the hand-over window for it. Every Update
 * refreshes the CarriedBarrel from the active client and posts a notification when the barrel's
 * bonus rises. While the panel is open, it closes if the client stops being ready, the barrel is
 * no longer carried or the target falls out of range. EnsureWindow attaches the window through
 * UiShell on demand; slots and the ledger are rebuilt only when Signature changes, and labels are
 * written through SetText caches. Confirm sends a Deliver interaction, and the panel then closes
 * itself once the barrel is gone, playing the turn-in sound.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The panel shown at a collection point, where a carried barrel is handed in.
    ///
    /// It opens when the hand-over option is chosen, and closes when the player
    /// walks away, stops carrying the barrel, or hands it in. Slots are rebuilt
    /// when their contents' signature changes, and nothing else.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class DeliveryPanel : MonoBehaviour
    {
        const string WindowResource = "UI/DeliveryWindow";
        const string WindowName = "delivery-window";
        const string TurnInSoundResource = "Sounds/Notifications/BarrelTurnIn";

        private readonly CarriedBarrel _carried = new CarriedBarrel();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly List<DeliveryText.Row> _ledger = new List<DeliveryText.Row>();
        private readonly Tooltip _tooltip = new Tooltip();

        private SimRunner _runner = null!;
        private InteractTarget _target = InteractTarget.None;
        private bool _open;
        /// <summary>
        /// Set only by Deliver; it tells Update that a barrel vanishing while open was a hand-over,
        /// which is the only case that plays the turn-in sound.
        /// </summary>
        private bool _handingOver;
        private AudioSource? _source;
        private AudioClip? _turnInClip;

        private VisualElement? _window;
        private Label? _title;
        private Label? _worth;
        private Label? _status;
        private Button? _confirm;
        private VisualElement? _slots;
        private VisualElement? _rows;
        private VisualElement? _hoverOn;

        /// <summary>
        /// Signature of the contents the slots and ledger were last built from; it only means
        /// something while _hasBuilt is true.
        /// </summary>
        private int _built;
        private bool _hasBuilt;

        /// <summary>
        /// Last text written to each label; EnsureWindow sets these to null, so the first SetText
        /// after attaching a window always writes, since the values passed are never null.
        /// </summary>
        private string _titleText;
        private string _worthText;
        private string _statusText;
        /// <summary>
        /// Detail text of the slot under the pointer, shown in the status label; empty when no slot
        /// is hovered.
        /// </summary>
        private string _hover = string.Empty;

        /// <summary>
        /// Highest bonus already announced for the current carry, so each rise is posted once.
        /// </summary>
        private int _announcedBonus;

        /// <summary>
        /// Static, so it reflects whichever DeliveryPanel last wrote it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>The barrel the local player is carrying.</summary>
        public CarriedBarrel Carried => _carried;

        /// <summary>
        /// Returns false while the panel is closed, even if the window element still exists in the
        /// layout.
        /// </summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            if (!_open || _window == null)
            {
                return false;
            }

            UiShell? shell = UiShell.Instance;

            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>
        /// Returns whether the panel was open, so a caller can tell whether this call did the
        /// closing.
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

        /// <summary>
        /// Opens the hand-over panel when the hand-over option is chosen while
        /// a barrel is carried.
        /// </summary>
        public bool TryOpenFor(in InteractTarget target, InteractionOption option)
        {
            // Only the Deliver option with a barrel in hand opens the panel; any other case
            // returns false.
            if (option != InteractionOption.Deliver || !_carried.IsCarrying)
            {
                return false;
            }

            if (!EnsureWindow())
            {
                return false;
            }

            _target = target;
            _open = true;
            // Nothing is shown here; the next Update makes the window visible and, with _hasBuilt
            // cleared, builds the slots and ledger.
            _hasBuilt = false;
            _handingOver = false;
            ForgetHover();

            return true;
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            GameObject holder = new GameObject("DeliveryAudio");
            holder.transform.SetParent(transform, false);
            // A spatialBlend of 0 plays the turn-in sound at full level wherever the listener is.
            _source = GameAudio.NewSource(holder, AudioChannel.Effects);
            _source.spatialBlend = 0f;
            _turnInClip = Resources.Load<AudioClip>(TurnInSoundResource);
        }

        private void OnDisable()
        {
            // Resetting the static flag keeps other code from seeing a disabled panel as open.
            IsOpen = false;
            _open = false;
            _handingOver = false;
            Show(false);
            ForgetHover();
        }

        private void Update()
        {
            WorldClient? client = _runner.ActiveClient;

            // Runs before the readiness check, whether or not the panel is open, so the carried
            // state and bonus announcements stay current.
            _carried.Update(client);
            AnnounceBonus();

            if (client == null || !client.IsReady)
            {
                Close();
                return;
            }

            if (_open && !_carried.IsCarrying)
            {
                // The sound plays only when the barrel vanished after Deliver was clicked, not
                // when carrying ended any other way.
                if (_handingOver && _turnInClip != null && _source != null)
                {
                    _source.PlayOneShot(_turnInClip);
                }

                Close();
                return;
            }

            // The target is passed by reference, so the range check works on the panel's own
            // stored target.
            if (_open && !InteractionState.IsInRange(client, null, ref _target))
            {
                Close();
                return;
            }

            // Called every frame so that a window detached from its panel is attached again;
            // without a shell, nothing further runs.
            if (!EnsureWindow())
            {
                return;
            }

            Show(_open);
            IsOpen = _open;

            if (!_open)
            {
                // Clearing _hasBuilt while closed forces a full rebuild on the next open.
                _hasBuilt = false;
                ForgetHover();
                return;
            }

            SetText(_title, Title(client), ref _titleText);
            SetText(_worth, Kinds(_carried.Entries.Count), ref _worthText);

            // For example, the same three stacks with Sharers going from 1 to 2 give a different
            // signature, so slot details and the ledger are rebuilt with the new split.
            int signature = Signature();

            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                ForgetHover();
                BuildSlots();
                BuildLedger();
            }

            // Runs every frame because hover changes come from pointer callbacks, not from
            // rebuilds.
            RefreshStatus();
        }

        /// <summary>
        /// Announces a bonus each time it rises above the last one announced.
        /// </summary>
        private void AnnounceBonus()
        {
            int bonus = _carried.BonusPermille;

            // Putting the barrel down or losing the bonus resets the mark, so the next carry
            // announces from zero.
            if (!_carried.IsCarrying || bonus <= 0)
            {
                _announcedBonus = 0;
                return;
            }

            if (bonus <= _announcedBonus)
            {
                return;
            }

            _announcedBonus = bonus;

            NotificationPanel? notifications = NotificationPanel.Instance;

            if (notifications == null)
            {
                return;
            }

            IReadOnlyList<SkillXp> worth = _carried.Worth;
            // The notification names a skill only when the barrel is worth exactly one; otherwise
            // the skill stays at its default.
            SkillId skill = worth.Count == 1 ? (SkillId)worth[0].Skill : default;

            notifications.Post(Earned(_carried.BonusKind) + " — the delivery is worth " + Percent(bonus) + " more", skill);
        }

        private static string Earned(HaulEvent kind)
        {
            return kind switch
            {
                HaulEvent.Ambush => "Catch defended",
                HaulEvent.Blessing => "Catch blessed",
                _ => "Something happened on the road",
            };
        }

        private static string Percent(int bonusPermille)
        {
            // Converts permille to a whole percent: 150 gives 15.0 and "15%", while 125 gives
            // 12.5, which Mathf.RoundToInt rounds to the even 12.
            return $"{Mathf.RoundToInt(bonusPermille / 10f)}%";
        }

        private static string Kinds(int used)
        {
            if (used == 0)
            {
                return "Empty";
            }

            // 0 gives "Empty", 1 gives "1 kind" and 3 gives "3 kinds".
            return used == 1 ? "1 kind" : $"{used} kinds";
        }

        /// <summary>
        /// The shipment ledger, rebuilt alongside the slots.
        /// </summary>
        private void BuildLedger()
        {
            if (_rows == null)
            {
                return;
            }

            // Old rows are dropped before DeliveryText.Rows fills _ledger again from the carried
            // state.
            _rows.Clear();

            DeliveryText.Rows(
                _carried.Entries,
                _carried.BarrelWorth,
                _carried.Worth,
                _carried.BonusPermille,
                _carried.BonusKind,
                _carried.Sharers,
                _ledger);

            for (int i = 0; i < _ledger.Count; i++)
            {
                DeliveryText.Row row = _ledger[i];

                VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
                line.AddToClassList("ledger__row");
                // Adds a modifier class from the lowercased row kind so each kind can be styled; a
                // kind named Total would add ledger__row--total.
                line.AddToClassList("ledger__row--" + row.Kind.ToString().ToLowerInvariant());
                line.Add(Cell("ledger__label", row.Label));
                line.Add(Cell("ledger__working", row.Working));
                line.Add(Cell("ledger__figure", row.Figure));

                _rows.Add(line);
            }
        }

        private static Label Cell(string className, string text)
        {
            Label label = UiShell.NewLabel(className);
            label.pickingMode = PickingMode.Ignore;
            label.text = text;
            return label;
        }

        private bool EnsureWindow()
        {
            // A window whose panel is null has been detached from the UI, so it is attached again
            // from the resource.
            if (_window != null && _window.panel != null)
            {
                return true;
            }

            UiShell? shell = UiShell.Instance;

            if (shell == null)
            {
                return false;
            }

            _window = shell.AttachWindow(WindowResource, WindowName);

            if (_window == null)
            {
                return false;
            }

            _title = Require<Label>("delivery-title");
            _worth = Require<Label>("delivery-worth");
            _status = Require<Label>("delivery-status");
            _slots = Require<VisualElement>("delivery-slots");
            _rows = Require<VisualElement>("delivery-rows");
            _confirm = Require<Button>("delivery-confirm");

            // Rich text is turned off on every text element so that item names and figures show
            // literally.
            foreach (TextElement text in _window.Query<TextElement>().ToList())
            {
                text.enableRichText = false;
            }

            Button? close = Require<Button>("delivery-close");

            if (close != null)
            {
                // Handlers are added once per attached window; the lambda discards TryClose's
                // result.
                close.clicked += () => TryClose();
            }

            if (_confirm != null)
            {
                _confirm.clicked += Deliver;
            }

            _drag.Bind(_window, "delivery-header");

            // The tooltip is attached to the window's parent rather than to the window itself.
            _tooltip.Attach(_window.parent);

            _hasBuilt = false;
            _titleText = null!;
            _worthText = null!;
            _statusText = null!;
            Show(false);
            return true;
        }

        private void Deliver()
        {
            WorldClient? client = _runner != null ? _runner.ActiveClient : null;

            // Ignored unless the panel is open with a non-empty target on a ready client.
            if (client == null || !client.IsReady || !_open || _target.IsEmpty)
            {
                return;
            }

            _handingOver = true;
            // The panel is not closed here; Update closes it once the carried barrel is gone and
            // uses _handingOver to play the sound.
            client.Interact(ref _target, InteractionOption.Deliver);
        }

        /// <summary>
        /// Finds a named part of the window, logging an error when it is missing
        /// so that a renamed part does not go silently dead.
        /// </summary>
        private T? Require<T>(string name) where T : VisualElement
        {
            // Called only after EnsureWindow has assigned _window.
            T? found = _window.Q<T>(name);

            if (found == null)
            {
                Debug.LogError($"DeliveryWindow.uxml has no {typeof(T).Name} named '{name}'. " +
                               "DeliveryPanel looks it up by that name, so the window will open with " +
                               "that part of it dead. Put the name back, or ask for the panel to be " +
                               "pointed at the new one.");
            }

            return found;
        }

        /// <summary>
        /// Resets everything TryOpenFor set, so a later open starts clean.
        /// </summary>
        private void Close()
        {
            _open = false;
            IsOpen = false;
            _handingOver = false;
            _target = InteractTarget.None;
            _hasBuilt = false;
            ForgetHover();
            Show(false);
        }

        private void Show(bool visible)
        {
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// One button per held stack. Each slot's detail names the item and
        /// what it is worth once delivered.
        /// </summary>
        private void BuildSlots()
        {
            if (_slots == null)
            {
                return;
            }

            _slots.Clear();

            // Slots follow the order of the carried entries.
            for (int i = 0; i < _carried.Entries.Count; i++)
            {
                StationStorageSession.Entry entry = _carried.Entries[i];
                _slots.Add(NewSlot(entry.Item, entry.ItemId, entry.Quantity, Detail(entry, _carried.Sharers)));
            }

            if (_confirm != null)
            {
                // Confirm is disabled when the barrel is empty.
                _confirm.SetEnabled(_carried.Entries.Count > 0);
            }
        }

        private Button NewSlot(ItemDef? def, int itemId, int quantity, string detail)
        {
            Button slot = new Button();
            slot.AddToClassList("slot");
            // An item id of 0 marks an empty slot, which gets neither an icon nor a name.
            slot.EnableInClassList("slot--empty", itemId == 0);

            if (itemId != 0)
            {
                VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");
                slot.Add(icon);

                // When there is no icon sprite, the item's name is shown as a label instead.
                Sprite? sprite = ItemIcons.Of(def);

                if (sprite != null)
                {
                    icon.style.backgroundImage = new StyleBackground(sprite);
                }
                else
                {
                    Label label = UiShell.NewLabel("slot__name");
                    label.pickingMode = PickingMode.Ignore;
                    label.text = NameOf(def, itemId);
                    slot.Add(label);
                }
            }

            // A single item shows no count; larger counts use the N0 format, so 1234 shows with a
            // group separator.
            if (quantity > 1)
            {
                Label count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;
                count.text = quantity.ToString("N0");
                slot.Add(count);
            }

            // The detail string is captured per slot when the slot is built, which is why a change
            // in worth needs a rebuild.
            slot.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hoverOn = slot;
                _hover = detail;
                _tooltip.Show(def, itemId, slot);
            });
            slot.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                // Only the slot that set the hover may clear it, so a late leave from the previous
                // slot does not wipe the slot just entered.
                if (ReferenceEquals(_hoverOn, slot))
                {
                    _hoverOn = null;
                    _hover = string.Empty;
                    _tooltip.Hide();
                }
            });

            return slot;
        }

        private static string Detail(in StationStorageSession.Entry entry, int sharers)
        {
            string name = NameOf(entry.Item, entry.ItemId);
            string worth = DeliveryText.WorthOf(entry.Item, entry.Quantity, sharers);

            // For example, 12 of an item with non-empty worth text reads "Name x12 — worth", while
            // one item with no worth text reads just its name.
            string held = entry.Quantity > 1 ? $"{name} x{entry.Quantity:N0}" : name;

            return worth.Length > 0 ? held + " — " + worth : held;
        }

        /// <summary>
        /// Changes when the contents do, and when the worth does.
        /// </summary>
        private int Signature()
        {
            // Hashes the entry count, sharers, bonus, and each entry's slot, item id and quantity,
            // so moving a stack to another slot also changes it.
            int h = 17;
            h = (h * 31) + _carried.Entries.Count;
            h = (h * 31) + _carried.Sharers;
            h = (h * 31) + _carried.BonusPermille;

            for (int i = 0; i < _carried.Entries.Count; i++)
            {
                StationStorageSession.Entry entry = _carried.Entries[i];
                h = (h * 31) + entry.Slot;
                h = (h * 31) + entry.ItemId;
                h = (h * 31) + entry.Quantity;
            }

            return h;
        }

        private void ForgetHover()
        {
            _hover = string.Empty;
            _hoverOn = null;
            _tooltip.Hide();
        }

        private static string NameOf(ItemDef? def, int itemId)
        {
            // An unknown definition shows as "Item 42?" for id 42.
            return def == null ? $"Item {itemId}?" : def.DisplayName;
        }

        private string Title(WorldClient client)
        {
            Interactable interactable = default;
            InteractableDef def;

            // Only placement targets are looked up by name; any other kind, or a missing or
            // unnamed definition, falls back to "Collection point".
            if (_target.Kind == TargetKind.Placement &&
                client.Interactables.TryGet(_target.Id, out interactable) &&
                client.Defs.TryGet(interactable.DefId, out def) &&
                !string.IsNullOrEmpty(def.DisplayName))
            {
                return def.DisplayName;
            }

            return "Collection point";
        }

        private void RefreshStatus()
        {
            if (_status != null)
            {
                SetText(_status, _hover, ref _statusText);
            }
        }

        private static void SetText(Label? label, string value, ref string last)
        {
            // Skipping an equal value avoids rewriting the label every frame.
            if (label == null || value == last)
            {
                return;
            }

            label.text = value;
            last = value;
        }
    }
}
