using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>Brings the game's settings into one window: audio levels, the windowed
    /// switch, the diagnostics row, the chat transparency, where the camera recentres,
    /// and the key bindings, which can be changed by clicking a key and pressing a new one.</summary>
    [RequireComponent(typeof(SimRunner))]
    public class SettingsPanel : MonoBehaviour
    {
        // Its own document, attached to the shared UI shell.

        private const string WindowResource = "UI/SettingsWindow";
        private const string WindowName = "settings-window";

        // A tab named 'settings-tab-<key>' shows the page named 'settings-page-<key>'.
        private const string TabPrefix = "settings-tab-";
        private const string PagePrefix = "settings-page-";
        private const string TabClass = "settings__tab";
        private const string SelectedTabClass = "settings__tab--selected";

        private const string RowClass = "settings__row";
        private const string KeyClass = "settings__key";
        private const string FixedKeyClass = "settings__key--fixed";
        private const string ListeningKeyClass = "settings__key--listening";
        private const string ChoiceClass = "settings__choice";
        private const string SelectedChoiceClass = "settings__choice--selected";

        VisualElement _layer;
        VisualElement _window;
        VisualElement _levels;
        Toggle _windowed;
        Toggle _diagnostics;
        VisualElement _recentre;        // Where the camera recentre choices are built
        readonly List<Button> _recentreButtons = new List<Button>();
        int _selected;                  // The tab on top
        ScrollView _body;
        Label _status;                  // The hint line
        string _statusPainted;          //   painted only when it changes
        VisualElement _keys;            // Where the rows are built
        readonly List<KeyRow> _keyRows = new List<KeyRow>();
        KeyRow _listening;              // Which action is waiting for a key, if one is
        bool _open;
        bool _shown;
        readonly List<Dial> _dials = new List<Dial>();
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        readonly List<Tab> _tabs = new List<Tab>();

        /// <summary>True while a key is being bound.</summary>
        public static bool IsListening { get; private set; }

        /// <summary>Everything a key is allowed to be: the keyboard and the mouse. Built
        /// once, because GetValues allocates.</summary>
        static KeyCode[] BuildCandidates()
        {
            var all = new List<KeyCode>();
            foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
            {
                // None is never a key that could be pressed.
                if (key == KeyCode.None) continue;

                // Joystick buttons are KeyCodes too, at and after 330; they are left out.
                if ((int)key >= 330) continue;

                all.Add(key);
            }
            return all.ToArray();
        }

        /// <summary>
        /// Built once, when the type is first used, and shared by every panel.
        /// </summary>
        static readonly KeyCode[] Candidates = BuildCandidates();

        /// <summary>One of the dials - a volume, or the chat transparency.</summary>
        class Dial
        {
            public Slider Slider;
            public Label Value;
            public System.Func<float> Read;         // Current level, 0 to 1
            public string Painted;
        }

        /// <summary>A tab button and the page it shows.</summary>
        class Tab
        {
            public Button Button;
            public VisualElement Page;
        }

        /// <summary>One row of the binding list. Cap is the button that shows the key
        /// and starts the listening; the text next to it names the action, and the
        /// hint a mouse gets over the row says what it does.</summary>
        class KeyRow
        {
            public Keybinds.Binding Binding;
            public Button Cap;
        }
        public bool IsOpen => _open;

        public void Toggle()
        {
            // This only flips the flag; Update shows or hides the window on the next frame.
            _open = !_open;
        }

        void OnDisable()
        {
            // Hiding on disable means a disabled component does not leave its window on screen.
            Show(false);
        }

        void Update()
        {
            if (!EnsureWindow()) return;

            // Only shown while the game menu is open.
            var hud = GetComponent<GameHud>();
            // Closing the game menu also clears _open, so the window stays closed until it is
            // toggled again, even after the menu reopens.
            if (hud == null || !hud.IsMenuOpen)
            {
                _open = false;
                StopListening();
                Show(false);
                return;
            }

            // Closing this window, whether with Toggle or the close button, cancels any key that
            // was waiting to be bound.
            if (!_open) StopListening();

            Show(_open);

            // The poll runs only after the checks above, so keys are never captured while the
            // window is hidden.
            if (_listening != null) PollCapture();
        }

        /// <summary>One row per command. The actions are read straight off the bindings
        /// object, so a command added later needs nothing here but to be a Binding.
        /// Clicking the key starts the listening for that command.</summary>
        void BuildKeys()
        {
            // The row list is cleared before the container check, so a missing container leaves no
            // rows pointing at old buttons.
            _keyRows.Clear();

            if (_keys == null)
            {
                Debug.LogError("SettingsWindow.uxml has no element named 'settings-keys', " +
                    "which is the one the key rows are built into. Put the name back on " +
                    "the empty container on the controls page.");
                return;
            }

            _keys.Clear();

            foreach (var binding in Keybinds.All)
            {
                var row = new VisualElement();
                row.AddToClassList(RowClass);
                row.tooltip = binding.Hint + " Click the key to change it.";

                var name = UiShell.NewLabel("settings__name");
                name.text = binding.Name;

                var gap = new VisualElement();
                gap.AddToClassList("settings__spacer");

                // Bindable keys are buttons, while fixed keys below are plain labels and so cannot
                // be clicked.
                var cap = new Button();      // Buttons click with a mouse or Enter
                cap.AddToClassList(KeyClass);

                row.Add(name);
                row.Add(gap);
                row.Add(cap);
                _keys.Add(row);

                var keyRow = new KeyRow { Binding = binding, Cap = cap };
                _keyRows.Add(keyRow);

                cap.clicked += () => StartListening(keyRow);
            }

            // Keys that may never be bound: shown, but not clickable.
            foreach (var fixed_key in Keybinds.FixedKeys)
            {
                var row = new VisualElement();
                row.AddToClassList(RowClass);
                row.tooltip = fixed_key.Hint + " Cannot be changed.";

                var name = UiShell.NewLabel("settings__name");
                name.text = fixed_key.Name;

                var gap = new VisualElement();
                gap.AddToClassList("settings__spacer");

                var cap = UiShell.NewLabel(KeyClass);
                cap.AddToClassList(FixedKeyClass);
                cap.text = fixed_key.Label;

                row.Add(name);
                row.Add(gap);
                row.Add(cap);
                _keys.Add(row);
            }

            RefreshKeys();
        }

        void RefreshKeys()
        {
            for (int i = 0; i < _keyRows.Count; i++)
            {
                var row = _keyRows[i];

                // The row being changed shows '…', not the binding it is about to be.
                if (row == _listening) continue;

                string label = Keybinds.Label(Keybinds.KeyFor(row.Binding.Action));
                if (row.Cap.text != label) row.Cap.text = label;
            }
        }

        /// <summary>One button per camera recentre choice, read off the choices themselves,
        /// so another choice needs nothing here. Each names the choice and shows its hint
        /// while a mouse rests on it.</summary>
        void BuildRecentreChoices()
        {
            // The button list is cleared before the container check, so PaintRecentre never
            // indexes buttons that were built earlier.
            _recentreButtons.Clear();

            if (_recentre == null)
            {
                Debug.LogError("SettingsWindow.uxml has no element named 'settings-camera-recentre'. " +
                    "The camera still recentres the way it was last set, but there is now no way to " +
                    "change it. Put the name back on the empty container in the camera row on the " +
                    "controls page.");
                return;
            }

            _recentre.Clear();

            // The row around the buttons; its tooltip is the hint shown once the mouse
            // leaves a button.
            var row = _recentre.parent;

            foreach (var choice in GameCamera.Choices)
            {
                // Captured per button: the callbacks below run long after the loop.
                var chosen = choice;

                var button = new Button { text = chosen.Name };
                button.AddToClassList(ChoiceClass);

                button.clicked += () =>
                {
                    GameCamera.Recentre = chosen.Mode;
                    PaintRecentre();

                    // Say what the camera will do now.
                    Say(chosen.Hint);
                };

                button.RegisterCallback<MouseEnterEvent>(_ => Say(chosen.Hint));
                // Leaving a button brings back the row's hint. If the container has no parent, the
                // hint line is cleared instead.
                button.RegisterCallback<MouseLeaveEvent>(_ => Say(row?.tooltip));

                _recentre.Add(button);
                _recentreButtons.Add(button);
            }

            PaintRecentre();
        }

        void PaintRecentre()
        {
            var current = GameCamera.Recentre;

            for (int i = 0; i < _recentreButtons.Count; i++)
            {
                // This relies on the buttons having been built in the same order as
                // GameCamera.Choices. If the container was missing, the list is empty and nothing
                // is painted.
                _recentreButtons[i].EnableInClassList(
                    SelectedChoiceClass, GameCamera.Choices[i].Mode == current);
            }
        }

        void StartListening(KeyRow row)
        {
            if (_listening == row)
            {
                // Clicking the key that is already listening cancels the change and keeps the
                // current binding.
                StopListening();          // Clicking the key being changed keeps it
                return;
            }

            // Any other row that is listening is cancelled first, so at most one row listens at a
            // time.
            StopListening();
            _listening = row;
            IsListening = true;

            row.Cap.AddToClassList(ListeningKeyClass);
            row.Cap.text = "…";
            Say("Press a key for " + row.Binding.Name +
                ". Esc keeps " + Keybinds.Label(Keybinds.KeyFor(row.Binding.Action)) + ".");
        }

        void StopListening()
        {
            if (_listening == null) return;

            _listening.Cap.RemoveFromClassList(ListeningKeyClass);
            _listening = null;
            IsListening = false;

            // A key can have been taken from another command while this one waited.
            RefreshKeys();
        }

        /// <summary>Waits for a key and, unless it is reserved, gives it to the command
        /// being changed. Escape cancels and keeps the binding.</summary>
        void PollCapture()
        {
            // Escape is a candidate, so it is caught explicitly, and it cancels.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // The row is kept here because StopListening clears _listening before the message
                // is built.
                var changing = _listening;
                StopListening();
                Say(changing.Binding.Name + " stays " +
                    Keybinds.Label(Keybinds.KeyFor(changing.Binding.Action)) + ".");
                return;
            }

            // Returning early here means the full candidate list is only scanned on frames where
            // some key went down.
            if (!Input.anyKeyDown) return;

            // The first pressed key in candidate order wins, and only one key is taken per frame;
            // anything else pressed on the same frame is ignored.
            for (int i = 0; i < Candidates.Length; i++)
            {
                var key = Candidates[i];
                if (!Input.GetKeyDown(key)) continue;

                // A reserved key keeps the row listening, so the player can try again without
                // clicking the key a second time.
                if (Keybinds.IsReserved(key, out string refused))
                {
                    Say(refused + " Press another key, or Esc to keep " +
                        Keybinds.Label(Keybinds.KeyFor(_listening.Binding.Action)) + ".");
                    return;
                }

                // The row is kept here because StopListening clears _listening, and the message
                // below still needs it.
                var changing = _listening;
                // Set returns the action that lost this key, if there was one; that action's new
                // key is read afterwards so the message names what it has now.
                var taken = Keybinds.Set(changing.Binding.Action, key);
                StopListening();

                string said = changing.Binding.Name + " is " + Keybinds.Label(key) + " now.";
                if (taken != null)
                    said += " " + Keybinds.NameOf(taken.Value) + " took " +
                        Keybinds.Label(Keybinds.KeyFor(taken.Value)) + ".";
                Say(said);
                return;
            }
        }

        /// <summary>Builds the window once the UI shell exists, and again whenever the
        /// window has left its panel. Returns whether the window is there.</summary>
        bool EnsureWindow()
        {
            // A window whose panel is null has been taken out of the UI tree, so it is built again
            // rather than reused.
            if (_window != null && _window.panel != null) return true;

            var shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // The layer the shell attached the window to.
            _layer = _window.parent;

            // Only the levels container is required; every other missing element is reported and
            // the window is built without it.
            _levels = _window.Q<VisualElement>("settings-levels");
            _windowed = _window.Q<Toggle>("settings-windowed");
            _diagnostics = _window.Q<Toggle>("settings-diagnostics");
            _body = _window.Q<ScrollView>("settings-body");
            _status = _window.Q<Label>("settings-status");
            _keys = _window.Q<VisualElement>("settings-keys");
            _recentre = _window.Q<VisualElement>("settings-camera-recentre");
            var close = _window.Q<Button>("settings-close");
            var reset = _window.Q<Button>("settings-reset");

            if (_levels == null)
            {
                Debug.LogError("SettingsWindow.uxml has no element named 'settings-levels', which is " +
                    "the one the dials are built into. Put the name back on the empty container on the " +
                    "audio page.");
                // The whole layer is removed and _window is cleared, so the next Update tries the
                // attach again from the start instead of keeping a window with no dials.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            if (_windowed == null)
                Debug.LogError("SettingsWindow.uxml has no Toggle named 'settings-windowed'. " +
                    "The windowed preference is still applied at startup, but there is now no way to " +
                    "change it. Put the name back on the toggle in the display section.");
            else
                _windowed.RegisterValueChangedCallback(evt => GameDisplay.Windowed = evt.newValue);

            if (_diagnostics == null)
                Debug.LogError("SettingsWindow.uxml has no Toggle named 'settings-diagnostics'. " +
                    "The diagnostics row still follows its saved preference, but there is now no way to " +
                    "change it. Put the name back on the toggle on the interface page.");
            else
                _diagnostics.RegisterValueChangedCallback(
                    evt => GameDiagnostics.Visible = evt.newValue);

            if (close != null) close.clicked += () => _open = false;

            if (reset != null)
            {
                reset.clicked += () =>
                {
                    // Back to defaults, then repaint what the window shows.
                    GameAudio.ResetToDefaults();
                    GameDisplay.ResetToDefaults();
                    GameDiagnostics.ResetToDefaults();
                    GameCamera.ResetToDefaults();
                    Keybinds.ResetToDefaults();
                    ChatPanel.ResetTransparency();
                    // Refresh is needed because the resets change values without going through the
                    // window's controls.
                    Refresh();
                };
            }

            BuildDials();
            BindChatDial();
            BuildKeys();
            BuildRecentreChoices();
            // Tabs are bound after the rows are built, because SelectTab cancels listening and
            // clears the hint line.
            BindTabs();
            // Hints are bound last, so the query also finds the rows built in code above.
            BindHints();

            // Text here is never rich.
            foreach (var label in _layer.Query<TextElement>().ToList())
                label.enableRichText = false;

            _drag.Bind(_window, "settings-header");

            // Starting hidden also sets _shown to false, so the first time the window is shown it
            // repaints and comes to the front.
            Show(false);
            return true;
        }

        // Built in code: the master level, then one dial per audio channel.

        void BuildDials()
        {
            _levels.Clear();
            _dials.Clear();

            AddDial("Master", "Everything at once, before the dials under it.",
                () => GameAudio.Master, v => GameAudio.Master = v);

            foreach (var channel in GameAudio.All)
            {
                // Copied per dial so each read and write lambda keeps its own channel.
                var bus = channel;
                AddDial(GameAudio.DisplayName(bus), GameAudio.Describe(bus),
                    () => GameAudio.LevelOf(bus), v => GameAudio.SetLevel(bus, v));
            }

            // Refresh also repaints the keys, the toggles and the recentre choices, not only the
            // dials.
            Refresh();
        }

        void AddDial(string name, string hint, System.Func<float> read,
            System.Action<float> write)
        {
            var row = new VisualElement();
            row.AddToClassList(RowClass);
            row.tooltip = hint;

            var label = UiShell.NewLabel("settings__name");
            label.text = name;

            var slider = new Slider(0f, 1f);
            slider.AddToClassList("settings__slider");

            var value = UiShell.NewLabel("settings__value");

            row.Add(label);
            row.Add(slider);
            row.Add(value);
            _levels.Add(row);

            var dial = new Dial { Slider = slider, Value = value, Read = read };
            _dials.Add(dial);

            // The write happens before Paint, because Paint reads the value back through Read.
            slider.RegisterValueChangedCallback(evt =>
            {
                write(evt.newValue);
                Paint(dial);
            });
        }

        /// <summary>Binds the chat transparency slider that the document holds, as one
        /// more dial, so a reset repaints it with the others.</summary>
        void BindChatDial()
        {
            var slider = _window.Q<Slider>("settings-chat-transparency");
            var value = _window.Q<Label>("settings-chat-transparency-value");

            if (slider == null)
            {
                Debug.LogError("SettingsWindow.uxml has no Slider named 'settings-chat-transparency'. " +
                    "The chat transparency is still applied at startup, but there is now no way to " +
                    "change it. Put the name back on the slider in the chat section.");
                return;
            }

            var dial = new Dial
            {
                Slider = slider,
                Value = value,
                Read = () => ChatPanel.Transparency
            };

            // Added to _dials so that Refresh and a reset also read this dial back in.
            _dials.Add(dial);

            slider.RegisterValueChangedCallback(evt =>
            {
                ChatPanel.Transparency = evt.newValue;
                Paint(dial);
            });
        }

        /// <summary>Collects the tab buttons and the pages behind them, matching by
        /// name rather than by position, so nothing here has to be told which button
        /// goes with which page.</summary>
        void BindTabs()
        {
            _tabs.Clear();

            foreach (var button in _window.Query<Button>(className: TabClass).ToList())
            {
                // A button with no name is read as an empty name, so it gets no page and is left
                // out.
                string name = button.name ?? string.Empty;
                var page = name.StartsWith(TabPrefix, System.StringComparison.Ordinal)
                    ? _window.Q(PagePrefix + name.Substring(TabPrefix.Length))
                    : null;

                // A tab with no page behind it is left out.
                if (page == null)
                {
                    Debug.LogError("SettingsWindow.uxml: the tab '" + name + "' has no page. A tab is " +
                        "named 'settings-tab-<key>' and shows the element named 'settings-page-<key>'; " +
                        "give it one, or take the tab out.");
                    continue;
                }

                // The index is a position in _tabs, not among all the buttons, because tabs with
                // no page are skipped.
                int index = _tabs.Count;
                _tabs.Add(new Tab { Button = button, Page = page });
                button.clicked += () => SelectTab(index);
            }

            if (_tabs.Count == 0)
            {
                Debug.LogError("SettingsWindow.uxml has no Button carrying the class '" + TabClass +
                    "'. With no tabs every page is hidden, so the window is a title strip over nothing.");
                return;
            }

            // The clamp keeps the tab that was on top when the window is rebuilt; if there are now
            // fewer tabs, the last one is shown instead. For example, _selected 4 with 3 tabs
            // gives tab 2.
            SelectTab(Mathf.Clamp(_selected, 0, _tabs.Count - 1));
        }

        void SelectTab(int index)
        {
            _selected = index;
            // Switching pages cancels any binding in progress, since the row that was listening
            // may no longer be visible.
            StopListening();

            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = i == index;
                _tabs[i].Button.EnableInClassList(SelectedTabClass, on);
                _tabs[i].Page.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (_body != null) _body.scrollOffset = Vector2.zero;
            Say(null);
        }

        /// <summary>Shows a row's tooltip on the hint line while a mouse rests on the row,
        /// and lets a click anywhere on a row that holds a toggle switch it.</summary>
        void BindHints()
        {
            var rows = _window.Query<VisualElement>(className: RowClass).ToList();

            foreach (var row in rows)
            {
                var hinted = row;
                hinted.RegisterCallback<MouseEnterEvent>(_ => Say(hinted.tooltip));
                hinted.RegisterCallback<MouseLeaveEvent>(_ => Say(null));

                // A click on the toggle itself is left to the toggle; toggling again
                // here would undo it.
                var box = hinted.Q<Toggle>();
                if (box != null)
                {
                    hinted.RegisterCallback<ClickEvent>(evt =>
                    {
                        // Contains also matches the toggle itself, so any click that lands on the
                        // toggle is left for the toggle to handle.
                        if (evt.target is VisualElement target && box.Contains(target))
                            return;

                        box.value = !box.value;
                    });
                }
            }
        }

        /// <summary>Writes the hint line, painting only when the text differs.</summary>
        void Say(string text)
        {
            // Null is treated as empty, so Say(null) clears the hint line.
            text = text ?? string.Empty;
            // _statusPainted is only updated when a paint actually happens, which means a missing
            // label never records any text.
            if (_status == null || text == _statusPainted) return;
            _status.text = text;
            _statusPainted = text;
        }

        /// <summary>Reads the current state back in, so the window never shows a value
        /// that has already been written over.</summary>
        void Refresh()
        {
            // Without notify, so that reading the value back does not set GameDisplay or
            // GameDiagnostics again.
            _windowed?.SetValueWithoutNotify(GameDisplay.Windowed);
            _diagnostics?.SetValueWithoutNotify(GameDiagnostics.Visible);
            PaintRecentre();
            RefreshKeys();

            for (int i = 0; i < _dials.Count; i++)
            {
                var dial = _dials[i];
                // SetValueWithoutNotify stops the slider's change callback from writing the same
                // value straight back.
                dial.Slider.SetValueWithoutNotify(dial.Read());
                Paint(dial);
            }
        }

        static void Paint(Dial dial)
        {
            // The label comes from Read, not from the slider. For example, 0.456 is shown as 46%.
            string said = Mathf.RoundToInt(dial.Read() * 100f) + "%";
            // The chat dial may have no value label; in that case its slider still works and only
            // the text is skipped.
            if (dial.Value == null || said == dial.Painted) return;
            dial.Value.text = said;
            dial.Painted = said;
        }

        void Show(bool visible)
        {
            if (_window == null) return;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Opening is what repaints, and brings the layer to the front.
            if (visible && !_shown)
            {
                _layer?.BringToFront();
                Refresh();
            }

            _shown = visible;
        }
    }
}
