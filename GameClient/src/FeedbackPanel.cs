using UnityEngine;
using UnityEngine.UIElements;

using global::GameCore;

namespace GameClient {
    /// <summary> The feedback window: lets a signed-in player send a titled report through the
    /// account service without leaving the game. It is only shown while the HUD menu is open.
    /// <br/><br/>Key capture. While either text field has focus, IsTyping tells gameplay input
    /// to stand aside, and Escape (or a navigation Cancel) in a field blurs it and stops the
    /// event, so the key does not also reach the game.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class FeedbackPanel : MonoBehaviour {
        private const string WindowResource = "UI/FeedbackWindow";
        private const string WindowName = "feedback-window";

        /// <summary> The status line shown once a report has been published. The body of the
        /// post is not repeated, and the fields are cleared on success.</summary>
        private const string PublishedText = "Thank you. It is on the feedback page at game-site.example.";

        /// <summary> Typing into the feedback window must not act as gameplay input. </summary>
        public static bool IsTyping { get; private set; }

        /// <summary> True while the feedback window wants input; other panels yield to it.</summary>
        public bool IsOpen { get => _open; }

        /// <summary> Open or close the window.</summary>
        public void Toggle() { _open = !_open; }

        /// <summary>
        /// The SimRunner is required on the same object, so this lookup is expected to succeed;
        /// every account check below reads through it.
        /// </summary>
        private void Awake() { _runner = GetComponent<SimRunner>(); }

        /// <summary>
        /// Disabling mid-typing would otherwise leave the static IsTyping true and gameplay input
        /// blocked; Show(false) blurs only if the window was shown, so the flag is cleared here as
        /// well.
        /// </summary>
        private void OnDisable() {
            Show(false);
            IsTyping = false;
        }

        private void Update() {
            if (!EnsureWindow()) return;

            // The window only lives inside the HUD menu; once that closes, so does this.
            var hud = GetComponent<GameHud>();
            // Closing the HUD menu also drops _open, so reopening the menu does not bring this
            // window back by itself.
            if (hud == null || !hud.IsMenuOpen) {
                _open = false; Show(false);
                return;
            }
            Show(_open);
            if (_open) Refresh();
        }

        private bool EnsureWindow() {
            // A window that has been detached from its panel counts as gone and is attached
            // afresh, with every lookup and handler rebuilt.
            if (_window != null && _window.panel != null) return true;
            var ui = UiShell.Instance;
            if (ui == null) return false;
            _window = ui.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // The parent layer, not the window, is what gets removed on failure and brought to
            // front on show.
            _layer = _window.parent;
            _notice = Require<Label>("feedback-notice");
            _count = Require<Label>("feedback-count");
            _status = Require<Label>("feedback-status");
            _title = Require<TextField>("feedback-title-field");
            _description = Require<TextField>("feedback-description-field");
            _submit = Require<Button>("feedback-submit");
            var close = _window.Q<Button>("feedback-close");
            var cancel = _window.Q<Button>("feedback-cancel");
            // Without the fields and the submit button there is no form to show.
            if (_title == null || _description == null || _submit == null) {
                // Dropping the layer and nulling _window makes the next Update try the attach
                // again from scratch.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            ConfigureFields();
            if (close != null) close.clicked += () => { _open = false; };
            if (cancel != null) cancel.clicked += () => { _open = false; };
            _submit.clicked += Submit;
            // Rich text is off so that typed titles, server error messages and the account name
            // are painted as literal text, not as markup.
            foreach (var text in _layer.Query<TextElement>().ToList()) text.enableRichText = false;
            _drag.Bind(_window, "feedback-header");

            // Reset the painted caches so the freshly attached labels receive their text even when
            // it matches what the previous window showed.
            _paintedNotice = null;
            _paintedCount = null;
            _paintedStatus = null;
            _paintedLength = -1;
            Show(false);
            return true;
        }

        /// <summary>Finds the element by name in FeedbackWindow.uxml and logs the miss rather
        /// than failing silently.</summary>
        private T Require<T>(string name) where T : VisualElement {
            var element = _window.Q<T>(name);
            if (element == null) Debug.LogError("FeedbackWindow.uxml has no " + typeof(T).Name + " named '" + name
                + "'. FeedbackPanel looks it up by that name, so the window will open with that part of it dead. "
                + "Put the name back, or ask for the panel to be pointed at the new one.", this);
            return element;
        }

        /// <summary>Sets limits on both fields, turns select-all on focus off, and tracks focus
        /// so IsTyping is true exactly while one of the fields has it.</summary>
        private void ConfigureFields() {
            // Kept in step with the "/ 2000" counter in Refresh; changing one limit means changing
            // the other.
            _title.maxLength = FeedbackRules.MaxTitleLength;
            _title.multiline = false;
            _description.maxLength = FeedbackRules.MaxDescriptionLength;
            _description.multiline = true;
            _description.verticalScrollerVisibility = ScrollerVisibility.Auto;

            _title.selectAllOnFocus = false;
            _title.selectAllOnMouseUp = false;
            _description.selectAllOnFocus = false;
            _description.selectAllOnMouseUp = false;

            _title.RegisterCallback<FocusInEvent>(_ => { _titleFocused = true; IsTyping = true; } , TrickleDown.NoTrickleDown);
            // Focus can move straight from one field to the other, so each focus-out defers to the
            // other field's flag instead of clearing IsTyping.
            _title.RegisterCallback<FocusOutEvent>(_ => { _titleFocused = false; IsTyping = _descriptionFocused; } , TrickleDown.NoTrickleDown);
            _description.RegisterCallback<FocusInEvent>(_ => { _descriptionFocused = true; IsTyping = true; } , TrickleDown.NoTrickleDown);
            _description.RegisterCallback<FocusOutEvent>(_ => { _descriptionFocused = false; IsTyping = _titleFocused; } , TrickleDown.NoTrickleDown);
            // Any edit after a successful post drops the thank-you line, so the status goes back
            // to validation messages.
            _title.RegisterValueChangedCallback(_ => { _published = false; });
            _description.RegisterValueChangedCallback(_ => { _published = false; });
            // Registered on trickle-down so the field sees Escape before its children and before
            // the event can bubble out to the game.
            _title.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _description.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _title.RegisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.TrickleDown);
            _description.RegisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.TrickleDown);
        }

        /// <summary>Escape, or a navigation Cancel, in either field blurs it and stops the
        /// event there, so the game's own Escape does not also act on it.</summary>
        private void OnKeyDown(KeyDownEvent evt) {
            if (evt.keyCode != KeyCode.Escape) return;
            Blur();
            evt.StopPropagation();
        }

        private void OnCancel(NavigationCancelEvent evt) {
            Blur();
            evt.StopPropagation();
        }

        /// <summary>Every way out of the two text fields runs through here, so gameplay input
        /// cannot stay blocked whichever route removed them.</summary>
        private void Blur() {
            _title?.Blur();
            _description?.Blur();
            _titleFocused = _descriptionFocused = false;
            IsTyping = false;
        }

        /// <summary>Posting needs a signed-in account on the account service.</summary>
        private bool HasAccount => _runner.UsesAccounts && _runner.Accounts != null && _runner.Accounts.Account.IsAuthenticated;

        /// <summary>
        /// Checked again at Submit, not only through the button's enabled state, because the state
        /// can change between the last Refresh and the click.
        /// </summary>
        private bool CanSubmit() {
            var client = GetComponent<FeedbackClient>();
            if (client == null || client.State == FeedbackClient.Status.Busy || !HasAccount) return false;
            // The trimmed values are validated here, and the same trimmed text is what Submit
            // sends.
            return FeedbackRules.TryValidate(_title.value?.Trim(), _description.value?.Trim(), out _);
        }

        private void Submit() {
            if (!CanSubmit()) return;
            _published = false;
            GetComponent<FeedbackClient>().Submit(_runner.AccountServiceUrl, _runner.Accounts.Account.Ticket,
                _title.value.Trim(), _description.value.Trim());
        }

        /// <summary>Rebuilds the window's strings from the client's state. The exchange is
        /// asynchronous, so none of this happens at the click; the status line says what
        /// actually came back. The fields clear on success.</summary>
        private void Refresh() {
            var client = GetComponent<FeedbackClient>();
            // Success is consumed once: the fields are cleared without raising change events,
            // which would reset _published, and Clear returns the client out of Succeeded so the
            // next frame does not clear again.
            if (client != null && client.State == FeedbackClient.Status.Succeeded) {
                _title.SetValueWithoutNotify(string.Empty);
                _description.SetValueWithoutNotify(string.Empty);
                client.Clear();
                _published = true;
            }

            // The counter shows the untrimmed length, e.g. "  hi" counts as 4 / 2000.
            var length = _description.value?.Length ?? 0;
            if (length != _paintedLength) {
                _paintedLength = length;
                SetText(_count, $"{length} / 2000", ref _paintedCount);
            }
            SetText(_status, StatusText(client), ref _paintedStatus);
            _submit.SetEnabled(CanSubmit());
        }

        private string StatusText(FeedbackClient client) {
            // With no client or no signed-in account, this message takes priority over every other
            // state.
            if (client == null || !HasAccount) {
                return "Feedback is sent through the account service, and this world has none.";
            }
            if (client.State == FeedbackClient.Status.Busy) return "Sending…";
            if (client.State == FeedbackClient.Status.Failed) return client.Error;
            if (_published) return PublishedText;

            var title = _title.value?.Trim();
            var description = _description.value?.Trim();
            if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(description)) {
                // A single space rather than an empty string, presumably so the status label keeps
                // its line height; an empty form shows no validation error.
                return " ";
            }
            return FeedbackRules.TryValidate(title, description, out var message)
                ? " "
                : message;
        }

        /// <summary>Tells the player where the report goes and, when signed in, under which
        /// account name it will appear. Painted each time the window is shown.</summary>
        private void PaintNotice() {
            SetText(_notice, HasAccount
                ? "This feedback will be published to the feedback section of game-site.example. It will appear under your account name, " + _runner.Accounts.Account.Username + "."
                : "This feedback will be published to the feedback section of game-site.example.",
                ref _paintedNotice);
        }

        private void Show(bool visible) {
            if (_window == null) return;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // Notice and z-order are updated only on the hidden-to-shown transition, not every
            // frame.
            if (visible && !_shown) {
                _layer?.BringToFront();
                PaintNotice();
            }
            if (!visible && _shown) {
                Blur();
                _published = false;
                // Hiding forgets any pending result, so a success or failure that lands while the
                // window is closed is never shown later.
                GetComponent<FeedbackClient>()?.Clear();
            }
            _shown = visible;
        }

        private static void SetText(TextElement element, string value, ref string last) {
            // Skips the assignment when the text has not changed, since Refresh runs every frame
            // while the window is open.
            if (element == null || value == last) return;
            element.text = value;
            last = value;
        }

        private SimRunner _runner;
        private VisualElement _layer;
        private VisualElement _window;
        private Label _notice;
        private Label _count;
        private Label _status;
        private TextField _title;
        private TextField _description;
        private Button _submit;
        private bool _open;
        private bool _shown;
        private bool _titleFocused;
        private bool _descriptionFocused;
        private bool _published;
        private string _paintedNotice;
        private string _paintedCount;
        private string _paintedStatus;
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        /// <summary>
        /// -1 can never equal a real length, so the first Refresh always paints the counter.
        /// </summary>
        private int _paintedLength = -1;
    }
}
