using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using GameCore;

namespace GameClient
{
    /// The dialogue panel: the speaker, what is being said and the replies, refreshed
    /// in place every frame and answered with a number key or a click. What is on
    /// screen is <c>UI/DialogueWindow.uxml</c>.
    ///
    /// Reached through <see cref="SimRunner.ActiveClient"/>, so the conversation is
    /// always the one of the client currently being played.
    [RequireComponent(typeof(SimRunner))]
    public class DialoguePanel : MonoBehaviour
    {
        private const string WindowResource = "UI/DialogueWindow";
        private const string WindowName = "dialogue-window";

        /// Whether the rest of the party is with the speaking role, as of the last refresh.
        private bool _partyPresent = true;

        /// True while a conversation is on screen.
        public static bool IsOpen { get; private set; }

        public bool ContainsPointer(Vector2 guiPoint)
        {
            var shell = UiShell.Instance;
            return shell != null && _window != null && shell.WindowContains(_window, guiPoint);
        }

        /// Close the conversation if it is open -- Escape says goodbye. Returns whether
        /// there was one, so the caller can stop looking at that key.
        public bool TryClose() => _session.TryClose(_runner.ActiveClient);

        public DialogueSession Session => _session;

        private readonly DialogueSession _session = new DialogueSession();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Bottom);
        private readonly CharacterPreview _booth = new CharacterPreview("Conversation");
        private readonly List<bool> _entryShown = new List<bool>();
        private readonly List<string> _needTexts = new List<string>();
        private int _portraitColumnShown = -1;
        private readonly List<Button> _entries = new List<Button>();
        private readonly List<Label> _needs = new List<Label>();
        private readonly List<bool> _needShown = new List<bool>();
        private readonly List<DialogueOption> _drawn = new List<DialogueOption>();
        private readonly List<Label> _caps = new List<Label>();
        private readonly List<int> _numbers = new List<int>();
        /// -1 until the window has been shown or hidden once, then 0/1.
        private int _shown = -1;

        private SimRunner _runner;
        private EntityRenderer _entities;
        private InventoryPanel _inventory;
        private EquipmentPanel _equipment;
        private PartyPanel _party;

        private VisualElement _layer;
        private VisualElement _window;
        private Label _speaker;
        private Label _text;
        private VisualElement _options;
        private Label _status;
        private VisualElement _portraitColumn;
        private VisualElement _portrait;
        // The speaker's portrait texture currently shown in the portrait frame.
        private RenderTexture _portraitTexture;

        // What is already on screen, so a frame that changes nothing changes nothing.
        private int _built = -1;
        private bool _hasBuilt;
        private string _paintedSpeaker;
        private string _paintedText;
        private string _paintedStatus;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            IsOpen = false;
            Show(false);
        }

        // The portrait renders into its own RenderTexture -- without this it would
        // outlive the panel.
        private void OnDestroy() => _booth.Dispose();

        private void Update()
        {
            var client = _runner.ActiveClient;
            _session.Update(client, Time.deltaTime);
            IsOpen = _session.IsTalking;

            if (!EnsureWindow())
            {
                return;
            }

            bool wanted = IsOpen && client != null && client.IsReady;
            Show(wanted);
            if (!wanted)
            {
                return;
            }

            Refresh(client);

            // Number shortcuts stand down while something else owns the keyboard, so
            // closing a dialog with E can never also pick a reply.
            if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping)
            {
                PollNumberKeys(client);
            }
        }

        private void PollNumberKeys(WorldClient client)
        {
            int count = Mathf.Min(_drawn.Count, 9);
            for (int i = 0; i < count; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                {
                    Pick(client, _drawn[i]);
                    return;
                }
            }
        }

        private void Pick(WorldClient client, DialogueOption option)
        {
            // An option that leads into a story is refused until the whole party is here.
            if (client == null || _session.LeadsIntoStory(option) && !_partyPresent)
            {
                return;
            }
            _session.TryPick(client, option, Skills, Bag, Gear, Quests, client.Quests);
        }

        // --- The window -------------------------------------------------

        /// Attach the window once the UI shell exists; false until it is there.
        private bool EnsureWindow()
        {
            if (_window != null && _window.panel != null)
            {
                return true;
            }
            var shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }
            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
            {
                return false;
            }
            _layer = _window.parent;

            // Bind by name rather than by position, and say so when a name is wrong.
            _speaker = Require<Label>("dialogue-speaker");
            _text = Require<Label>("dialogue-text");
            _options = Require<VisualElement>("dialogue-options");
            _status = Require<Label>("dialogue-status");
            _portraitColumn = Require<VisualElement>("dialogue-portrait-column");
            _portrait = Require<VisualElement>("dialogue-portrait");
            if (_text == null || _options == null)
            {
                // The speech line is the panel; showing the room without it is not a
                // fallback anyone asked for, so take it down rather than show half of one.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            var close = Require<Button>("dialogue-close");
            if (close != null)
            {
                close.clicked += () => TryClose();
            }
            _drag.Bind(_window, "dialogue-speech");

            // Every text surface this panel owns shows server or player text verbatim,
            // so rich text is off everywhere.
            foreach (var label in _layer.Query<TextElement>().ToList())
            {
                label.enableRichText = false;
            }

            _hasBuilt = false;
            _paintedSpeaker = _paintedText = _paintedStatus = null;
            _shown = -1;
            _portraitTexture = null;
            _portraitColumnShown = -1;
            _entries.Clear();
            _needs.Clear();
            _needShown.Clear();
            _entryShown.Clear();
            _needTexts.Clear();
            Show(false);
            return true;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            var element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError(
                    $"DialogueWindow.uxml has no {typeof(T).Name} named '{name}'. DialoguePanel "
                    + "looks it up by that name, so a conversation will open with that part of "
                    + "it dead. Put the name back, or ask for the panel to be pointed at the new one.",
                    this);
            }
            return element;
        }

        private void Refresh(WorldClient client)
        {
            SetText(_speaker, SpeakerName(), ref _paintedSpeaker);
            SetText(_text, _session.Text, ref _paintedText);

            // Rebuild only when the conversation itself changed, never each frame --
            // a rebuilt button mid-click is how a click gets lost.
            int signature = Signature();
            if (!_hasBuilt || signature != _built)
            {
                _built = signature;
                _hasBuilt = true;
                BuildOptions(client);
            }

            _partyPresent = PartyPresent(client);
            RefreshOptions(client);
            RefreshStatus(client);
            RefreshPortrait(client);
        }

        /// True when every other party member is in view of the speaking role -- and
        /// also when that cannot be judged.
        private bool PartyPresent(WorldClient client)
        {
            var party = Party;
            if (client == null || party == null || party.Members.Count == 0)
            {
                return true;
            }
            if (_session.Speaker.Kind != TargetKind.Entity
                || !client.TryGetEntityRenderState(
                    _session.Speaker.Id, out var rolePosition, out _))
            {
                return true;
            }
            for (int i = 0; i < party.Members.Count; i++)
            {
                int characterId = party.Members[i].CharacterId;
                if (characterId == client.CharacterId)
                {
                    continue;
                }
                if (!client.TryGetRemoteRenderState(characterId, out var memberPosition, out _)
                    || !InterestRules.IsInView(memberPosition, rolePosition, false))
                {
                    return false;
                }
            }
            return true;
        }

        private int Signature()
        {
            int hash = 17;
            hash = hash * 31 + _session.DialogueId;
            hash = hash * 31 + _session.NodeId;
            hash = hash * 31 + _session.Options.Count;
            for (int i = 0; i < _session.Options.Count; i++)
            {
                hash = hash * 31 + (int)_session.Options[i].Id;
            }
            return hash;
        }

        private void BuildOptions(WorldClient client)
        {
            _options.Clear();
            _entries.Clear();
            _needs.Clear();
            _needShown.Clear();
            _entryShown.Clear();
            _needTexts.Clear();
            _caps.Clear();
            _numbers.Clear();

            for (int i = 0; i < _session.Options.Count; i++)
            {
                DialogueOption option = _session.Options[i];

                var row = Row(key: string.Empty, option.Text, out var cap);
                cap.style.display = DisplayStyle.None;
                row.clicked += () => Pick(_runner.ActiveClient, option);

                // An option with a condition, or one that leads into a story, gets a
                // second line saying what it is waiting on.
                Label need = null;
                if (option.Condition.Kind != DialogueConditionKind.None
                        || _session.LeadsIntoStory(option))
                {
                    need = new Label(string.Empty);
                    need.enableRichText = false;
                    need.pickingMode = PickingMode.Ignore;
                    need.AddToClassList("conversation__need");
                    need.style.display = DisplayStyle.None;
                    row.Add(need);
                }

                _options.Add(row);
                _entries.Add(row);
                _needs.Add(need);
                _needShown.Add(false);
                _entryShown.Add(true);
                _needTexts.Add(null);
                _caps.Add(cap);
                _numbers.Add(0);
            }

            if (_session.Options.Count == 0)
            {
                // A conversation that ran out of questions still needs a way out.
                var bye = Row("Esc", "Goodbye.", out _);
                bye.clicked += () => TryClose();
                _options.Add(bye);
            }
        }

        private static Button Row(string key, string words, out Label cap)
        {
            var row = new Button();
            row.enableRichText = false;
            row.AddToClassList("conversation__option");

            // The key is its own label, ahead of the reply.
            var number = new Label(key);
            number.enableRichText = false;
            number.pickingMode = PickingMode.Ignore;
            cap = number;
            cap.AddToClassList("conversation__key");
            row.Add(cap);

            var line = new Label(words);
            line.enableRichText = false;
            line.pickingMode = PickingMode.Ignore;
            line.AddToClassList("conversation__reply");
            row.Add(line);

            return row;
        }

        private void RefreshOptions(WorldClient client)
        {
            var journal = Quests;
            var questDefs = client?.Quests;
            _session.Drawn(Skills, Bag, Gear, journal, questDefs, _drawn);

            // Only what is drawn takes a row. Everything else is taken *off the layout*
            // -- a row that kept its place would leave a hole wherever a row used to be.
            int row = 0;
            for (int i = 0; i < _entries.Count && i < _session.Options.Count; i++)
            {
                DialogueOption option = _session.Options[i];
                bool drawn = row < _drawn.Count && ReferenceEquals(_drawn[row], option);
                if (_entryShown[i] != drawn)
                {
                    _entryShown[i] = drawn;
                    _entries[i].style.display = drawn ? DisplayStyle.Flex : DisplayStyle.None;
                }

                int digit = drawn ? ++row : 0;
                SetNumber(i, digit <= 9 ? digit : 0);
                if (!drawn)
                {
                    continue;
                }

                var verdict = _session.Judge(option, Skills, Bag, Gear, journal, questDefs);
                bool awaited = _session.LeadsIntoStory(option) && !_partyPresent;
                bool ready = !_session.IsListening
                    && verdict == ConditionVerdict.Met
                    && !awaited;
                _entries[i].SetEnabled(ready);

                var need = _needs[i];
                if (need == null)
                {
                    continue;
                }

                bool show = !ready && !_session.IsListening;
                if (show)
                {
                    string quest = !awaited
                        ? option.Condition.Describe(
                            client?.Items,
                            questDefs,
                            Skills?.Own, journal?.Log, Gear?.Worn, Bag?.Own)
                        : "Party not here";
                    string text = quest.Length > 0 ? "Requires " + quest : string.Empty;
                    if (_needTexts[i] != text)
                    {
                        _needTexts[i] = text;
                        need.text = text;
                    }
                    show = text.Length > 0;
                }
                if (_needShown[i] != show)
                {
                    _needShown[i] = show;
                    need.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        private void SetNumber(int row, int number)
        {
            if (_numbers[row] == number)
            {
                return;
            }
            _numbers[row] = number;
            var cap = _caps[row];
            cap.text = number > 0
                ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            cap.style.display = number > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void RefreshStatus(WorldClient client)
        {
            bool alert = _session.LastEnd == DialogueEnd.InventoryFull
                || _session.LastEnd == DialogueEnd.PartyAbsent;
            string text = _session.LastEnd == DialogueEnd.InventoryFull ? "Your bag is full."
                : _session.LastEnd == DialogueEnd.PartyAbsent ? "Your party needs to be here."
                : Hint(client);
            SetText(_status, text, ref _paintedStatus);
            _status?.EnableInClassList("statusline--alert", alert);
            _status?.EnableInClassList("statusline--muted", !alert);
        }

        private string Hint(WorldClient client)
        {
            if (_session.IsListening)
            {
                return (client != null && client.TryGetName(_session.Chooser, out var name)
                           ? name : "Somebody")
                    + " is choosing  ·  Esc to stop listening";
            }
            int count = Mathf.Min(_drawn.Count, 9);
            return count switch
            {
                0 => "Esc to leave",
                1 => "1 or click to answer  ·  Esc to leave",
                _ => $"1–{count} or click to answer  ·  Esc to leave",
            };
        }

        /// The speaker's portrait, drawn into the window's portrait frame -- and the
        /// portrait column hidden when the speaker is not a role that can be found.
        private void RefreshPortrait(WorldClient client)
        {
            if (_portrait == null || _portraitColumn == null)
            {
                return;
            }

            var entities = ResolveEntities();
            if (entities == null || client == null
                || _session.Speaker.Kind != TargetKind.Entity
                || !entities.Table.TryGet(_session.Speaker.Id, out var role))
            {
                ShowPortraitColumn(false);
                ShowPortrait(false);
                return;
            }

            ShowPortraitColumn(true);

            // The size comes from layout. An unresolved rect (the first frame after the
            // window is shown) leaves the last buffer in place rather than flickering
            // the portrait out.
            var shell = UiShell.Instance;
            if (shell == null || !shell.TryGetGuiRect(_portrait, out var guiRect)
                || guiRect.width < 8f || guiRect.height < 8f)
            {
                return;
            }

            int width = Mathf.Clamp(Mathf.RoundToInt(guiRect.width), 32, 1024);
            int height = Mathf.Clamp(Mathf.RoundToInt(guiRect.height), 32, 1024);

            // A role that cannot be built takes the portrait off.
            if (!_booth.TryBuildEntity(client, in role, width, height))
            {
                ShowPortrait(false);
                return;
            }
            _booth.SetVisible(true);
            ShowPortrait(true);
        }

        private void ShowPortraitColumn(bool visible)
        {
            int state = visible ? 1 : 0;
            if (_portraitColumnShown == state)
            {
                return;
            }
            _portraitColumnShown = state;
            _portraitColumn.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void ShowPortrait(bool visible)
        {
            if (!visible)
            {
                _booth.SetVisible(false);
            }
            if (_portrait == null)
            {
                return;
            }
            var texture = visible ? _booth.Texture : null;
            if (ReferenceEquals(texture, _portraitTexture))
            {
                return;
            }
            _portraitTexture = texture;
            if (texture != null)
            {
                _portrait.style.backgroundImage =
                    Background.FromRenderTexture(texture);
            }
            else
            {
                _portrait.style.backgroundImage = StyleKeyword.None;
            }
        }

        private string SpeakerName()
        {
            var entities = ResolveEntities();
            if (entities != null && _session.Speaker.Kind == TargetKind.Entity
                && entities.Table.TryGet(_session.Speaker.Id, out var role)
                && !string.IsNullOrEmpty(role.DisplayName))
            {
                return role.DisplayName;
            }

            // Say something rather than nothing when the role cannot be found.
            return "???";
        }

        private SkillBook Skills => SkillsPanel.Instance != null ? SkillsPanel.Instance.Book : null;

        private Backpack Bag
        {
            get
            {
                if (_inventory == null)
                {
                    _inventory = GetComponent<InventoryPanel>();
                }
                return _inventory != null ? _inventory.Bag : null;
            }
        }

        private Loadout Gear
        {
            get
            {
                if (_equipment == null)
                {
                    _equipment = GetComponent<EquipmentPanel>();
                }
                return _equipment != null ? _equipment.Worn : null;
            }
        }

        private static QuestJournal Quests =>
            QuestJournalPanel.Instance != null ? QuestJournalPanel.Instance.Journal : null;

        private PartyBook Party
        {
            get
            {
                if (_party == null)
                {
                    _party = GetComponent<PartyPanel>();
                }
                return _party != null ? _party.Book : null;
            }
        }

        private EntityRenderer ResolveEntities()
        {
            if (_entities == null)
            {
                _entities = GetComponent<EntityRenderer>();
            }
            return _entities;
        }

        // Only write when the value changes; this runs every frame.
        private void Show(bool visible)
        {
            int state = visible ? 1 : 0;
            if (_shown == state)
            {
                return;
            }
            _shown = state;
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!visible)
            {
                // A hidden window keeps no portrait from the last conversation.
                ShowPortrait(false);
            }
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            if (element == null || value == last)
            {
                return;
            }
            element.text = value;
            last = value;
        }
    }
}
