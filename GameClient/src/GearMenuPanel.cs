using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

using global::GameCore;

namespace GameClient {
    /// <summary> The GM convenience window: every GearDef the connected world defines and a way to take one. It sends an ordinary chat line, "/give key 1", out over the connection - the exact line you would type in #world yourself.<br/><br/>
    /// There is no privileged path to the give: whether the command is allowed is for the server to decide.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class GearMenuPanel : MonoBehaviour {
        private const string WindowResource = "UI/GearMenuWindow";
        private const string WindowName = "gear-menu-window";
        private const int QuantityPerClick = 1;

        /// <summary>True while the window is showing, so the character window can yield the top-left corner.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>Whether the given GUI point lies over the open window.</summary>
        public bool ContainsPointer(Vector2 guiPoint) {
            // A closed window never claims the pointer, even though its element still exists in
            // the hierarchy.
            if (!_open || _window == null) return false;
            var ui = UiShell.Instance;
            return ui != null && ui.WindowContains(_window, guiPoint);
        }

        public void Toggle() {
            if (_open) { Close(); return; }
            _open = true;
        }

        /// <summary> Closes the panel if it is open and reports whether it was. Used when another panel
        /// claims the shared top-left corner, so two full windows never paint over one another. </summary>
        public bool TryClose() {
            if (!_open) return false;
            Close();
            return true;
        }

        private void Awake() { _runner = GetComponent<SimRunner>(); }

        private void OnDisable() {
            // Clearing _builtFrom forces a full rebuild of the rows when the panel is enabled
            // again.
            IsOpen = false;
            _open = false;
            _builtFrom = null;
            Show(false);
        }

        private void Update() {
            var client = _runner.ActiveClient;
            // Losing the connection closes the window, and the open state does not come back on
            // reconnect.
            if (client == null || !client.IsReady) { Close(); return; }
            if (!EnsureWindow()) return;
            Show(_open);
            IsOpen = _open;
            // Reference equality is deliberate: a world that hands over a new ItemDefSet triggers
            // a rebuild even if its contents are equal.
            if (!_open || ReferenceEquals(_builtFrom, client.Items)) return;
            Rebuild(client);
        }

        /// <summary>One row per gear def, rebuilt only when a world has actually handed over a different set of definitions: read-only data, so there is nothing in it worth refreshing on a timer.</summary>
        private void Rebuild(WorldClient client) {
            var items = client.Items;
            // Marked as built before the early returns below, so a missing body element does not
            // cause a rebuild attempt every frame.
            _builtFrom = items;

            _sorted.Clear();
            for (var i = 0; i < items.Count; i++) {
                if (items.At(i) is GearDef gear) _sorted.Add(gear);
            }
            // Ordered by slot, then by display name compared ordinally, so the order does not
            // depend on the machine's culture.
            _sorted.Sort((a, b) => {
                var slot = a.Slot.CompareTo(b.Slot);
                return slot != 0 ? slot : string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.Ordinal);
            });

            if (_title != null) _title.text = $"Gear ({_sorted.Count})";
            if (_body == null) return;

            _body.Clear();
            if (_sorted.Count == 0) {
                _body.Add(NewLabel("gear-menu__none", "This build's definitions hold no gear."));
                return;
            }

            for (var i = 0; i < _sorted.Count; i++) {
                var gear = _sorted[i];
                var row = new Button { name = $"gear-menu-{gear.Id}" };
                row.AddToClassList("gear-menu__row");
                var icon = new VisualElement();
                icon.AddToClassList("gear-menu__icon");
                var art = ItemIcons.Of(gear);
                if (art != null) icon.style.backgroundImage = new StyleBackground(art);
                row.Add(icon);
                row.Add(NewLabel("gear-menu__row-name", gear.DisplayName));
                var aside = new VisualElement();
                aside.AddToClassList("gear-menu__row-aside");
                aside.Add(NewLabel("gear-menu__row-slot", EquipSlots.Label(gear.Slot)));
                aside.Add(NewLabel("gear-menu__row-key", gear.Key));
                row.Add(aside);
                // The key is copied to a local so each click handler sends its own row's key.
                var key = gear.Key;
                row.clicked += () => Give(key);
                _body.Add(row);
            }
            _body.scrollOffset = Vector2.zero;
        }

        private void Give(string key) {
            var client = _runner.ActiveClient;
            if (client == null || !client.IsReady) return;
            // With key "key" this produces "/give key 1", the same line a player would type by
            // hand.
            var line = $"/give {key} {QuantityPerClick}";
            // Sent as typed, on the world channel.
            client.SendChat(line, GameCore.ChatChannel.World);
            // Only the send is confirmed here; no reply from the server is awaited.
            if (_note != null) _note.text = $"Sent {line}. Nothing arriving means this world has commands off.";
        }

        private bool EnsureWindow() {
            if (_window != null && _window.panel != null) return true;
            var ui = UiShell.Instance;
            if (ui == null) return false;
            _window = ui.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _title = Require<Label>("gear-menu-title");
            _body = Require<ScrollView>("gear-menu-body");
            _note = Require<Label>("gear-menu-note");
            foreach (var text in _window.Query<TextElement>().ToList()) text.enableRichText = false;
            var close = Require<Button>("gear-menu-close");
            if (close != null) close.clicked += () => TryClose();
            _drag.Bind(_window, "gear-menu-header");

            // A newly attached window has an empty body, so the rows are rebuilt the next time the
            // window is open.
            _builtFrom = null;
            Show(false);
            return true;
        }

        /// <summary>Like FeedbackPanel.Require: finds the element by name in GearMenuWindow.uxml
        /// and logs the miss.</summary>
        private T Require<T>(string name) where T : VisualElement {
            var element = _window.Q<T>(name);
            if (element == null) Debug.LogError($"GearMenuWindow.uxml has no {typeof(T).Name} named '{name}'. GearMenuPanel looks it up by that name, so the window will open with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.");
            return element;
        }

        private static Label NewLabel(string className, string text) {
            var label = UiShell.NewLabel(className);
            label.text = text;
            return label;
        }

        private void Close() { _open = false; IsOpen = false; Show(false); }

        private void Show(bool visible) {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private SimRunner _runner;
        private bool _open;
        private VisualElement _window;
        private Label _title;
        private ScrollView _body;
        private Label _note;
        private ItemDefSet _builtFrom;
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly List<GearDef> _sorted = new List<GearDef>();
    }
}
