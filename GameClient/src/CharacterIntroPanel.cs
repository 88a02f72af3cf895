using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    [RequireComponent(typeof(SimRunner))]
    public class CharacterIntroPanel : MonoBehaviour
    {
        private const string WindowResource = "UI/CharacterIntro";
        private const string WindowName = "character-intro";

        [Header("Timing")]
        [SerializeField, Tooltip("Seconds to fade to black after signing in, and to fade back off again.")]
        private float fadeSeconds = 0.45f;
        [SerializeField, Tooltip("Seconds for the camera to travel from the portrait shot to the playing position.")]
        private float flyInSeconds = 1.25f;

        /// <summary>True while any character-select surface is up.  Cleared on every exit path.</summary>
        public static bool IsShowing { get; private set; }

        /// <summary>1 at the portrait shot, easing to 0 as the camera flies back to the playing
        /// position (0 when nothing is showing).</summary>
        public float CameraBlend => _blend;

        private enum Phase
        {
            Idle,
            /// <summary>Signing in behind the fade, waiting for the character to exist so the camera
            /// has something to look at.</summary>
            Holding,
            /// <summary>Facing the character, with the window on it.</summary>
            Waiting,
            /// <summary>The welcome page is up after Play; dismissed only by Continue.</summary>
            Briefing,
            /// <summary>Playing, with the camera flying back.</summary>
            Moving,
        }

        private SimRunner _runner;

        private Phase _phase = Phase.Idle;
        private float _blend;
        private bool _neverAdvanced = true;
        private float _black;
        private float _moved;
        // The last status that was not Connecting: a fade starts only when connecting follows a
        // disconnected or failed session.
        private WorldSession.Status _settled;

        private VisualElement _layer;
        private VisualElement _window;
        private VisualElement _fade;
        private Label _fadeLine;
        private bool _fadeRaised;
        // Whether the other windows are hidden right now, so the hide and the restore each run once
        // per change.
        private bool _hidTheInterface;

        private VisualElement _stats;
        private VisualElement _footer;
        // Null when the window has no Continue button: Play then goes straight to the fly-in.
        private VisualElement _welcome;
        private Label _name;
        private Label _world;
        private Label _total;
        private VisualElement _skillList;
        private VisualElement _gearList;

        private readonly List<SkillRow> _skills = new List<SkillRow>();
        private readonly List<GearRow> _gear = new List<GearRow>();

        // What each element was last asked to show, keyed to the client it was read from: a fresh
        // client for the next arrival should not hold the last one's numbers up.
        private string _paintedName;
        private string _paintedWorld;
        private string _paintedTotal;
        private string _paintedFadeLine;
        private WorldClient _paintedFor;

        private struct SkillRow
        {
            public SkillId Skill;
            public VisualElement Well;
            public VisualElement Icon;
            public Label Initial;
            public Label Level;
            /// <summary>The xp the cells were last made to show.</summary>
            public int PaintedXp;
        }

        private struct GearRow
        {
            public EquipSlot Slot;
            public VisualElement Icon;
            public Label Item;
            public string Painted;
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        /// <summary>
        /// Disabling mid-sequence must not leave the cover up or the other windows hidden, so the
        /// fade is zeroed at once rather than eased, painted, and the interface restored before the
        /// component stops updating.
        /// </summary>
        private void OnDisable()
        {
            Reset();
            _black = 0f;
            IsShowing = false;
            ShowWindow(false);
            PaintFade();
            SetInterfaceHidden(false);
        }

        private void Update()
        {
            WorldSession session = _runner.Session;
            // A local session, or none, has no sign-in to cover: the sequence is dropped every
            // frame until a remote session exists.
            if (!_runner.IsRemote || session == null)
            {
                Reset();
            }
            else
            {
                Advance(session);
            }

            IsShowing = _phase != Phase.Idle;

            // Eased toward its target every frame, not set.
            float target = _phase == Phase.Holding ? 1f : 0f;
            // With fadeSeconds of 0.45 and a 60 fps frame (about 0.0167 s) each step moves about
            // 0.037, so a full fade takes about 27 frames; zero or negative fadeSeconds jumps in
            // one frame.
            float step = fadeSeconds > 0f ? Time.deltaTime / fadeSeconds : 1f;
            _black = Mathf.MoveTowards(_black, target, step);

            // The window parts are shown only in the phase they belong to: stats and footer while
            // Waiting, the welcome page while Briefing, nothing while Holding or Moving.
            if (EnsureWindow())
            {
                bool waiting = _phase == Phase.Waiting;
                bool briefing = _phase == Phase.Briefing;
                ShowWindow(waiting || briefing);
                SetDisplay(_stats, waiting);
                SetDisplay(_footer, waiting);
                SetDisplay(_welcome, briefing);
                if (waiting)
                {
                    Refresh(session);
                }
            }

            if (EnsureFade())
            {
                PaintFade();
            }

            // Last, so everything just decided above has already painted before the rest of the
            // interface goes.  Gated on the layer and the fade actually being there.
            SetInterfaceHidden(IsShowing && _layer != null && _fade != null);
        }

        /// <summary>Apply or restore the hide of every window but this layer and the fade.</summary>
        private void SetInterfaceHidden(bool hidden)
        {
            if (hidden == _hidTheInterface)
            {
                return;
            }
            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return;
            }
            if (hidden)
            {
                shell.HideWindowsExcept(_layer, _fade);
            }
            else
            {
                shell.RestoreWindows();
            }
            _hidTheInterface = hidden;
        }

        // ------------------------------------------------------------------
        // Sequence.

        private void Advance(WorldSession session)
        {
            WorldSession.Status status = session.State;
            bool inWorld = _runner.ActiveClient != null;

            // The hold starts when a connection attempt follows a disconnected or failed session.
            // The very first one snaps straight to black.
            if (status == WorldSession.Status.Connecting)
            {
                // Only a transition out of Disconnected or Failed starts the hold; _settled keeps
                // its default until a non-Connecting status is seen, so repeated Connecting frames
                // during one attempt never restart it.
                if (_phase == Phase.Idle && (_settled == WorldSession.Status.Offline
                    || _settled == WorldSession.Status.Failed))
                {
                    _phase = Phase.Holding;
                    _blend = 1f;
                    // On the first frame ever advanced there is nothing on screen to fade from, so
                    // the cover is set fully black at once instead of easing up.
                    if (_neverAdvanced)
                    {
                        _black = 1f;
                    }
                }
            }
            else
            {
                _settled = status;
            }
            // Cleared after the check above, so only the very first Advance can snap to black.
            _neverAdvanced = false;

            switch (_phase)
            {
                case Phase.Holding:
                    // Waits behind the black for the character to exist.
                    if (inWorld)
                    {
                        _phase = Phase.Waiting;
                    }
                    else if (status != WorldSession.Status.Connecting)
                    {
                        // The attempt ended before the character came: nothing to show, and the
                        // surface must not be left sealed shut.
                        Reset();
                    }
                    break;

                case Phase.Waiting:
                case Phase.Briefing:
                    // The world went away while this was up: sweep the window instead of standing
                    // in a world that is not there.
                    if (!inWorld)
                    {
                        Reset();
                    }
                    break;

                case Phase.Moving:
                    // Nothing is being flown any more, so the move must not linger into the next
                    // character.
                    if (!inWorld)
                    {
                        Reset();
                        break;
                    }
                    _moved += Time.deltaTime;
                    // With flyInSeconds of 1.25, after 0.625 s elapsed is 0.5 and SmoothStep gives
                    // 0.5, so the blend is 0.5; the ease is slow at both ends. Zero or negative
                    // flyInSeconds finishes in one frame.
                    float elapsed = flyInSeconds > 0f ? Mathf.Clamp01(_moved / flyInSeconds) : 1f;
                    _blend = 1f - Mathf.SmoothStep(0f, 1f, elapsed);
                    // The flight ends by returning to Idle, which zeroes the blend and drops
                    // IsShowing.
                    if (elapsed >= 1f)
                    {
                        Reset();
                    }
                    break;
            }
        }

        /// <summary>Back to no window at all: phase idle, camera blend and flight time zeroed.  The
        /// fade eases off on its own in Update.</summary>
        private void Reset()
        {
            _phase = Phase.Idle;
            _blend = 0f;
            _moved = 0f;
        }

        /// <summary>Play: to the welcome page when there is one, otherwise straight into the fly-in.</summary>
        private void BeginPlaying()
        {
            if (_phase != Phase.Waiting)
            {
                return;
            }
            // _welcome is null when the window lacks a welcome element or a Continue button, so
            // the Briefing phase can only be entered when it can also be left.
            _phase = _welcome != null ? Phase.Briefing : Phase.Moving;
            // The flight clock restarts here and again at Continue, so time spent on the welcome
            // page is not counted into the fly-in.
            _moved = 0f;
        }

        /// <summary>Continue from the welcome page into the fly-in.</summary>
        private void ContinuePlaying()
        {
            if (_phase != Phase.Briefing)
            {
                return;
            }
            _phase = Phase.Moving;
            _moved = 0f;
        }

        // ------------------------------------------------------------------
        // Window.

        private bool EnsureWindow()
        {
            // A window that was detached from its panel has a null panel and is rebuilt from
            // scratch, including the rows and button handlers.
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
            // The layer is the window's parent; it is what the interface hide spares and what is
            // removed when Play is missing.
            _layer = _window.parent;

            _stats = Require<VisualElement>("character-intro-stats");
            _footer = Require<VisualElement>("character-intro-footer");
            _welcome = Require<VisualElement>("character-intro-welcome");
            _name = Require<Label>("character-intro-name");
            _world = Require<Label>("character-intro-world");
            _total = Require<Label>("character-intro-total");
            _skillList = Require<VisualElement>("character-intro-skills");
            _gearList = Require<VisualElement>("character-intro-gear");

            Button play = Require<Button>("character-intro-play");
            Button resume = Require<Button>("character-intro-continue");
            if (play == null)
            {
                // Without Play there is no way to start, and the camera would stay parked on the
                // portrait for ever.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }
            play.clicked += BeginPlaying;
            if (resume != null)
            {
                resume.clicked += ContinuePlaying;
            }
            else
            {
                // No button to leave the welcome page by: never show it.
                _welcome = null;
            }

            BuildSkillRows();
            BuildGearRows();

            // Rich text is switched off on every label in the layer, so names and item names are
            // drawn as typed and markup in them is never interpreted.
            foreach (TextElement text in _layer.Query<TextElement>().ToList())
            {
                text.enableRichText = false;
            }

            // The painted caches are cleared so a rebuilt window repaints everything rather than
            // trusting text from the old elements.
            _paintedName = null;
            _paintedWorld = null;
            _paintedTotal = null;
            _paintedFor = null;
            ShowWindow(false);
            return true;
        }

        private bool EnsureFade()
        {
            if (_fade != null && _fade.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }
            _fade = shell.AttachLayer("screenfade");
            if (_fade == null)
            {
                return false;
            }

            _fadeLine = UiShell.NewLabel("screenfade__line");
            _fade.Add(_fadeLine);
            _fade.style.display = DisplayStyle.None;
            _fadeRaised = false;
            _paintedFadeLine = null;
            return true;
        }

        // ------------------------------------------------------------------
        // Paint.

        private T Require<T>(string name) where T : VisualElement
        {
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError("CharacterIntro.uxml has no " + typeof(T).Name + " named '" + name + "'. "
                    + "CharacterIntroPanel looks it up by that name, so the character screen will come up with "
                    + "that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.", this);
            }
            return element;
        }

        private void BuildSkillRows()
        {
            if (_skillList == null)
            {
                return;
            }
            // Both the elements and the row list are cleared so a rebuild never leaves rows
            // pointing at detached elements.
            _skillList.Clear();
            _skills.Clear();
            foreach (SkillId skill in Skill.All)
            {
                var row = new VisualElement { name = "character-intro-skill-" + skill };
                row.AddToClassList("character-intro__skill");
                row.pickingMode = PickingMode.Ignore;
                var well = new VisualElement { pickingMode = PickingMode.Ignore };
                well.AddToClassList("character-intro__well");
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("character-intro__icon");
                Label initial = UiShell.NewLabel("character-intro__initial");
                initial.pickingMode = PickingMode.Ignore;
                well.Add(icon);
                well.Add(initial);
                Label name = UiShell.NewLabel("character-intro__skill-name");
                name.text = Skill.DisplayName(skill);
                name.pickingMode = PickingMode.Ignore;
                Label level = UiShell.NewLabel("character-intro__level");
                level.pickingMode = PickingMode.Ignore;
                row.Add(well);
                row.Add(name);
                row.Add(level);
                _skillList.Add(row);
                // PaintedXp of -1 forces the first refresh to paint, as it differs from any xp
                // read.
                _skills.Add(new SkillRow { Skill = skill, Well = well, Icon = icon, Initial = initial, Level = level, PaintedXp = -1 });
            }
        }

        /// <summary>One line for each slot a character can wear.</summary>
        private void BuildGearRows()
        {
            if (_gearList == null)
            {
                return;
            }
            _gearList.Clear();
            _gear.Clear();
            foreach (EquipSlot slot in EquipSlots.All)
            {
                var row = new VisualElement { name = "character-intro-gear-" + slot };
                row.AddToClassList("character-intro__gear-row");
                row.pickingMode = PickingMode.Ignore;
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("character-intro__gear-icon");
                Label slotLabel = UiShell.NewLabel("character-intro__gear-slot");
                slotLabel.text = EquipSlots.Label(slot);
                slotLabel.pickingMode = PickingMode.Ignore;
                Label item = UiShell.NewLabel("character-intro__gear-item");
                item.pickingMode = PickingMode.Ignore;
                row.Add(icon);
                row.Add(slotLabel);
                row.Add(item);
                _gearList.Add(row);
                _gear.Add(new GearRow { Slot = slot, Icon = icon, Item = item, Painted = null });
            }
        }

        private void Refresh(WorldSession session)
        {
            WorldClient client = _runner.ActiveClient;
            // Reference comparison: a new client object counts as a new character even for the
            // same player.
            if (_paintedFor != client)
            {
                // A different character: nothing the old one's numbers said is true of this one.
                _paintedFor = client;
                _paintedTotal = null;
                // SkillRow is a struct, so each row is copied out, changed and written back;
                // changing the copy alone would not stick.
                for (int i = 0; i < _skills.Count; i++)
                {
                    SkillRow row = _skills[i];
                    row.PaintedXp = -1;
                    _skills[i] = row;
                }
                for (int i = 0; i < _gear.Count; i++)
                {
                    GearRow row = _gear[i];
                    row.Painted = null;
                    _gear[i] = row;
                }
            }

            SetText(_name, session.PlayerName, ref _paintedName);
            SetText(_world, session.CurrentWorld.ToString(), ref _paintedWorld);

            RefreshSkills();
            RefreshGear(client);
        }

        /// <summary>Levels read off the skills panel's own set; a row is repainted only when its xp
        /// changed.</summary>
        private void RefreshSkills()
        {
            SkillsPanel sheet = SkillsPanel.Instance;
            if (sheet == null)
            {
                return;
            }
            SkillSet own = sheet.Book.Own;
            if (own == null)
            {
                return;
            }
            for (int i = 0; i < _skills.Count; i++)
            {
                SkillRow row = _skills[i];
                // The row is repainted on xp change, not level change, so icon and level are
                // refreshed together only when the underlying xp moves.
                int xp = own.GetXp(row.Skill);
                if (xp != row.PaintedXp)
                {
                    row.PaintedXp = xp;
                    row.Level.text = own.LevelOf(row.Skill).ToString();
                    SkillIcons.Apply(row.Skill, row.Well, row.Icon, row.Initial);
                    _skills[i] = row;
                }
            }
            SetText(_total, "Total level " + own.TotalLevel, ref _paintedTotal);
        }

        /// <summary>Gear read off the equipment panel's own loadout (EquipmentPanel.Worn), so the two
        /// sheets cannot disagree about the same slot.</summary>
        private void RefreshGear(WorldClient client)
        {
            EquipmentPanel equipment = GetComponent<EquipmentPanel>();
            if (equipment == null || client == null)
            {
                return;
            }
            Loadout worn = equipment.Worn;
            for (int i = 0; i < _gear.Count; i++)
            {
                GearRow row = _gear[i];
                bool filled = worn.TryGetWorn(client, row.Slot, out int itemId, out ItemDef def);
                // Three cases: nothing worn reads "empty", a known item its display name, and an
                // item with no definition its id followed by "?".
                string line = !filled ? "empty" : def != null ? def.DisplayName : "Item " + itemId + "?";
                if (line != row.Painted)
                {
                    row.Painted = line;
                    row.Item.text = line;
                    // A worn but unknown item is not drawn as empty.
                    Sprite icon = filled ? ItemIcons.Of(def) : null;
                    row.Icon.style.backgroundImage = icon != null
                        ? new StyleBackground(icon)
                        : new StyleBackground(StyleKeyword.None);
                    _gear[i] = row;
                }
            }
        }

        /// <summary>Paint the fade layer and its line for the current fraction.  The layer is taken
        /// off display entirely once it is fully faded.</summary>
        private void PaintFade()
        {
            if (_fade == null)
            {
                return;
            }
            // Display is switched off at an opacity of exactly 0, so the fully faded layer stops
            // covering and catching input.
            bool cover = _black > 0f;
            _fade.style.display = cover ? DisplayStyle.Flex : DisplayStyle.None;
            _fade.style.opacity = _black;
            // Brought to the front once, when the cover first goes up, not on every paint.
            if (cover && !_fadeRaised)
            {
                _fade.BringToFront();
            }
            // _fadeRaised follows the cover, so each new rise of the cover brings the layer to the
            // front again.
            _fadeRaised = cover;

            if (_fadeLine == null)
            {
                return;
            }
            WorldSession session = _runner.Session;
            // The line is painted even while invisible, so it is already correct when the cover
            // rises.
            SetText(_fadeLine, session != null ? "Entering " + session.CurrentWorld + "…" : string.Empty,
                ref _paintedFadeLine);
        }

        private void ShowWindow(bool visible)
        {
            if (_window == null)
            {
                return;
            }
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetDisplay(VisualElement element, bool visible)
        {
            if (element == null)
            {
                return;
            }
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            // Writes only on change; the cached value must be reset whenever the element is
            // recreated, as EnsureWindow and EnsureFade do.
            if (element == null || value == last)
            {
                return;
            }
            element.text = value;
            last = value;
        }

    }
}
