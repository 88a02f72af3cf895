/*
 * Drives a UI Toolkit login window from Update. Each frame it makes sure the window's elements are
 * looked up and bound, advances any pending sign-in through the sibling LoginScreen's account
 * client, shows the window, and repaints only what changed. The visible sub-panel is worked out
 * again every frame from the stored view plus the account and world-discovery state on
 * LoginScreen, so a live session or an unfinished discovery overrides what the buttons last chose.
 * A world picked while credentials are being checked is held until the account client reports
 * success or failure, and is then entered or dropped. Label text and world buttons are cached by
 * value and by signature, so the per-frame refresh does not rebuild the tree.
 */
using System;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The login screen: world discovery, sign-in, account creation and the
    /// choice of world to enter.
    /// </summary>
    [RequireComponent(typeof(LoginScreen))]
    public class LoginPanel : MonoBehaviour
    {
        // The UI Toolkit document and the name of its window in the UI shell.
        private const string WindowResource = "UI/LoginWindow";
        private const string WindowName = "login-window";

        // Each sub-panel is a plain VisualElement toggled with DisplayStyle.
        private enum View
        {
            /// <summary>
            /// Shown whenever discovery is loading or has failed, or no worlds are known, whatever
            /// _view holds; no button ever stores it.
            /// </summary>
            Discovery,
            /// <summary>
            /// Never stored in _view; Refresh picks it whenever HasLiveTicket is true.
            /// </summary>
            SignedIn,
            Signin,
            Register,
        }

        /// <summary>
        /// Sibling component that the RequireComponent attribute guarantees; it holds the world
        /// list, discovery state, account client and the Enter action this panel drives.
        /// </summary>
        private LoginScreen _screen;

        /// <summary>
        /// The window's parent as attached by the shell; it is what Show raises and what is removed
        /// when required elements are missing.
        /// </summary>
        private VisualElement _layer;
        private VisualElement _window;

        private VisualElement _discovery;
        private VisualElement _signedIn;
        private VisualElement _signin;
        private VisualElement _register;
        /// <summary>
        /// _worlds hosts world buttons under the sign-in view and _signedInWorlds under the
        /// signed-in view; both share one cached signature, which includes the signed-in flag, so
        /// switching hosts forces a rebuild.
        /// </summary>
        private VisualElement _worlds;
        private VisualElement _signedInWorlds;

        private Label _discoveryMessage;
        private Label _signedInName;
        private Label _signedInStatus;
        private Label _status;
        private Label _registerStatus;

        private Button _retry;
        private Button _create;

        private TextField _identifier;
        private TextField _password;
        private TextField _newUsername;
        private TextField _newEmail;
        private TextField _newPassword;
        private TextField _newConfirm;

        private Toggle _remember;
        private Toggle _stay;

        // Local UI state.
        private View _view = View.Signin;

        // Whether the window is up, the world a sign-in is waiting to enter,
        // and whether a saved sign-in has already been tried.
        private bool _shown;
        /// <summary>
        /// Read only while _hasPendingWorld is true; the flag, not this value, tells whether a
        /// sign-in or registration is in flight.
        /// </summary>
        private WorldInfo _pendingWorld;
        private bool _hasPendingWorld;
        /// <summary>
        /// Set once for the component's lifetime, so a saved ticket is restored at most once, even
        /// if the client later returns to Idle.
        /// </summary>
        private bool _restoreAttempted;

        // What each label currently shows and the signature of the last world
        // list built, so nothing is repainted unless it changed.
        private string _paintedDiscovery;
        private string _paintedSignedInName;
        private string _paintedSignedInStatus;
        private string _paintedStatus;
        private string _paintedRegisterStatus;
        /// <summary>
        /// Hash from Signature for whichever host was built last; _hasBuiltWorlds separates 'never
        /// built' from a real hash of any value, zero included.
        /// </summary>
        private int _builtWorlds;
        private bool _hasBuiltWorlds;

        private void Awake()
        {
            _screen = GetComponent<LoginScreen>();
        }

        /// <summary>
        /// Update stops running once the component is disabled, so the window is hidden here
        /// instead of staying on screen.
        /// </summary>
        private void OnDisable()
        {
            Show(false);
        }

        /// <summary>
        /// Nothing runs until EnsureWindow has found and bound the elements. PumpLogin runs before
        /// Refresh, so the views paint the account state as it stands after this frame's
        /// transitions.
        /// </summary>
        private void Update()
        {
            if (!EnsureWindow()) return;
            PumpLogin();
            Show(true);
            Refresh();
        }

        /// <summary>
        /// Polls the account client instead of using callbacks. It signs out on a refusal that is
        /// not worth retrying, tries one restore of a saved ticket, then settles a pending sign-in.
        /// With no account client there is nothing to poll.
        /// </summary>
        private void PumpLogin()
        {
            var accounts = _screen.Accounts;
            if (accounts == null) return;

            // A refusal that retrying will not cure ends the account session.
            if (_screen.LastAttemptFailed && !Refusals.IsWorthRetrying(_screen.LastRefusal) && HasLiveTicket)
            {
                // HasLiveTicket requires the Succeeded state, so this tears down only a session
                // that is currently live.
                accounts.SignOut();
            }

            // Tried only while the client is Idle, so a sign-in the user has already started is
            // not replaced by the saved ticket; the flag is set before loading, so a missing
            // ticket is not looked for again.
            if (!_restoreAttempted && accounts.State == AccountClient.Status.Idle)
            {
                _restoreAttempted = true;
                if (SavedLogin.TryLoadTicket(out var saved))
                {
                    accounts.Restore(saved, 0L);
                }
            }

            // The switch below settles a request started by BeginLogin or BeginRegister; Busy and
            // Idle leave it pending for a later frame.
            if (!_hasPendingWorld) return;

            switch (accounts.State)
            {
                // Success clears the typed passwords without firing change callbacks and saves the
                // name and ticket. It resets the stored view so that a later sign-out lands on
                // sign-in rather than register, then enters the held world.
                case AccountClient.Status.Succeeded:
                    _hasPendingWorld = false;
                    _password?.SetValueWithoutNotify(string.Empty);
                    _newPassword?.SetValueWithoutNotify(string.Empty);
                    _newConfirm?.SetValueWithoutNotify(string.Empty);
                    SavedLogin.SaveName(accounts.Account.Username);
                    SavedLogin.SaveTicket(accounts.Account, accounts.ExpiresAtUnixSeconds);
                    _view = View.Signin;
                    _screen.Enter(accounts.Account, _pendingWorld);
                    break;
                // Failure only releases the held world; the error stays on the account client,
                // where StatusText and RegisterStatusText read it.
                case AccountClient.Status.Failed:
                    _hasPendingWorld = false;
                    break;
            }
        }

        // The window is re-asked for rather than remembered, so if the UI shell
        // is ever rebuilt, nothing here is holding a dead element.
        private bool EnsureWindow()
        {
            // A cached window counts as live only while it is still attached to a panel.
            if (_window != null && _window.panel != null) return true;

            var shell = UiShell.Instance;
            if (shell == null) return false;

            // A null result leaves everything unbound, and Update returns early, so the attach is
            // tried again next frame.
            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // Kept so that the whole attached layer, not just the window, can be raised or
            // removed.
            _layer = _window.parent;

            // Require logs every missing name, but only the checks below abort setup; every other
            // element is tolerated as null by guards where it is used.
            _discovery = Require<VisualElement>("login-discovery");
            _signedIn = Require<VisualElement>("login-signedin");
            _signin = Require<VisualElement>("login-signin");
            _register = Require<VisualElement>("login-register");
            _worlds = Require<VisualElement>("login-worlds");
            _signedInWorlds = Require<VisualElement>("login-signedin-worlds");

            _discoveryMessage = Require<Label>("login-discovery-message");
            _signedInName = Require<Label>("login-signedin-name");
            _signedInStatus = Require<Label>("login-signedin-status");
            _status = Require<Label>("login-status");
            _registerStatus = Require<Label>("login-register-status");

            _retry = Require<Button>("login-retry");

            _identifier = Require<TextField>("login-identifier");
            _password = Require<TextField>("login-password");
            _newUsername = Require<TextField>("login-new-username");
            _newEmail = Require<TextField>("login-new-email");
            _newPassword = Require<TextField>("login-new-password");
            _newConfirm = Require<TextField>("login-new-confirm");

            _remember = Require<Toggle>("login-remember");
            _stay = Require<Toggle>("login-stay");

            // _identifier and the two world hosts are used later without null checks, so missing
            // any of these abandons the attach.
            if (_signin == null || _identifier == null || _worlds == null || _signedInWorlds == null)
            {
                // Dropped before it was ever shown; retry next frame.
                _layer.RemoveFromHierarchy();
                // Clearing _window makes the next EnsureWindow attach afresh rather than trust a
                // half-bound window.
                _window = null;
                return false;
            }

            // Masking is set in code after loading, so these fields hide their input whatever the
            // document itself specifies.
            MaskPassword(_password);
            MaskPassword(_newPassword);
            MaskPassword(_newConfirm);

            // Runs once per successful attach, so later frames do not stack handlers on the same
            // elements.
            BindActions();

            // This screen shows account names, discovered world names and remote
            // server text. UI Toolkit parses every Label and TextField value as
            // rich text by default, so a crafted `<a href=...>` tag would render
            // underlined and clickable with no way to see what it actually points
            // at.
            foreach (var label in _layer.Query<TextElement>().ToList()) label.enableRichText = false;

            // Reset so that the first Refresh after attaching repaints every label and rebuilds
            // the world list into the new elements, instead of matching values cached for an older
            // window.
            _paintedDiscovery = null;
            _paintedSignedInName = null;
            _paintedSignedInStatus = null;
            _paintedStatus = null;
            _paintedRegisterStatus = null;
            _hasBuiltWorlds = false;

            // Filled without notify, so the remember toggle's callback does not save the name
            // during setup.
            _identifier.SetValueWithoutNotify(SavedLogin.Name);
            _remember?.SetValueWithoutNotify(SavedLogin.RemembersName);
            _stay?.SetValueWithoutNotify(SavedLogin.StaysSignedIn);

            // Starts hidden. Update calls Show(true) right after this returns, and because _shown
            // is false at that point the layer is brought to front.
            Show(false);
            return true;
        }

        /// <summary>
        /// Buttons other than retry and create are found with Q rather than Require, so a missing
        /// one is skipped without an error log.
        /// </summary>
        private void BindActions()
        {
            if (_retry != null)
            {
                _retry.clicked += () => _screen.RefreshWorlds();
            }

            var goRegister = _window.Q<Button>("login-show-register");
            var goBack = _window.Q<Button>("login-back");
            var signOut = _window.Q<Button>("login-logout");
            var quit = _window.Q<Button>("login-quit");
            _create = _window.Q<Button>("login-create");

            // Only sets _view; Refresh applies it on the next frame unless a live session or the
            // discovery state overrides it.
            if (goRegister != null) goRegister.clicked += () => { _view = View.Register; };
            // No view change here: Refresh derives the signed-in view from the account state every
            // frame.
            if (signOut != null) signOut.clicked += () => _screen.Accounts.SignOut();
            if (goBack != null) goBack.clicked += () => { _view = View.Signin; };
            if (quit != null) quit.clicked += GameExit.Quit;
            if (_create != null) _create.clicked += BeginRegister;

            if (_remember != null)
                _remember.RegisterValueChangedCallback(evt =>
                {
                    // Turning remember on saves whatever is in the identifier field at that
                    // moment; turning it off only clears the flag.
                    SavedLogin.RemembersName = evt.newValue;
                    if (evt.newValue) SavedLogin.SaveName(_identifier.value);
                });
            if (_stay != null)
                _stay.RegisterValueChangedCallback(evt => SavedLogin.StaysSignedIn = evt.newValue);

            // Enter submits the form. Only the two sign-in fields do this — the
            // register form keeps its own Create account button.
            _identifier?.RegisterCallback<KeyDownEvent>(OnSubmitKey);
            _password?.RegisterCallback<KeyDownEvent>(OnSubmitKey);
        }

        /// <summary>
        /// Enter signs in to the first discovered world, the same world the single-world button
        /// targets. The key is ignored on other views, when the form is incomplete, or while a
        /// sign-in or entry is in flight. Propagation stops only when a login actually starts.
        /// </summary>
        private void OnSubmitKey(KeyDownEvent evt)
        {
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) return;
            if (_view != View.Signin || !IsReady() || _hasPendingWorld || _screen.IsEntering) return;
            if (_screen.Worlds.Count == 0) return;

            var world = _screen.Worlds[0];
            BeginLogin(world);
            evt.StopPropagation();
        }

        /// <summary>
        /// Picks the view by precedence: discovery state beats everything, a live session beats the
        /// stored view, and otherwise _view decides. A signed-in player whose world list drops to
        /// empty sees the discovery message, then returns to the signed-in view when worlds
        /// reappear.
        /// </summary>
        private void Refresh()
        {
            var view = _view;
            if (HasLiveTicket) view = View.SignedIn;
            if (_screen.DiscoveryState == WorldDirectory.Status.Loading
                || _screen.DiscoveryState == WorldDirectory.Status.Failed
                || _screen.Worlds.Count == 0) view = View.Discovery;

            SetDisplay(_discovery, view == View.Discovery);
            SetDisplay(_signedIn, view == View.SignedIn);
            SetDisplay(_signin, view == View.Signin);
            SetDisplay(_register, view == View.Register);

            if (view == View.Discovery)
            {
                var failed = _screen.DiscoveryState == WorldDirectory.Status.Failed;
                SetText(_discoveryMessage, _screen.DiscoveryState switch
                {
                    WorldDirectory.Status.Loading => "Finding available worlds…",
                    WorldDirectory.Status.Failed => _screen.DiscoveryError,
                    _ => "No worlds are available right now. Please try again shortly.",
                }, ref _paintedDiscovery);
                // Retry is disabled only while discovery is loading; in the failed and empty-list
                // states it can be pressed.
                _retry?.SetEnabled(failed || _screen.DiscoveryState != WorldDirectory.Status.Loading);
                return;
            }

            if (view == View.SignedIn)
            {
                // Reached only when HasLiveTicket held above, so the account client exists and is
                // in the Succeeded state.
                SetText(_signedInName, "Logged in: " + _screen.Accounts.Account.Username, ref _paintedSignedInName);
                SetText(_signedInStatus, StatusText(), ref _paintedSignedInStatus);
                RefreshWorlds(_signedInWorlds, signedIn: true);
                return;
            }

            if (view == View.Register)
            {
                SetText(_registerStatus, RegisterStatusText(), ref _paintedRegisterStatus);
                // Enabled from the same checks that BeginRegister repeats, so a click that races a
                // state change is still refused.
                _create?.SetEnabled(CanRegister());
                return;
            }

            // Reached only for the sign-in view.
            SetText(_status, StatusText(), ref _paintedStatus);
            RefreshWorlds(_worlds, signedIn: false);
        }

        // Rebuilding the world buttons every time Refresh runs would tear down
        // and rebuild the list every frame, so they are only rebuilt when the
        // signature of what they show changes.
        private void RefreshWorlds(VisualElement host, bool signedIn)
        {
            var signature = Signature(signedIn);
            if (_hasBuiltWorlds && signature == _builtWorlds) return;
            _builtWorlds = signature;
            _hasBuiltWorlds = true;

            // The host is emptied and refilled completely, and each button's handler captures the
            // world it was built for.
            host.Clear();

            // Readiness is fixed into each button's enabled state when it is built, which is why
            // Pressable is part of the signature: typing the first password character flips it and
            // forces a rebuild.
            var ready = Pressable();

            // A single world gets one button with no caption, labelled by whether a session is
            // already live.
            if (_screen.Worlds.Count == 1)
            {
                var only = _screen.Worlds[0];
                var enter = new Button
                {
                    text = signedIn ? "Play" : "Sign in and play",
                    enableRichText = false,
                };
                enter.AddToClassList("login__button");
                enter.SetEnabled(ready);
                enter.clicked += () => BeginLogin(only);
                host.Add(enter);
                return;
            }

            // More than one world: each gets its own button.
            var caption = UiShell.NewLabel("login__caption");
            caption.text = "Choose a world";
            host.Add(caption);
            foreach (var nextWorld in _screen.Worlds)
            {
                // Each button's handler captures its own world through this local.
                var target = nextWorld;
                var button = new Button
                {
                    text = nextWorld.ToString(),
                    enableRichText = false,
                };
                button.AddToClassList("login__button");
                button.SetEnabled(ready);
                button.clicked += () => BeginLogin(target);
                host.Add(button);
            }
        }

        /// <summary>
        /// Combines the view flag, readiness, world count and each world's id, name, address and
        /// port by multiplying by 31 and adding; overflow wraps in C#'s default unchecked context.
        /// For one world the running value goes 17, then 17*31+signedIn, then *31+pressable, then
        /// *31+1, then four per-world terms.
        /// </summary>
        private int Signature(bool signedIn)
        {
            var hash = 17;
            hash = hash * 31 + (signedIn ? 1 : 0);
            hash = hash * 31 + (Pressable() ? 1 : 0);
            hash = hash * 31 + _screen.Worlds.Count;
            // Everything shown per world, not just the count, so the list also
            // rebuilds when a different world is discovered at the same count.
            foreach (var world in _screen.Worlds)
            {
                hash = hash * 31 + (world.Id?.GetHashCode() ?? 0);
                hash = hash * 31 + (world.DisplayName?.GetHashCode() ?? 0);
                hash = hash * 31 + (world.Address?.GetHashCode() ?? 0);
                hash = hash * 31 + world.Port;
            }
            return hash;
        }

        /// <summary>
        /// Requires no sign-in or entry in flight, at least one world to enter afterwards, and an
        /// account server. The passwords must match, compared ordinally, and the trimmed username
        /// and email must pass the shared registration rules; the password itself is not trimmed.
        /// </summary>
        private bool CanRegister()
        {
            if (_hasPendingWorld || _screen.IsEntering || _screen.Worlds.Count == 0 || !_screen.UsesAccounts)
            {
                return false;
            }
            if (!string.Equals(_newPassword.value, _newConfirm.value, StringComparison.Ordinal)) return false;

            return AccountRules.TryValidateRegistration(_newUsername.value?.Trim(), _newEmail.value?.Trim(), _newPassword.value, out _);
        }

        private bool IsReady()
        {
            // An open account session is all the credential a world needs, so a
            // signed-in player should not be asked for their password again just
            // to switch worlds.
            if (HasLiveTicket) return true;
            // Without an account server a name alone is enough, and the password field is ignored.
            if (!_screen.UsesAccounts) return !string.IsNullOrWhiteSpace(_identifier?.value);

            // An identifier of only whitespace is refused, but a password of spaces counts as
            // entered.
            return !string.IsNullOrWhiteSpace(_identifier?.value)
                && !string.IsNullOrEmpty(_password?.value);
        }

        // Ready to submit, with no sign-in or entry already in flight.
        private bool Pressable()
        {
            return IsReady() && !_hasPendingWorld && !_screen.IsEntering;
        }

        /// <summary>
        /// Three paths: name-only entry when no account server is used, direct entry with the live
        /// session, or an account login whose result PumpLogin picks up later to enter the held
        /// world.
        /// </summary>
        private void BeginLogin(WorldInfo world)
        {
            if (_screen.IsEntering) return;

            if (!_screen.UsesAccounts)
            {
                SavedLogin.SaveName(_identifier.value);
                // The typed name is saved and the session is built from it directly, with no
                // server call.
                _screen.Enter(new AccountSession(_identifier.value, null), world);
                return;
            }

            if (HasLiveTicket)
            {
                _screen.Enter(_screen.Accounts.Account, world);
                return;
            }

            // Held until PumpLogin sees the client finish; once the next Refresh rebuilds the
            // list, Pressable keeps the world buttons disabled while it is held.
            _pendingWorld = world;
            _hasPendingWorld = true;
            _screen.Accounts.Login(_screen.AccountServiceUrl, _identifier.value, _password.value);
        }

        private void BeginRegister()
        {
            // Returning here leaves nothing pending, because CanRegister fails before any state is
            // touched.
            if (!CanRegister()) return;
            // A world is needed to enter once the account is ready.
            _pendingWorld = _screen.Worlds[0];
            // Registration always targets the first discovered world, which CanRegister has
            // ensured exists; on success PumpLogin enters it just as it does after a login.
            _hasPendingWorld = true;
            _screen.Accounts.Register(_screen.AccountServiceUrl, _newUsername.value.Trim(), _newEmail.value.Trim(), _newPassword.value);
        }

        /// <summary>
        /// True only with an account server, a client and a Succeeded state; in name-only mode
        /// there is never a live ticket.
        /// </summary>
        private bool HasLiveTicket =>
            _screen.UsesAccounts && _screen.Accounts != null && _screen.Accounts.State == AccountClient.Status.Succeeded;

        /// <summary>
        /// Picks one message by priority: entering, then an entry error, then the sign-in state for
        /// the current mode, then the last refusal. A single space, not an empty string, is
        /// returned when there is nothing to say.
        /// </summary>
        private string StatusText()
        {
            if (_screen.IsEntering) return "Loading the world…";
            if (_screen.EnterError.Length > 0) return _screen.EnterError;
            if (!_screen.UsesAccounts)
            {
                return _screen.LastAttemptFailed
                    ? FailureText(_screen.LastRefusal)
                    : "No account server configured — logging in by name.";
            }

            var account = _screen.Accounts;
            if (account.State == AccountClient.Status.Busy) return "Signing in…";
            if (account.State == AccountClient.Status.Failed) return account.Error;
            return _screen.LastAttemptFailed ? FailureText(_screen.LastRefusal) : " ";
        }

        /// <summary>
        /// Server state comes first, then a blank while the form is untouched, then the first rule
        /// the registration check reports. The mismatch message comes last, so mismatched passwords
        /// are mentioned only once the other fields pass.
        /// </summary>
        private string RegisterStatusText()
        {
            var account = _screen.Accounts;
            if (account == null) return "No account server is configured.";
            if (account.State == AccountClient.Status.Busy) return "Creating your account…";
            if (account.State == AccountClient.Status.Failed) return account.Error;

            if (string.IsNullOrEmpty(_newUsername.value)
                && string.IsNullOrEmpty(_newEmail.value)
                && string.IsNullOrEmpty(_newPassword.value)) return " ";

            if (!AccountRules.TryValidateRegistration(_newUsername.value?.Trim(), _newEmail.value?.Trim(), _newPassword.value, out var rule))
            {
                return rule;
            }

            return !string.Equals(_newPassword.value, _newConfirm.value, StringComparison.Ordinal)
                ? "The two passwords do not match."
                : " ";
        }

        /// <summary>
        /// Maps a refusal to player text. The three mismatch reasons give update advice in built
        /// players and developer instructions in the editor, and any reason not listed falls back
        /// to a could-not-reach message.
        /// </summary>
        private static string FailureText(RefusalReason reason)
        {
            switch (reason)
            {
                case RefusalReason.CharacterBusy:
                    return "That character is already playing elsewhere.";
                case RefusalReason.ContentMismatch:
                    if (!Application.isEditor)
                    {
                        return "Your game content does not match this world. Update your game, then try again. " +
                               "For portable downloads, get the current client from the website and run it from the newly extracted folder.";
                    }

                    return "This world's terrain doesn't match yours. Re-bake (Prividor > Bake Collision) and restart the server.";
                case RefusalReason.BuildMismatch:
                    if (!Application.isEditor)
                    {
                        return "Your game version does not match this world. Update your game, then try again. " +
                               "For portable downloads, get the current client from the website and run it from the newly extracted folder.";
                    }

                    return "This world is running different movement tuning. Rebuild the server so both sides share one build of SimConstants.";
                case RefusalReason.ProtocolMismatch:
                    if (!Application.isEditor)
                    {
                        return "Your game version does not match this world. Update your game, then try again. " +
                               "For portable downloads, get the current client from the website and run it from the newly extracted folder.";
                    }

                    return "This build is out of date — it and the world disagree about the wire format. Download the current client, or rebuild both sides if you are running your own world.";
                case RefusalReason.AuthenticationFailed:
                    return "This world would not accept your login. Sign in again — and if it keeps happening, the world and the website disagree about their shared secret.";
                case RefusalReason.Banned:
                    return "This account has been banned.";
                default:
                    return "Could not reach that world.";
            }
        }

        // --- small UI helpers ------------------------------------------------

        private T Require<T>(string name) where T : VisualElement
        {
            // Searches only inside the window; after logging it still returns null, so each caller
            // decides whether that part is essential.
            var element = _window.Q<T>(name);
            if (element == null)
            {
                // A renamed or deleted element would leave that part of the
                // screen silently dead, so say so.
                Debug.LogError(
                    $"LoginWindow.uxml has no {typeof(T).Name} named '{name}'. LoginPanel looks it up by " +
                    "that name, so the login screen will open with that part of it dead. Put the name back, " +
                    "or ask for the panel to be pointed at the new one.",
                    this);
            }
            return element;
        }

        /// <summary>
        /// Accepts null because its fields come from Require, which can return null.
        /// </summary>
        private static void MaskPassword(TextField field)
        {
            if (field == null) return;
            field.isPasswordField = true;
            field.maskChar = '*';
        }

        private static void SetDisplay(VisualElement element, bool visible)
        {
            // Flex or None rather than visibility, so hidden panels take no layout space.
            if (element != null) element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Show(bool visible)
        {
            // Update calls this with true every frame, so _shown remembers the previous call to
            // catch only the change from hidden to shown.
            if (_window == null) return;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Raised only on becoming visible, not on every frame Update shows
            // it, so the shell is not restacked continuously.
            if (visible && !_shown) _layer?.BringToFront();
            _shown = visible;
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            // Compares against the last string written rather than element.text; last changes only
            // when a write happens, so a missing element leaves it untouched.
            if (element == null || value == last) return;
            element.text = value;
            last = value;
        }
    }
}
