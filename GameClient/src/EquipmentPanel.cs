using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// The character sheet: the worn squares and the character's numbers.
    ///
    /// Read Equipment.uxml against this file before changing either.
    /// EquipmentPanel looks the parts up by name and reaches the server through
    /// SimRunner.ActiveClient.
    [RequireComponent(typeof(SimRunner))]
    public class EquipmentPanel : MonoBehaviour
    {
        const string WindowResource = "UI/Equipment";
        const string WindowName = "equipment-window";

        /// How long the "not now" line stays up before going blank again.
        const double NoticeSeconds = 5;

        /// The line shown when nothing has been said and nothing is pointed at.
        const string Hint = "Click a worn piece to take it off · point at a number for what it does";

        SimRunner _runner;
        InventoryPanel _inventory;

        readonly Loadout _loadout = new Loadout();

        bool _open;

        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);
        readonly CharacterPreview _rig = new CharacterPreview("Character sheet");
        readonly Tooltip _tooltip = new Tooltip();

        /// Which pointer is turning the model in the portrait, or -1 if none is.
        int _turningPointer = -1;

        VisualElement _layer;

        VisualElement _window;

        VisualElement _armour;
        VisualElement _hands;
        Label _status;
        Label _name;
        Label _levels;

        /// The portrait well, and what has last been drawn into it.
        VisualElement _preview;
        Label _previewCaption;
        RenderTexture _previewTexture;

        /// The horizontal of the cursor while it is turning the player round, taken at the last
        /// look rather than where the grab started, so dragging back round again turns back too.
        float _turnedFrom;

        readonly List<Square> _squares = new List<Square>();
        readonly List<StatRow> _statRows = new List<StatRow>();

        Label _healthValue;
        Label _energyValue;
        Label _manaValue;
        Label _attackValue;
        Label _attackRoll;
        Label _spellValue;
        Label _spellRoll;

        ScrollView _stats;

        /// The loadout version, skill total and client last painted.
        int _painted = -1;
        long _paintedXp = -1;
        WorldClient _paintedFor;

        SkillSet _skills;
        EquipmentStats _totals;
        AttackProfile _swing;
        AttackProfile _spell;
        GearDef _weapon;

        string _statusText;
        string _nameText;
        string _levelsText;
        string _healthText;
        string _energyText;
        string _manaText;
        string _attackText;
        string _attackRollText;
        string _spellText;
        string _spellRollText;

        /// The notice line, and when it goes blank again.
        string _noticeText = string.Empty;
        double _noticeExpiresAt;
        double _clock;

        /// The hover text for the square under the pointer, or empty.
        string _hover = string.Empty;

        /// The element the tooltip was last shown for.
        VisualElement _hoverOn;
        public Loadout Worn { get { return _loadout; } }

        public bool ContainsPointer(Vector2 guiPoint)
        {
            if (!_open || _window == null)
            {
                return false;
            }

            var shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        public void Toggle()
        {
            _open = !_open;
            
            if (!_open)
            {
                // Left behind, it pops up the next time the sheet opens.
                _noticeText = string.Empty;
                // Only the pointer id is dropped on close. Any capture still held is not released
                // here.
                _turningPointer = -1;
                return;
            }

            // The model faces front each time the sheet opens, whatever turn it was left at.
            _rig.FaceFront();
        }

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        void OnDisable()
        {
            Show(false);
            ShowPreview(false);
        }

        /// The hidden preview camera and its target outlive the window, and they outlive the
        /// panel's hierarchy rather than living under it.
        void OnDestroy()
        {
            _rig.Dispose();
        }

        Inventory Bag
        {
            get
            {
                if (_inventory == null) _inventory = GetComponent<InventoryPanel>();
                // Null when there is no InventoryPanel. CanUnequip is then handed a null bag.
                return _inventory != null ? _inventory.Bag.Own : null;
            }
        }

        /// Read at the moment it is needed.
        static SkillSet Skills
        {
            get
            {
                // Null when the skills panel or its book is missing. The numbers are then worked
                // out with no skills, and the XP key reads 0.
                return SkillsPanel.Instance != null ? SkillsPanel.Instance.Book?.Own : null;
            }
        }

        void Update()
        {
            var client = _runner.ActiveClient;
            // The loadout follows the client every frame, even with the sheet closed. The version
            // is then current the moment it opens.
            _loadout.Update(client);

            _clock += Time.deltaTime;
            // The clock only advances while this component updates. A notice said at clock 12.0
            // goes blank on the first frame at or after 17.0.
            if (_noticeText.Length > 0 && _clock >= _noticeExpiresAt)
            {
                _noticeText = string.Empty;
            }

            // The character going away takes the sheet with it: there is nothing left worth
            // showing, and opening again is one key away.
            if (client == null)
            {
                // Only the open flag is cleared. The window stays attached and is hidden by the
                // visibility check below.
                _open = false;
            }

            // While a field is being typed into, the key belongs to it.
            if (!GameHud.IsCapturingInput && !ChatPanel.IsTyping && Keybinds.Down(KeyAction.Character))
            {
                Toggle();
            }

            if (!EnsureWindow())
            {
                return;
            }

            // The sheet also stays hidden while the client is not ready, even if it is open.
            var visible = client != null && client.IsReady && _open;
            Show(visible);
            if (!visible)
            {
                ShowPreview(false);
                return;
            }

            Refresh(client);
            RefreshPreview(client);
        }

        /// The portrait, turning on the drag.
        ///
        /// Left button only, and for as long as that button stays down. Captured so the drag
        /// keeps going outside the portrait; StopPropagation keeps the window's own drag out of it.
        void OnPreviewPointerDown(PointerDownEvent evt)
        {
            if (evt.button != (int)MouseButton.LeftMouse) return;

            _turningPointer = evt.pointerId;
            _turnedFrom = evt.position.x;
            _preview.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// Once per move while the button is down, measured from the last move.
        void OnPreviewPointerMove(PointerMoveEvent evt)
        {
            // Only the pointer that pressed on the portrait turns the model. Other pointers, and
            // moves with no button down (when this is -1), fall through to the rest of the window.
            if (_turningPointer != evt.pointerId) return;

            var now = evt.position.x;

            // The model turns against the drag, scaled by 0.6 and measured from the last move
            // rather than the grab. A move of 50 pixels to the right passes -30 to Turn, and a
            // move of 20 back to the left passes 12.
            _rig.Turn(-(now - _turnedFrom) * CharacterPreview.DegreesPerPixel);
            _turnedFrom = now;
            evt.StopPropagation();
        }

        void OnPreviewPointerUp(PointerUpEvent evt)
        {
            if (_turningPointer != evt.pointerId) return;

            // The capture can already be gone by the time the button comes up, so it is released
            // only while it is still held.
            if (_preview.HasPointerCapture(evt.pointerId))
            {
                _preview.ReleasePointer(evt.pointerId);
            }

            // Clearing this ends the turn. Further moves from the same pointer are then ignored
            // until it presses on the portrait again.
            _turningPointer = -1;
            evt.StopPropagation();
        }

        /// The model itself, for as long as the sheet is open and a world is to show it in,
        /// rendered at the size of the portrait well.
        void RefreshPreview(WorldClient client)
        {
            Rect rect;
            if (_preview == null || UiShell.Instance == null || !UiShell.Instance.TryGetGuiRect(_preview, out rect))
            {
                ShowPreview(false);
                return;
            }

            // The well's size, clamped.
            var width = Mathf.Clamp(Mathf.RoundToInt(rect.width), 64, 2048);
            // A well 30.4 pixels wide renders at 64, and one 3000 wide at 2048. A zero-sized well
            // during layout therefore never reaches TryBuild.
            var height = Mathf.Clamp(Mathf.RoundToInt(rect.height), 64, 2048);
            if (!_rig.TryBuild(_runner, width, height))
            {
                ShowPreview(false);
                return;
            }

            _rig.SetVisible(true);

            // Dressed every time, so taking a piece off shows without closing the sheet.
            _rig.Dress(_runner, client);

            ShowPreview(true);
        }

        void ShowPreview(bool visible)
        {
            // The rig is hidden even when the portrait well is missing, so the hidden camera never
            // keeps rendering for a sheet that is gone.
            if (!visible) _rig.SetVisible(false);
            if (_preview == null) return;

            var want = visible ? _rig.Texture : null;
            // The background is set again only when the texture changes. Without this check, a new
            // Background would be assigned every frame the sheet is open.
            if (ReferenceEquals(want, _previewTexture)) return;

            _previewTexture = want;

            if (want != null)
            {
                _preview.style.backgroundImage = Background.FromRenderTexture(want);
            }
            else
            {
                _preview.style.backgroundImage = StyleKeyword.None;
            }

            if (_previewCaption != null)
            {
                // The caption shows only while there is no rendered portrait behind it.
                _previewCaption.style.display = want != null ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        /// The sheet, built the first time it is needed rather than when the host comes up.
        bool EnsureWindow()
        {
            // A window whose panel is null has been taken off screen, for example by the shell
            // rebuilding its UI. In that case it is attached and wired up again from scratch.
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

            // The layer, not the window, carries the tooltip and the rich-text pass below. This
            // means both reach everything the shell attached along with the window.
            _layer = _window.parent;

            _armour = Require<VisualElement>("equipment-armour");
            _hands = Require<VisualElement>("equipment-hands");
            _status = Require<Label>("equipment-status");
            _name = Require<Label>("equipment-name");
            _levels = Require<Label>("equipment-levels");

            _preview = Require<VisualElement>("equipment-preview");
            _previewCaption = Require<Label>("equipment-preview-caption");
            if (_preview != null)
            {
                _preview.RegisterCallback<PointerDownEvent>(OnPreviewPointerDown);
                _preview.RegisterCallback<PointerMoveEvent>(OnPreviewPointerMove);
                _preview.RegisterCallback<PointerUpEvent>(OnPreviewPointerUp);
            }

            _healthValue = Require<Label>("equipment-health-value");
            _energyValue = Require<Label>("equipment-energy-value");
            _manaValue = Require<Label>("equipment-mana-value");
            _attackValue = Require<Label>("equipment-attack-value");
            _attackRoll = Require<Label>("equipment-attack-roll");
            _spellValue = Require<Label>("equipment-spell-value");
            _spellRoll = Require<Label>("equipment-spell-roll");
            _stats = Require<ScrollView>("equipment-stats");

            // The squares cannot be built without both containers. The layer is removed and the
            // window cleared so the next frame tries a fresh attach, instead of keeping a
            // half-built sheet.
            if (_armour == null || _hands == null)
            {
                _layer.RemoveFromHierarchy();
                _window = null;
                return false;
            }

            var close = Require<Button>("equipment-close");
            if (close != null)
            {
                close.clicked += Toggle;
            }

            _drag.Bind(_window, "equipment-header");
            _tooltip.Attach(_layer);
            BuildSquares();
            BuildStatRows();
            HookTiles();

            // No rich text anywhere in the sheet.
            foreach (var label in _layer.Query<TextElement>().ToList())
            {
                label.enableRichText = false;
            }

            // Everything painted is forgotten, so the new window is painted in full.
            _painted = -1;
            _paintedXp = -1;
            _paintedFor = null;
            _previewTexture = null;
            _turningPointer = -1;
            _statusText = null;
            _nameText = null;
            _levelsText = null;
            _hover = string.Empty;
            _healthText = null;
            _energyText = null;
            _manaText = null;
            _attackText = null;
            _attackRollText = null;
            _spellText = null;
            _spellRollText = null;
            Show(false);
            return true;
        }

        T Require<T>(string name) where T : VisualElement
        {
            var element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError($"Equipment.uxml has no {typeof(T).Name} named '{name}'. EquipmentPanel looks it up by that name, so the sheet will open with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.", this);
            }
            return element;
        }

        void BuildSquares()
        {
            _armour.Clear();
            _hands.Clear();
            _squares.Clear();

            foreach (var slot in EquipSlots.All)
            {
                var root = new Button { name = $"equipment-slot-{slot}" };
                root.enableRichText = false;
                root.AddToClassList("gear__square");

                var well = new VisualElement { pickingMode = PickingMode.Ignore };
                well.AddToClassList("slot");
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("slot__icon");
                well.Add(icon);
                var name = UiShell.NewLabel("slot__name");
                name.pickingMode = PickingMode.Ignore;
                well.Add(name);

                root.Add(well);
                (EquipSlots.IsHeld(slot) ? _hands : _armour).Add(root);

                root.clicked += () => OnSlotClicked(slot);
                root.RegisterCallback<PointerEnterEvent>(_ =>
                {
                    _hoverOn = root;
                    _hover = HoverText(slot);
                    ShowWornTooltip(slot, root);
                });
                root.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    // The next element's enter can arrive before this leave. A leave only clears
                    // the hover if this element is still the current one, so it never hides the
                    // tooltip another element has just shown.
                    if (_hoverOn != root) return;
                    _hoverOn = null;
                    _hover = string.Empty;
                    _tooltip.Hide();
                });

                _squares.Add(new Square { Slot = slot, Root = root, Well = well, Icon = icon, Name = name });
            }
        }

        void BuildStatRows()
        {
            _statRows.Clear();

            if (_stats == null)
            {
                return;
            }

            _stats.Clear();

            var has = false;
            var group = default(StatGroup);
            foreach (var stat in Stats.All)
            {
                var row = new VisualElement();
                row.AddToClassList("gear__stat");

                var name = UiShell.NewLabel("gear__stat-name");
                name.pickingMode = PickingMode.Ignore;
                name.text = Stats.DisplayName(stat);

                var value = UiShell.NewLabel("gear__stat-value");
                value.pickingMode = PickingMode.Ignore;

                row.Add(name);
                row.Add(value);

                // A heading whenever the group changes from the row before.
                var g = Stats.GroupOf(stat);
                // The flag makes sure the first row always gets a heading, even when its group
                // equals the default value. After that, a heading appears only when the group
                // changes, so Stats.All is expected to list each group's stats together.
                if (!has || g != group)
                {
                    has = true;
                    group = g;
                    _stats.Add(NewHeading(StatGroups.DisplayName(g)));
                }

                _stats.Add(row);
                // The closure reads the shared fields when the pointer enters. The tooltip
                // therefore reflects the last repaint, not the values when the row was built.
                var captured = stat;
                Hook(row, () => CharacterSheet.Stat(captured, _totals, _skills, ref _swing));
                _statRows.Add(new StatRow { Stat = stat, Value = value });
            }
        }

        /// A group heading: its name and a rule.
        static VisualElement NewHeading(string text)
        {
            var heading = new VisualElement { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("heading-row");
            heading.AddToClassList("gear__heading--spaced");

            var label = UiShell.NewLabel("heading-row__label");
            label.pickingMode = PickingMode.Ignore;
            label.text = text;

            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("heading-row__rule");

            heading.Add(label);
            heading.Add(rule);
            return heading;
        }

        /// The five tiles above the stat list, one entry apiece.
        void HookTiles()
        {
            Hook(_window.Q<VisualElement>("equipment-health"), () => CharacterSheet.Health(_skills, _totals));
            Hook(_window.Q<VisualElement>("equipment-energy"), () => CharacterSheet.Energy());
            Hook(_window.Q<VisualElement>("equipment-mana"), () => CharacterSheet.Mana(_skills));
            Hook(_window.Q<VisualElement>("equipment-attack"), () => CharacterSheet.Damage(ref _swing, _totals, _weapon, false));
            Hook(_window.Q<VisualElement>("equipment-spell"), () => CharacterSheet.Damage(ref _spell, _totals, _weapon, true));
        }

        void Hook(VisualElement element, System.Func<SheetEntry> entry)
        {
            if (element == null) return;

            element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                _hoverOn = element;
                _tooltip.Show(entry(), element);
            });
            element.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                // The same guard as the squares use, since squares and tiles share _hoverOn.
                if (_hoverOn != element) return;
                _hoverOn = null;
                _tooltip.Hide();
            });
        }

        /// Takes the piece off the moment it is clicked.
        ///
        /// Not confirmed.
        void OnSlotClicked(EquipSlot slot)
        {
            var client = _runner.ActiveClient;
            if (client == null)
            {
                return;
            }

            // Clicks on an empty slot do nothing and say nothing.
            if (!_loadout.TryGetWorn(client, slot, out _, out _))
            {
                return;
            }

            // The bag is checked here first, and the player is told why when it has no room. In
            // that case no unequip request is sent.
            if (!_loadout.CanUnequip(client, Bag, slot))
            {
                Say("Your bag is full.");
                return;
            }

            // Nothing changes locally here. The square updates when the loadout version moves.
            client.Unequip(slot);
        }

        void Refresh(WorldClient client)
        {
            RefreshStatus();
            RefreshName(client);

            var skills = Skills;
            var totalXp = skills != null ? skills.TotalXp : 0L;
            // Skips the repaint unless the loadout version, the total skill XP or the client has
            // changed. Total XP is the only sign of a skill change read here, so anything that
            // moves skills without moving XP is not repainted.
            if (_painted == _loadout.Version && _paintedXp == totalXp && ReferenceEquals(_paintedFor, client))
            {
                return;
            }

            _painted = _loadout.Version;
            _paintedXp = totalXp;
            _paintedFor = client;

            RefreshSquares(client);
            RefreshNumbers(client, skills);
        }

        void RefreshSquares(WorldClient client)
        {
            for (var i = 0; i < _squares.Count; i++)
            {
                var square = _squares[i];

                var worn = _loadout.TryGetWorn(client, square.Slot, out var itemId, out var def);
                // An empty square is disabled, so it neither clicks nor looks clickable.
                square.Root.SetEnabled(worn);
                square.Well.EnableInClassList("slot--empty", !worn);

                if (!worn)
                {
                    square.Icon.style.backgroundImage = StyleKeyword.None;
                    square.Name.text = EquipSlots.Label(square.Slot);
                    continue;
                }

                var icon = ItemIcons.Of(def);
                if (icon != null)
                {
                    square.Icon.style.backgroundImage = new StyleBackground(icon);
                    square.Name.text = string.Empty;
                }
                else
                {
                    square.Icon.style.backgroundImage = StyleKeyword.None;
                    // A worn item with no definition is shown by its id, as "Item 12?", so the
                    // square is never blank.
                    square.Name.text = def != null ? def.DisplayName : $"Item {itemId}?";
                }
            }
        }

        /// Every number on the sheet, set only where it has changed.
        void RefreshNumbers(WorldClient client, SkillSet skills)
        {
            var items = client != null ? client.Items : null;
            _skills = skills;
            _totals = _loadout.Totals(client);
            _swing = CombatRules.ProfileFor(_loadout.Worn, items, skills);
            _spell = CombatRules.SpellProfileFor(_loadout.Worn, items, skills);
            // Passed by ref, so the last weapon found may be kept when none is found now.
            CombatRules.TryGetWeapon(_loadout.Worn, items, out _weapon);

            SetText(_levels, CharacterSheet.LevelsText(skills), ref _levelsText);
            SetText(_healthValue, CharacterSheet.MaxHealth(skills, _totals).ToString("N0"), ref _healthText);

            // Energy is always 100.
            SetText(_energyValue, Abilities.EnergyMax.ToString("N0"), ref _energyText);
            SetText(_manaValue, CombatRules.MaxManaFor(skills).ToString("N0"), ref _manaText);

            SetText(_attackValue, _swing.AttackDamage.ToString("N0"), ref _attackText);
            SetText(_attackRoll, CharacterSheet.RollText(ref _swing), ref _attackRollText);
            SetText(_spellValue, _spell.AttackDamage.ToString("N0"), ref _spellText);
            SetText(_spellRoll, CharacterSheet.RollText(ref _spell), ref _spellRollText);

            for (var i = 0; i < _statRows.Count; i++)
            {
                var row = _statRows[i];
                var value = CharacterSheet.Value(row.Stat, _totals, ref _swing);
                // StatRow is a class, so the ref updates the cached text held in the list. If it
                // were a struct, the copy taken above would be updated instead, and every row
                // would be rewritten each repaint.
                SetText(row.Value, value.ToString("N0"), ref row.Last);
                // Zero and negative values share the muted style.
                row.Value.EnableInClassList("gear__stat-value--zero", value <= 0);
            }
        }

        void RefreshStatus()
        {
            if (_status == null) return;

            var noticed = _noticeText.Length > 0;
            // The notice wins over the hover text, and the hover text wins over the hint. The
            // muted style marks the hint, and the alert style marks the notice.
            var hinted = !noticed && _hover.Length == 0;
            var line = noticed ? _noticeText : (hinted ? Hint : _hover);

            SetText(_status, line, ref _statusText);
            _status.EnableInClassList("statusline--alert", noticed);
            _status.EnableInClassList("statusline--muted", hinted);
        }

        void RefreshName(WorldClient client)
        {
            string name;
            // Falls back to "You" while there is no client or the name is not yet known.
            name = client != null && client.TryGetName(client.CharacterId, out var mine) ? mine : "You";
            SetText(_name, name, ref _nameText);
        }

        string HoverText(EquipSlot slot)
        {
            if (!_loadout.TryGetWorn(_runner.ActiveClient, slot, out var itemId, out var def))
            {
                return string.Empty;
            }

            return (def != null ? def.DisplayName : $"Item {itemId}?") + " — click to take it off";
        }

        void Say(string text)
        {
            _noticeText = text;
            _noticeExpiresAt = _clock + NoticeSeconds;
        }

        void ShowWornTooltip(EquipSlot slot, VisualElement anchor)
        {
            if (!_loadout.TryGetWorn(_runner.ActiveClient, slot, out var itemId, out var def))
            {
                _tooltip.Hide();
                return;
            }

            _tooltip.Show(def, itemId, anchor);
        }

        void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            
            if (!visible)
            {
                // Hiding drops the hover state too. The status line then starts from the hint when
                // the sheet opens again.
                _hoverOn = null;
                _hover = string.Empty;
                _tooltip.Hide();
            }
        }

        static void SetText(Label label, string value, ref string last)
        {
            // A null label is one Require could not find. That part of the sheet is skipped every
            // frame without throwing.
            if (label == null || value == last)
            {
                return;
            }
            label.text = value;
            last = value;
        }

        /// One row of the sheet: which stat, and the element its number goes in.
        sealed class StatRow
        {
            public StatId Stat;
            public Label Value;
            public string Last;
        }

        /// One equipment square.
        struct Square
        {
            /// <summary>
            /// Fields are set once when the square is built and never changed afterwards. Copies
            /// read out of the list are therefore enough.
            /// </summary>
            public EquipSlot Slot;
            public Button Root;
            public VisualElement Well;
            public VisualElement Icon;
            public Label Name;
        }
    }
}
