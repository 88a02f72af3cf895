/*
 * Drives the pause menu opened from GameHud. Each frame, Update attaches the UXML window through
 * UiShell if needed, shows it only while the hud reports the menu open, and repaints the title,
 * tick diagnostics and world switcher. Button clicks go back to GameHud, SettingsPanel and
 * FeedbackPanel, each looked up on the same GameObject at click time. While the game has focus,
 * the switcher asks WorldDirectory for a fresh list every ten seconds and pings each world through
 * a WorldProbe that lives only while the switcher is open. Rows are rebuilt only when a structural
 * hash of the list changes, and every painted value is cached so unchanged text and styles are not
 * reassigned each frame.
 */
using System;
using System.Collections.Generic;

using GameCore;

using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>The opt-in menu behind <see cref="GameHud"/>'s gear icon.</summary>
    /// <remarks>
    /// Close, SwitchTo, LogOut and Quit go through <see cref="GameHud"/>; Settings and
    /// Report an issue open <see cref="SettingsPanel"/> and <see cref="FeedbackPanel"/>.
    /// </remarks>
    [RequireComponent(typeof(SimRunner))]
    public class PausePanel : MonoBehaviour
    {
        /// <summary>
        /// Resource path and element name handed to UiShell.AttachWindow when the window is built
        /// or rebuilt.
        /// </summary>
        const string WindowResource = "UI/PauseWindow";
        const string WindowName = "pause-window";

        /// <summary>A world whose round trip is at least this many milliseconds is marked slow.</summary>
        public const int SlowPingMs = 150;

        /// <summary>How often we ask the Account Service for a fresh world list while the menu is up.</summary>
        const float DirectoryRefreshSeconds = 10f;

        /// <summary>
        /// Guaranteed by RequireComponent and cached in Awake; it supplies the session, active
        /// client, world list and Account Service URL used below.
        /// </summary>
        SimRunner _runner;

        VisualElement _layer;
        VisualElement _window;

        Label _title;
        Label _diagnostics;
        Button _switch;
        Button _logout;

        VisualElement _worlds;
        VisualElement _worldRows;
        Label _worldsStatus;

        /// <summary>Which rows the VisualElements below are currently showing, in order.</summary>
        readonly List<WorldRow> _rows = new List<WorldRow>();

        /// <summary>The directory generation the displayed rows were last painted for.</summary>
        int _paintedDirectoryGeneration = -1;

        /// <summary>Whether the world switcher is expanded.</summary>
        bool _showWorldList;

        /// <summary>Whether the switcher is displayed, to set only on change.</summary>
        bool _worldsDisplayed;

        /// <summary>The directory generation this switcher opened on; until the directory moves past it, the switcher says "Looking for worlds…".</summary>
        int _openedAtGeneration;

        /// <summary>
        /// Unscaled time, in seconds, at which the next directory fetch is due; zero means fetch on
        /// the next switcher refresh.
        /// </summary>
        float _nextDirectoryRefresh;

        /// <summary>
        /// Focus state seen on the previous switcher refresh, so regaining focus can be detected
        /// and answered with an immediate fetch.
        /// </summary>
        bool _worldListFocused;
        /// <summary>
        /// Created on the first focused refresh after the switcher opens and disposed when it
        /// closes, so worlds are only pinged while the list is up.
        /// </summary>
        WorldProbe _probe;

        /// <summary>
        /// Last visibility passed to Show, used to bring the layer to the front only on the
        /// hidden-to-visible transition.
        /// </summary>
        bool _shown;
        string _paintedTitle;
        string _paintedDiagnostics;
        string _paintedWorldsStatus;
        /// <summary>
        /// Signature of the rows last built; _hasBuiltWorlds stands beside it because any int,
        /// including zero, can be a real signature.
        /// </summary>
        int _builtWorlds;
        bool _hasBuiltWorlds;

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        void OnDisable()
        {
            // The switcher is collapsed first so its probe is disposed before the window hides,
            // and the menu reopens with the list closed.
            SetWorldList(false);
            Show(false);
        }

        void Update()
        {
            // Looked up every frame rather than cached; with no GameHud the menu counts as closed.
            GameHud hud = GetComponent<GameHud>();

            // Nothing is shown until UiShell exists and the window attaches; this is retried every
            // frame until it succeeds.
            if (!EnsureWindow()) return;

            bool showing = hud != null && hud.IsMenuOpen;
            Show(showing);
            if (!showing)
            {
                // Closing the menu also collapses the switcher, so it never reopens expanded and
                // its probe stops pinging.
                SetWorldList(false);
                return;
            }

            Refresh();
        }

        bool EnsureWindow()
        {
            // A window that has been detached from its panel is rebuilt, with every cached element
            // and click handler created again below.
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // The parent layer, not the window, is what gets removed when required buttons are
            // missing and brought to front when shown.
            _layer = _window.parent;

            _title = Require<Label>("pause-title");
            _diagnostics = Require<Label>("pause-diagnostics");

            _worlds = Require<VisualElement>("pause-worlds");
            _worldRows = Require<VisualElement>("pause-world-rows");
            _worldsStatus = Require<Label>("pause-worlds-status");

            Button resume = Require<Button>("pause-resume");
            Button settings = Require<Button>("pause-settings");
            Button feedback = Require<Button>("pause-feedback");
            _switch = Require<Button>("pause-switch");
            Button logout = Require<Button>("pause-logout");
            Button quit = Require<Button>("pause-quit");

            // Without these two there is no way out of the menu. Safer to lose the
            // window than to strand the player on it.
            if (resume == null || logout == null)
            {
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            _logout = logout;

            // Each handler resolves GameHud at click time, so it works even if the component is
            // added after the window is built.
            resume.clicked += () => GetComponent<GameHud>()?.CloseMenu();
            logout.clicked += () => GetComponent<GameHud>()?.LogOut();
            if (quit != null) quit.clicked += () => GetComponent<GameHud>()?.Quit();

            // An in-process world has no other world to switch to and no account to
            // log out of, so both are greyed out rather than mysteriously empty.
            if (!_runner.IsRemote)
            {
                _switch?.SetEnabled(false);
                _logout.SetEnabled(false);
            }

            // Reporting an issue needs a remote server that uses accounts.
            if (feedback != null && (!_runner.IsRemote || !_runner.UsesAccounts))
            {
                feedback.SetEnabled(false);
            }

            if (_switch != null)
            {
                _switch.clicked += () => SetWorldList(!_showWorldList);
            }

            // Settings and the world switcher are never up together.
            if (settings != null)
            {
                // Both handlers run in subscription order, so the second sees the settings pane
                // after it has toggled and collapses the switcher only when settings just opened.
                settings.clicked += () => GetComponent<SettingsPanel>()?.Toggle();
                settings.clicked += () =>
                {
                    SettingsPanel panel = GetComponent<SettingsPanel>();
                    if (panel != null && panel.IsOpen) SetWorldList(false);
                };
            }

            if (feedback != null)
            {
                feedback.clicked += () => GetComponent<FeedbackPanel>()?.Toggle();
            }

            // Rich text is turned off on every text element, so markup inside player or world
            // names is shown as written rather than parsed.
            foreach (TextElement text in _layer.Query<TextElement>().ToList())
            {
                text.enableRichText = false;
            }

            // The freshly built elements show none of the cached text or rows, so the caches are
            // cleared to force every value and every row to be painted again.
            _paintedTitle = _paintedDiagnostics = _paintedWorldsStatus = null;
            _hasBuiltWorlds = false;
            _rows.Clear();
            _worldsDisplayed = false;
            Show(false);
            return true;
        }

        T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged and returned as null; each caller above null-checks what
            // it uses.
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError(
                    $"PauseWindow.uxml has no {typeof(T).Name} named '{name}'. PausePanel looks it up by " +
                    "that name, so the menu will open with that part of it dead. Put the name back, or " +
                    "ask for the panel to be pointed at the new one.", this);
            }
            return element;
        }

        // ------------------------------------------------------------- refresh

        void Refresh()
        {
            // With no session the title falls back to a fixed label and the diagnostics come from
            // the runner's active client.
            WorldSession session = _runner.Session;
            WorldClient client = session != null ? session.Client : _runner.ActiveClient;

            SetText(_title, session != null ? $"{session.PlayerName} — {session.CurrentWorld}" : "In-Process Host",
                ref _paintedTitle);
            SetText(_diagnostics, client != null ? $"tick {client.LatestServerTick}   corrections {client.CorrectionCount}" : string.Empty,
                ref _paintedDiagnostics);

            _switch?.EnableInClassList("pause__button--open", _showWorldList);

            RefreshWorlds(session);
        }

        void SetWorldList(bool show)
        {
            // A repeated call with the same state does nothing, so the opening generation is not
            // re-captured and the probe is not disposed twice.
            if (show == _showWorldList) return;
            _showWorldList = show;
            // Clearing the focus flag makes the first refresh after a change count as gaining
            // focus.
            _worldListFocused = false;

            if (show)
            {
                WorldDirectory directory = GetComponent<WorldDirectory>();
                // Until the directory's Generation moves past this value the switcher shows no
                // worlds, so a list fetched before opening is not shown as current; without a
                // WorldDirectory this is 0 and RefreshWorlds treats the list as fresh.
                _openedAtGeneration = directory != null ? directory.Generation : 0;
                // Zero makes the first refresh after opening fetch at once.
                _nextDirectoryRefresh = 0f;

                // Two panes must not be up together.
                SettingsPanel settings = GetComponent<SettingsPanel>();
                if (settings != null && settings.IsOpen) settings.Toggle();
                return;
            }

            _probe?.Dispose();
            _probe = null;
        }

        void RefreshWorlds(WorldSession session)
        {
            if (_worlds == null) return;

            // The list needs a session because rows compare each world against its current world;
            // the display style is written only when this changes.
            bool displayed = _showWorldList && session != null;
            if (displayed != _worldsDisplayed)
            {
                _worlds.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
                _worldsDisplayed = displayed;
            }
            if (!displayed) return;

            WorldDirectory directory = GetComponent<WorldDirectory>();

            // Coming back into focus asks for a fresh list at once.
            bool focused = Application.isFocused;
            // Example: focus is lost at 30 s with a fetch due at 35 s and regained at 60 s; this
            // reset fetches at 60 s instead of waiting another interval.
            if (focused && !_worldListFocused) _nextDirectoryRefresh = 0f;
            _worldListFocused = focused;

            // Only while focused: a backgrounded game does no fetching.
            if (focused && directory != null && Time.unscaledTime >= _nextDirectoryRefresh)
            {
                directory.Refresh(_runner.AccountServiceUrl);
                // Measured in unscaled time, so a zero time scale does not stop the refresh timer.
                _nextDirectoryRefresh = Time.unscaledTime + DirectoryRefreshSeconds;
            }

            bool fresh = directory == null || directory.Generation != _openedAtGeneration;
            // A directory not yet past the opening generation yields an empty list, so no rows are
            // built and the probe has nothing to ping.
            IReadOnlyList<WorldInfo> worlds = fresh ? _runner.Worlds : Array.Empty<WorldInfo>();

            // Probing starts with the first look at the list, and only while the game
            // has focus.
            if (focused && _probe == null) _probe = new WorldProbe();
            // The focus flag is passed through, and a probe created earlier keeps being polled
            // after focus is lost.
            _probe?.Poll(worlds, focused);

            // Rows are rebuilt only when the structure changes; population and ping are repainted
            // in place on the existing rows.
            int signature = Signature(session, worlds, fresh);
            bool built = false;
            if (!_hasBuiltWorlds || signature != _builtWorlds)
            {
                _builtWorlds = signature;
                _hasBuiltWorlds = true;
                BuildRows(session, worlds);
                built = true;
            }

            int directoryGeneration = directory != null ? directory.Generation : 0;
            if (built || directoryGeneration != _paintedDirectoryGeneration)
            {
                // After a build _rows holds one row per world in the same order, so index i
                // matches worlds[i]; a new directory generation with unchanged structure only
                // swaps in the newer WorldInfo and repaints population.
                for (int i = 0; i < _rows.Count; i++)
                {
                    _rows[i].World = worlds[i];
                    PaintPopulation(_rows[i]);
                }
                _paintedDirectoryGeneration = directoryGeneration;
            }

            foreach (WorldRow row in _rows)
            {
                // Each row compares the reading against its cached one inside PaintReading, so
                // calling this every frame only writes labels whose reading changed.
                PaintReading(row, _probe != null ? _probe.ReadingFor(row.World) : default);
            }

            string status;
            // Checks run in priority order: a directory not yet past the opening generation, then
            // a failed fetch's error, then an empty list; an empty status hides the label.
            if (!fresh)
            {
                status = "Looking for worlds…";
            }
            else if (directory != null && directory.State == WorldDirectory.Status.Failed)
            {
                status = directory.Error;
            }
            else if (worlds.Count == 0)
            {
                status = "No worlds are up right now.";
            }
            else
            {
                status = string.Empty;
            }

            if (_worldsStatus != null && status != _paintedWorldsStatus)
            {
                _worldsStatus.text = status;
                _worldsStatus.style.display = status.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                _paintedWorldsStatus = status;
            }
        }

        void BuildRows(WorldSession session, IReadOnlyList<WorldInfo> worlds)
        {
            // _rows is cleared even when the container is missing, so later loops find no rows
            // rather than stale ones.
            _rows.Clear();
            if (_worldRows == null) return;
            _worldRows.Clear();

            foreach (WorldInfo world in worlds)
            {
                // target is captured by the click closure and passed by in to SwitchTo.
                WorldInfo target = world;
                // The world the player is in is labelled "(here)" and its row is disabled with no
                // click handler; every other row switches through GameHud.SwitchTo.
                bool current = world.Id == session.CurrentWorld.Id;

                VisualElement row = new VisualElement();
                row.AddToClassList("pause__world");

                Label name = UiShell.NewLabel("pause__world-name");
                name.text = current ? $"{world} (here)" : world.ToString();
                // The labels ignore picking so a click on their text falls through to the row's
                // Clickable.
                name.pickingMode = PickingMode.Ignore;

                Label players = UiShell.NewLabel("pause__world-players");
                players.pickingMode = PickingMode.Ignore;

                Label ping = UiShell.NewLabel("pause__world-ping");
                ping.pickingMode = PickingMode.Ignore;

                row.Add(name);
                row.Add(players);
                row.Add(ping);

                row.SetEnabled(!current);
                if (!current)
                {
                    row.AddManipulator(new Clickable(() =>
                        GetComponent<GameHud>()?.SwitchTo(in target)));
                }

                _worldRows.Add(row);
                _rows.Add(new WorldRow { World = world, Players = players, Ping = ping });
            }
        }

        static void PaintReading(WorldRow row, WorldProbe.Reading reading)
        {
            // Rows cache their last state and round trip, so an unchanged reading returns here
            // without touching the label.
            if (row.Painted && reading.State == row.State && reading.RoundTripMs == row.RoundTripMs) return;

            row.Painted = true;
            row.State = reading.State;
            row.RoundTripMs = reading.RoundTripMs;

            switch (reading.State)
            {
                case WorldProbe.ReadingState.Answered:
                    row.Ping.text = $"{reading.RoundTripMs} ms";
                    break;

                case WorldProbe.ReadingState.Silent:
                    // Em dash: the world did not answer.
                    row.Ping.text = "—";
                    break;

                default:
                    row.Ping.text = "…";
                    break;
            }

            // Slow only for answered readings at or above SlowPingMs: 150 ms is slow, 149 ms is
            // not, and a silent world never is.
            row.Ping.EnableInClassList("pause__world-ping--slow",
                reading.State == WorldProbe.ReadingState.Answered && reading.RoundTripMs >= SlowPingMs);
        }

        static void PaintPopulation(WorldRow row)
        {
            int? population = row.World.KnownPopulation;
            // PopulationPainted is needed because the initial Population, null, equals an unknown
            // population; once painted, unknown to unknown is skipped too.
            if (row.PopulationPainted && population == row.Population) return;

            row.PopulationPainted = true;
            row.Population = population;
            row.Players.text = population.HasValue ? population.Value.ToString() : "—";
        }

        /// <summary>
        /// Everything structural the switcher's static rows are built from.
        /// </summary>
        int Signature(WorldSession session, IReadOnlyList<WorldInfo> worlds, bool fresh)
        {
            // Arithmetic wraps instead of throwing on overflow. Each field folds in as hash * 31 +
            // value from 17: an open switcher gives 17 * 31 + 1 = 528, and a fresh list gives 528
            // * 31 + 1 = 16369 before the current world and the per-world fields. Population is
            // left out, so a population change repaints labels without rebuilding rows.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (_showWorldList ? 1 : 0);
                hash = hash * 31 + (fresh ? 1 : 0);
                hash = hash * 31 + (session?.CurrentWorld.Id?.GetHashCode() ?? 0);

                for (int i = 0; i < worlds.Count; i++)
                {
                    WorldInfo world = worlds[i];
                    hash = hash * 31 + (world.Id?.GetHashCode() ?? 0);
                    hash = hash * 31 + (world.DisplayName?.GetHashCode() ?? 0);
                    hash = hash * 31 + (world.Address?.GetHashCode() ?? 0);
                    hash = hash * 31 + world.Port;
                }
                return hash;
            }
        }

        // ------------------------------------------------------------- plumbing

        void Show(bool visible)
        {
            // Before the window exists there is nothing to hide, and OnDisable can reach this
            // first.
            if (_window == null) return;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            if (visible && !_shown)
            {
                // Brought to front only when going from hidden to visible, so the layer is
                // reordered once per opening rather than every frame.
                _layer?.BringToFront();
            }
            _shown = visible;
        }

        /// <summary>Assigns <paramref name="element"/>'s text only when it changed.</summary>
        static void SetText(TextElement element, string value, ref string last)
        {
            // A null element is skipped and the cache is left as it was.
            if (element == null || value == last) return;
            element.text = value;
            last = value;
        }

        /// <summary>One row of the switcher: what it is showing, and how far to repaint it.</summary>
        sealed class WorldRow
        {
            public WorldInfo World;
            public Label Players;
            public Label Ping;

            /// <summary>
            /// Painted and PopulationPainted mark that the cached values beside them were actually
            /// drawn; until then any reading or population is painted.
            /// </summary>
            public bool Painted;
            public WorldProbe.ReadingState State;
            public int RoundTripMs;

            public int? Population;
            public bool PopulationPainted;
        }
    }
}
