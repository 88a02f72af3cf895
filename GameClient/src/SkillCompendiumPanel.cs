/*
 * Runs the skills compendium window: a UI Toolkit window that lists skills, the unlocks or item
 * collection of one skill, and hiscore boards. Each frame, Update feeds the collection book,
 * handles the toggle key, attaches the window through EnsureWindow if needed, and works out
 * visibility. When the window is visible, Refresh compares the current choices and data against
 * the _painted snapshot fields. Click handlers only set choice fields such as _tab, _board,
 * _boardByXp and _collectionView. Refresh rebuilds the list when structure changes and repaints
 * only numbers and marks when just xp moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The compendium: every skill, the xp behind it, the level, and the unlocks on each one as
    /// flat rows, plus a strip of what the current character has reached lately and a hiscore
    /// board across every character that has played.
    ///
    /// A plain window, not a dialog. ALL SKILLS shows your total first and lists every skill;
    /// picking a skill shows that skill's level, xp and unlocks. The board ranks its own scope's
    /// statistic, so ALL SKILLS shows overall level or overall xp, and one skill shows that
    /// skill's level and xp.
    ///
    /// The window is attached to the shared <see cref="UiShell"/>.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class SkillCompendiumPanel : MonoBehaviour
    {
        /// <summary>
        /// The UXML resource and window name handed to UiShell.AttachWindow when the window is
        /// attached.
        /// </summary>
        private const string WindowResource = "UI/Compendium";
        private const string WindowName = "compendium-window";
        /// <summary>
        /// Upper bound on how many recently reached unlocks are asked of client.Unlocks.Reached for
        /// the strip.
        /// </summary>
        private const int MaxRecent = 5;
        /// <summary>
        /// Age limit passed to FetchIfStale, so reopening or switching tabs reuses a board fetched
        /// less than 30 seconds ago instead of asking again.
        /// </summary>
        private const float MaxBoardAgeSeconds = 30f;
        /// <summary>
        /// SkillId.None stands for the ALL SKILLS tab, so every check against AllSkills means
        /// "no single skill is picked".
        /// </summary>
        private const SkillId AllSkills = SkillId.None;

        /// <summary>
        /// Owned by the panel and fed by Drain on every Update, whether or not the window is shown;
        /// other code reaches it through Collection.
        /// </summary>
        private readonly CollectionBook _collection = new CollectionBook();
        private readonly Tooltip _tooltip = new Tooltip();
        /// <summary>
        /// Reused by BuildCollection for each section's slots, so its contents hold only for the
        /// section being built at that moment.
        /// </summary>
        private readonly List<CollectionEntry> _sectionScratch = new List<CollectionEntry>();

        private SimRunner _runner;
        private bool _open;
        /// <summary>
        /// The user's choices: _tab, _board, _boardByXp and _collectionView are set only by clicks.
        /// Refresh notices the difference from the matching _painted field on the next frame.
        /// </summary>
        private SkillId _tab = AllSkills;
        private bool _board;
        private bool _boardByXp;
        private bool _collectionView;
        /// <summary>
        /// Whether the collection grid was on screen last frame, so leaving it can be detected as
        /// an edge.
        /// </summary>
        private bool _wasShowingCollection;

        /// <summary>
        /// Filled by EnsureWindow through Require; every element except _tabs and _list may be null
        /// when the UXML lacks it, so each use checks for null.
        /// </summary>
        private VisualElement _layer;
        private VisualElement _window;
        private VisualElement _tabs;
        private Label _caption;
        private Label _figure;
        private Label _totalXp;
        private VisualElement _nextRow;
        private Label _nextCaption;
        private Label _next;
        private Button _leaderboards;
        private Label _rank;
        private VisualElement _recentBox;
        private ScrollView _recent;
        private Label _recentEmpty;
        private Label _listHeading;
        private VisualElement _views;
        private Button _viewUnlocks;
        private Button _viewCollection;
        private Label _collectionCount;
        private VisualElement _sorts;
        private Button _sortLevel;
        private Button _sortXp;
        private Label _count;
        private Button _refresh;
        private VisualElement _columns;
        private Label _columnLevel;
        private Label _columnXp;
        private Label _columnMaxed;
        private ScrollView _list;
        private Label _listEmpty;

        /// <summary>
        /// Cached by the Boards property; stays null while the object has no LeaderboardClient.
        /// </summary>
        private LeaderboardClient _boards;
        /// <summary>
        /// The snapshot of what was last drawn, which Refresh compares against. EnsureWindow resets
        /// it, so a freshly attached window is always painted in full.
        /// </summary>
        private WorldClient _paintedFor;
        /// <summary>
        /// Holds an XpSignature hash, not an amount of xp.
        /// </summary>
        private int _paintedXp;
        private SkillId _paintedTab;
        /// <summary>
        /// Starts at -1 and is reset to -1 on attach, so the first comparison against the book's
        /// version counts as a change.
        /// </summary>
        private int _paintedCollection = -1;
        private bool _paintedBoard;
        private bool _paintedByXp;
        private bool _paintedCollectionView;
        private int _paintedBoardVersion = -1;
        /// <summary>
        /// Visibility last frame. Its rising edge sets _reopened, which the next Refresh consumes
        /// to refresh the board.
        /// </summary>
        private bool _wasVisible;
        private bool _reopened;
        // The labels' last text, so a frame where the value has not moved touches nothing.
        private string _paintedCaption;
        private string _paintedFigure;
        private string _paintedTotalXp;
        private string _paintedNextCaption;
        private string _paintedNext;
        private string _paintedListHeading;
        private string _paintedRank;
        private string _paintedCount;
        private string _paintedCollectionCount;
        /// <summary>
        /// Anchored at the top and bound to the header element in EnsureWindow.
        /// </summary>
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);

        /// <summary>
        /// _tabButtons is built once per attach. _skillRows and _unlockRows are cleared with the
        /// list on every rebuild and point at the list's current children, so the paint methods can
        /// update rows without recreating them.
        /// </summary>
        private readonly List<Tab> _tabButtons = new List<Tab>();
        private readonly List<SkillRow> _skillRows = new List<SkillRow>();
        private readonly List<UnlockRow> _unlockRows = new List<UnlockRow>();

        public CollectionBook Collection => _collection;

        /// <summary>Whether the window is open.</summary>
        public bool IsOpen => _open;

        /// <summary>Whether a GUI point is over the window, for <see cref="UiShell"/>.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // False before the window is attached, and while it is closed.
            if (!_open || _window == null) return false;
            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        public void ShowOwn()
        {
            // Only records the wish; the window appears on the next Update, and only if a ready
            // client exists.
            _open = true;
        }

        public void Close()
        {
            _open = false;
        }

        public void Toggle()
        {
            // Also driven by the Skills key in Update and by nothing else in this class.
            _open = !_open;
        }

        private void Awake()
        {
            // RequireComponent guarantees the SimRunner is present on the same object.
            _runner = GetComponent<SimRunner>();
        }

        // Hides the window; showing it again after an enable counts as a reopen.
        private void OnDisable()
        {
            // Hides the window directly, because Update, which normally decides visibility, does
            // not run while disabled.
            Show(false);
            _wasVisible = false;
        }

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            // Losing the client forces the window closed, so it does not pop open again when a
            // later client arrives.
            if (client == null) _open = false;

            // Runs before the key and window checks, so the collection keeps filling while the
            // window is closed or not yet attached.
            _collection.Drain(client);

            // The key is ignored while the HUD captures input or chat is being typed, so typing
            // the key's character into chat does not toggle the window.
            if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Skills))
            {
                Toggle();
            }

            // Without a window nothing more can happen this frame; _open is kept, so the window
            // shows once attachment succeeds.
            if (!EnsureWindow()) return;

            // Open is not enough: the client must also exist and report ready.
            bool visible = client != null && client.IsReady && _open;
            Show(visible);
            if (visible && !_wasVisible) _reopened = true;
            _wasVisible = visible;

            // Closing or moving away from the collection is the reading that clears its new marks.
            bool collectionShown = visible && ShowsCollection();
            // Clears only on the edge from shown to not shown, not every frame the grid is hidden.
            if (_wasShowingCollection && !collectionShown) _collection.ClearNew();
            _wasShowingCollection = collectionShown;

            if (!visible)
            {
                // A card tooltip can be left up when the window hides under the pointer without a
                // leave event, so it is hidden here.
                _tooltip.Hide();
                return;
            }

            Refresh(client);
        }

        // Only a skill that has a collection can show it; otherwise the ordinary unlock list shows.
        private bool ShowsCollection()
        {
            // All four must hold: not on the board, a single skill picked, the collection view
            // chosen, and that skill having a collection.
            return !_board && _tab != AllSkills && _collectionView && _collection.HasCollection(_tab);
        }

        private bool EnsureWindow()
        {
            // A window that has been detached from its panel (panel is null) is treated as gone
            // and attached anew.
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;
            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;
            // The layer is the window's parent. It is removed on failure, hosts the tooltip, and
            // is the root of the rich-text query below.
            _layer = _window.parent;

            // Missing parts are logged by Require, but attachment carries on; only the tab strip
            // and the list are required.
            _tabs = Require<VisualElement>("compendium-tabs");
            _caption = Require<Label>("compendium-caption");
            _figure = Require<Label>("compendium-figure");
            _totalXp = Require<Label>("compendium-xp");
            _nextRow = Require<VisualElement>("compendium-next-row");
            _nextCaption = Require<Label>("compendium-next-caption");
            _next = Require<Label>("compendium-next");
            _leaderboards = Require<Button>("compendium-leaderboards");
            _rank = Require<Label>("compendium-rank");
            _recentBox = Require<VisualElement>("compendium-recent-box");
            _recent = Require<ScrollView>("compendium-recent");
            _recentEmpty = Require<Label>("compendium-recent-empty");
            _listHeading = Require<Label>("compendium-list-heading");
            _views = Require<VisualElement>("compendium-views");
            _viewUnlocks = Require<Button>("compendium-view-unlocks");
            _viewCollection = Require<Button>("compendium-view-collection");
            _collectionCount = Require<Label>("compendium-collection-count");
            _sorts = Require<VisualElement>("compendium-board-sorts");
            _sortLevel = Require<Button>("compendium-sort-level");
            _sortXp = Require<Button>("compendium-sort-xp");
            _count = Require<Label>("compendium-board-count");
            _refresh = Require<Button>("compendium-board-refresh");
            _columns = Require<VisualElement>("compendium-board-columns");
            _columnLevel = Require<Label>("compendium-column-level");
            _columnXp = Require<Label>("compendium-column-xp");
            _columnMaxed = Require<Label>("compendium-column-maxed");
            _list = Require<ScrollView>("compendium-list");
            _listEmpty = Require<Label>("compendium-list-empty");

            if (_tabs == null || _list == null)
            {
                // Without the tab strip or the list the window is useless, so its layer is
                // detached and _window cleared, and the next Update tries to attach again.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            Button close = Require<Button>("compendium-close");
            if (close != null) close.clicked += Close;
            if (_leaderboards != null)
            {
                // Only flips the mode. Refresh sees modeChanged, fetches if the board is stale,
                // and rebuilds the list as board rows.
                _leaderboards.clicked += () =>
                {
                    _board = !_board;
                };
                // Decided once at attach: hiscores need a remote world that uses accounts.
                _leaderboards.SetEnabled(_runner.IsRemote && _runner.UsesAccounts);
            }
            if (_viewUnlocks != null)
            {
                // Choosing a view sets the field only; PaintLayout and RebuildList pick it up on
                // the next Refresh.
                _viewUnlocks.clicked += () => { _collectionView = false; };
            }
            if (_viewCollection != null)
            {
                _viewCollection.clicked += () => { _collectionView = true; };
            }
            if (_sortLevel != null)
            {
                // The sort buttons change BoardCategory between "overall" and "overall-xp", which
                // Refresh treats as a mode change and so a possible fetch.
                _sortLevel.clicked += () =>
                {
                    _boardByXp = false;
                };
            }
            if (_sortXp != null)
            {
                _sortXp.clicked += () =>
                {
                    _boardByXp = true;
                };
            }
            if (_refresh != null)
            {
                _refresh.clicked += () =>
                {
                    // Fetch, unlike FetchIfStale in Refresh, ignores the board's age. The client's
                    // version change then triggers the repaint, and Boards?. covers a missing
                    // component.
                    Boards?.Fetch(_runner.AccountServiceUrl, BoardCategory());
                };
            }

            // The header named here is the drag handle, and the window is moved by the top anchor.
            _drag.Bind(_window, "compendium-header");
            _tooltip.Attach(_layer);

            BuildTabs();

            // The window is plain text, and Unity's rich text markup otherwise reads any <...> in it.
            foreach (TextElement text in _layer.Query<TextElement>().ToList()) text.enableRichText = false;

            // The new elements hold the UXML defaults, so every remembered value is forgotten and
            // the next Refresh paints everything.
            _paintedFor = null;
            _paintedTab = AllSkills;
            _paintedBoard = false;
            _paintedByXp = false;
            _paintedBoardVersion = -1;
            _paintedCollection = -1;
            _paintedCollectionView = false;
            _paintedCollectionCount = null;
            _paintedCaption = null;
            _paintedFigure = null;
            _paintedTotalXp = null;
            _paintedNextCaption = null;
            _paintedNext = null;
            _paintedListHeading = null;
            _paintedRank = null;
            _paintedCount = null;

            // Starts hidden; Update sets the real visibility later in the same frame.
            Show(false);
            return true;
        }

        // Looks a named part up, and logs an error when it is missing.
        private T Require<T>(string name) where T : VisualElement
        {
            // Q<T> returns the first descendant with that name and type, or null.
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError($"Compendium.uxml has no {typeof(T).Name} named '{name}'. " +
                               $"{nameof(SkillCompendiumPanel)} looks it up by that name, so the window " +
                               "will open with that part of it dead. Put the name back, or ask for the " +
                               "panel to be pointed at the new one.", this);
            }
            // May be null; callers decide whether they can live without it.
            return element;
        }

        // The account client is looked up lazily on the same object.
        private LeaderboardClient Boards
        {
            get
            {
                // Looked up again on each access until found, so a LeaderboardClient added later
                // is still picked up; a null result means there is no board source.
                if (_boards == null) _boards = GetComponent<LeaderboardClient>();
                return _boards;
            }
        }

        // What the boards keep for a tab: an overall figure for the first, a skill's own name after.
        private string BoardCategory()
        {
            // For example, ALL SKILLS sorted by xp asks for "overall-xp". A picked skill uses its
            // display name, and _boardByXp has no effect there.
            if (_tab == AllSkills) return _boardByXp ? "overall-xp" : "overall";
            return Skill.DisplayName(_tab);
        }

        private void BuildTabs()
        {
            // Clears the strip before filling it, so tabs are not doubled.
            _tabs.Clear();
            _tabButtons.Clear();

            // ALL SKILLS always comes first, then one tab per entry of Skill.All in that order.
            AddTab(AllSkills, "All skills");
            for (int i = 0; i < Skill.All.Length; i++) AddTab(Skill.All[i], Skill.DisplayName(Skill.All[i]));
        }

        private void AddTab(SkillId skill, string label)
        {
            Button button = new Button { text = label, name = $"compendium-tab-{skill}" };
            button.AddToClassList("compendium__tab");
            SkillId selects = skill;
            // The lambda captures this call's own skill, so each button selects its own tab.
            button.clicked += () => Select(selects);

            _tabs.Add(button);
            _tabButtons.Add(new Tab { Skill = skill, Button = button });
        }

        private void Select(SkillId skill)
        {
            // Leaves _board and _collectionView as they are, so picking a tab while the board is
            // shown switches to that skill's board.
            _tab = skill;
        }

        // ALL SKILLS lists every skill as a row: icon well and name, level, progress line, xp bar.
        // Picking a row picks that skill, same as switching the tab.
        private void BuildSkillRows()
        {
            // Children ignore picking, so the pointer lands on the row itself and the row's
            // PointerUpEvent does the selecting.
            for (int i = 0; i < Skill.All.Length; i++)
            {
                SkillId skill = Skill.All[i];
                VisualElement row = new VisualElement { name = $"compendium-skill-{skill}" };
                row.AddToClassList("compendium__skill");

                VisualElement body = new VisualElement { pickingMode = PickingMode.Ignore };
                body.AddToClassList("compendium__skill-body");

                VisualElement well = new VisualElement { pickingMode = PickingMode.Ignore };
                well.AddToClassList("compendium__well");
                VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("compendium__icon");
                Label initial = UiShell.NewLabel("compendium__initial");
                initial.pickingMode = PickingMode.Ignore;
                well.Add(icon);
                well.Add(initial);

                Label name = UiShell.NewLabel("compendium__skill-name");
                name.text = Skill.DisplayName(skill);
                name.pickingMode = PickingMode.Ignore;
                Label toNext = UiShell.NewLabel("compendium__skill-next");
                toNext.pickingMode = PickingMode.Ignore;
                Label level = UiShell.NewLabel("compendium__skill-level");
                level.pickingMode = PickingMode.Ignore;

                body.Add(well);
                body.Add(name);
                body.Add(toNext);
                body.Add(level);

                VisualElement track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("compendium__track");
                VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("compendium__fill");
                track.Add(fill);

                row.Add(body);
                row.Add(track);
                _list.Add(row);

                SkillId selects = skill;
                // selects is declared inside the loop body, so each row's lambda keeps its own
                // skill.
                row.RegisterCallback<PointerUpEvent>(_ => Select(selects));

                // The stored references let PaintSkillRows fill in level, progress and colour
                // later without rebuilding the row.
                _skillRows.Add(new SkillRow
                {
                    Skill = skill,
                    Root = row,
                    Well = well,
                    Icon = icon,
                    Initial = initial,
                    Level = level,
                    ToNext = toNext,
                    Fill = fill
                });
            }
        }

        private void Refresh(WorldClient client)
        {
            // Skill data comes from the SkillsPanel's book. Without it nothing is painted, and
            // _reopened stays set until a frame where data exists.
            SkillBook view = SkillsPanel.Instance != null ? SkillsPanel.Instance.Book : null;
            SkillSet skills = view == null ? null : view.Own;
            if (skills == null) return;

            int xpSignature = XpSignature(skills);
            // Compared by reference, so any other WorldClient instance counts as a new context and
            // forces a full rebuild.
            bool contextChanged = !ReferenceEquals(_paintedFor, client);
            bool tabChanged = _tab != _paintedTab;
            bool xpChanged = xpSignature != _paintedXp;
            bool modeChanged = _board != _paintedBoard || _boardByXp != _paintedByXp
                || _collectionView != _paintedCollectionView;
            // The collection version counts only where a collection can show: off the board and on
            // a single skill. On such a tab the unlock list is also rebuilt when it moves.
            bool collectionChanged = _collection.Version != _paintedCollection && !_board && _tab != AllSkills;

            // The board is fetched when it is shown, when its category changes, and when the
            // window is reopened. It is not polled above that.
            LeaderboardClient boards = _board ? Boards : null;
            // Boards is consulted only while the board is shown, so no fetch happens from other
            // views.
            if (boards != null)
            {
                if (contextChanged || tabChanged || modeChanged || _reopened)
                {
                    // Fetches only on structural changes or a reopen, and then only if the cached
                    // board is older than MaxBoardAgeSeconds.
                    boards.FetchIfStale(_runner.AccountServiceUrl, BoardCategory(), MaxBoardAgeSeconds);
                }
            }
            // Cleared whether or not a fetch was asked for, so one reopen triggers at most one
            // check.
            _reopened = false;
            int boardVersion = boards != null ? boards.Version : 0;
            // A board version that moves (for example when a fetch lands or fails) forces a
            // rebuild of the board rows.
            bool boardChanged = _board && boardVersion != _paintedBoardVersion;

            if (!contextChanged && !tabChanged && !xpChanged && !modeChanged && !boardChanged && !collectionChanged)
            {
                return;
            }

            _paintedFor = client;
            // Recorded on every paint pass, including passes that rebuild nothing.
            _paintedXp = xpSignature;

            // Structural changes rebuild the tabs, layout and list. A pass where only xp moved
            // skips this block and just updates the numbers below.
            if (contextChanged || tabChanged || modeChanged || boardChanged || collectionChanged)
            {
                PaintTabs();
                PaintLayout();
                RebuildList(client);

                // The snapshot is taken only after a rebuild, so an xp-only pass cannot hide a
                // pending structural change.
                _paintedTab = _tab;
                _paintedBoard = _board;
                _paintedByXp = _boardByXp;
                _paintedBoardVersion = boardVersion;
                _paintedCollectionView = _collectionView;
                _paintedCollection = _collection.Version;
            }

            // The header figure is repainted on every pass, for the board too.
            PaintFigure(skills);

            // The board's rows carry their own xp, so the skill rows and the unlock marks are not
            // the board's to paint.
            if (_board) return;

            // Example: gaining xp on ALL SKILLS changes only the signature, so the existing skill
            // rows and the recent strip are repainted in place.
            if (_tab == AllSkills)
            {
                PaintSkillRows(skills);
                PaintRecent(client, skills);
            }
            else
            {
                PaintUnlockRows(skills);
            }
        }

        /// <summary>
        /// Folds every skill's xp into one int in Skill.All order, so that any xp change shows up
        /// as a different value. For example, xp of 10 and then 5 gives (17*31+10)*31+5 = 16652.
        /// Overflow wraps in C#'s default unchecked context.
        /// </summary>
        private static int XpSignature(SkillSet skills)
        {
            int sum = 17;
            for (int i = 0; i < Skill.All.Length; i++)
            {
                sum = sum * 31 + skills.GetXp(Skill.All[i]);
            }
            return sum;
        }

        private void PaintTabs()
        {
            // Marks exactly the button whose skill equals _tab as selected.
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                Tab tab = _tabButtons[i];
                bool selected = tab.Skill == _tab;
                tab.Button.EnableInClassList("compendium__tab--selected", selected);
            }
        }

        private void PaintLayout()
        {
            // The layout follows two switches, overall versus one skill and board versus not.
            // Sections are shown or hidden rather than rebuilt.
            bool overall = _tab == AllSkills;
            bool board = _board;

            // The recently-reached strip belongs to the overall view outside the board.
            Display(_recentBox, overall && !board);
            // The overall board gets no heading and has it hidden. A skill board reads, for
            // example, "Mining hiscores".
            string heading = board
                ? (overall ? string.Empty : Skill.DisplayName(_tab) + " hiscores")
                : (overall ? "Skills" : "Unlocks");
            SetText(_listHeading, heading, ref _paintedListHeading);
            // When the skill has a collection, the view switch takes the heading's place.
            bool hasCollectionViews = !overall && !board && _collection.HasCollection(_tab);
            bool isCollection = hasCollectionViews && _collectionView;
            Display(_listHeading, !(board && overall) && !hasCollectionViews);
            Display(_views, hasCollectionViews);
            _viewUnlocks?.EnableInClassList("compendium__sort--selected", !isCollection);
            _viewCollection?.EnableInClassList("compendium__sort--selected", isCollection);
            Display(_collectionCount, isCollection);
            if (isCollection)
            {
                // The count reads "done" only when total is above zero and everything is
                // collected, so a collection with zero total never counts as finished.
                _collection.Tally(_tab, out int collected, out int total);
                SetText(_collectionCount, CollectionText.Summary(collected, total), ref _paintedCollectionCount);
                _collectionCount?.EnableInClassList("compendium__count--done", total > 0 && collected >= total);
            }
            // Level and xp sorting exists only for the overall board; a skill board has a single
            // category.
            Display(_sorts, board && overall);
            Display(_count, board);
            Display(_refresh, board);
            _sortLevel?.EnableInClassList("compendium__sort--selected", !_boardByXp);
            _sortXp?.EnableInClassList("compendium__sort--selected", _boardByXp);
            _leaderboards?.EnableInClassList("compendium__leaderboards--selected", board);

            // Leaving the board clears its rank and count texts and hides the columns. On the
            // board, BuildBoardRows sets them instead.
            if (!board)
            {
                Display(_columns, false);
                SetText(_rank, string.Empty, ref _paintedRank);
                SetText(_count, string.Empty, ref _paintedCount);
            }
        }

        private void RebuildList(WorldClient client)
        {
            // The tooltip may point at a card that is about to be removed.
            _tooltip.Hide();
            // The list and the row caches are cleared together, so the paint methods never reach
            // detached rows.
            _list.Clear();
            _skillRows.Clear();
            _unlockRows.Clear();

            if (_board)
            {
                BuildBoardRows(client);
                return;
            }

            if (ShowsCollection())
            {
                BuildCollection(client);
                return;
            }

            if (_tab == AllSkills)
            {
                BuildSkillRows();
                if (_listEmpty != null)
                {
                    // The skill list always has one row per skill, so its empty message is hidden.
                    _listEmpty.style.display = DisplayStyle.None;
                }
            }
            else
            {
                BuildUnlockRows(client);
            }
        }

        private void PaintFigure(SkillSet skills)
        {
            bool overall = _tab == AllSkills;
            // For example, a picked skill shows "Mining level" with that skill's level, while ALL
            // SKILLS shows "Total level" with the sum.
            string caption = overall ? "Total level" : Skill.DisplayName(_tab) + " level";
            string figure = overall ? skills.TotalLevel.ToString() : skills.LevelOf(_tab).ToString();
            SetText(_caption, caption, ref _paintedCaption);
            SetText(_figure, figure, ref _paintedFigure);

            long current = overall ? skills.TotalXp : skills.GetXp(_tab);
            SetText(_totalXp, Figure(current), ref _paintedTotalXp);

            if (_nextRow != null)
            {
                // Hidden keeps the row's space in the layout, so the header does not shift when
                // switching between ALL SKILLS and a skill.
                _nextRow.style.visibility = overall ? Visibility.Hidden : Visibility.Visible;
            }
            if (overall) return;

            // Recomputed from xp through XpCurve rather than taken from the skill set, so the
            // next-level figure matches the curve.
            int level = XpCurve.LevelForXp(current);
            bool maxed = level >= XpCurve.MaxLevel;
            SetText(_nextCaption, maxed ? "Maximum level" : $"XP to level {level + 1}", ref _paintedNextCaption);
            // For example, if the next level starts at 1,000 xp and the skill has 750, this shows
            // "250". At the maximum level it shows nothing.
            SetText(_next, maxed ? string.Empty : Figure(XpCurve.XpForLevel(level + 1) - current), ref _paintedNext);
        }

        private void PaintSkillRows(SkillSet skills)
        {
            for (int i = 0; i < _skillRows.Count; i++)
            {
                SkillRow row = _skillRows[i];
                int xp = skills.GetXp(row.Skill);
                int level = XpCurve.LevelForXp(xp);

                row.Level.text = level.ToString();

                long span = XpCurve.XpToNextLevel(xp);
                // The fraction of the current level done. For example, 40 xp into a span of 160
                // gives 0.25, a 25% bar. A span of zero draws a full bar.
                float fraction = span > 0 ? (float)XpCurve.XpIntoLevel(xp) / span : 1f;
                row.Fill.style.width = Length.Percent(fraction * 100f);

                // For example, level 11 with 300 xp to go reads "300 xp to 12"; at the maximum
                // level the text is empty.
                row.ToNext.text = level >= XpCurve.MaxLevel
                    ? string.Empty
                    : $"{Figure(XpCurve.XpForLevel(level + 1) - xp)} xp to {level + 1}";

                // The fill takes the skill's own colour, and the well shows the skill's icon.
                row.Fill.style.backgroundColor = new StyleColor(SkillIcons.ChipColour(row.Skill));
                SkillIcons.Apply(row.Skill, row.Well, row.Icon, row.Initial);
            }
        }

        private void BuildUnlockRows(WorldClient client)
        {
            // Rows follow the order that client.Unlocks.For returns for the picked skill.
            IReadOnlyList<SkillUnlocks.Unlock> unlocks = client.Unlocks.For(_tab);
            for (int i = 0; i < unlocks.Count; i++)
            {
                SkillUnlocks.Unlock unlock = unlocks[i];

                // Flat rows: the level the unlock needs, then its name.
                VisualElement row = new VisualElement();
                row.AddToClassList("compendium__unlock");

                Label at = UiShell.NewLabel("compendium__unlock-level");
                at.text = unlock.Level.ToString();
                Label name = UiShell.NewLabel("compendium__unlock-name");
                name.text = unlock.Name;

                row.Add(at);
                row.Add(name);
                _list.Add(row);

                // The requirement is kept so that PaintUnlockRows can re-mark locks as levels
                // rise, without rebuilding.
                _unlockRows.Add(new UnlockRow
                {
                    Requires = new SkillRequirement(unlock.Skill, unlock.Level),
                    Root = row
                });
            }

            if (_listEmpty != null)
            {
                // The text is set even when the list has rows; only its display decides whether it
                // is seen.
                _listEmpty.text = $"Nothing in the world asks for {Skill.DisplayName(_tab)} yet.";
                _listEmpty.style.display = unlocks.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void PaintUnlockRows(SkillSet skills)
        {
            for (int i = 0; i < _unlockRows.Count; i++)
            {
                UnlockRow row = _unlockRows[i];
                // Runs on every paint pass, so reaching a level removes the locked mark at once.
                row.Root.EnableInClassList("compendium__unlock--locked", !row.Requires.IsMet(skills));
            }
        }

        /// <summary>
        /// The current skill's sections in their own order, each as a heading with a found count
        /// and a grid of cards. Sections with nothing in them are left out.
        /// </summary>
        private void BuildCollection(WorldClient client)
        {
            bool any = false;
            for (int s = 0; s < CollectionSections.All.Length; s++)
            {
                CollectionSection section = CollectionSections.All[s];
                // Sections appear in CollectionSections.All order, filtered to the picked skill.
                if (CollectionSections.SkillOf(section) != _tab) continue;

                _collection.SlotsOf(section, _sectionScratch);
                // An empty section gets neither a heading nor a grid.
                if (_sectionScratch.Count == 0) continue;

                VisualElement heading = new VisualElement();
                heading.AddToClassList("compendium__section");
                Label name = UiShell.NewLabel("compendium__section-name");
                name.text = CollectionSections.DisplayName(section);
                Label count = UiShell.NewLabel("compendium__section-count");
                // Found counts slots with at least one item. For example, 3 of 8 slots found gives
                // the fraction for 3 and 8.
                int found = 0;
                for (int i = 0; i < _sectionScratch.Count; i++)
                {
                    if (_sectionScratch[i].Count > 0) found++;
                }
                count.text = CollectionText.Fraction(found, _sectionScratch.Count);
                heading.Add(name);
                heading.Add(count);
                _list.Add(heading);

                VisualElement grid = new VisualElement();
                grid.AddToClassList("compendium__grid");
                for (int i = 0; i < _sectionScratch.Count; i++)
                {
                    grid.Add(BuildCard(client, _sectionScratch[i]));
                }
                _list.Add(grid);
                // Set only when a section was actually added, so the empty message shows when no
                // section had slots.
                any = true;
            }

            if (_listEmpty != null)
            {
                _listEmpty.text = $"There is nothing to collect in {Skill.DisplayName(_tab)} yet.";
                _listEmpty.style.display = any ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        // A card shows the item's icon, its name and its stats; hovering shows a tooltip.
        private VisualElement BuildCard(WorldClient client, CollectionEntry entry)
        {
            // If the item is unknown, item stays null and the name falls back, for example "Item
            // 42?".
            client.Items.TryGet(entry.ItemId, out ItemDef item);
            string displayName = item != null ? item.DisplayName : $"Item {entry.ItemId}?";
            bool got = entry.Count > 0;
            // Called even with a null item; a null sprite leaves the card's icon background unset.
            Sprite icon = ItemIcons.Of(item);

            VisualElement slot = new VisualElement { pickingMode = PickingMode.Ignore };
            slot.AddToClassList("compendium__slot");

            VisualElement card = new VisualElement { name = $"compendium-card-{entry.ItemId}" };
            card.AddToClassList("compendium__card");
            card.EnableInClassList("compendium__card--missing", !got);
            // The new mark is read at build time. ClearNew affects the cards only on their next
            // rebuild, which the book's version may trigger.
            card.EnableInClassList("compendium__card--new", _collection.IsNew(entry.ItemId));

            VisualElement art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("compendium__card-well");
            VisualElement artIcon = new VisualElement { pickingMode = PickingMode.Ignore };
            artIcon.AddToClassList("compendium__card-icon");
            if (icon != null) artIcon.style.backgroundImage = new StyleBackground(icon);
            art.Add(artIcon);

            Label cardName = UiShell.NewLabel("compendium__card-name");
            cardName.pickingMode = PickingMode.Ignore;
            cardName.text = displayName;

            VisualElement stats = new VisualElement { pickingMode = PickingMode.Ignore };
            stats.AddToClassList("compendium__card-stats");

            // Every stat the card answers for, each on its own row.
            StatLine[] lines = CollectionText.CardRows(in entry);
            // Structured stat rows are used when there are any; otherwise the card falls back to
            // one summary line.
            if (lines.Length > 0)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
                    row.AddToClassList("compendium__card-row");

                    Label statName = UiShell.NewLabel("compendium__card-row-name");
                    statName.pickingMode = PickingMode.Ignore;
                    statName.text = lines[i].Name;
                    Label statValue = UiShell.NewLabel("compendium__card-row-value");
                    statValue.pickingMode = PickingMode.Ignore;
                    statValue.text = lines[i].Value;

                    row.Add(statName);
                    row.Add(statValue);
                    stats.Add(row);
                }
            }
            else
            {
                Label line = UiShell.NewLabel("compendium__card-line");
                line.pickingMode = PickingMode.Ignore;
                line.text = CollectionText.CardLine(in entry);
                stats.Add(line);
            }

            card.Add(art);
            card.Add(cardName);
            card.Add(stats);
            // A badge is added next to the class mark for the same new state.
            if (_collection.IsNew(entry.ItemId))
            {
                Label fresh = UiShell.NewLabel("compendium__card-new");
                fresh.pickingMode = PickingMode.Ignore;
                fresh.text = "NEW";
                card.Add(fresh);
            }
            slot.Add(card);

            // Tooltip content is worked out once when the card is built, including the place and
            // the first shop that sells the item.
            StatLine[] tip = CollectionText.TipLines(in entry, PlaceName(client, entry.PlaceDefId), SoldBy(client, entry.ItemId));
            // An item not yet collected shows neither icon nor inspect text in its tooltip.
            Sprite tipIcon = got ? icon : null;
            string tipText = got && item != null ? item.InspectText : null;
            // Enter shows and leave hides; RebuildList and Update also hide the tooltip when cards
            // go away or the window hides.
            card.RegisterCallback<PointerEnterEvent>(_ => _tooltip.Show(displayName, tipIcon, tip, tipText, card));
            card.RegisterCallback<PointerLeaveEvent>(_ => _tooltip.Hide());

            return slot;
        }

        private static string PlaceName(WorldClient client, int placeDefId)
        {
            // An id of 0 means no place, and an unknown id also yields an empty string.
            return placeDefId != 0 && client.Defs.TryGet(placeDefId, out InteractableDef place)
                ? place.DisplayName
                : string.Empty;
        }

        private static string SoldBy(WorldClient client, int itemId)
        {
            ShopDefSet shops = client.Shops;
            // A null shop set ends the loop at once. The first shop in order that stocks the item
            // gives the name.
            for (int i = 0; shops != null && i < shops.Count; i++)
            {
                ShopDef shop = shops.At(i);
                if (shop.Stocks(itemId)) return shop.DisplayName;
            }
            return string.Empty;
        }

        /// <summary>
        /// Rows for one board, each shown exactly as it came in the response.
        /// </summary>
        private void BuildBoardRows(WorldClient client)
        {
            // Only one message is chosen, in this order: no client, failed fetch, no board yet,
            // empty board. Rows are built only when none applies.
            string category = BoardCategory();
            LeaderboardClient boards = Boards;
            LeaderboardClient.Status status = boards != null ? boards.StateOf(category) : LeaderboardClient.Status.Missing;
            LeaderboardClient.Board board = boards?.BoardOf(category);

            string message = null;
            if (boards == null)
            {
                message = "There is no account server behind this world to ask.";
            }
            else if (status == LeaderboardClient.Status.Failed)
            {
                // The failure text comes from the client, followed by a hint to use the refresh
                // button.
                message = boards.ErrorOf(category) + " REFRESH to try again.";
            }
            else if (board == null)
            {
                message = "Fetching the hiscores…";
            }
            else if (board.Entries.Count == 0)
            {
                message = "No characters have been ranked yet.";
            }

            string countText = string.Empty;
            string rankText = string.Empty;
            if (message == null)
            {
                // Skill boards label the columns as a skill's level and xp; overall boards use
                // totals and add the maxed column.
                if (_columnLevel != null) _columnLevel.text = board.IsSkill ? "LEVEL" : "TOTAL LEVEL";
                if (_columnXp != null) _columnXp.text = board.IsSkill ? "XP" : "TOTAL XP";
                Display(_columnMaxed, !board.IsSkill);

                LeaderboardClient.Entry own = null;
                for (int i = 0; i < board.Entries.Count; i++)
                {
                    LeaderboardClient.Entry entry = board.Entries[i];
                    // Your own row is found by character id, not by name.
                    bool you = entry.characterId == client.CharacterId;
                    if (you) own = entry;
                    _list.Add(BuildBoardRow(entry, you, board.IsSkill));
                }

                // The total may exceed the rows returned. For example, 100 rows of 2,345 ranked,
                // without you among them, reads "Outside the top 100".
                countText = $"{Figure(board.TotalEntries)} ranked";
                if (own != null)
                {
                    rankText = $"Rank {Figure(own.rank)} of {Figure(board.TotalEntries)}";
                }
                else if (board.Entries.Count < board.TotalEntries)
                {
                    rankText = $"Outside the top {Figure(board.Entries.Count)}";
                }
                else
                {
                    rankText = "Not ranked yet";
                }
            }

            Display(_columns, message == null);
            if (_listEmpty != null)
            {
                _listEmpty.text = message ?? string.Empty;
                _listEmpty.style.display = message != null ? DisplayStyle.Flex : DisplayStyle.None;
            }
            SetText(_count, countText, ref _paintedCount);
            SetText(_rank, rankText, ref _paintedRank);
            // The refresh button is disabled while a fetch runs. This is set only when the rows
            // are rebuilt, which board version changes trigger.
            _refresh?.SetEnabled(status != LeaderboardClient.Status.Fetching);
        }

        private static VisualElement BuildBoardRow(LeaderboardClient.Entry entry, bool you, bool isSkill)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("compendium__entry");
            // The "you" class and label mark only the current character's row.
            row.EnableInClassList("compendium__entry--you", you);

            // Each field is its own label, so the cells stay apart.
            Label rank = UiShell.NewLabel("compendium__entry-rank");
            rank.text = Figure(entry.rank);
            Label name = UiShell.NewLabel("compendium__entry-name");
            name.text = entry.characterName ?? string.Empty;
            Label youLabel = UiShell.NewLabel("compendium__entry-you");
            // Other rows get an empty label, so the cells stay lined up with the columns.
            youLabel.text = you ? "you" : string.Empty;
            Label level = UiShell.NewLabel("compendium__entry-level");
            level.text = Figure(entry.level);
            Label xp = UiShell.NewLabel("compendium__entry-xp");
            xp.text = Figure(entry.xp);

            row.Add(rank);
            row.Add(name);
            row.Add(youLabel);
            row.Add(level);
            row.Add(xp);

            if (!isSkill)
            {
                Label maxed = UiShell.NewLabel("compendium__entry-maxed");
                // For example, 3 maxed skills out of a Skill.All of 20 reads "3 / 20".
                maxed.text = Figure(entry.maxedSkills) + " / " + Figure(Skill.All.Length);
                row.Add(maxed);
            }

            return row;
        }

        private static string Figure(long value)
        {
            // Invariant "N0" groups thousands with commas and drops decimals, so 1234567 becomes
            // "1,234,567" whatever the machine's culture.
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private void PaintRecent(WorldClient client, SkillSet skills)
        {
            if (_recent == null) return;
            // The strip is cleared and refilled on every paint pass of the overall view.
            _recent.Clear();

            IReadOnlyList<SkillUnlocks.Unlock> reached = client.Unlocks.Reached(skills, MaxRecent);
            for (int i = 0; i < reached.Count; i++)
            {
                SkillUnlocks.Unlock unlock = reached[i];
                VisualElement row = new VisualElement();
                row.AddToClassList("compendium__recent");

                Label name = UiShell.NewLabel("compendium__recent-name");
                name.text = unlock.Name;
                Label at = UiShell.NewLabel("compendium__recent-at");
                at.text = $"{Skill.DisplayName(unlock.Skill)} {unlock.Level}";

                row.Add(name);
                row.Add(at);
                _recent.Add(row);
            }

            if (_recentEmpty != null)
            {
                // The empty message shows only when nothing has been reached yet.
                _recentEmpty.style.display = reached.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void Show(bool visible)
        {
            // Does nothing before the window is attached.
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void Display(VisualElement element, bool shown)
        {
            // Tolerates parts missing from the UXML.
            if (element != null) element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // An unchanged value is left alone, so a frame where nothing moved touches no label.
        private static void SetText(Label label, string value, ref string last)
        {
            // Compares with the last value written, not the label's text. EnsureWindow resets the
            // remembered values to null, which forces a write after attaching.
            if (label == null || value == last) return;
            label.text = value;
            last = value;
        }

        /// <summary>
        /// Ties each tab button to the skill it selects, for PaintTabs.
        /// </summary>
        private struct Tab
        {
            public SkillId Skill;
            public Button Button;
        }

        /// <summary>
        /// References into one skill row of the ALL SKILLS list, valid until the next RebuildList.
        /// </summary>
        private struct SkillRow
        {
            public SkillId Skill;
            public VisualElement Root;
            public VisualElement Well;
            public VisualElement Icon;
            public Label Initial;
            public Label Level;
            public Label ToNext;
            public VisualElement Fill;
        }

        /// <summary>
        /// One unlock row and the requirement that decides its locked mark.
        /// </summary>
        private struct UnlockRow
        {
            public SkillRequirement Requires;
            public VisualElement Root;
        }
    }
}
