using System.Collections.Generic;
using System.Linq;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The skills list. Owns the <see cref="SkillBook"/> and draws it: one row per skill with its
    /// icon or letter, name, level and progress bar, and a tooltip with the xp. Shows your own
    /// skills, or another character's while inspecting them.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class SkillsPanel : MonoBehaviour
    {
        /// <summary>The panel's resource.</summary>
        private const string WindowResource = "UI/Skills";

        /// <summary>The window's name, unique across the whole tree. Looked up BY NAME every time it opens.</summary>
        private const string WindowName = "skills-window";

        /// <summary>The object this panel used to build in code — still the name a surviving scene copy answers to.</summary>
        private const string RetiredWindowName = "SkillsWindow";

        /// <summary>Space between the window's edge and the tooltip.</summary>
        private const float TooltipGap = 8f;

        /// <summary>
        /// Fetched in Awake; RequireComponent guarantees it is on the same object.
        /// </summary>
        private SimRunner _runner;
        private InteractionPrompt _interaction;
        private bool _open;
        /// <summary>
        /// 0 means the window shows the local character's own skills; any other value is the id
        /// being inspected.
        /// </summary>
        private int _inspecting;

        private VisualElement _layer;
        private VisualElement _window;
        private ScrollView _list;
        private Label _title;
        private Label _waiting;
        private Label _total;
        private Label _tooltip;

        /// <summary>
        /// The client the rows were last painted for; a different client forces every row to
        /// repaint.
        /// </summary>
        private WorldClient _paintedFor;
        private string _paintedTitle;
        private string _paintedTotal;
        private bool _paintedWaiting;

        private readonly SkillBook _book = new SkillBook();
        private readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        private readonly List<SkillRow> _rows = new List<SkillRow>();
        /// <summary>
        /// Index into _rows of the row under the pointer, or -1 when none.
        /// </summary>
        private int _hovered = -1;
        /// <summary>
        /// NaN never compares within half a pixel of anything, so the first placement is always
        /// written.
        /// </summary>
        private float _paintedTooltipRight = float.NaN;
        private float _paintedTooltipTop = float.NaN;

        /// <summary>
        /// The shared instance. Cleared when that panel is destroyed.
        /// </summary>
        public static SkillsPanel Instance { get; private set; }

        /// <summary>The skill book this panel owns.</summary>
        public SkillBook Book => _book;

        /// <summary>Whether the window is showing.</summary>
        public bool IsOpen => _open;

        /// <summary>The window's title: the inspected character's name, otherwise "Skills".</summary>
        public string Title
        {
            get
            {
                if (_inspecting == 0)
                {
                    return "Skills";
                }
                // Falls back to "Skills" while the inspected character's name is not known yet.
                var client = _runner != null ? _runner.ActiveClient : null;
                if (client != null && client.TryGetName(_inspecting, out var name) && !string.IsNullOrEmpty(name))
                {
                    return name;
                }
                return "Skills";
            }
        }

        /// <summary>The skills the window shows: your own, or the inspected character's once they have arrived.</summary>
        public bool TryGetSkills(out SkillSet skills)
        {
            if (_inspecting == 0)
            {
                skills = _book.Own;
                return true;
            }
            // False until the server's answer for this id has arrived; the window shows its
            // waiting label until then.
            return _book.TryGetInspected(_inspecting, out skills);
        }

        /// <summary>
        /// Opens the window on another character's skills and asks the server for them. Your own
        /// character opens the compendium instead.
        /// </summary>
        public void Inspect(int characterId)
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady)
            {
                return;
            }
            // Inspecting yourself never sets _inspecting, so your own id is never waited on.
            if (characterId == client.CharacterId)
            {
                GetComponent<SkillCompendiumPanel>()?.ShowOwn();
                return;
            }

            _inspecting = characterId;
            _open = true;

            // Discard whatever is held for this id BEFORE asking, or we paint a ghost of the last
            // character who wore it.
            _book.Forget(characterId);
            // Requested after Forget, so the reply lands in an empty slot and nothing older is
            // read in between.
            client.RequestSkills(characterId);
        }

        public void Close() => _open = false;

        private void Awake()
        {
            Instance = this;
            _runner = GetComponent<SimRunner>();
            _interaction = GetComponent<InteractionPrompt>();
            // Runs in Awake so a leftover window is switched off before the first frame draws it.
            DisableTheOldWindow();
        }

        /// <summary>
        /// True while the local character is occupied — fishing, interacting, or engaged with
        /// something. Asked live every frame.
        /// </summary>
        private bool IsBusy(WorldClient client)
        {
            if (client == null || !client.IsReady)
            {
                return false;
            }
            // Fishing is checked first, before the interaction prompt is looked up.
            if (_runner != null && _runner.Fishing.IsFishing)
            {
                return true;
            }
            // Looked up again when missing, because the prompt may be added after this Awake.
            if (_interaction == null)
            {
                _interaction = GetComponent<InteractionPrompt>();
            }
            if (_interaction != null && _interaction.IsInteracting)
            {
                return true;
            }
            return client.IsAnyEntityEngagedWithLocal();
        }

        /// <summary>
        /// True while the local character has a fish on the hook.
        /// </summary>
        private bool IsHeld(WorldClient client)
        {
            return client != null && client.IsReady
                && _runner != null && _runner.HookedFish.Has(client.CharacterId);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnDisable()
        {
            // The window and tooltip go down with the component, so neither is left on screen
            // while nothing updates it.
            Show(false);
            ClearHover();
        }

        private void DisableTheOldWindow()
        {
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include))
            {
                var retiredWindow = canvas.transform.Find(RetiredWindowName);
                // Inactive leftovers are skipped so each run warns only about a window that was
                // actually drawing.
                if (retiredWindow == null || !retiredWindow.gameObject.activeSelf)
                {
                    continue;
                }
                retiredWindow.gameObject.SetActive(false);
                Debug.LogWarning(
                    $"Switched off a leftover '{RetiredWindowName}' object under '{canvas.name}'. It is the uGUI skills window, which " +
                    "this panel replaced — its script is gone, so nothing was left to hide it and it would have drawn over the game " +
                    "forever. Delete the object from the scene; Prividor ▸ Build Skills Panel no longer exists and nothing will " +
                    "rebuild it.",
                    retiredWindow.gameObject);
            }
        }

        /// <summary>
        /// Runs the whole panel for one frame: the server's word into the book, the book's word
        /// onto the frame, and the window up or down.
        /// </summary>
        private void Update()
        {
            var client = _runner.ActiveClient;
            // The book is fed every frame, even while the window is closed, so it is current when
            // it opens.
            _book.Update(client, Time.deltaTime, IsBusy(client), IsHeld(client));
            if (client == null)
            {
                // Losing the client drops both the open state and any inspection, so the next
                // client starts on its own skills.
                _open = false;
                _inspecting = 0;
            }
            // An inspected character whose name the client no longer knows has gone; the window
            // closes instead of waiting forever.
            if (client != null && _inspecting != 0 && !client.TryGetName(_inspecting, out _))
            {
                _inspecting = 0;
                _open = false;
            }

            // Nothing is shown or painted until the shell can supply the window.
            if (!EnsureWindow())
            {
                return;
            }
            var shown = client != null && client.IsReady && _open;
            Show(shown);
            if (!shown)
            {
                ClearHover();
                return;
            }
            Refresh(client);
        }

        /// <summary>Builds the window once the shell and the UIDocument are both up. False until then.</summary>
        private bool EnsureWindow()
        {
            // A window whose panel is null has been detached from the UI tree and is rebuilt.
            if (_window != null && _window.panel != null)
            {
                return true;
            }
            var shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            // Looked up BY NAME: two windows sharing a name would hand us the wrong panel with no
            // warning at all.
            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null)
            {
                return false;
            }
            _layer = _window.parent;

            _list = Require<ScrollView>("skills-list");
            _title = Require<Label>("skills-title");
            _waiting = Require<Label>("skills-waiting");
            _total = Require<Label>("skills-total");
            _tooltip = Require<Label>("skills-tooltip");
            // Only the list is fatal; the other parts missing are logged by Require and their null
            // checks skip them.
            if (_list == null)
            {
                // Half a window is worse than none.
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            var close = Require<Button>("skills-close");
            if (close != null)
            {
                close.clicked += Close;
            }

            // Dragging is grabbed from the element named "skills-header" only.
            _drag.Bind(_window, "skills-header");

            BuildRows();

            // Every label this panel paints is plain text, so rich text is switched off on each one.
            foreach (var label in _layer.Query<TextElement>().ToList())
            {
                label.enableRichText = false;
            }

            // Painted from zero next call, so every bar lands where it really belongs.
            _paintedFor = null;
            _paintedTitle = null;
            _paintedTotal = null;
            _paintedWaiting = false;
            _paintedTooltipRight = float.NaN;
            _paintedTooltipTop = float.NaN;
            _hovered = -1;
            // The window is built hidden; Update decides on the same frame whether it shows.
            Show(false);
            return true;
        }

        /// <summary>
        /// Looks a piece of the panel's own art up BY NAME, naming the panel and the missing name
        /// when there is none.
        /// </summary>
        private T Require<T>(string name) where T : VisualElement
        {
            var found = _window.Q<T>(name);
            if (found == null)
            {
                Debug.LogError(
                    $"Skills.uxml has no {typeof(T).Name} named '{name}'. SkillsPanel looks it up by that name, so the list will open with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.",
                    this);
            }
            return found;
        }

        private void BuildRows()
        {
            _list.Clear();
            _rows.Clear();

            // Rows follow Skill.All's order, and a row's index in _rows is its position in that
            // order.
            foreach (var skill in Skill.All)
            {
                var row = new VisualElement { name = $"skills-row-{skill}" };
                row.AddToClassList("skills__row");

                // Only the row root takes pointer events, so enter and leave fire once per row and
                // not for each child.
                var body = new VisualElement { pickingMode = PickingMode.Ignore };
                body.AddToClassList("skills__row-body");
                var well = new VisualElement { pickingMode = PickingMode.Ignore };
                well.AddToClassList("skills__well");

                // The artwork and the letter share the well; `Apply` decides which shows.
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("skills__icon");
                var initial = UiShell.NewLabel("skills__initial");
                initial.pickingMode = PickingMode.Ignore;
                well.Add(icon);
                well.Add(initial);

                var name = UiShell.NewLabel("skills__name");
                name.text = Skill.DisplayName(skill);
                name.pickingMode = PickingMode.Ignore;

                var level = UiShell.NewLabel("skills__level");
                level.pickingMode = PickingMode.Ignore;

                body.Add(well);
                body.Add(name);
                body.Add(level);

                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("skills__track");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("skills__fill");
                track.Add(fill);

                row.Add(body);
                row.Add(track);
                _list.Add(row);

                // Bound rather than shared: each row knows which skill it describes.
                var index = _rows.Count;
                row.RegisterCallback<PointerEnterEvent>(_ => ShowTooltip(index));
                row.RegisterCallback<PointerLeaveEvent>(_ => HideTooltip(index));

                _rows.Add(new SkillRow
                {
                    Skill = skill,
                    Root = row,
                    Well = well,
                    Icon = icon,
                    Initial = initial,
                    Level = level,
                    Fill = fill,
                    PaintedXp = -1,
                    TooltipText = string.Empty,
                });
            }
        }

        private void Refresh(WorldClient client)
        {
            // A new client means every row is repainted from scratch.
            if (_paintedFor != client)
            {
                _paintedFor = client;
                _paintedTitle = null;
                for (var i = 0; i < _rows.Count; i++)
                {
                    // SkillRow is a struct, so it is copied out, changed and written back;
                    // changing _rows[i] in place would not compile.
                    var stale = _rows[i];
                    stale.PaintedXp = -1;
                    _rows[i] = stale;
                }
            }

            SetText(_title, Title, ref _paintedTitle);

            if (!TryGetSkills(out var skills))
            {
                SetWaiting(true);
                return;
            }
            SetWaiting(false);

            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var xp = skills.GetXp(row.Skill);
                // Rows whose xp has not changed since the last paint are left alone.
                if (xp == row.PaintedXp)
                {
                    continue;
                }

                row.PaintedXp = xp;
                Paint(ref row, xp);
                // Written back because Paint changed a copy of the struct.
                _rows[i] = row;

                if (_hovered == i)
                {
                    // The tooltip follows the hovered row's new text without the pointer having to
                    // move.
                    _tooltip.text = row.TooltipText;
                }
            }

            SetText(_total, $"Total level {skills.TotalLevel}", ref _paintedTotal);
            PlaceTooltip();
        }

        /// <summary>Paints one row from its xp: the level, and the fill at its share of the way to the next one.</summary>
        private void Paint(ref SkillRow row, int xp)
        {
            var level = XpCurve.LevelForXp(xp);

            row.Level.text = level.ToString();

            var need = XpCurve.XpToNextLevel(xp);
            // A level with no xp left to the next one shows a full bar instead of dividing by
            // zero; 150 xp into a 300-xp level fills 50%.
            var value = need <= 0 ? 1f : (float)XpCurve.XpIntoLevel(xp) / need;
            row.Fill.style.width = Length.Percent(value * 100f);

            row.Fill.style.backgroundColor = SkillIcons.ChipColour(row.Skill);
            SkillIcons.Apply(row.Skill, row.Well, row.Icon, row.Initial);

            // From level 100 up the tooltip names no next level.
            row.TooltipText = level >= XpCurve.MaxLevel
                ? $"{xp:N0} xp — maximum level"
                : $"{xp:N0} / {XpCurve.XpForLevel(level + 1):N0} xp to level {level + 1}";
        }

        private void SetWaiting(bool waiting)
        {
            // Runs only on a change, so the display styles are not rewritten every frame.
            if (waiting == _paintedWaiting)
            {
                return;
            }
            _paintedWaiting = waiting;
            if (waiting)
            {
                // The tooltip belongs to a row that is about to be hidden.
                ClearHover();
            }

            // Hidden whole rather than left blank: a list of zeros is a window that is lying.
            if (_list != null)
            {
                _list.style.display = waiting ? DisplayStyle.None : DisplayStyle.Flex;
            }
            if (_waiting != null)
            {
                _waiting.style.display = waiting ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (_total != null)
            {
                _total.style.display = waiting ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        private void ShowTooltip(int index)
        {
            if (_tooltip == null || index < 0 || index >= _rows.Count)
            {
                return;
            }
            _hovered = index;
            _tooltip.text = _rows[index].TooltipText;
            _tooltip.style.display = DisplayStyle.Flex;
            PlaceTooltip();
        }

        /// <summary>
        /// Hides the tooltip — but only if the row that left is the row it is showing for, since
        /// the next row's enter may already have arrived.
        /// </summary>
        private void HideTooltip(int index)
        {
            if (_hovered != index)
            {
                return;
            }
            ClearHover();
        }

        /// <summary>
        /// Nothing hovered; the tooltip is hidden.
        /// </summary>
        private void ClearHover()
        {
            _hovered = -1;
            if (_tooltip != null)
            {
                _tooltip.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Puts the tooltip beside the window, vertically centred on the hovered row.
        /// </summary>
        private void PlaceTooltip()
        {
            // Skips quietly until a row is hovered and the window exists.
            if (_tooltip == null || _hovered < 0 || _hovered >= _rows.Count || _window == null)
            {
                return;
            }

            var row = _rows[_hovered].Root.worldBound;
            var window = _window.worldBound;
            // Before the first layout the bounds are zero, and placing against them would put the
            // tooltip at the window's corner.
            if (row.height <= 0f || window.width <= 0f)
            {
                return;
            }

            // Half the label's resolved height; a layout pass has not run yet → 9.
            var height = _tooltip.resolvedStyle.height;
            // Top is measured from the window's top edge, with half the tooltip's height taken off
            // to centre it on the row; a row centred 40 px down with an 18 px tooltip gives 31.
            var cutY = row.center.y - window.yMin - (height > 0f ? height * 0.5f : 9f);

            // Only written when it moved by half a pixel or more.
            var right = window.width + TooltipGap;
            if (Mathf.Abs(right - _paintedTooltipRight) >= 0.5f)
            {
                _paintedTooltipRight = right;
                _tooltip.style.right = right;
            }
            if (Mathf.Abs(cutY - _paintedTooltipTop) >= 0.5f)
            {
                _paintedTooltipTop = cutY;
                _tooltip.style.top = cutY;
            }
        }

        private void Show(bool visible)
        {
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private static void SetText(Label label, string value, ref string last)
        {
            // Skips a write when the text is unchanged; a null label is ignored.
            if (label == null || value == last)
            {
                return;
            }
            label.text = value;
            last = value;
        }

        /// <summary>
        /// Whether the screen point falls inside the skills window while it is open.
        /// </summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // A closed window never claims the pointer, even while its element still exists.
            if (!_open || _window == null)
            {
                return false;
            }
            var shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>What one row just painted, kept only to prevent repainting it.</summary>
        private struct SkillRow
        {
            public SkillId Skill;
            public VisualElement Root;
            public VisualElement Well;

            /// <summary>The skill's artwork, inside <see cref="Well"/> beside <see cref="Initial"/>.</summary>
            public VisualElement Icon;

            /// <summary>The letter a well shows when there is no artwork.</summary>
            public Label Initial;
            public Label Level;
            public VisualElement Fill;
            public int PaintedXp;
            public string TooltipText;
        }
    }
}
