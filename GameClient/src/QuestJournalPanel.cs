/*
 * Runs the quest journal window: each frame it polls a QuestJournal off the active WorldClient,
 * posts changes to the notification panel, and, while open and the client is ready, rebuilds
 * either a list page or a single-quest page. A rebuild happens only when the journal serial, the
 * party's result serial or the _dirty flag says the page is stale. Every page change and every ask
 * sets _dirty, so the next Refresh redraws. On a quest page, a step's sync button or the foot's
 * replay button opens a confirmation in the foot; confirming calls RewindQuest on the client. The
 * status line shows the last remark first, then the hovered element's text, then the page's own
 * muted hint.
 */
using System.Collections.Generic;
using System.Text;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The quest journal: every quest the world knows, and on each one its telling and the
    /// road taken.
    ///
    /// It reads its journal once a frame off the live client and announces changes to the
    /// notification panel. J toggles it; the close button and <see cref="Close"/> shut it.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class QuestJournalPanel : MonoBehaviour
    {
        /// <summary>Which page the journal shows.</summary>
        enum View
        {
            /// <summary>
            /// List shows every quest grouped by state; Quest shows one quest's road, with _questId
            /// naming that quest.
            /// </summary>
            List,
            Quest,
        }

        /// <summary>Where a quest stands for this character.</summary>
        enum State
        {
            /// <summary>
            /// StateOf gives New when the journal has no entry, Live when the entry is not done,
            /// and Done otherwise.
            /// </summary>
            New,
            Live,
            Done,
        }

        /// <summary>What the journal is asking of the player right now. At most one.</summary>
        enum Ask
        {
            /// <summary>
            /// Sync comes from a done step's sync button and Replay from the foot on a finished
            /// quest; either one is settled by OnAct or dropped by OnCancel.
            /// </summary>
            None,
            Sync,
            Replay,
        }

        /// <summary>
        /// Passed with WindowName to UiShell.AttachWindow in EnsureWindow.
        /// </summary>
        const string WindowResource = "UI/QuestJournal";
        const string WindowName = "quest-journal-window";

        const string ListTitle = "Journal";
        const string ListHint = "Click a quest to read its journal  ·  J closes";
        /// <summary>
        /// Hint returns this on a finished quest's page while no ask is pending.
        /// </summary>
        const string FinishedHint = "Finished. Replaying this quest will not grant quest rewards";

        SimRunner _runner;
        PartyPanel _party;
        /// <summary>
        /// Owned by the panel and polled every frame while a client exists; its Serial decides both
        /// announcing and rebuilding.
        /// </summary>
        readonly QuestJournal _journal = new QuestJournal();
        /// <summary>
        /// Bound to the window's header in EnsureWindow so the window can be dragged by it.
        /// </summary>
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);

        /// <summary>
        /// Flipped by the journal key, Toggle and Close, and forced false when there is no client;
        /// the window shows only when this is true and the client is ready.
        /// </summary>
        bool _open;
        /// <summary>
        /// Names quoted in a sync confirmation; OnReplayAsked sets it empty.
        /// </summary>
        string _askNames = string.Empty;

        // ---- View model ------------------------------------------------------
        int _builtSerial = -1;
        /// <summary>
        /// Together with _builtSerial, this holds what the current page was built from; Refresh
        /// skips rebuilding unless _dirty is set or either serial has moved.
        /// </summary>
        int _builtParty = -1;
        /// <summary>
        /// Set by every page change, ask and answer so the next Refresh redraws even if no serial
        /// moved.
        /// </summary>
        bool _dirty = true;

        // ---- Built elements --------------------------------------------------
        VisualElement _layer;
        /// <summary>
        /// _layer is the window's parent; EnsureWindow turns off rich text on every text element
        /// under it and removes it if the layout has no body.
        /// </summary>
        VisualElement _window;
        VisualElement _header;
        Button _back;
        Label _title;
        ScrollView _body;
        Label _empty;
        VisualElement _foot;
        Label _footText;
        Label _footWarn;
        /// <summary>
        /// Reads "Replay this quest" when no ask is pending and becomes the confirm button while
        /// one is; OnActClicked tells the two apart.
        /// </summary>
        Button _act;
        Button _cancel;
        Label _status;

        // ---- Pages -----------------------------------------------------------
        View _view;
        /// <summary>
        /// Zero on the list page; on a quest page it names the quest looked up in the client's
        /// book.
        /// </summary>
        int _questId;
        /// <summary>
        /// _askStep is the step id RewindQuest is sent: the first step for a replay, the clicked
        /// step for a sync.
        /// </summary>
        Ask _ask;
        uint _askStep;

        // ---- Visibility ------------------------------------------------------
        int _windowShown = -1;

        // ---- Text diffing ----------------------------------------------------
        string _statusText;
        /// <summary>
        /// SetText keeps the last value written in these; null forces the next write through.
        /// </summary>
        string _titleText;

        // ---- Remembered between hovers ----------------------------------------
        /// <summary>
        /// The remark for the last thing the player did -- sync or replay. It stays until
        /// the page changes.
        /// </summary>
        string _remark = string.Empty;

        /// <summary>What the row or chip the pointer is over says; empty when nothing is.</summary>
        string _hover = string.Empty;

        /// <summary>The step last seen for each quest, by quest id.</summary>
        readonly Dictionary<int, uint> _lastSeen = new Dictionary<int, uint>();

        /// <summary>The book's quests, name first.</summary>
        readonly List<QuestDef> _sorted = new List<QuestDef>();
        /// <summary>
        /// Scratch list refilled by CollectMembersOn and CollectMembersPast; each call clears it,
        /// so its contents hold only until the next collect call.
        /// </summary>
        readonly List<string> _names = new List<string>();
        /// <summary>
        /// Scratch list for the steps of the quest being drawn, refilled by BuildQuest.
        /// </summary>
        readonly List<QuestStep> _road = new List<QuestStep>();
        /// <summary>
        /// Reused builder for the sync confirmation text.
        /// </summary>
        readonly StringBuilder _text = new StringBuilder();

        /// <summary>This character's quest journal.</summary>
        public QuestJournal Journal => _journal;

        /// <summary>
        /// Set in Awake and cleared in OnDisable only while it still points at this panel.
        /// </summary>
        public static QuestJournalPanel Instance { get; private set; }

        /// <summary>Is the journal the open window.</summary>
        public bool IsOpen => _open;

        /// <summary>True while the pointer is over the journal's window. False when closed.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // Answers false whenever the journal is closed, the window was never built or there is
            // no shell.
            UiShell shell = UiShell.Instance;
            return _open && _window != null && shell != null && shell.WindowContains(_window, guiPoint);
        }

        void Awake()
        {
            // RequireComponent on the class makes the SimRunner present on the same object.
            _runner = GetComponent<SimRunner>();
            Instance = this;
        }

        void OnDisable()
        {
            // Only clears the static when it is still this panel, so a later panel that took over
            // Instance keeps it.
            if (Instance == this)
                Instance = null;
        }

        void Update()
        {
            WorldClient client = _runner.ActiveClient;
            if (client != null)
            {
                // The serial is compared before and after polling so announcements run only on
                // frames where the journal actually changed.
                int before = _journal.Serial;
                _journal.Poll(client);
                if (_journal.Serial != before)
                    Announce(client);
                // The journal key is ignored while the HUD captures input or chat is typing, so
                // typing the key does not toggle the window.
                if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Journal))
                    Toggle();
            }
            else
            {
                // With no client everything is reset: clearing _lastSeen and _seenFor makes the
                // next client's first read a silent baseline, and the page returns to the list,
                // closed.
                _journal.Clear();
                _lastSeen.Clear();
                _seenFor = null;
                _open = false;
                ShowList();
            }

            // Called every frame so a window that was detached gets rebuilt; while it fails
            // nothing else is drawn.
            if (!EnsureWindow())
                return;
            // The window is hidden whenever the client is missing or not ready, even if _open is
            // true.
            bool ready = client != null && client.IsReady;
            ShowWindow(ready && _open);
            // Refresh only runs while the window is shown, so a closed journal does no page
            // building.
            if (ready && _open)
                Refresh(client);
        }

        // -------- Window -----------------------------------------------------------

        public void Toggle() => _open = !_open;

        /// <summary>
        /// Also wired to the window's close button in EnsureWindow.
        /// </summary>
        public void Close() => _open = false;

        bool EnsureWindow()
        {
            // A window with no panel is detached from the UI, so everything is looked up and bound
            // again.
            if (_window != null && _window.panel != null)
                return true;

            UiShell shell = UiShell.Instance;
            if (shell == null)
                return false;

            // Failure leaves _window null so the next frame tries again.
            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
                return false;
            _layer = _window.parent;

            // Any of these queries may find nothing; SetDisplayed, SetText and Hover accept null,
            // and the button hookups below check first.
            _header = _window.Q<VisualElement>("journal-header");
            _back = _window.Q<Button>("journal-back");
            _title = _window.Q<Label>("journal-title");
            _body = _window.Q<ScrollView>("journal-body");
            _empty = _window.Q<Label>("journal-empty");
            _foot = _window.Q<VisualElement>("journal-foot");
            _footText = _window.Q<Label>("journal-foot-text");
            _footWarn = _window.Q<Label>("journal-foot-warn");
            _act = _window.Q<Button>("journal-act");
            _cancel = _window.Q<Button>("journal-cancel");
            _status = _window.Q<Label>("journal-status");

            // The body is the one element every Refresh clears and fills, so without it the window
            // is thrown away and EnsureWindow keeps returning false.
            if (_body == null)
            {
                Debug.LogError("QuestJournal.uxml has no 'journal-body'; the journal cannot draw.");
                // Removes the whole attached layer, not just the window, before forgetting it.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            // The close button is optional; without it the journal key and Close still shut the
            // window.
            Button close = _window.Q<Button>("journal-close");
            if (close != null)
                close.clicked += Close;

            // The back button returns to the list page, resetting any ask, remark and hover.
            if (_back != null)
            {
                _back.clicked += ShowList;
                Hover(_back, "Back to every quest");
            }
            if (_act != null)
                _act.clicked += OnActClicked;
            if (_cancel != null)
                _cancel.clicked += OnCancel;

            // Drag is bound by the header's element name rather than the _header field.
            _drag.Bind(_window, "journal-header");

            // Rich text would render markup in whatever a player named themselves.
            foreach (TextElement text in _layer.Query<TextElement>().ToList())
                text.enableRichText = false;

            // So the first Refresh builds whatever is already on the book.
            _builtSerial = -1;
            _builtParty = -1;
            _dirty = true;
            _windowShown = -1;
            _statusText = null;
            _titleText = null;

            // Hidden until the first Refresh builds a page.
            ShowWindow(false);
            // Returns true only after every binding above is in place.
            return true;
        }

        void ShowList()
        {
            // Returns to the list and drops any pending ask, remark and hover; called by the back
            // button, by Update when the client goes away, and indirectly by Refresh when a quest
            // vanishes.
            _view = View.List;
            _questId = 0;
            _ask = Ask.None;
            _remark = string.Empty;
            _hover = string.Empty;
            _dirty = true;
        }

        /// <summary>
        /// Opens one quest's page with the same reset as ShowList; list rows call this with their
        /// quest id.
        /// </summary>
        void ShowQuest(int questId)
        {
            _view = View.Quest;
            _questId = questId;
            _ask = Ask.None;
            _remark = string.Empty;
            _hover = string.Empty;
            _dirty = true;
        }

        /// <summary>One button, two jobs: ask for a replay, then answer the ask.</summary>
        void OnActClicked()
        {
            // An empty ask means the button is offering a replay; any pending ask means it is the
            // confirmation.
            if (_ask == Ask.None)
                OnReplayAsked();
            else
                OnAct();
        }

        void OnAct()
        {
            WorldClient client = _runner.ActiveClient;
            // If the client is gone, the page changed, nothing is pending or the quest left the
            // book, the ask is dropped and the page redrawn without sending anything.
            if (client == null || _view != View.Quest || _ask == Ask.None || !client.Quests.TryGet(_questId, out QuestDef quest))
            {
                _ask = Ask.None;
                _dirty = true;
                return;
            }

            // The remark is chosen before _ask is cleared because its wording depends on which ask
            // this was; a sync to a step at depth 2 reads "Going back to step 3 with" followed by
            // the quoted names.
            client.RewindQuest(quest.Id, _askStep);
            _remark = _ask == Ask.Replay
                ? "Replaying " + quest.Name + " from step 1. No quest rewards this time."
                : "Going back to step " + StepNumber(quest, _askStep) + " with " + _askNames + ".";
            // Clearing the ask after the rewind returns the foot to its resting state on the next
            // Refresh.
            _ask = Ask.None;
            _hover = string.Empty;
            _dirty = true;
        }

        void OnCancel()
        {
            // Cancelling keeps any earlier remark; only the ask and hover are cleared.
            _ask = Ask.None;
            _hover = string.Empty;
            _dirty = true;
        }

        PartyBook Party()
        {
            // The PartyPanel is looked up once and cached; without one, Party returns null and
            // every member chip, sync button and Ahead entry is left out.
            if (_party == null)
                _party = GetComponent<PartyPanel>();
            return _party != null ? _party.Book : null;
        }

        /// <summary>
        /// Null when no SkillsPanel exists, which AddGates treats as the skill requirement not
        /// being met.
        /// </summary>
        static SkillSet OwnSkills()
            => SkillsPanel.Instance != null ? SkillsPanel.Instance.Book.Own : null;

        void Refresh(WorldClient client)
        {
            PartyBook party = Party();
            // With no party the serial is taken as 0, so a party appearing or changing still moves
            // it and triggers a rebuild.
            int partySerial = party != null ? party.ResultSerial : 0;

            // Nothing changed since the last build, so the existing page is kept as is.
            if (!_dirty && _builtSerial == _journal.Serial && _builtParty == partySerial)
                return;
            // The serials are recorded before building so a build is not repeated for the same
            // state.
            _builtSerial = _journal.Serial;
            _builtParty = partySerial;
            _dirty = false;

            // Every page is built from scratch into an emptied body.
            _body.Clear();

            QuestDef open = null;
            // A quest page whose quest the client's book no longer holds falls back to the list;
            // the remark and hover are left as they were.
            if (_view == View.Quest && !client.Quests.TryGet(_questId, out open))
            {
                // The quest is no longer in the book; go back to the list.
                _view = View.List;
                _questId = 0;
                _ask = Ask.None;
                open = null;
            }

            if (open != null)
                BuildQuest(client, open, party);
            else
                BuildList(client, party);

            // The status is refreshed after building because the hint depends on the page just
            // chosen.
            RefreshStatus(client);
        }

        void BuildList(WorldClient client, PartyBook party)
        {
            // Dropping the page class lets the layout style the list differently from a quest
            // page.
            _window.RemoveFromClassList("journal--page");
            SetDisplayed(_back, false);
            SetText(_title, ListTitle, ref _titleText);
            SetDisplayed(_foot, false);

            QuestDefSet book = client.Quests;
            _sorted.Clear();
            // The book is copied so it can be sorted by name without touching the client's set.
            for (int i = 0; i < book.Count; i++)
                _sorted.Add(book.At(i));
            // Ordinal comparison is case-sensitive by character code, so "Zed" sorts before
            // "apple".
            _sorted.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));

            // The empty label shows only when the book has no quests at all; sections still render
            // with their "None yet." lines.
            SetDisplayed(_empty, _sorted.Count == 0);

            // Sections go in the order in progress, not started, completed; each scans the whole
            // sorted list, so every quest appears in exactly one section.
            AddSection(client, party, State.Live, "In progress");
            AddSection(client, party, State.New, "Not started");
            AddSection(client, party, State.Done, "Completed");
        }

        void AddSection(WorldClient client, PartyBook party, State state, string label)
        {
            VisualElement section = new VisualElement();
            section.AddToClassList("journal__section");

            // A first pass counts the matching quests so the heading can show the count before any
            // rows are added.
            int count = 0;
            for (int i = 0; i < _sorted.Count; i++)
                if (StateOf(_sorted[i]) == state)
                    count++;

            section.Add(HeadingRow(state, label, count.ToString(), alert: false));

            if (count == 0)
                section.Add(NewLabel("journal__none", "None yet."));

            for (int i = 0; i < _sorted.Count; i++)
            {
                QuestDef quest = _sorted[i];
                if (StateOf(quest) != state)
                    continue;

                // The element name carries the quest id so each row has its own name.
                Button row = new Button { name = "journal-quest-" + quest.Id };
                row.AddToClassList("journal__row");

                row.Add(Pip(state));
                row.Add(NewLabel("journal__row-name", quest.Name));

                VisualElement aside = new VisualElement();
                aside.AddToClassList("journal__row-aside");
                switch (state)
                {
                    // A live row shows a replay tag when the log says the quest is being replayed,
                    // then chips for party members on any unfinished step.
                    case State.Live:
                        if (_journal.Log.IsReplaying(quest.Id))
                            aside.Add(NewLabel("journal__row-tag", "replay"));
                        AddMemberChips(aside, client, party, quest, "chip chip--sm");
                        break;
                    // A not-started row shows the gate text when the quest has one.
                    case State.New:
                        string gate = Gate(client, quest);
                        if (gate.Length > 0)
                            aside.Add(NewLabel("journal__row-need", gate));
                        break;
                }
                row.Add(aside);

                // Copying the id into a local makes the click handler capture this row's id.
                int questId = quest.Id;
                row.clicked += () => ShowQuest(questId);
                // The row's hover text is computed now, so it reflects the journal and party at
                // build time until the next rebuild.
                Hover(row, RowHint(client, party, quest, state));

                section.Add(row);
            }

            _body.Add(section);
        }

        string RowHint(WorldClient client, PartyBook party, QuestDef quest, State state)
        {
            // Collects members on any unfinished step of the quest; _names is reused by later
            // calls, so the joined string is taken at once.
            CollectMembersOn(client, party, quest, 0u, _names);
            string others = Join(_names);
            // Picks the verb to agree with the count: one name takes "is", several take "are".
            string one = _names.Count == 1 ? "is" : "are";

            switch (state)
            {
                case State.New:
                    string gate = Gate(client, quest);
                    // A quest that still has a gate shows what it needs instead of its start text.
                    if (gate.Length > 0)
                        return "Needs " + gate + " before it can be started";
                    // Without a gate, the hover shows where the quest starts.
                    return quest.Start;

                case State.Live:
                    // Builds, for example, "Step 3 · A and B are on it too · replaying, no quest
                    // rewards", with each tail only when it applies.
                    return "Step " + StepNumber(quest, _journal.StepOf(quest.Id)) +
                        (others.Length > 0 ? " · " + others + " " + one + " on it too" : string.Empty) +
                        (_journal.Log.IsReplaying(quest.Id) ? " · replaying, no quest rewards" : string.Empty);

                default:
                    // Any state other than New and Live is Done, whose hint names members still on
                    // the quest.
                    return "Finished" + (others.Length > 0 ? " · " + others + " " + one + " still on it" : string.Empty);
            }
        }

        void BuildQuest(WorldClient client, QuestDef quest, PartyBook party)
        {
            // The page class switches the window to its single-quest layout.
            _window.AddToClassList("journal--page");
            SetDisplayed(_back, true);
            SetText(_title, quest.Name, ref _titleText);
            SetDisplayed(_empty, false);

            State state = StateOf(quest);
            bool replaying = _journal.Log.IsReplaying(quest.Id);
            uint myStep = _journal.StepOf(quest.Id);
            // Only a live quest has a position; -1 otherwise, which also makes the heading's step
            // number and the foot's sync text meaningless outside Live.
            int myIndex = state == State.Live ? quest.DepthOf(myStep) : -1;

            switch (state)
            {
                // The guarded case must come first so a replaying live quest gets the alert
                // heading instead of the plain one.
                case State.Live when replaying:
                    _body.Add(HeadingRow(State.Live, "Replaying", "no quest rewards", alert: true));
                    break;
                case State.Live:
                    // The heading shows the depth plus one, so depth 0 reads "Step 1".
                    _body.Add(HeadingRow(State.Live, "In progress", "Step " + (myIndex + 1), alert: false));
                    break;
                case State.Done:
                    _body.Add(HeadingRow(State.Done, "Completed"));
                    break;
                default:
                    _body.Add(HeadingRow(State.New, "Not started"));
                    break;
            }

            // Requirements are listed only before a quest is started.
            if (state == State.New)
                AddGates(client, quest);

            VisualElement road = new VisualElement();
            road.AddToClassList("journal__line");

            if (state == State.New)
            {
                // Only a not-started quest gets a start node; its text is added only when the
                // quest has start text.
                VisualElement begins = Node("node--start", "Where it starts", null);
                if (quest.Start.Length > 0)
                    begins.Q<VisualElement>(null, "node__body").Add(NewLabel("node__text", quest.Start));
                road.Add(begins);
            }

            // A finished quest shows its trunk, a live one the route to its current step, and a
            // new one no steps, leaving only the start and Ahead nodes.
            _road.Clear();
            if (state == State.Done)
                quest.CopyTrunkTo(_road);
            else if (state == State.Live)
                quest.CopyRouteTo(myStep, _road);

            int len = _road.Count;
            for (int i = 0; i < len; i++)
            {
                QuestStep step = _road[i];
                // Steps before the current depth are done and the rest shown as now; with myIndex
                // 2, steps 1 and 2 read done and step 3 reads now.
                bool done = state == State.Done || i < myIndex;

                VisualElement node = Node(done ? "node--done" : "node--now", "Step " + (i + 1) + " · " + (done ? "done" : "now"), null);
                VisualElement body = node.Q<VisualElement>(null, "node__body");

                // Other party members standing on this step.
                CollectMembersOn(client, party, quest, step.Id, _names);
                // Chips list party members whose recorded step is exactly this step id.
                AddChips(node.Q<VisualElement>(null, "node__chips"), _names, "chip");

                // The live count comes from the journal entry; a done step is shown with its full
                // count instead.
                QuestProgress progress = default;
                _journal.TryGet(quest.Id, out progress);
                // Resolve fills the step's journal template with the count and the step's total.
                body.Add(NewLabel("node__text", Resolve(step, done ? step.Count : progress.Count)));

                // On a step already done, members standing there can be joined by going back.
                if (done && _names.Count > 0)
                    body.Add(SyncButton(quest, step, Join(_names)));

                // On a finished quest the last step ends the road, since no Ahead node follows.
                if (state == State.Done && i == len - 1)
                    node.AddToClassList("node--last");

                road.Add(node);
            }

            // New and live quests end in an Ahead node that lists members further along.
            if (state != State.Done)
            {
                VisualElement ahead = new VisualElement();
                ahead.AddToClassList("node");
                ahead.AddToClassList("node--ahead");
                ahead.AddToClassList("node--last");

                VisualElement aRail = new VisualElement();
                aRail.AddToClassList("node__rail");
                // Three dots make the Ahead node's rail, the third marked as last.
                for (int i = 0; i < 3; i++)
                {
                    VisualElement dot = new VisualElement();
                    dot.AddToClassList("node__dot");
                    if (i == 2)
                        dot.AddToClassList("node__dot--last");
                    aRail.Add(dot);
                }
                ahead.Add(aRail);

                VisualElement aBody = new VisualElement();
                aBody.AddToClassList("node__body");
                // A live quest compares members against this character's step; a new one passes 0,
                // which takes every member on a known step.
                CollectMembersPast(client, party, quest, state == State.Live ? myStep : 0u, _names);
                if (_names.Count > 0)
                {
                    VisualElement kind = new VisualElement();
                    kind.AddToClassList("node__kind");
                    kind.Add(NewLabel("node__kind-label", "Ahead"));
                    VisualElement chips = new VisualElement();
                    chips.AddToClassList("node__chips");
                    AddChips(chips, _names, "chip");
                    kind.Add(chips);
                    aBody.Add(kind);
                }
                ahead.Add(aBody);
                road.Add(ahead);
            }

            _body.Add(road);

            // The foot is built last, from the state and the current depth worked out above.
            BuildFoot(quest, state, myIndex);
        }

        void AddGates(WorldClient client, QuestDef quest)
        {
            // A quest with neither a skill requirement nor prerequisite quests shows no Requires
            // block.
            if (quest.Requires.IsEmpty && quest.PrerequisiteQuestIds.Length == 0)
                return;

            _body.Add(HeadingRow(null, "Requires"));
            VisualElement list = new VisualElement();
            list.AddToClassList("journal__reqs");

            if (!quest.Requires.IsEmpty)
            {
                SkillSet own = OwnSkills();
                // The skill requirement is marked met only when own skills are available and meet
                // it.
                bool met = own != null && quest.Requires.IsMet(own);
                list.Add(Req(Skill.DisplayName(quest.Requires.Skill) + " " + quest.Requires.Level, met));
            }
            int[] prerequisites = quest.PrerequisiteQuestIds;
            for (int i = 0; i < prerequisites.Length; i++)
            {
                // A prerequisite missing from the book is still listed, under a generic name.
                string name = client.Quests.TryGet(prerequisites[i], out QuestDef before) ? before.Name : "an earlier quest";
                // Each prerequisite is marked met when the journal's log has it finished.
                list.Add(Req(name, _journal.Log.HasFinished(prerequisites[i])));
            }

            _body.Add(list);
        }

        void BuildFoot(QuestDef quest, State state, int myIndex)
        {
            // A pending sync takes over the foot with its confirmation and returns before any
            // other foot is built.
            if (_ask == Ask.Sync)
            {
                // Target is the one-based number of the step being returned to.
                int target = StepNumber(quest, _askStep);
                _text.Clear()
                    .Append("Go back to step ").Append(target).Append(" and play it forward with ").Append(_askNames).Append("? ");
                // With myIndex 4, meaning on step 5, and a target of 2, this reads "You will do
                // steps 2 to 4 again"; a target equal to myIndex names the single step just before
                // the current one.
                if (state == State.Done)
                    _text.Append("The quest goes back to in progress for you.");
                else if (target == myIndex)
                    _text.Append("You will do step ").Append(target).Append(" again.");
                else
                    _text.Append("You will do steps ").Append(target).Append(" to ").Append(myIndex).Append(" again.");

                // All four parts are given, so the text, warning and cancel button all show and
                // the act button takes its filled style.
                ShowFoot(
                    _text.ToString(),
                    "Steps you have already been paid for will not grant rewards again.",
                    "Go back with " + _askNames,
                    state == State.Done ? "Keep it finished" : "Stay on step " + (myIndex + 1));
                return;
            }

            // A pending replay asks for confirmation in the same way.
            if (_ask == Ask.Replay)
            {
                ShowFoot(
                    "Replay " + quest.Name + " from the start? It goes back to step 1 for you alone.",
                    "Replaying this quest will not grant quest rewards — you have already been paid for it.",
                    "Replay anyway",
                    "Keep it finished");
                return;
            }

            // Replay is offered only on a finished quest whose first step id is not 0.
            if (state == State.Done && quest.FirstStepId != 0u)
            {
                // Only the act button shows; text, warning and cancel stay hidden.
                ShowFoot(null, null, "Replay this quest", null);
                // The hover is set after ShowFoot, which clears it, so only this resting button
                // carries the hover text.
                Hover(_act, "Start it over for the story. It will not grant quest rewards.");
                return;
            }

            // Every other case shows no foot.
            SetDisplayed(_foot, false);
        }

        void ShowFoot(string text, string warn, string act, string cancel)
        {
            // Each part of the foot is shown only when its text is given.
            SetDisplayed(_foot, true);
            SetDisplayed(_footText, text != null);
            SetDisplayed(_footWarn, warn != null);
            SetDisplayed(_cancel, cancel != null);

            // Hidden parts keep their old text; only shown parts are written.
            if (_footText != null && text != null)
                _footText.text = text;
            if (_footWarn != null && warn != null)
                _footWarn.text = warn;

            if (_act != null)
            {
                _act.text = act;
                // The filled style marks the act button as a confirmation whenever a cancel button
                // sits beside it.
                _act.EnableInClassList("journal__button--fill", cancel != null);
                // Clearing the act button's hover keeps the confirmation from showing the resting
                // replay hint.
                Hover(_act, string.Empty);
            }
            // The cancel label is written only when a cancel is offered.
            if (_cancel != null && cancel != null)
                _cancel.text = cancel;
        }

        void OnReplayAsked()
        {
            WorldClient client = _runner.ActiveClient;
            // If the client or quest is gone, the click does nothing.
            if (client == null || !client.Quests.TryGet(_questId, out QuestDef quest))
                return;
            _ask = Ask.Replay;
            // A replay always goes back to the quest's first step, for this character alone.
            _askStep = quest.FirstStepId;
            _askNames = string.Empty;
            _hover = string.Empty;
            _dirty = true;
        }

        // -------- View construction ------------------------------------------------

        VisualElement HeadingRow(State? state, string label, string count = null, bool alert = false)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("heading-row");
            // The pip is optional; a null state, as in the Requires heading, draws the label
            // without one.
            if (state is State pip)
                row.Add(Pip(pip));
            row.Add(NewLabel("heading-row__label", label));

            VisualElement rule = new VisualElement();
            rule.AddToClassList("heading-row__rule");
            row.Add(rule);

            // The count label is added only when a count is given.
            if (count != null)
            {
                Label text = NewLabel("heading-row__count", count);
                // The alert class marks counts that warn, such as the replaying heading's.
                if (alert)
                    text.AddToClassList("journal__count--alert");
                row.Add(text);
            }
            return row;
        }

        static VisualElement Pip(State state)
        {
            VisualElement pip = new VisualElement();
            pip.AddToClassList("pip");
            // Any state other than Live or New gets the done pip.
            pip.AddToClassList(state == State.Live ? "pip--live" : state == State.New ? "pip--new" : "pip--done");
            return pip;
        }

        static VisualElement Req(string text, bool met)
        {
            Label row = NewLabel("req", text);
            // Unmet requirements get their own class so they can be styled apart.
            if (!met)
                row.AddToClassList("req--unmet");
            return row;
        }

        /// <summary>One node on the road -- the beginning or a step -- with its rail, kind
        /// label, chip strip and optional text.</summary>
        static VisualElement Node(string modifier, string kind, string text)
        {
            VisualElement node = new VisualElement();
            node.AddToClassList("node");
            node.AddToClassList(modifier);

            VisualElement rail = new VisualElement();
            rail.AddToClassList("node__rail");
            VisualElement mark = new VisualElement();
            mark.AddToClassList("node__mark");
            // Only done nodes get a tick inside their mark.
            if (modifier == "node--done")
            {
                VisualElement tick = new VisualElement();
                tick.AddToClassList("node__tick");
                mark.Add(tick);
            }
            rail.Add(mark);
            VisualElement stem = new VisualElement();
            stem.AddToClassList("node__stem");
            rail.Add(stem);
            node.Add(rail);

            VisualElement body = new VisualElement();
            body.AddToClassList("node__body");
            VisualElement head = new VisualElement();
            head.AddToClassList("node__kind");
            head.Add(NewLabel("node__kind-label", kind));
            VisualElement chips = new VisualElement();
            chips.AddToClassList("node__chips");
            head.Add(chips);
            body.Add(head);
            // The text is added only when given.
            if (text != null)
                body.Add(NewLabel("node__text", text));
            node.Add(body);

            return node;
        }

        /// <summary>The one affordance on a step.</summary>
        Button SyncButton(QuestDef quest, QuestStep step, string names)
        {
            Button button = new Button();
            button.AddToClassList("journal__sync");

            VisualElement chevron = new VisualElement();
            chevron.AddToClassList("journal__chevron");
            // The chevron ignores picking so clicks on it reach the button.
            chevron.pickingMode = PickingMode.Ignore;
            button.Add(chevron);

            // The label must not be pickable either, or clicking the words misses the button.
            Label label = NewLabel("journal__sync-text", "Sync with " + names);
            label.pickingMode = PickingMode.Ignore;
            button.Add(label);

            // The step id and names are captured now; clicking only opens the confirmation, and
            // the rewind waits for OnAct.
            uint stepId = step.Id;
            button.clicked += () =>
            {
                _ask = Ask.Sync;
                _askStep = stepId;
                _askNames = names;
                _hover = string.Empty;
                _dirty = true;
            };
            // The hover names the one-based step number and the members being joined.
            Hover(button, "Go back to step " + StepNumber(quest, stepId) + " and play it forward with " + names + ".");
            return button;
        }

        // -------- Quest information ------------------------------------------------

        void AddMemberChips(VisualElement into, WorldClient client, PartyBook party, QuestDef quest, string classes)
        {
            // Step 0 asks for members on any unfinished step of the quest.
            CollectMembersOn(client, party, quest, 0u, _names);
            AddChips(into, _names, classes);
        }

        static void AddChips(VisualElement into, List<string> names, string classes)
        {
            for (int i = 0; i < names.Count; i++)
            {
                Label chip = NewLabel(null, names[i]);
                // The class string is split on spaces, so "chip chip--sm" adds two classes.
                foreach (string cls in classes.Split(' '))
                    chip.AddToClassList(cls);
                into.Add(chip);
            }
        }

        /// <summary>
        /// Other party members standing on one step -- or, for <paramref name="stepId"/> 0, on any
        /// unfinished step of this quest. Listed in party order.
        /// </summary>
        static void CollectMembersOn(WorldClient client, PartyBook party, QuestDef quest, uint stepId, List<string> into)
        {
            // Cleared first, so an absent party leaves an empty list.
            into.Clear();
            if (party == null)
                return;
            IReadOnlyList<PartyMember> members = party.Members;
            for (int m = 0; m < members.Count; m++)
            {
                PartyMember member = members[m];
                // Skips this character and members whose quest data has not arrived.
                if (member.CharacterId == client.CharacterId || member.Quests == null)
                    continue;
                for (int q = 0; q < member.Quests.Length; q++)
                {
                    if (member.Quests[q].QuestId != quest.Id)
                        continue;
                    uint there = member.Quests[q].Step;
                    // uint.MaxValue marks a finished quest and is skipped, as Announce also reads
                    // it.
                    if (there == uint.MaxValue)
                        continue;
                    // With a real step id, only members on exactly that step are kept.
                    if (stepId != 0u && there != stepId)
                        continue;
                    // A member with no name still gets a chip, just an empty one.
                    into.Add(member.Name ?? string.Empty);
                }
            }
        }

        /// <summary>Other party members on a known step of this quest that this character is not at or past -- the "Ahead" node.</summary>
        static void CollectMembersPast(WorldClient client, PartyBook party, QuestDef quest, uint myStep, List<string> into)
        {
            // Cleared first, so an absent party leaves an empty list.
            into.Clear();
            if (party == null)
                return;
            IReadOnlyList<PartyMember> members = party.Members;
            for (int m = 0; m < members.Count; m++)
            {
                PartyMember member = members[m];
                if (member.CharacterId == client.CharacterId || member.Quests == null)
                    continue;
                for (int q = 0; q < member.Quests.Length; q++)
                {
                    if (member.Quests[q].QuestId != quest.Id)
                        continue;
                    uint there = member.Quests[q].Step;
                    // Finished members and steps the quest does not know are skipped.
                    if (there == uint.MaxValue || !quest.TryGetStep(there, out QuestStep _))
                        continue;
                    // With myStep 0 every remaining member counts; otherwise only members on steps
                    // this character is not at or past.
                    if (myStep == 0u || !quest.IsAtOrPast(myStep, there))
                        into.Add(member.Name ?? string.Empty);
                }
            }
        }

        // -------- Quest state ------------------------------------------------------

        State StateOf(QuestDef quest)
        {
            // A quest with no journal entry has not been started.
            QuestProgress progress = default;
            if (!_journal.TryGet(quest.Id, out progress))
                return State.New;
            if (!progress.IsDone)
                return State.Live;

            return State.Done;
        }

        string Gate(WorldClient client, QuestDef quest)
        {
            // The gate is the description of a quest-state condition on this quest at step 0u,
            // built from the client's items and quest book, own skills and the log; callers treat
            // an empty string as no gate.
            return DialogueCondition.QuestState(quest.Id, 0u).Describe(
                client.Items, client.Quests, OwnSkills(), _journal.Log, null, null);
        }

        static int StepNumber(QuestDef quest, uint stepId)
            => quest.DepthOf(stepId) + 1;

        static string Resolve(QuestStep step, int count)
        {
            // A missing step gets a fixed line instead of its template.
            if (step == null)
                return "A step this build does not know.";
            // For a template "Gathered {count} of {total}" with a count of 2 and a step Count of
            // 5, this gives "Gathered 2 of 5".
            return step.Journal.Replace("{count}", count.ToString()).Replace("{total}", step.Count.ToString());
        }

        static string Join(List<string> names)
        {
            // Zero names give an empty string, one name is returned as it is, and three give "A, B
            // and C".
            if (names.Count == 0)
                return string.Empty;
            if (names.Count == 1)
                return names[0];
            return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
        }

        static Label NewLabel(string className, string text)
        {
            // The shell creates the label with the class; the text is set after.
            Label label = UiShell.NewLabel(className);
            label.text = text;
            return label;
        }

        // -------- Hovering ---------------------------------------------------------

        /// <summary>
        /// What the status line says about what the pointer is on. The callbacks are registered
        /// once per element; later calls only swap the text.
        /// </summary>
        void Hover(VisualElement element, string text)
        {
            // Tolerates null so optional elements from the layout can be passed directly.
            if (element == null)
                return;
            // The text lives in userData, so calling again only replaces what the handlers will
            // read.
            element.userData = text;
            // The marker class stops a second pair of handlers on an element seen before.
            if (element.ClassListContains("journal--hovers"))
                return;
            element.AddToClassList("journal--hovers");
            element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // The text is read at event time, so it picks up the latest Hover call.
                _hover = element.userData as string ?? string.Empty;
                RefreshStatus(_runner.ActiveClient);
            });
            element.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                _hover = string.Empty;
                RefreshStatus(_runner.ActiveClient);
            });
        }

        void RefreshStatus(WorldClient client)
        {
            // Without a status label there is nothing to refresh.
            if (_status == null)
                return;

            // The remark wins over the hover, and the hover over the page's own hint; only the
            // hint is shown muted.
            string line = _remark;
            bool muted = false;
            if (line.Length == 0)
                line = _hover;
            if (line.Length == 0)
            {
                muted = true;
                line = Hint(client);
            }

            SetText(_status, line, ref _statusText);
            _status.EnableInClassList("statusline--muted", muted);
            // The alert style is always cleared here.
            _status.EnableInClassList("statusline--alert", false);
        }

        /// <summary>What the panel says on its own, when nothing is happening.</summary>
        string Hint(WorldClient client)
        {
            // The list page always shows the list hint.
            if (_view == View.List)
                return ListHint;

            // On a quest page the finished hint shows only while no ask is pending and the quest
            // is finished.
            if (_ask == Ask.None && client != null
                && client.Quests.TryGet(_questId, out QuestDef quest)
                && StateOf(quest) == State.Done)
                return FinishedHint;

            // Other quest pages have no hint, leaving the status line empty.
            return string.Empty;
        }

        // -------- Announcements ----------------------------------------------------

        /// <summary>The client whose journal was last diffed.</summary>
        WorldClient _seenFor;

        /// <summary>
        /// Posts quest progress to the notification panel, diffed against the steps last
        /// seen. The first journal read off a client only sets the baseline, so catching up
        /// does not flood the notifications.
        /// </summary>
        void Announce(WorldClient client)
        {
            // Notifications are posted only when the journal is diffed against the same client as
            // last time; the first call after a client change only records steps.
            bool baselined = ReferenceEquals(_seenFor, client);
            _seenFor = client;

            IReadOnlyList<QuestLogEntry> log = _journal.Entries;
            NotificationPanel notifications = NotificationPanel.Instance;
            // Every entry is visited, and each one's step is recorded whether or not anything is
            // posted.
            for (int i = 0; i < log.Count; i++)
            {
                QuestLogEntry entry = log[i];
                // A quest with no remembered step counts as new.
                bool has = _lastSeen.TryGetValue(entry.QuestId, out uint was);

                if (baselined && notifications != null)
                {
                    // Only entries that are new or whose step changed get a notification.
                    if (!has || was != entry.Step)
                    {
                        string name = NameOf(client, entry.QuestId);
                        // A step of uint.MaxValue means the quest is complete, which takes
                        // priority over started, rewound or updated.
                        if (entry.Step == uint.MaxValue)
                            notifications.Post("Quest complete: " + name);
                        else if (!has)
                            notifications.Post("Quest started: " + name);
                        else if (WentBack(client, entry.QuestId, was, entry.Step))
                            notifications.Post(entry.Reached == uint.MaxValue ? "Replaying: " + name : "Quest rewound: " + name);
                        else
                            notifications.Post("Quest updated: " + name);
                    }
                }

                // Recorded even on the baseline pass, so the next diff has something to compare
                // against.
                _lastSeen[entry.QuestId] = entry.Step;
            }
        }

        /// <summary>True when <paramref name="to"/> is earlier on the road than <paramref name="from"/>.</summary>
        static bool WentBack(WorldClient client, int questId, uint from, uint to)
        {
            if (from == uint.MaxValue)
                return true; // a finished quest is past every step
            // Besides the finished case, a move counts as going back only if the quest is known,
            // the step changed, the new step exists and the old step is at or past it.
            return client.Quests.TryGet(questId, out QuestDef quest)
                && from != to
                && quest.TryGetStep(to, out QuestStep _)
                && quest.IsAtOrPast(from, to);
        }

        /// <summary>
        /// Unknown quests and quests with an empty name get a generic name.
        /// </summary>
        static string NameOf(WorldClient client, int questId)
            => client.Quests.TryGet(questId, out QuestDef quest) && quest.Name.Length > 0
                ? quest.Name
                : "A quest this build does not know";

        // -------- Display helpers --------------------------------------------------

        void ShowWindow(bool visible)
        {
            // The last applied visibility is kept as an int so the initial -1 never matches and
            // the first call always applies.
            int key = visible ? 1 : 0;
            if (_windowShown == key)
                return;
            _windowShown = key;
            // The display style is written only when visibility actually changes.
            SetDisplayed(_window, visible);
        }

        static void SetDisplayed(VisualElement element, bool visible)
        {
            // Hidden elements use display none, so they take no space in the layout.
            if (element != null)
                element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        static void SetText(Label label, string value, ref string last)
        {
            // Equal text is not written again; a null last value forces the write.
            if (label == null || value == last)
                return;
            last = value;
            label.text = value;
        }
    }
}
