using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The panel reads its station session through the sibling SimRunner's active client, so it
    /// cannot live without one on the same object.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class StationPanel : MonoBehaviour
    {
        private const string WindowResource = "UI/StationWindow";
        private const string WindowName = "station-window";
        // One shot as the window opens, and none when it closes.
        private const string OpenSoundResource = "Sounds/UI/OpenFishBarrel";
        /// <summary>
        /// Mirrors the session every frame in Update and is cleared on disable, so other code can
        /// ask without holding a reference.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private SimRunner _runner;
        private EntityRenderer _entities;
        private InteractionPrompt _prompt;
        /// <summary>
        /// Created once and kept for the panel's life; every open and close goes through this one
        /// session.
        /// </summary>
        private readonly StationStorageSession _session = new StationStorageSession();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        // Which verb the current attempt was for, so a refusal can be worded against it.
        private bool _askedVerb;
        private VisualElement _window;
        private Label _title;
        private Label _used;
        private Label _worthLine;
        private Label _status;
        private VisualElement _slots;
        /// <summary>
        /// Hash of the station and its contents when the slots were last built; compared with
        /// Signature() to decide whether to rebuild.
        /// </summary>
        private int _built;
        /// <summary>
        /// Guards _built, since any int, zero included, can be a real signature; cleared whenever
        /// the window hides so reopening always rebuilds.
        /// </summary>
        private bool _hasBuilt;
        /// <summary>
        /// The last strings pushed to each label, so SetText touches a label only when its text
        /// actually changes.
        /// </summary>
        private string _titleText;
        private string _usedText;
        private string _worthLineText;
        private string _statusText;
        private string _hover = string.Empty;
        // What the pointer is over, so the line under the barrel can stop when it leaves rather than stick.
        private VisualElement _hoverOn;
        // Pops up next to the slot under the pointer.
        private readonly Tooltip _tooltip = new Tooltip();
        /// <summary>
        /// Skill worth of the barrel, first summed for the whole catch and then replaced by one
        /// member's share in BuildSlots.
        /// </summary>
        private readonly List<SkillXp> _worth = new List<SkillXp>();
        private AudioSource _source;
        private AudioClip _openClip;
        /// <summary>
        /// Last frame's visibility, so the opening sound plays on the hidden-to-shown edge only and
        /// not every frame.
        /// </summary>
        private bool _wasVisible;

        // Whether the open barrel window is under the pointer.
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // A closed session or a window not yet attached never claims the pointer, so clicks
            // fall through to the world.
            if (!_session.IsOpen || _window == null)
            {
                return false;
            }

            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        // Asks the session to let go of the open station.
        public bool TryClose()
        {
            return _session.TryClose(_runner.ActiveClient);
        }

        // The storage session this panel shows.
        public GameCore.StationStorageSession Session => _session;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            // The opening sound plays from a non-positional source on a child of its own.
            GameObject child = new GameObject("StationAudio");
            child.transform.SetParent(transform, false);
            _source = GameAudio.NewSource(child, AudioChannel.Effects, 1f);
            // Zero makes the source fully 2D, so distance from the camera does not change the
            // volume.
            _source.spatialBlend = 0f;
            _openClip = Resources.Load<AudioClip>(OpenSoundResource);
        }

        private void OnDisable()
        {
            // Disabling can skip Update, so the static flag and the window are reset here or they
            // would stay showing as open.
            IsOpen = false;
            _wasVisible = false;
            Show(false);
            ForgetHover();
        }

        private void Update()
        {
            // Polled every frame, so the session keeps up with the server.
            _session.Update(_runner.ActiveClient, Time.deltaTime);
            // Follows the session even when the window cannot be attached yet, so IsOpen never
            // lags behind.
            IsOpen = _session.IsOpen;

            WorldClient client = _runner.ActiveClient;
            // The session may hold a station before the client is ready; nothing is drawn until
            // both are true.
            bool visible = client != null && client.IsReady && _session.IsOpen;
            if (!EnsureWindow())
            {
                return;
            }

            Show(visible);
            if (visible && !_wasVisible && _openClip != null && _source != null)
            {
                _source.PlayOneShot(_openClip);
            }
            _wasVisible = visible;
            if (!visible)
            {
                // Hiding drops the built slots, any refusal and any hover, so the next opening
                // starts fresh rather than showing stale lines.
                _hasBuilt = false;
                _askedVerb = false;
                ForgetHover();
                return;
            }

            SetText(_title, Title(), ref _titleText);
            SetText(_used, Fullness(), ref _usedText);
            SetText(_worthLine, DeliveryText.Delivers(_worth), ref _worthLineText);

            // Rebuilding every frame would recreate the buttons under the pointer and lose hover;
            // only a change of station, contents or sharers rebuilds.
            int signature = Signature();
            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                // The element under the pointer is about to be removed, so its hover line and
                // tooltip must go first or they would stick.
                ForgetHover();
                BuildSlots(client);
            }

            RefreshStatus();
        }

        // True once the window exists; false while shell chrome has not been laid out yet.
        private bool EnsureWindow()
        {
            // A window removed from its panel has a null panel, so it is looked up again instead
            // of reusing a detached element.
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

            _title = Require<Label>("station-title");
            _used = Require<Label>("station-used");
            _worthLine = Require<Label>("station-worth");
            _status = Require<Label>("station-status");
            _slots = Require<VisualElement>("station-slots");
            _titleText = null;
            _usedText = null;
            _worthLineText = null;
            _statusText = null;
            // Item and station names go into these labels as they stand; rich text off keeps a tag
            // in a name from being read as markup.
            foreach (TextElement label in _window.Query<TextElement>().ToList())
            {
                label.enableRichText = false;
            }

            Button close = Require<Button>("station-close");
            if (close != null)
            {
                close.clicked += () => TryClose();
            }

            BindVerb(Require<Button>("station-haul"), InteractionOption.Haul,
                "Carry the barrel off; the camp stays up");
            BindVerb(Require<Button>("station-pack-up"), InteractionOption.PackUp,
                "Take the camp down; fish go in your bag");

            _drag.Bind(_window, "station-header");
            // Hung on the window's parent rather than the window, so it is not held inside the window.
            _tooltip.Attach(_window.parent);
            // A fresh window has empty slots, so the next visible frame must build them whatever
            // the signature was.
            _hasBuilt = false;
            // Starts hidden; Update shows it once the session is open.
            Show(false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // Logs a missing element rather than throwing, so a renamed part leaves the rest of
            // the window working.
            T found = _window.Q<T>(name);
            if (found == null)
            {
                Debug.LogError(
                    $"StationWindow.uxml has no {typeof(T).Name} named '{name}'. {nameof(StationPanel)} "
                    + "looks it up by that name, so the window will open with that part of it dead. Put the name "
                    + "back, or ask for the panel to be pointed at the new one.");
            }

            return found;
        }

        private void Show(bool visible)
        {
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // A verb button asks for its verb when clicked and shows its line in the status bar while hovered.
        private void BindVerb(Button button, InteractionOption verb, string says)
        {
            if (button == null)
            {
                return;
            }

            button.clicked += () => Ask(verb);
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hoverOn = button;
                _hover = says;
            });
            button.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                // Only clears the line if this button still owns it, so entering another element
                // before this leave fires is not undone.
                if (_hoverOn == button)
                {
                    _hoverOn = null;
                    _hover = string.Empty;
                }
            });
        }

        private void Ask(InteractionOption verb)
        {
            WorldClient client = _runner.ActiveClient;
            // An empty station target means nothing to act on, so the request is not sent.
            if (client == null || !client.IsReady || !_session.IsOpen || _session.Station.IsEmpty)
            {
                return;
            }

            // Set before sending, so the prompt's next end is read as the answer to this verb.
            _askedVerb = true;
            client.Interact(_session.Station, verb);
        }

        // Why the server would have turned a verb down, worded as the thing to do about it, or null
        // for an end the window already says something about.
        public static string Refusal(InteractionEnd reason)
        {
            switch (reason)
            {
                case InteractionEnd.HandsFull:
                    return "You are already carrying a barrel.";
                case InteractionEnd.NothingToTake:
                    return "The barrel is empty.";
                case InteractionEnd.InventoryFull:
                    return "Your bag has no room for the catch.";
                case InteractionEnd.OutOfRange:
                    return "You are too far from the camp.";
                default:
                    return null;
            }
        }

        private void BuildSlots(WorldClient client)
        {
            if (_slots == null)
            {
                return;
            }

            _slots.Clear();
            _worth.Clear();
            for (int i = 0; i < _session.Entries.Count; i++)
            {
                StationStorageSession.Entry entry = _session.Entries[i];
                // Added up for the whole barrel first; split per member below.
                DeliveryRules.Add(entry.Item, entry.Quantity, _worth);
                // Copied out of the loop variable so each click closure takes its own slot, not
                // the last one.
                int slot = entry.Slot;
                _slots.Add(NewSlot(entry.Item, entry.ItemId, entry.Quantity, Detail(in entry, _session.Sharers),
                    () =>
                    {
                        // Taking is not a verb, so a verb's refusal no longer applies.
                        _askedVerb = false;
                        _session.TryTake(client, slot);
                    }));
            }

            // Then each member's share of it rather than the whole barrel.
            for (int i = 0; i < _worth.Count; i++)
            {
                // Example: 100 xp shared by 4 members gives each the share ShareRules returns for
                // 100 and 4, not 100.
                _worth[i] = new SkillXp(_worth[i].Skill, ShareRules.ShareOf(_worth[i].Xp, _session.Sharers));
            }
        }

        // How many fish are in the barrel, out of what it holds: the capacity the station reports, or
        // the default until it does.
        private string Fullness()
        {
            int held = 0;
            for (int i = 0; i < _session.Entries.Count; i++)
            {
                held += _session.Entries[i].Quantity;
            }

            // Shown until the station reports a positive capacity; a reported 0 or below is
            // ignored.
            int capacity = 8;
            EntityRenderer entities = ResolveEntities();
            if (entities != null && _session.Station.Kind == TargetKind.Entity
                && entities.Table.TryGetFill(_session.Station.Id, out _, out int reported) && reported > 0)
            {
                capacity = reported;
            }

            return $"{held}/{capacity} fish";
        }

        private Button NewSlot(ItemDef def, int itemId, int quantity, string detail, System.Action clicked)
        {
            Button slot = new Button();
            slot.AddToClassList("slot");
            // Item id 0 marks an empty slot: styled as empty, with no icon or name.
            slot.EnableInClassList("slot--empty", itemId == 0);
            slot.clicked += clicked;

            if (itemId != 0)
            {
                VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");
                slot.Add(icon);

                Sprite sprite = ItemIcons.Of(def);
                if (sprite != null)
                {
                    icon.style.backgroundImage = new StyleBackground(sprite);
                }
                else
                {
                    // The plain text label these icons are meant to replace, kept as the fallback.
                    Label name = UiShell.NewLabel("slot__name");
                    name.pickingMode = PickingMode.Ignore;
                    name.text = NameOf(def, itemId);
                    slot.Add(name);
                }
            }

            // A single fish shows no count, only stacks of two or more.
            if (quantity > 1)
            {
                Label count = UiShell.NewLabel("slot__count");
                count.pickingMode = PickingMode.Ignore;
                count.text = $"{quantity:N0}";
                slot.Add(count);
            }

            // Hovering shows the slot's line in the status bar and the item's tooltip.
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

        // Worded against the stack a slot holds, with the worth of each member's share of it.
        private static string Detail(in StationStorageSession.Entry entry, int sharers)
        {
            string what = NameOf(entry.Item, entry.ItemId);
            string said = DeliveryText.WorthOf(entry.Item, entry.Quantity, sharers);
            if (said.Length > 0)
            {
                said = $" — {said}";
            }

            // A quantity of 0 or 1 reads "take it"; a stack reads "take all N", because one click
            // takes the whole stack.
            return entry.Quantity <= 1
                ? $"{what}{said} — click to take it"
                : $"{what} x{entry.Quantity:N0}{said} — click to take all {entry.Quantity:N0}";
        }

        private int Signature()
        {
            // Overflow wraps by design in this running hash; unchecked keeps it from throwing in a
            // checked build.
            unchecked
            {
                int h = 17;
                // Seed 17 and factor 31: each field is folded in as h = h * 31 + field, so order
                // matters and swapped slots hash differently.
                h = h * 31 + (int)_session.Station.Kind;
                h = h * 31 + _session.Station.Id.GetHashCode();
                h = h * 31 + _session.Entries.Count;
                // Included because each slot's detail line and the worth split depend on the
                // number of sharers.
                h = h * 31 + _session.Sharers;
                for (int i = 0; i < _session.Entries.Count; i++)
                {
                    StationStorageSession.Entry entry = _session.Entries[i];
                    h = h * 31 + entry.Slot;
                    h = h * 31 + entry.ItemId;
                    h = h * 31 + entry.Quantity;
                }

                return h;
            }
        }

        private void ForgetHover()
        {
            _hover = string.Empty;
            _hoverOn = null;
            _tooltip.Hide();
        }

        /// <summary>
        /// An unknown def still shows its number, so a slot is never nameless.
        /// </summary>
        private static string NameOf(ItemDef def, int itemId) =>
            def != null ? def.DisplayName : $"Item {itemId}?";

        // "Fishing Station — Barrel" once the server says which role is built here, just "Barrel" until
        // then. Falls back so the window is never titled with an empty string.
        private string Title()
        {
            EntityRenderer entities = ResolveEntities();
            if (entities != null && _session.Station.Kind == TargetKind.Entity
                && entities.Table.TryGet(_session.Station.Id, out EntityTable.Known known)
                && !string.IsNullOrEmpty(known.DisplayName))
            {
                return $"{known.DisplayName} — Barrel";
            }

            return "Barrel";
        }

        private void RefreshStatus()
        {
            if (_status == null)
            {
                return;
            }

            // The refusal of the last verb comes first, then the session's own end; the hover line
            // shows only when neither has anything to say.
            string alert = _askedVerb && ResolvePrompt() != null ? Refusal(_prompt.LastEnd) : null;
            alert ??= _session.LastEnd switch
            {
                InteractionEnd.Unavailable => "Somebody beat you to it.",
                InteractionEnd.InventoryFull => "Your bag is full.",
                _ => null,
            };

            bool urgent = !string.IsNullOrEmpty(alert);
            if (!urgent)
            {
                alert = _hover;
            }

            SetText(_status, alert, ref _statusText);
            // Only an alert gets the alert style; a hover line reads as plain text.
            _status.EnableInClassList("statusline--alert", urgent);
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // A null label is skipped without updating last, so the text is pushed once the label
            // exists.
            if (label == null || value == last)
            {
                return;
            }

            label.text = value;
            last = value;
        }

        private EntityRenderer ResolveEntities()
        {
            if (_entities == null)
            {
                _entities = GetComponent<EntityRenderer>();
            }

            return _entities;
        }

        private InteractionPrompt ResolvePrompt()
        {
            if (_prompt == null)
            {
                _prompt = GetComponent<InteractionPrompt>();
            }

            return _prompt;
        }
    }
}
