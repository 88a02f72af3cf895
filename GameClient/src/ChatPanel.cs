using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The chat window. Its layout is Resources/UI/ChatWindow.uxml, attached through the UI shell
    /// the first time it is needed. Lines come from a ChatLog drained each frame against the active
    /// client, and each line is a small row of two labels, recycled once the log is full.
    /// </summary>
    public sealed class ChatPanel : MonoBehaviour
    {
        const string WindowResource = "UI/ChatWindow";
        const string WindowName = "chat-window";

        // The classes on tabs, rows and the input line. A line's colour comes from its voice class
        // in the stylesheet rather than an inline style.
        const string TabSelectedClass = "chat-tab--selected";
        const string TabUnreadClass = "chat-tab--unread";
        const string VoiceGeneral = "chat-line--general";
        const string VoiceParty = "chat-line--party";
        const string VoiceWhisper = "chat-line--whisper";
        const string VoiceGame = "chat-line--game";
        const string ToPartyClass = "chat-to--party";
        const string ToWhisperClass = "chat-to--whisper";
        const string InputPartyClass = "chat-input--party";
        const string InputWhisperClass = "chat-input--whisper";

        static readonly string[] TabElementNames = { "chat-tab-all", "chat-tab-general", "chat-tab-party", "chat-tab-whispers" };

        readonly ChatLog _log = new ChatLog();
        readonly List<ChatLine> _appended = new List<ChatLine>();
        readonly List<LineView> _lines = new List<LineView>();
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Bottom);
        readonly Button[] _tabs = new Button[TabElementNames.Length];
        readonly bool[] _unread = new bool[TabElementNames.Length];
        SimRunner _runner;

        const float MinWidth = 320f;
        const float MinHeight = 100f;
        const float ScreenMargin = 32f;
        const string TransparencyKey = "glimgoria.chat.transparency";
        const string LockedKey = "glimgoria.chat.locked";

        VisualElement _window;
        ScrollView _logView;
        TextField _input;
        VisualElement _resize;
        Label _to;
        VisualElement _tabsStrip;
        Toggle _lock;
        bool _locked;

        ChatTab _tab;
        Vector2 _resizeFromPointer;
        Vector2 _resizeFromSize;
        bool _stickToBottom = true;

        // The size the player last resized to, reapplied when the window is attached again.
        Vector2 _size;

        // Which client the window is showing. Compared each frame, so a change of client clears
        // the draft and the destination.
        WorldClient _seenClient;
        int _focusedOnFrame = -1;
        int _submittedOnFrame = -1;

        // Set when the log should be scrolled to the newest line once layout has run.
        bool _scrollPending;

        // Whether the input field has focus, tracked from its own focus events.
        bool _focused;

        // The stylesheet colours the transparency is applied on, read once the window has a layout.
        bool _basesCached;
        Color _chromeBase;
        Color _edgeBase;
        Color _logBase;
        Color _ruleBase;
        float _appliedAlpha = -1f;

        static float _transparency = -1f;

        public static bool IsTyping { get; private set; }
        public static ChatPanel Instance { get; private set; }

        public bool ContainsPointer(Vector2 guiPoint)
        {
            UiShell shell = UiShell.Instance;
            if (shell == null || _window == null || _window.resolvedStyle.display == DisplayStyle.None) return false;
            return shell.WindowContains(_window, guiPoint);
        }

        public bool TryGetBubble(int characterId, out string text) => _log.TryGetBubble(characterId, out text);

        public static void AddSystemLine(string text) => Instance?._log.AddLocal(text);

        // The same, on an explicit channel rather than the log's default.
        public static void AddSystemLine(string text, ChatChannel channel) => Instance?._log.AddLocal(text, channel);

        // How see-through the chat window is, kept across runs in PlayerPrefs.
        public static float Transparency
        {
            get
            {
                if (_transparency < 0f) _transparency = Mathf.Clamp01(PlayerPrefs.GetFloat(TransparencyKey, 0f));
                return _transparency;
            }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (clamped == Transparency) return;

                _transparency = clamped;
                PlayerPrefs.SetFloat(TransparencyKey, clamped);
                Instance?.ApplyTransparency();
            }
        }

        public static void ResetTransparency() => Transparency = 0f;

        void OnWindowGeometryChanged(GeometryChangedEvent evt)
        {
            if (!_basesCached && _window != null && _logView != null)
            {
                _chromeBase = _window.resolvedStyle.backgroundColor;
                _edgeBase = _window.resolvedStyle.borderTopColor;
                _logBase = _logView.resolvedStyle.backgroundColor;
                _ruleBase = _tabsStrip != null ? _tabsStrip.resolvedStyle.borderBottomColor : Color.clear;
                _basesCached = true;
            }

            ApplyTransparency();
        }

        void ApplyTransparency()
        {
            if (!_basesCached || _window == null) return;

            float alpha = 1f - Transparency;
            if (Mathf.Approximately(alpha, _appliedAlpha)) return;     // nothing to repaint

            _appliedAlpha = alpha;

            _window.style.backgroundColor = WithAlpha(_chromeBase, alpha);
            Color edge = WithAlpha(_edgeBase, alpha);
            _window.style.borderTopColor = edge;
            _window.style.borderRightColor = edge;
            _window.style.borderBottomColor = edge;
            _window.style.borderLeftColor = edge;

            _logView.style.backgroundColor = WithAlpha(_logBase, alpha);
            if (_tabsStrip != null) _tabsStrip.style.borderBottomColor = WithAlpha(_ruleBase, alpha);
        }

        // The colour with its own alpha scaled by the window's.
        static Color WithAlpha(Color colour, float alpha) => new Color(colour.r, colour.g, colour.b, colour.a * alpha);

        // The player's lock is kept in PlayerPrefs and applied to the drag. SetValueWithoutNotify
        // first, so surfacing the stored state does not look like a toggle and write it straight back.
        void ConfigureLock()
        {
            _locked = PlayerPrefs.GetInt(LockedKey, 0) != 0;
            _drag.Locked = _locked;
            if (_lock == null)
            {
                Debug.LogWarning("ChatWindow.uxml has no Toggle named 'chat-lock'; " +
                    "the window is still locked or not by whatever the preference already says, but that cannot be changed.", this);
                return;
            }

            _lock.SetValueWithoutNotify(_locked);
            _lock.RegisterValueChangedCallback(evt =>
            {
                _locked = evt.newValue;
                _drag.Locked = _locked;
                PlayerPrefs.SetInt(LockedKey, _locked ? 1 : 0);
                PlayerPrefs.Save();
            });
        }

        // The input, with the whisper command and its partner filled in and the cursor left at the end.
        public void BeginWhisper(string name)
        {
            if (_input == null || string.IsNullOrEmpty(name)) return;

            string draft = "/w " + name + " ";
            _input.SetValueWithoutNotify(draft);
            _input.Focus();
            _focusedOnFrame = Time.frameCount;

            // SetValueWithoutNotify does not move the cursor or selection, so the next typed
            // character would otherwise land before the command.
            _input.cursorIndex = draft.Length;
            _input.selectIndex = draft.Length;
            RefreshDestination();
        }

        void Awake()
        {
            // A second ChatPanel would drain the chat queue a second time; it switches itself off.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("There is already a ChatPanel in this scene, on '" + Instance.name + "'. Chat no longer needs a scene object " +
                    "— its layout is Resources/UI/ChatWindow.uxml and SimRunner attaches it — so delete the old hand-wired ChatPanel object under " +
                    "UICanvas, along with its ScrollRect, input field and ChatLine prefab. This one has switched itself off rather than drain " +
                    "the chat queue a second time, which would show each panel roughly half the conversation.", this);
                enabled = false;
                return;
            }
            Instance = this;

            _runner = GetComponent<SimRunner>();
            if (_runner == null) _runner = FindAnyObjectByType<SimRunner>();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void OnDisable() => IsTyping = false;

        void Update()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;

            if (!EnsureWindow()) return;
            if (!ReferenceEquals(client, _seenClient))
            {
                _seenClient = client;
                _input.SetValueWithoutNotify(string.Empty);
                Blur();
                RefreshDestination();
            }

            bool visible = client != null;
            Show(visible);

            if (!visible)
            {
                IsTyping = false;

                // No client and no window, but the log still drains so nothing is left queued.
                _log.Update(null, Time.deltaTime, _appended);
                for (int i = 0; i < _appended.Count; i++) Append(_appended[i]);
                return;
            }

            // Sampled before the drain, while the scroller still shows what the player was looking at.
            if (!_scrollPending) _stickToBottom = IsAtBottom();

            _log.Update(client, Time.deltaTime, _appended);
            for (int i = 0; i < _appended.Count; i++) Append(_appended[i]);
            if (_appended.Count > 0 && _stickToBottom) _scrollPending = true;

            // Enter opens the input, unless another panel is taking keys.
            if (!_focused && !FeedbackPanel.IsTyping && !SettingsPanel.IsListening
                && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                _input.Focus();
                _focusedOnFrame = Time.frameCount;
            }

            IsTyping = _focused;
        }

        void LateUpdate()
        {
            // Scrolls to the newest line after this frame's rows were added.
            if (!_scrollPending || _logView == null) return;

            _scrollPending = false;
            var scroller = _logView.verticalScroller;
            if (scroller != null) scroller.value = scroller.highValue;
        }

        // Attaches on first need rather than in Start, once the UI shell is present.
        bool EnsureWindow()
        {
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _logView = _window.Q<ScrollView>("chat-log");
            _input = _window.Q<TextField>("chat-input");
            _resize = _window.Q<VisualElement>("chat-resize");
            _to = _window.Q<Label>("chat-to");
            _tabsStrip = _window.Q<VisualElement>("chat-tabs");
            _lock = _window.Q<Toggle>("chat-lock");
            if (_logView == null || _input == null)
            {
                // A missing element must fail loudly: both are looked up by name.
                Debug.LogError("ChatWindow.uxml needs a ScrollView named 'chat-log' and a TextField named 'chat-input'. " +
                    "ChatPanel looks both up by name, so chat will be present and dead without them.", this);
                _window = null;
                return false;
            }

            if (_resize == null)
            {
                Debug.LogWarning("ChatWindow.uxml has no element named 'chat-resize'; the window will work but cannot be resized.", this);
            }

            for (int tab = 0; tab < TabElementNames.Length; tab++)
            {
                var button = _window.Q<Button>(TabElementNames[tab]);
                _tabs[tab] = button;
                if (button == null)
                {
                    Debug.LogWarning($"ChatWindow.uxml has no Button named '{TabElementNames[tab]}'; that tab cannot be selected.", this);
                    continue;
                }
                ChatTab which = (ChatTab)tab;
                button.clicked += () => SelectTab(which);
            }

            if (_to == null)
            {
                Debug.LogWarning("ChatWindow.uxml has no Label named 'chat-to'; the input line will not say where a line goes.", this);
            }

            ConfigureInput();
            ConfigureResize();
            _drag.Bind(_window, "chat-tabs");
            ConfigureLock();

            _basesCached = false;
            _appliedAlpha = -1f;
            _window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);

            if (_size != Vector2.zero) ApplySize(_size);

            RefreshTabs();
            RefreshDestination();
            Show(false);
            return true;
        }

        void ConfigureResize()
        {
            if (_resize == null) return;

            _resize.RegisterCallback<PointerDownEvent>(evt =>
            {
                // A locked window cannot be resized either.
                if (_locked)
                {
                    evt.StopPropagation();
                    return;
                }

                _resizeFromPointer = evt.position;
                _resizeFromSize = new Vector2(_window.resolvedStyle.width, _window.resolvedStyle.height);
                _resize.CapturePointer(evt.pointerId);
                evt.StopPropagation();                          // not a press for the panel beneath
            });

            _resize.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!_resize.HasPointerCapture(evt.pointerId)) return;

                Vector2 delta = (Vector2)evt.position - _resizeFromPointer;
                MeasureLimits(out float maxWidth, out float maxHeight);
                ApplySize(new Vector2(
                    Mathf.Clamp(_resizeFromSize.x + delta.x, MinWidth, maxWidth),
                    Mathf.Clamp(_resizeFromSize.y - delta.y, MinHeight, maxHeight)));        // grows upward
                evt.StopPropagation();
            });

            _resize.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!_resize.HasPointerCapture(evt.pointerId)) return;
                _resize.ReleasePointer(evt.pointerId);
                evt.StopPropagation();
            });
        }

        void ApplySize(Vector2 size)
        {
            _size = size;
            if (_window == null) return;
            _window.style.width = size.x;
            _window.style.height = size.y;
        }

        void MeasureLimits(out float maxWidth, out float maxHeight)
        {
            maxWidth = float.MaxValue;
            maxHeight = float.MaxValue;

            VisualElement parent = _window != null ? _window.parent : null;
            if (parent == null || parent.resolvedStyle.width <= 0f || parent.resolvedStyle.height <= 0f) return;

            maxWidth = Mathf.Max(MinWidth, parent.resolvedStyle.width - ScreenMargin);
            maxHeight = Mathf.Max(MinHeight, parent.resolvedStyle.height - ScreenMargin);
        }

        void ConfigureInput()
        {
            _input.maxLength = PlayerText.MaxMessageLength;
            _input.multiline = false;

            // Nothing in chat wants rich text: a '<' in a player's message would parse as a tag.
            foreach (TextElement label in _window.Query<TextElement>().ToList()) label.enableRichText = false;

            _input.RegisterCallback<FocusInEvent>(_ => _focused = true);
            _input.RegisterCallback<FocusOutEvent>(_ => _focused = false);

            // Retargets on every keystroke, so a typed /p or /w prefix shows where the line goes.
            _input.RegisterValueChangedCallback(_ => RefreshDestination());

            _input.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _input.RegisterCallback<NavigationSubmitEvent>(evt => { Submit(_input.value); evt.StopPropagation(); }, TrickleDown.TrickleDown);

            // Cancel returns focus to the game, so the player is no longer taken to be typing.
            _input.RegisterCallback<NavigationCancelEvent>(evt => { Blur(); evt.StopPropagation(); }, TrickleDown.TrickleDown);
        }

        void OnKeyDown(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    Submit(_input.value);
                    evt.StopPropagation();
                    return;

                case KeyCode.Escape:
                    Blur();
                    evt.StopPropagation();
                    return;
            }

            // Swallow a newline however it arrived, so it never lands in the draft.
            if (evt.character == '\n' || evt.character == '\r') evt.StopPropagation();
        }

        void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ---- channels ---------------------------------------------------------

        static ChatTab TabOf(ChatLine line)
        {
            switch (line.Channel)
            {
                case ChatChannel.Party: return ChatTab.Party;
                case ChatChannel.Whisper: return ChatTab.Whispers;
                default: return ChatTab.General;
            }
        }

        // The colour class on a line's row: the game's voice for a system line, otherwise its channel's.
        static string VoiceOf(ChatLine line)
        {
            if (line.IsSystem) return VoiceGame;
            switch (line.Channel)
            {
                case ChatChannel.Party: return VoiceParty;
                case ChatChannel.Whisper: return VoiceWhisper;
                default: return VoiceGeneral;
            }
        }

        // Who a line is said by, for the tab it is shown on. On the Party tab a player's party line
        // carries the speaker's name; everywhere else the line's own attribution is used.
        static string AttributionOn(ChatLine line, ChatTab tab)
        {
            if (tab == ChatTab.Party && line.Channel == ChatChannel.Party && !line.IsSystem) return line.Name + ": ";
            return line.Attribution;
        }

        void SelectTab(ChatTab tab)
        {
            _tab = tab;
            _unread[(int)tab] = false;
            RefreshTabs();

            // Every row is repainted for the new tab, and the view returns to the newest line.
            for (int i = 0; i < _lines.Count; i++) Paint(_lines[i]);
            _stickToBottom = true;
            _scrollPending = true;

            // The destination of an unprefixed line depends on the tab.
            RefreshDestination();
        }

        void RefreshTabs()
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                var button = _tabs[i];
                if (button == null) continue;
                button.EnableInClassList(TabSelectedClass, i == (int)_tab);
                button.EnableInClassList(TabUnreadClass, _unread[i]);
            }
        }

        // Fills a row for the current tab: the name label is hidden when there is no attribution,
        // and the row itself is hidden when the line does not belong to the tab.
        void Paint(LineView view)
        {
            string name = AttributionOn(view.Line, _tab);
            view.Name.text = name;
            view.Name.style.display = string.IsNullOrEmpty(name) ? DisplayStyle.None : DisplayStyle.Flex;

            view.Text.text = view.Line.Text;
            view.Row.style.display = _tab == ChatTab.All || view.Tab == _tab ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void RefreshDestination()
        {
            if (_input == null) return;

            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            ChatChannel destination = DestinationOf(_input.value, client, out string target);

            // Where the next Enter will send the draft.
            if (_to != null)
            {
                switch (destination)
                {
                    case ChatChannel.Party: _to.text = "Party"; break;
                    case ChatChannel.Whisper: _to.text = target != null ? "To " + target : "Whisper"; break;
                    default: _to.text = "General"; break;
                }
                _to.EnableInClassList(ToPartyClass, destination == ChatChannel.Party);
                _to.EnableInClassList(ToWhisperClass, destination == ChatChannel.Whisper);
            }

            _input.EnableInClassList(InputPartyClass, destination == ChatChannel.Party);
            _input.EnableInClassList(InputWhisperClass, destination == ChatChannel.Whisper);
        }

        ChatChannel DestinationOf(string draft, WorldClient client, out string target)
        {
            target = null;

            string message;

            // A /w draft, even a half-typed one, routes as a whisper. The partner is named once the
            // typed name matches a character, either with a message after it or on its own.
            if (ChatCommands.TryStripWhisper(draft, out message))
            {
                if (client != null)
                {
                    string partner;
                    if (ChatCommands.TrySplitWhisper(message, n => client.TryGetCharacterId(n, out _), out partner, out _)) target = partner;
                    else if (message.Length > 0 && client.TryGetCharacterId(message, out _)) target = message;      // the bare /w name
                }
                return ChatChannel.Whisper;
            }

            if (ChatCommands.TryStripReply(draft, out message))
            {
                target = _log.WhisperPartner;
                return ChatChannel.Whisper;
            }

            // A line that is not a command may carry a channel prefix; otherwise the tab decides.
            if (!ChatCommands.TryParse(draft, out _, out _))
            {
                ChatCommands.StripChannel(draft, out ChatChannel prefixed);
                if (prefixed == ChatChannel.Party) return ChatChannel.Party;
            }

            switch (_tab)
            {
                case ChatTab.Party: return ChatChannel.Party;
                case ChatTab.Whispers: target = _log.WhisperPartner; return ChatChannel.Whisper;
                default: return ChatChannel.World;
            }
        }

        // Return can arrive both as a key and as a navigation submit; the frame guard sends once.
        void Submit(string text)
        {
            // Also ignores the Return that just focused the field.
            if (Time.frameCount == _focusedOnFrame || Time.frameCount == _submittedOnFrame) return;
            _submittedOnFrame = Time.frameCount;

            if (string.IsNullOrWhiteSpace(text))
            {
                _input.SetValueWithoutNotify(string.Empty);
                Blur();
                RefreshDestination();
                return;
            }

            if (!TryRunCommand(text) && !TrySendWhisper(text)) Say(text);

            // Cleared whatever ran. SetValueWithoutNotify does not fire the value-changed callback,
            // so the destination is refreshed here.
            _input.SetValueWithoutNotify(string.Empty);
            _input.cursorIndex = 0;
            _input.selectIndex = 0;
            RefreshDestination();
        }

        void Say(string text)
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null) return;

            string body = ChatCommands.StripChannel(text, out ChatChannel channel);

            // An unprefixed line follows the tab.
            if (channel == ChatChannel.World)
            {
                switch (_tab)
                {
                    case ChatTab.Party: channel = ChatChannel.Party; break;
                    case ChatTab.Whispers: Reply(client, body); return;
                }
            }

            client.SendChat(body, channel);
        }

        bool TryRunCommand(string text)
        {
            if (!ChatCommands.TryParse(text, out ChatCommandKind kind, out string argument)) return false;

            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null) return true;

            switch (kind)
            {
                case ChatCommandKind.Invite: Invite(client, argument); break;
                case ChatCommandKind.Leave: client.SendPartyAction(PartyAction.Leave, 0); break;
                case ChatCommandKind.Gear:
                    _runner.GetComponent<GearMenuPanel>()?.Toggle();
                    break;
            }
            return true;
        }

        // A /w or /r line is always handled here, sent or refused, and never said aloud.
        bool TrySendWhisper(string text)
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;

            if (ChatCommands.TryStripWhisper(text, out string argument))
            {
                if (client == null) return true;
                if (argument.Length == 0)
                {
                    _log.AddLocal("Usage: /w <name> <message>", ChatChannel.Whisper);
                    return true;
                }

                if (!ChatCommands.TrySplitWhisper(argument, n => client.TryGetCharacterId(n, out _), out string target, out string message))
                {
                    _log.AddLocal(client.TryGetCharacterId(argument, out _) ? "Usage: /w <name> <message>" : "Nobody here by that name.", ChatChannel.Whisper);
                    return true;
                }

                Whisper(client, target, message);
                return true;
            }

            if (ChatCommands.TryStripReply(text, out argument))
            {
                if (client == null) return true;
                if (argument.Length == 0)
                {
                    _log.AddLocal("Usage: /r <message>", ChatChannel.Whisper);
                    return true;
                }

                Reply(client, argument);
                return true;
            }

            return false;
        }

        void Reply(WorldClient client, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            string partner = _log.WhisperPartner;
            if (partner == null)
            {
                _log.AddLocal("Nobody has whispered you yet. Use /w <name> <message>.", ChatChannel.Whisper);
                return;
            }

            Whisper(client, partner, message);
        }

        void Whisper(WorldClient client, string name, string message)
        {
            if (!client.TryGetCharacterId(name, out int toCharacterId))
            {
                _log.AddLocal("Nobody here by that name.", ChatChannel.Whisper);
                return;
            }

            if (toCharacterId == client.CharacterId)
            {
                _log.AddLocal("That is you.", ChatChannel.Whisper);
                return;
            }

            client.SendWhisper(message, toCharacterId);
        }

        void Invite(WorldClient client, string name)
        {
            if (name.Length == 0)
            {
                _log.AddLocal("Usage: /invite <name>", ChatChannel.Party);
                return;
            }

            if (!client.TryGetCharacterId(name, out int characterId))
            {
                _log.AddLocal("Nobody here by that name.", ChatChannel.Party);
                return;
            }

            _log.AddLocal("Inviting " + name.Trim() + "...", ChatChannel.Party);
            client.SendPartyAction(PartyAction.Invite, characterId);
        }

        void Append(ChatLine line)
        {
            if (_logView == null) return;

            // Up to 200 rows; beyond that the oldest row is recycled and moved to the end.
            LineView view;
            if (_lines.Count < 200)
            {
                view = NewLineView();
                _logView.Add(view.Row);
            }
            else
            {
                view = _lines[0];
                _lines.RemoveAt(0);
                if (view.Row.parent != _logView.contentContainer) _logView.Add(view.Row);
            }

            view.Line = line;
            view.Tab = TabOf(line);

            // The row only ever carries its own line's voice class. A fresh view has worn none yet.
            string voice = VoiceOf(line);
            if (view.Voice != voice)
            {
                if (view.Voice != null) view.Row.RemoveFromClassList(view.Voice);
                view.Row.AddToClassList(voice);
                view.Voice = voice;
            }

            Paint(view);
            view.Row.BringToFront();
            _lines.Add(view);

            // A line arriving on a tab other than the one being read marks that tab unread. The All
            // tab shows everything, so it marks nothing.
            if (_tab != ChatTab.All && view.Tab != _tab && !_unread[(int)view.Tab])
            {
                _unread[(int)view.Tab] = true;
                RefreshTabs();
            }
        }

        // A row of two labels: the speaker and the text.
        static LineView NewLineView()
        {
            var row = new VisualElement();
            row.AddToClassList("chat-line");
            var name = UiShell.NewLabel("chat-line__name");
            var text = UiShell.NewLabel("chat-line__text");
            row.Add(name);
            row.Add(text);
            return new LineView { Row = row, Name = name, Text = text };
        }

        bool IsAtBottom()
        {
            // A log too short to scroll counts as being at the bottom.
            var scroller = _logView != null ? _logView.verticalScroller : null;
            if (scroller == null || scroller.highValue <= scroller.lowValue) return true;
            return scroller.value >= scroller.highValue - 1f;
        }

        void Blur()
        {
            _input?.Blur();
            _focused = false;
            IsTyping = false;
        }

        sealed class LineView
        {
            public VisualElement Row;
            public Label Name;
            public Label Text;
            public ChatLine Line;
            public ChatTab Tab;
            public string Voice;          // the voice class currently worn, so the next recycle can swap it
        }

        enum ChatTab : byte { All, General, Party, Whispers }
    }
}
