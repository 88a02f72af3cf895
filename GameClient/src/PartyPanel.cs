/*
 * Keeps a party window and an invitation popup in step with a PartyBook that is polled from the
 * SimRunner's active client every frame. The same pass posts new refusals, invitations and loot
 * turns to party chat. The window is attached lazily through UiShell and is attached again, with
 * every handler rebound, if its element leaves the panel. Cached "painted" values, with -1 or null
 * meaning unknown, let text, display styles and member rows be written only when they change. All
 * button clicks go through Send, which drops the action when there is no ready client.
 */
using GameCore;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The party window and the invitation it asks with.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class PartyPanel : MonoBehaviour
    {
        /// <summary>
        /// Resource path that UiShell.AttachWindow loads; WindowName is the name the attached
        /// window element is given.
        /// </summary>
        private const string WindowResource = "UI/PartyWindow";
        private const string WindowName = "party-window";

        /// <summary>The roster the window reads.</summary>
        public PartyBook Book { get { return _book; } }

        /// <summary>
        /// Kept for the component's lifetime; when the client goes away it is cleared, not
        /// replaced, so outside holders of Book keep seeing the same object.
        /// </summary>
        private readonly PartyBook _book = new PartyBook();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private SimRunner _runner;
        private bool _open;
        /// <summary>
        /// The PartyBook.ResultSerial that ReportRefusal last handled; a differing serial means a
        /// result not yet reported.
        /// </summary>
        private int _shownResultSerial;

        private VisualElement _layer;
        private VisualElement _window;
        private Label _title;
        private Label _leader;

        private VisualElement _lootRow;
        private Label _lootMode;
        private Button _lootFreeForAll;
        private Button _lootTakeTurns;

        private Label _heading;
        private ScrollView _members;
        private Label _empty;
        private Button _leave;

        private VisualElement _invite;
        private Label _inviteText;

        /// <summary>
        /// Signature of the rows last built; _hasBuilt is kept separately because any int, zero
        /// included, is a valid signature.
        /// </summary>
        private int _built;
        private bool _hasBuilt;
        /// <summary>
        /// Last string that SetText wrote to each label; null forces the next write.
        /// </summary>
        private string _paintedTitle;
        private string _paintedLeader;
        private string _paintedInvite;
        private string _paintedLeaveText;
        private string _paintedLootMode;
        /// <summary>
        /// -1 means not yet applied, so the first comparison against 1 or 0 always fails and the
        /// state gets written.
        /// </summary>
        private int _paintedLootButtons = -1;
        private int _paintedInAParty = -1;
        private int _windowShown = -1;
        private int _inviteShown = -1;
        /// <summary>
        /// What has already gone to chat, so each invitation and each loot turn is announced once.
        /// </summary>
        private int _announcedLootParty;
        private uint _announcedLootTurns;
        private int _announcedInviteFrom;

        /// <summary>
        /// Whether the pointer is over either window.
        /// </summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            // The window counts only while it is meant to be open; the invitation element is
            // tested whenever it has been looked up.
            if (_open && _window != null && shell.WindowContains(_window, guiPoint))
            {
                return true;
            }

            return _invite != null && shell.WindowContains(_invite, guiPoint);
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            // Hiding through ShowWindow and ShowInvite also updates their caches, so the next
            // Update after re-enabling writes only what differs.
            ShowWindow(false);
            ShowInvite(false);
        }

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            if (client != null)
            {
                // Polling comes first so that the refusal report and the rest of this frame read
                // the current book.
                _book.Poll(client);
                ReportRefusal();

                // The party key is ignored while the HUD captures input or chat is being typed.
                if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Party))
                {
                    Toggle();
                }
            }
            else
            {
                // With no client, the panel resets: the window will start closed, and the next
                // party's loot count is taken as a baseline rather than announced.
                _book.Clear();
                _shownResultSerial = 0;
                _open = false;
                _announcedLootParty = 0;
                _announcedLootTurns = 0;
            }

            if (!EnsureWindow())
            {
                return;
            }

            // Without a ready client both windows are hidden, and the later steps, which read the
            // client, are skipped.
            bool ready = client != null && client.IsReady;
            ShowWindow(ready && _open);
            ShowInvite(ready && _book.HasInvite);

            if (!ready)
            {
                return;
            }

            if (_open)
            {
                Refresh(client);
            }

            if (_book.HasInvite)
            {
                SetText(_inviteText, _book.InvitedByName + " invites you to a party", ref _paintedInvite);
            }

            AnnounceInvite();
            AnnounceLootTurn();
        }

        private void AnnounceLootTurn()
        {
            // A change of PartyId only records a new baseline, so only LootTurns moving within one
            // party is announced. For example, party 5 going from 3 to 4 turns posts one line,
            // while joining party 6 at 9 turns posts nothing.
            if (_book.PartyId != _announcedLootParty)
            {
                _announcedLootParty = _book.PartyId;
                _announcedLootTurns = _book.LootTurns;
                return;
            }

            if (_book.LootTurns == _announcedLootTurns)
            {
                return;
            }

            _announcedLootTurns = _book.LootTurns;

            int taker = _book.LastLootCharacterId;
            string text = taker == OwnCharacterId()
                ? "The drop is yours."
                : "The drop goes to " + (_book.NameOf(taker) ?? "somebody who has since left") + ".";
            ChatPanel.AddSystemLine(text, ChatChannel.Party);
        }

        private void AnnounceInvite()
        {
            // The inviter's id is the key, and 0 means no invitation. A new nonzero inviter is
            // announced again; dropping to 0 is recorded silently.
            int from = _book.HasInvite ? _book.InvitedByCharacterId : 0;
            if (from == _announcedInviteFrom)
            {
                return;
            }

            _announcedInviteFrom = from;

            if (from != 0)
            {
                ChatPanel.AddSystemLine(_book.InvitedByName + " invites you to a party.", ChatChannel.Party);
            }
        }

        /// <summary>Show or hide the window.</summary>
        public void Toggle()
        {
            _open = !_open;
        }

        /// <summary>Hide the window.</summary>
        public void Close()
        {
            _open = false;
        }

        private bool EnsureWindow()
        {
            // A null panel means the element is no longer in a live UI tree, so everything below
            // runs again on freshly attached elements.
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

            // Lookups start from the window's parent layer, so elements outside the window itself,
            // such as the invitation, are found too.
            _layer = _window.parent;

            _title = Require<Label>("party-title");
            _leader = Require<Label>("party-leader");

            _lootRow = Require<VisualElement>("party-loot");
            _lootMode = Require<Label>("party-loot-mode");
            _lootFreeForAll = Require<Button>("party-loot-ffa");
            _lootTakeTurns = Require<Button>("party-loot-turns");

            _heading = Require<Label>("party-members-heading");
            _members = Require<ScrollView>("party-members");
            _empty = Require<Label>("party-empty");
            _leave = Require<Button>("party-leave");

            _invite = Require<VisualElement>("party-invite");
            _inviteText = Require<Label>("party-invite-text");

            // Only _members is used without a null check, in BuildRows, so its absence aborts the
            // attach. Removing the parent layer drops what was attached, and the next Update tries
            // again.
            if (_members == null)
            {
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            Button close = Require<Button>("party-close");
            if (close != null)
            {
                close.clicked += Close;
            }

            // The title bar moves the window.
            _drag.Bind(_window, "party-header");

            if (_leave != null)
            {
                _leave.clicked += delegate
                {
                    // Leader status is read at click time, so the same button disbands for a
                    // leader and leaves for anyone else.
                    Send(_book.IsLeader(OwnCharacterId()) ? PartyAction.Disband : PartyAction.Leave, 0);
                };
            }

            if (_lootFreeForAll != null)
            {
                _lootFreeForAll.clicked += delegate { Send(PartyAction.LootFreeForAll, 0); };
            }

            if (_lootTakeTurns != null)
            {
                _lootTakeTurns.clicked += delegate { Send(PartyAction.LootTakeTurns, 0); };
            }

            Button accept = Require<Button>("party-invite-accept");
            if (accept != null)
            {
                accept.clicked += delegate { Send(PartyAction.Accept, 0); };
            }

            Button decline = Require<Button>("party-invite-decline");
            if (decline != null)
            {
                decline.clicked += delegate { Send(PartyAction.Decline, 0); };
            }

            // Rich text is turned off so that markup inside names shows as literal characters.
            foreach (TextElement text in _layer.Query<TextElement>().ToList())
            {
                text.enableRichText = false;
            }

            // These caches describe the old elements; left as they were, SetText and the Show
            // methods would skip writing to the new ones.
            _hasBuilt = false;
            _paintedTitle = null;
            _paintedLeader = null;
            _paintedInvite = null;
            _paintedLeaveText = null;
            _paintedLootMode = null;
            _paintedLootButtons = -1;
            _paintedInAParty = -1;
            _windowShown = -1;
            _inviteShown = -1;

            // Both start hidden; the same Update then shows whichever one applies.
            ShowWindow(false);
            ShowInvite(false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged and returned as null, so every caller null-checks the
            // result or relies on SetDisplayed and SetText doing so.
            T element = _layer.Q<T>(name);
            if (element == null)
            {
                Debug.LogError("PartyWindow.uxml has no " + typeof(T).Name + " named '" + name + "'. " +
                    "PartyPanel looks it up by that name, so the window will open with that part of it dead. " +
                    "Put the name back, or ask for the panel to be pointed at the new one.", this);
            }
            return element;
        }

        private void Refresh(WorldClient client)
        {
            // Refresh runs only while the window is open and the client is ready, so the window's
            // contents go stale while it is closed and catch up on the next open.
            bool inParty = _book.InAParty;

            SetText(_title, inParty
                ? string.Format("Party ({0})", _book.Members.Count)
                : "Party", ref _paintedTitle);
            SetText(_leader, "Leader: " + LeaderName(client), ref _paintedLeader);
            SetText(_leave, _book.IsLeader(client.CharacterId) ? "Disband" : "Leave", ref _paintedLeaveText);

            // Sections are switched only when InAParty flips, tracked as 1 or 0 against the -1
            // reset value.
            if (_paintedInAParty != (inParty ? 1 : 0))
            {
                _paintedInAParty = inParty ? 1 : 0;
                SetDisplayed(_members, inParty);
                SetDisplayed(_empty, !inParty);
                SetDisplayed(_leader, inParty);
                SetDisplayed(_lootRow, inParty);
                SetDisplayed(_heading, inParty);
                SetDisplayed(_leave, inParty);
            }

            RefreshLoot(client);

            // Rows are rebuilt only when the signature changes; rebuilding every frame would
            // recreate every row and button each frame.
            int sig = Signature(client);
            if (!_hasBuilt || sig != _built)
            {
                _built = sig;
                _hasBuilt = true;
                BuildRows(client);
            }
        }

        private void RefreshLoot(WorldClient client)
        {
            // Outside a party nothing is written here; the loot row itself is hidden by Refresh.
            if (!_book.InAParty)
            {
                return;
            }

            bool leader = _book.IsLeader(client.CharacterId);
            bool takeTurns = _book.LootMode == PartyLootMode.TakeTurns;

            // A non-leader cannot change it, and is told what it is rather
            // than being shown two buttons that do nothing.
            SetText(_lootMode, leader ? "Loot:" : "Loot: " + Describe(_book.LootMode), ref _paintedLootMode);

            // 0 means a non-leader, 1 a leader with free for all, and 2 a leader with take turns.
            // For example, a leader switching modes goes from 1 to 2, which moves the "on" class
            // from one button to the other.
            int signature = leader ? (takeTurns ? 2 : 1) : 0;
            if (_paintedLootButtons == signature)
            {
                return;
            }

            _paintedLootButtons = signature;
            SetDisplayed(_lootFreeForAll, leader);
            SetDisplayed(_lootTakeTurns, leader);
            _lootFreeForAll?.EnableInClassList("party__loot-button--on", leader && !takeTurns);
            _lootTakeTurns?.EnableInClassList("party__loot-button--on", leader && takeTurns);
        }

        private static string Describe(PartyLootMode mode)
        {
            return mode == PartyLootMode.TakeTurns ? "Take turns" : "Free for all";
        }

        private void BuildRows(WorldClient client)
        {
            // Rows are dropped and recreated together with their click handlers, so none survive a
            // rebuild.
            _members.Clear();
            bool leader = _book.IsLeader(client.CharacterId);

            for (int i = 0; i < _book.Members.Count; i++)
            {
                PartyMember member = _book.Members[i];
                bool isLeader = member.CharacterId == _book.LeaderCharacterId;
                bool isOwn = member.CharacterId == client.CharacterId;

                VisualElement row = new VisualElement { name = "party-row-" + member.CharacterId };
                row.AddToClassList("party__row");

                Label who = UiShell.NewLabel("party__name");
                who.text = isOwn ? member.Name + "  (you)" : member.Name;
                row.Add(who);

                if (isLeader)
                {
                    Label mark = UiShell.NewLabel("party__mark");
                    mark.text = "LEADER";
                    row.Add(mark);
                }

                // Lead and Kick are offered only to a leader, and only on other members' rows.
                if (leader && !isOwn)
                {
                    // Each row's delegates capture this copy, so every button sends its own
                    // member's id.
                    int characterId = member.CharacterId;
                    row.Add(NewAction("Lead", delegate { Send(PartyAction.Promote, characterId); }));
                    row.Add(NewAction("Kick", delegate { Send(PartyAction.Kick, characterId); }));
                }

                _members.Add(row);
            }
        }

        private static Button NewAction(string text, System.Action clicked)
        {
            Button button = new Button();
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("party__action");
            button.clicked += clicked;
            return button;
        }

        /// <summary>
        /// Uses a 17/31 polynomial hash; overflow wraps under C#'s default unchecked arithmetic.
        /// Member order and names are both included, so a reorder or a rename also triggers a
        /// rebuild. For example, party 2 with leader 7, own id 7 and no members gives
        /// ((17·31+2)·31+7)·31+7 = 508593.
        /// </summary>
        private int Signature(WorldClient client)
        {
            int hash = 17;
            hash = hash * 31 + _book.PartyId;
            hash = hash * 31 + _book.LeaderCharacterId;
            hash = hash * 31 + client.CharacterId;
            for (int i = 0; i < _book.Members.Count; i++)
            {
                PartyMember member = _book.Members[i];
                hash = hash * 31 + member.CharacterId;
                hash = hash * 31 + (member.Name != null ? member.Name.GetHashCode() : 0);
            }
            return hash;
        }

        private string LeaderName(WorldClient client)
        {
            // Returns "nobody" when the leader id matches no listed member, as with an empty
            // roster.
            for (int i = 0; i < _book.Members.Count; i++)
            {
                if (_book.Members[i].CharacterId != _book.LeaderCharacterId)
                {
                    continue;
                }

                return _book.Members[i].CharacterId == client.CharacterId
                    ? _book.Members[i].Name + "  (you)"
                    : _book.Members[i].Name;
            }
            return "nobody";
        }

        private void Send(PartyAction action, int characterId)
        {
            // With no ready client the action is dropped without any message; characterId is 0 for
            // actions that have no target.
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady)
            {
                return;
            }

            client.SendPartyAction(action, characterId);
        }

        private int OwnCharacterId()
        {
            // Gives 0 when there is no client.
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            return client != null ? client.CharacterId : 0;
        }

        private void ReportRefusal()
        {
            if (_book.ResultSerial == _shownResultSerial)
            {
                return;
            }
            // The serial is consumed before the Ok check, so a successful result is marked handled
            // without posting anything.
            _shownResultSerial = _book.ResultSerial;

            if (_book.LastResult == PartyResult.Ok)
            {
                return;
            }

            // For example, a serial going from 4 to 5 with NotTheLeader posts "Only the leader can
            // do that."
            ChatPanel.AddSystemLine(Describe(_book.LastResult), ChatChannel.Party);
        }

        private static string Describe(PartyResult result)
        {
            switch (result)
            {
                case PartyResult.NoSuchCharacter:
                    return "Nobody here by that name.";
                case PartyResult.AlreadyInAParty:
                    return "They are already in a party.";
                case PartyResult.PartyFull:
                    return "That party is full.";
                case PartyResult.NotInAParty:
                    return "You are not in a party.";
                case PartyResult.NotTheLeader:
                    return "Only the leader can do that.";
                case PartyResult.NoInvite:
                    return "That invitation has expired.";
                case PartyResult.ThatIsYou:
                    return "That is you.";
                default:
                    return string.Empty;
            }
        }

        private void ShowWindow(bool visible)
        {
            int key = visible ? 1 : 0;
            // The cached key means the display style is written only on a change; the -1 set in
            // EnsureWindow forces the first write.
            if (_windowShown == key)
            {
                return;
            }
            _windowShown = key;
            SetDisplayed(_window, visible);
        }

        private void ShowInvite(bool visible)
        {
            int key = visible ? 1 : 0;
            if (_inviteShown == key)
            {
                return;
            }
            _inviteShown = key;
            SetDisplayed(_invite, visible);
        }

        private static void SetDisplayed(VisualElement element, bool visible)
        {
            if (element != null)
            {
                // None removes the element from layout entirely, instead of just making it
                // invisible.
                element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            // The cached last value is compared instead of reading the element's text, and a null
            // element leaves the cache untouched.
            if (element == null || value == last)
            {
                return;
            }

            element.text = value;
            last = value;
        }
    }
}
