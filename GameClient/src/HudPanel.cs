using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The combat bar at the foot of the world view: the hotbar, the energy and mana readouts
    /// and the menu buttons.
    ///
    /// Each hotbar cell carries a <see cref="SweepFace"/>, a <see cref="Painter2D"/> pie drawn
    /// from 12 o'clock that covers the recovery still to run. The global lock is drawn in its own,
    /// lighter darkness, so both clocks read at once. Presses, refusals, readiness and confirmed
    /// activations are answered on the cell itself by classes, a shake and a glow.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    [RequireComponent(typeof(CombatHud))]
    public class HudPanel : MonoBehaviour
    {
        private const string WindowResource = "UI/HUD";
        private const string WindowName = "hud-root";

        private const float PressSeconds = 0.16f;
        private const float RefusalSeconds = 0.7f;
        private const float ShakeSeconds = 0.45f;
        private const float ShakePixels = 4f;
        private const float ConfirmSeconds = 0.32f;
        private const float ReadySeconds = 0.5f;
        private const float ResourceFlashSeconds = 0.9f;

        /// <summary>Never a real ability, so the first refresh fills every cell.</summary>
        private const AbilityId Unfilled = (AbilityId)byte.MaxValue;

        private SimRunner _runner;
        private CombatHud _hud;
        private SkillsPanel _skills;
        private AbilityAim _aim;

        private VisualElement _window;
        private float _paintedEnergy = -1f;
        private float _paintedMana = -1f;
        private VisualElement _hotbar;
        private VisualElement _menu;
        private VisualElement _actionBar;
        private VisualElement _energyTrack;
        private VisualElement _energyFill;
        private VisualElement _energyNotch;
        private VisualElement _manaTrack;
        private VisualElement _manaFill;
        private VisualElement _manaNotch;
        private bool _warnedAboutSlots;

        /// <summary>The latest server tick seen, timestamped when it first arrived.</summary>
        private uint _clockTick;

        private float _clockTickAt;

        /// <summary>True until the first refresh after the window comes up, so cells that came
        /// off cooldown or were activated while it was down do not all light at once.</summary>
        private bool _quiet = true;

        private readonly System.Collections.Generic.List<Slot> _slots = new System.Collections.Generic.List<Slot>();
        private readonly System.Collections.Generic.List<VisualElement> _chargeSlots = new System.Collections.Generic.List<VisualElement>();
        private readonly System.Collections.Generic.List<Label> _chargeNames = new System.Collections.Generic.List<Label>();
        private readonly System.Collections.Generic.List<AbilityId> _riding = new System.Collections.Generic.List<AbilityId>();

        /// <summary>One presentation per key press, however many Update frames it takes to
        /// arrive.</summary>
        private int _seenPresses;

        /// <summary>The refused resource, when it was refused, and what the press needed.</summary>
        private HotbarRefusal _resourceFlash;
        private float _resourceFlashAt = -10f;
        private int _resourceFlashCost;

        /// <summary>Which hotbar cell the pointer is over, for the caption.</summary>
        private readonly Tooltip _tooltip = new Tooltip();
        private int _hovered = -1;

        /// <summary>Pixels the finger may travel on a cell before the press is a drag, not a cast.</summary>
        private const float DragThresholdPixels = 4f;

        /// <summary>The cell being held since the press began, or NoSlot.</summary>
        private int _pressedSlot = -1;

        /// <summary>The cell being moved once the finger has travelled, or NoSlot.</summary>
        private int _draggedSlot = -1;
        private const int NoSlot = -1;

        /// <summary>Where the press began, in panel pixels.</summary>
        private Vector2 _pressPoint;
        private VisualElement _ghost;
        private Label _ghostName;

        /// <summary>One hotbar cell and what it last drew.</summary>
        private sealed class Slot
        {
            public VisualElement Root;
            public SweepFace Sweep;
            public Label Name;
            public Label Number;
            public VisualElement Glow;
            public Label Seconds;
            public AbilityId Holds;
            public int SecondsShown;
            public int ActivationsSeen;
            public HotbarRefusal Refusal;
            public Vector2 Offset;
            public float GlowShown;
            public float PressedAt = -10f;
            public float RefusedAt = -10f;
            public float ConfirmedAt = -10f;
            public float ReadyAt = -10f;
        }

        /// <summary>
        /// The cooldown's geometry, a pie over the whole cell from 12 o'clock. Re-reading
        /// <c>layout</c> at paint time keeps it sized to the cell without tracking layout changes.
        /// </summary>
        private sealed class SweepFace : VisualElement
        {
            /// <summary>The own full-cooldown colour.</summary>
            private static readonly CustomStyleProperty<Color> OwnProperty =
                new CustomStyleProperty<Color>("--slot-cooling");

            /// <summary>The global lock, rendered distinctly so both clocks can read at once.</summary>
            private static readonly CustomStyleProperty<Color> GlobalProperty =
                new CustomStyleProperty<Color>("--slot-cooling-global");

            /// <summary>The leading stroke that keeps the fill legible.</summary>
            private static readonly CustomStyleProperty<Color> EdgeProperty =
                new CustomStyleProperty<Color>("--slot-sweep-edge");

            private float _fraction;
            private bool _isGlobal;

            private Color _own = new Color(0f, 0f, 0f, 0.8f);
            private Color _global = new Color(0f, 0f, 0f, 0.5f);
            private Color _edge = new Color(1f, 0.925f, 0.745f, 0.9f);

            public SweepFace()
            {
                pickingMode = PickingMode.Ignore;
                AddToClassList("hud-slot__cooldown");
                generateVisualContent += Paint;
                RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            }

            /// <param name="fraction">
            /// How much recovery remains: the pie reads full the instant a cast lands and shrinks
            /// as the recovery recedes. The drawn wedge is this fraction of the circle.
            /// </param>
            /// <param name="global">
            /// True when the shown time is the global lock every ability shares, rather than this
            /// ability's own recovery; drawn in its own, lighter darkness.
            /// </param>
            public void Set(float fraction, bool global)
            {
                // A spent clock is never global, so the next cooldown compares against a clean
                // state and the lighter colour cannot linger on an idle cell.
                if (fraction <= 0f) { fraction = 0f; global = false; }
                // Skips the repaint when nothing drawn would change; this runs every frame for
                // every cell.
                if (Mathf.Approximately(fraction, _fraction) && global == _isGlobal) { return; }

                _fraction = fraction;
                _isGlobal = global;
                MarkDirtyRepaint();
            }

            private void OnStyleResolved(CustomStyleResolvedEvent evt)
            {
                if (customStyle.TryGetValue(OwnProperty, out Color own)) { _own = own; }
                if (customStyle.TryGetValue(GlobalProperty, out Color global)) { _global = global; }
                if (customStyle.TryGetValue(EdgeProperty, out Color edge)) { _edge = edge; }
                MarkDirtyRepaint();
            }

            /// <summary>
            /// The wedge runs from the leading edge clockwise round to 12 o'clock, covering
            /// <see cref="_fraction"/> of the circle. Corners the arc passes are stepped to whole,
            /// which lets the fill reach the cell's edges.
            /// </summary>
            private void Paint(MeshGenerationContext context)
            {
                float width = layout.width;
                float height = layout.height;
                // Before layout the width and height are zero, and an empty clock draws nothing at
                // all.
                if (_fraction <= 0f || width <= 0f || height <= 0f) { return; }

                var centre = new Vector2(width / 2f, height / 2f);
                // The wedge's leading edge sits at the elapsed share of the turn: fraction 0.25
                // puts it at 270 degrees (9 o'clock), and the fill runs from there clockwise back
                // round to 12, a quarter of the circle.
                float leadingDegrees = (1f - Mathf.Clamp01(_fraction)) * 360f;
                Vector2 leading = OnEdge(centre, leadingDegrees);

                Painter2D painter = context.painter2D;

                painter.fillColor = _isGlobal ? _global : _own;
                painter.BeginPath();
                painter.MoveTo(centre);
                painter.LineTo(leading);
                // The corners in clockwise order from 12: top right, bottom right, bottom left,
                // top left. Only those still ahead of the leading edge belong to the wedge.
                float corner = Mathf.Atan2(width / 2f, height / 2f) * Mathf.Rad2Deg;
                AddCornerIfPast(painter, leadingDegrees, corner, new Vector2(width, 0f));
                AddCornerIfPast(painter, leadingDegrees, 180f - corner, new Vector2(width, height));
                AddCornerIfPast(painter, leadingDegrees, 180f + corner, new Vector2(0f, height));
                AddCornerIfPast(painter, leadingDegrees, 360f - corner, Vector2.zero);
                painter.LineTo(new Vector2(width / 2f, 0f));
                painter.ClosePath();
                painter.Fill();

                // The leading stroke marks the moving edge of the own recovery.
                if (!_isGlobal && _fraction < 1f)
                {
                    painter.strokeColor = _edge;
                    painter.lineWidth = EdgeWidth;
                    painter.BeginPath();
                    painter.MoveTo(centre);
                    painter.LineTo(leading);
                    painter.Stroke();
                }
            }

            private const float EdgeWidth = 2f;

            private static void AddCornerIfPast(Painter2D painter, float from, float cornerDegrees, Vector2 corner)
            {
                // Step to the corner only when the wedge reaches past it.
                if (cornerDegrees > from) { painter.LineTo(corner); }
            }

            /// <summary>
            /// Where the leading edge meets the cell's border: 0 is 12 o'clock, 90 is 3 o'clock,
            /// clockwise. The unit direction is scaled so it meets whichever border it reaches first.
            /// </summary>
            /// <param name="centre">The cell centre, in the cell's own pixels.</param>
            /// <param name="clockDegrees">Degrees clockwise from 12 o'clock.</param>
            private Vector2 OnEdge(Vector2 centre, float clockDegrees)
            {
                float radians = clockDegrees * Mathf.Deg2Rad;
                float unitX = Mathf.Sin(radians);
                float unitY = -Mathf.Cos(radians);

                // A direction with almost no horizontal part would divide by near zero, so that
                // axis is treated as never reached and the other border decides the reach.
                float reachX = Mathf.Abs(unitX) < 1e-5f ? float.MaxValue : centre.x / Mathf.Abs(unitX);
                float reachY = Mathf.Abs(unitY) < 1e-5f ? float.MaxValue : centre.y / Mathf.Abs(unitY);
                // Scaling by the shorter reach lands the point on the first border met. At 90
                // degrees on a 64 by 48 cell, the unit is (1, 0), so the reach is 32 and the point
                // is (64, 24).
                return centre + new Vector2(unitX, unitY) * Mathf.Min(reachX, reachY);
            }
        }

        /// <summary>Whether a point lies over the hotbar or the menu of the shown bar.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            UiShell ui = UiShell.Instance;
            // A hidden bar claims no pointer, even over where its hotbar would be.
            if (ui == null || _window == null || _window.resolvedStyle.display == DisplayStyle.None)
            {
                return false;
            }

            return ui.WindowContains(_hotbar, guiPoint) || ui.WindowContains(_menu, guiPoint);
        }

        /// <summary>The action bar's on-screen rectangle, once it has been laid out.</summary>
        public bool TryGetActionBarBounds(out Rect bounds)
        {
            bounds = default(Rect);
            if (_actionBar == null || _actionBar.panel == null) { return false; }

            bounds = _actionBar.worldBound;
            // Before layout the world bounds are empty, so zero size is reported as not yet
            // available.
            return bounds.width > 0f && bounds.height > 0f;
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _hud = GetComponent<CombatHud>();
        }

        private void OnDisable()
        {
            Show(false);
            CancelDrag();
            _hovered = -1;
            _tooltip.Hide();
        }

        private void Update()
        {
            WorldClient active = _runner.ActiveClient;
            bool ready = active != null && active.IsReady;

            if (!EnsureWindow()) { return; }

            Show(ready);

            // Staying quiet while hidden means the first visible frame sets baselines instead of
            // lighting every change missed meanwhile.
            if (!ready)
            {
                // A hidden window must not keep a hover, a caption or a drag alive.
                _hovered = -1;
                _tooltip.Hide();
                CancelDrag();
                _quiet = true;
                return;
            }

            uint tick = active.LatestServerTick;
            float now = Time.unscaledTime;

            ReadPress(now);
            RefreshHotbar(active, tick, now);
            RefreshResources(now);
            RefreshCharges(tick);
            RefreshTooltip(active);
            // Quiet is cleared only after a full refresh, so that pass itself counts as the
            // baseline.
            _quiet = false;
        }

        /// <summary>
        /// One caption, shown over whichever slot the pointer is on, gone the moment it
        /// leaves.
        /// </summary>
        private void RefreshTooltip(WorldClient client)
        {
            _tooltip.Attach(_window?.parent);

            // A drag has picked its own answer; the caption would follow it for the whole flight.
            if (_draggedSlot != NoSlot || _hovered < 0 || _hovered >= _slots.Count)
            {
                _tooltip.Hide();
                return;
            }

            Slot slot = _slots[_hovered];
            AbilityId ability = _hud.Book.At(_hovered);
            if (ability == AbilityId.None) { _tooltip.Hide(); return; }

            _tooltip.Show(ability, _hud.Profile(client, ability), slot.Root);
        }

        /// <summary>
        /// Attaches the HUD document once and resolves its parts, and again whenever the
        /// document has left its panel.
        /// </summary>
        private bool EnsureWindow()
        {
            // A document that has left its panel is attached again and all its parts are looked up
            // afresh.
            if (_window != null && _window.panel != null) { return true; }

            UiShell ui = UiShell.Instance;
            if (ui == null) { return false; }

            _window = ui.AttachWindow(WindowResource, WindowName);
            if (_window == null) { return false; }

            _hotbar = Require<VisualElement>("hud-hotbar");
            _menu = Require<VisualElement>("hud-menu");
            _actionBar = Require<VisualElement>("hud-action-bar");
            _energyTrack = Require<VisualElement>("hud-energy");
            _energyFill = Require<VisualElement>("hud-energy-fill");
            _energyNotch = Require<VisualElement>("hud-energy-notch");
            _manaTrack = Require<VisualElement>("hud-mana");
            _manaFill = Require<VisualElement>("hud-mana-fill");
            _manaNotch = Require<VisualElement>("hud-mana-notch");
            // A newly attached document has painted nothing yet.
            _paintedEnergy = -1f;
            _paintedMana = -1f;

            // Rich text is turned off on every label, so ability names and numbers show literally
            // and are not read as markup.
            foreach (Label label in _window.Query<Label>().ToList())
            {
                label.enableRichText = false;
            }

            ResolveSlots();
            WireMenu();
            Show(false);

            // Presses made while the document was gone are marked as seen, so the first frame does
            // not replay an old one.
            _seenPresses = _hud.PressCount;
            _quiet = true;
            return true;
        }

        /// <summary>
        /// Looks up the cells <c>hud-slot-1..9</c> in order and fills each in, then the
        /// charge cells <c>hud-charge-1..</c>.
        /// </summary>
        private void ResolveSlots()
        {
            _slots.Clear();
            _chargeSlots.Clear();
            _chargeNames.Clear();

            // The cells are found by name in order, and the first gap ends the hotbar, so a
            // missing hud-slot-3 also drops 4 to 9.
            for (int i = 0; i < 9; i++)
            {
                VisualElement root = _window.Q<VisualElement>(string.Format("hud-slot-{0}", i + 1));
                if (root == null) { break; }

                // Inserted at 0, ahead of the faces added below.
                Label name = UiShell.NewLabel("hud-slot__name");
                name.pickingMode = PickingMode.Ignore;
                // The name, sweep and seconds take the first three child positions, so they draw
                // under any authored children; glow and ring are appended and draw over them.
                root.Insert(0, name);

                // The slot's own clock face.
                var sweep = new SweepFace();
                root.Insert(1, sweep);

                // The whole seconds left, hidden while there are none.
                var seconds = UiShell.NewLabel("hud-slot__seconds");
                seconds.pickingMode = PickingMode.Ignore;
                seconds.style.display = DisplayStyle.None;
                root.Insert(2, seconds);

                // The glow that answers a confirmed activation and a slot coming ready.
                var glow = new VisualElement { pickingMode = PickingMode.Ignore };
                glow.AddToClassList("hud-slot__glow");
                glow.style.opacity = 0f;
                root.Add(glow);

                var ring = new VisualElement();
                ring.AddToClassList("hud-slot__ring");
                ring.pickingMode = PickingMode.Ignore;
                root.Add(ring);

                // A copy is taken so each closure keeps its own cell index rather than the loop
                // variable.
                int index = i;
                root.RegisterCallback<PointerDownEvent>(evt => OnSlotPointerDown(index, evt));
                root.RegisterCallback<PointerEnterEvent>(_ => _hovered = index);
                // The hover is cleared only if it still points at this cell, so an enter on the
                // next cell that arrives first is not undone.
                root.RegisterCallback<PointerLeaveEvent>(_ => { if (_hovered == index) { _hovered = -1; } });

                _slots.Add(new Slot
                {
                    Root = root,
                    Sweep = sweep,
                    Name = name,
                    Number = root.Q<Label>(null, "hud-slot__number"),
                    Glow = glow,
                    Seconds = seconds,
                    Holds = Unfilled,
                    SecondsShown = 0,
                });
            }

            if (_slots.Count == 0)
            {
                Debug.LogError("HUD.uxml has no element named 'hud-slot-1'. HudPanel fills the hotbar by looking those up in order, so the bar will draw but never hold anything. Name the authored slots hud-slot-1, hud-slot-2 and so on.");
            }

            _hotbar.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            _hotbar.RegisterCallback<PointerUpEvent>(OnPointerUp);

            _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
            _ghost.AddToClassList("hud-drag");
            _ghostName = UiShell.NewLabel("hud-slot__name");
            _ghostName.pickingMode = PickingMode.Ignore;
            _ghost.Add(_ghostName);
            _window.Add(_ghost);

            // One charge cell at most per ability kind, for the abilities riding on the current fight.
            for (int chargeIndex = 0; chargeIndex < Abilities.All.Length; chargeIndex++)
            {
                VisualElement slot = _window.Q<VisualElement>(string.Format("hud-charge-{0}", chargeIndex + 1));
                if (slot == null) { break; }

                Label name = UiShell.NewLabel("hud-charge__name");
                name.pickingMode = PickingMode.Ignore;
                slot.Add(name);
                _chargeSlots.Add(slot);
                _chargeNames.Add(name);
            }
        }

        private void OnSlotPointerDown(int slot, PointerDownEvent evt)
        {
            // Only a left press carrying an ability starts anything: an empty cell has nothing
            // to pick up, and a right or middle press is not a gesture this bar recognises.
            if (evt.button != 0) { return; }
            if (_hud.Book.At(slot) == AbilityId.None) { return; }

            _pressedSlot = slot;
            _pressPoint = evt.position;
            // The hotbar captures the pointer so move and up events keep arriving even once the
            // finger leaves the hotbar during a drag.
            _hotbar.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            Vector2 point = evt.position;

            if (_pressedSlot != NoSlot && _draggedSlot == NoSlot)
            {
                // A jitter of the finger is still a press; only a deliberate travel picks the
                // ability up.
                if ((point - _pressPoint).sqrMagnitude > DragThresholdPixels * DragThresholdPixels)
                {
                    BeginDrag(_pressedSlot);
                }
            }

            if (_draggedSlot != NoSlot) { MoveGhost(point); }
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (evt.button != 0) { return; }
            if (_hotbar.HasPointerCapture(evt.pointerId))
            {
                _hotbar.ReleasePointer(evt.pointerId);
            }

            int from = _draggedSlot;
            _pressedSlot = NoSlot;
            // A press that never became a drag ends here without a move, and the key path handles
            // any cast.
            if (from == NoSlot) { return; }

            Vector2 point = evt.position;
            int target = SlotAt(point);
            EndDrag();

            // Dropping outside every cell cancels the move; hovering then resets to -1, which
            // hides the caption.
            if (target != NoSlot) { _hud.MoveAbility(from, target); }
            // The pointer is still on a cell, so put the caption back the way entering one did.
            _hovered = target;
            evt.StopPropagation();
        }

        private void BeginDrag(int slot)
        {
            AbilityId ability = _hud.Book.At(slot);
            // The cell may have been emptied between the press and the travel, so this clears the
            // press instead of lifting nothing.
            if (ability == AbilityId.None) { _pressedSlot = NoSlot; return; }

            _draggedSlot = slot;
            _slots[slot].Root.AddToClassList("hud-slot--lifted");

            // The ghost shows the ability's own icon when there is one and its name when there
            // is not, the same as the cell it came from.
            Texture2D icon = AbilityIcons.Load(Abilities.IconPath(ability));
            if (icon != null)
            {
                _ghost.style.backgroundImage = new StyleBackground(icon);
                _ghost.EnableInClassList("hud-drag--blank", false);
                _ghostName.text = string.Empty;
            }
            else
            {
                _ghost.style.backgroundImage = StyleKeyword.None;
                _ghost.EnableInClassList("hud-drag--blank", true);
                _ghostName.text = Abilities.DisplayName(ability);
            }

            _ghost.style.display = DisplayStyle.Flex;
            MoveGhost(_pressPoint);
            _tooltip.Hide();
        }

        private void MoveGhost(Vector2 point)
        {
            // The ghost is centred under the finger, falling back to a 64px ghost before it
            // has been laid out.
            float radius = _ghost.resolvedStyle.width > 0f ? _ghost.resolvedStyle.width * 0.5f : 32f;
            _ghost.style.translate = new Translate(
                new Length(point.x - radius),
                new Length(point.y - radius));
        }

        private void EndDrag()
        {
            // The index is checked against the list because ResolveSlots can rebuild the cells
            // while a drag is recorded.
            if (_draggedSlot != NoSlot && _draggedSlot < _slots.Count)
            {
                _slots[_draggedSlot].Root.RemoveFromClassList("hud-slot--lifted");
            }

            _draggedSlot = NoSlot;
            if (_ghost != null) { _ghost.style.display = DisplayStyle.None; }
        }

        private void CancelDrag()
        {
            _pressedSlot = NoSlot;
            EndDrag();
        }

        private int SlotAt(Vector2 point)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Root.worldBound.Contains(point)) { return i; }
            }

            return NoSlot;
        }

        #region The menu

        /// <summary>
        /// Routes to the panels already on this GameObject — inventory, equipment and skills are
        /// their own components.
        /// </summary>
        private void WireMenu()
        {
            Bind("hud-menu-inventory", () => GetComponent<InventoryPanel>()?.Toggle());
            Bind("hud-menu-gear", () => GetComponent<EquipmentPanel>()?.Toggle());
            Bind("hud-menu-skills", () => GetComponent<SkillCompendiumPanel>()?.Toggle());
            Bind("hud-menu-party", () => GetComponent<PartyPanel>()?.Toggle());
            Bind("hud-menu-journal", () => GetComponent<QuestJournalPanel>()?.Toggle());
            Bind("hud-menu-emotes", () => GetComponent<EmoteWheel>()?.Toggle());
            Bind("hud-menu-settings", () => GetComponent<GameHud>()?.PressEscape());
        }

        private void Bind(string name, System.Action clicked)
        {
            Button button = Require<Button>(name);
            if (button != null) { button.clicked += clicked; }
        }

        private T Require<T>(string name) where T : VisualElement
        {
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError("HUD.uxml has no " + typeof(T).Name + " named '" + name + "'. HudPanel looks it up by that name, so the HUD will draw with that part of it dead. Put the name back, or ask for the panel to be pointed at the new one.");
            }
            return element;
        }

        #endregion

        private void Show(bool visible)
        {
            if (_window != null)
            {
                _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void ReadPress(float now)
        {
            int count = _hud.PressCount;
            // PressCount is compared, not reset, so a press is answered once even if several
            // frames pass before Update sees it. A count that moves by more than one shows only
            // the last press.
            if (count == _seenPresses) { return; }
            _seenPresses = count;

            int slot = _hud.LastPressedSlot;
            // The last press may target a key beyond the authored cells; it still counts as seen,
            // but it has no cell to answer on.
            if (slot < 0 || slot >= _slots.Count) { return; }

            Slot cell = _slots[slot];
            AbilityId pressed = _hud.Book.At(slot);
            if (pressed == AbilityId.None) { return; }

            cell.PressedAt = now;

            HotbarRefusal refusal = _hud.LastRefusal;
            // None means the press was accepted, so the cell gets its press nudge but no shake.
            if (refusal == HotbarRefusal.None) { return; }

            cell.Refusal = refusal;
            cell.RefusedAt = now;

            // A resource refusal has two recipients: the cell's own jolt, and the readout
            // that marks how much the press needed. Remembered separately because the
            // two last different amounts of time.
            if (refusal == HotbarRefusal.Energy || refusal == HotbarRefusal.Mana)
            {
                _resourceFlash = refusal;
                _resourceFlashAt = now;
                _resourceFlashCost = refusal == HotbarRefusal.Energy
                    ? Abilities.EnergyCost(pressed)
                    : Abilities.ManaCost(pressed);
            }
        }

        private void RefreshHotbar(WorldClient client, uint tick, float now)
        {
            AbilityBook book = _hud.Book;
            bool fighting = _hud.Combat.IsFighting;

            // The sweep advances smoothly between server ticks by the time since the latest one arrived.
            if (tick != _clockTick)
            {
                _clockTick = tick;
                _clockTickAt = now;
            }
            // 0.05 is the span over which the sweep is interpolated after each new tick; the clamp
            // keeps it from running past 1 if the next tick is late.
            float clockFraction = Mathf.Clamp01((now - _clockTickAt) / 0.05f);

            // Which ability this character is channelling and aiming, if any.
            AbilityId channelling =
                client.Channels.TryGet(client.CharacterId, tick, out ChannelTable.Entry channel) ? channel.Ability : AbilityId.None;
            if (_aim == null) { _aim = GetComponent<AbilityAim>(); }
            AbilityId aiming = AbilityAim.IsAiming && _aim != null ? _aim.Aiming : AbilityId.None;

            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                AbilityId ability = book.At(i);
                bool empty = ability == AbilityId.None;

                // Holds starts as Unfilled, which no book entry equals, so every cell is filled on
                // the first pass and again after ResolveSlots rebuilds the list.
                bool changed = slot.Holds != ability;
                if (changed)
                {
                    slot.Holds = ability;
                    Fill(slot, ability);

                    // A cell that just took on a different thing must not count activations made
                    // while it held the old one, nor keep the old one's answers.
                    slot.ActivationsSeen = book.ActivationCount(ability);
                    slot.Refusal = HotbarRefusal.None;
                    slot.ReadyAt = -10f;
                    slot.ConfirmedAt = -10f;
                }

                slot.Root.EnableInClassList("hud-slot--active", Abilities.IsContinuous(ability) && fighting);
                slot.Root.EnableInClassList("hud-slot--channelling", !empty && ability == channelling);
                slot.Root.EnableInClassList("hud-slot--aiming", !empty && ability == aiming);

                HotbarRefusal shortfall = book.Shortfall(i);
                slot.Root.EnableInClassList("hud-slot--short-energy", shortfall == HotbarRefusal.Energy);
                slot.Root.EnableInClassList("hud-slot--short-mana", shortfall == HotbarRefusal.Mana);
                slot.Root.EnableInClassList("hud-slot--far", !empty && _hud.IsOutOfReach(client, ability));

                float remaining = book.SweepAt(i, tick, clockFraction, out bool globalBites);
                slot.Sweep.Set(remaining, globalBites);

                // A cell whose countdown just ran out answers with the ready shimmer.
                int left = book.CooldownSecondsLeft(i, tick);
                // The ready shimmer fires only on a 1-to-0 transition seen by this cell for the
                // same ability. It is skipped on the first refresh after showing, so cooldowns
                // that ran out while hidden stay dark.
                if (!changed && !_quiet && slot.SecondsShown > 0 && left == 0)
                {
                    slot.ReadyAt = now;
                }
                if (left != slot.SecondsShown)
                {
                    slot.SecondsShown = left;
                    slot.Seconds.text = left > 0 ? left.ToString() : string.Empty;
                    slot.Seconds.style.display = left > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }

                // A new activation of this ability confirms the cast.
                int activations = book.ActivationCount(ability);
                if (activations != slot.ActivationsSeen)
                {
                    // A count that went down only moves the baseline; only a rise outside the
                    // quiet frame is taken as a new cast.
                    if (activations > slot.ActivationsSeen && !_quiet)
                    {
                        slot.ConfirmedAt = now;
                    }
                    slot.ActivationsSeen = activations;
                }

                DrawAnswers(slot, empty, now);
            }

            WarnIfShort(book);
        }

        /// <summary>
        /// The transient answers over a cell: the press's nudge, the refusal shake and
        /// flash, and the confirm and ready glow.
        /// </summary>
        private static void DrawAnswers(Slot slot, bool empty, float now)
        {
            float sincePress = now - slot.PressedAt;
            // Both ends of the window are checked, so the -10 defaults and clock values earlier
            // than the stamp never count as active.
            bool pressed = !empty && sincePress >= 0f && sincePress < PressSeconds;
            slot.Root.EnableInClassList("hud-slot--pressed", pressed);

            // Shake and flash share one window and one calculation.
            float sinceRefusal = now - slot.RefusedAt;
            bool refusing = !empty && slot.Refusal != HotbarRefusal.None && sinceRefusal >= 0f && sinceRefusal < RefusalSeconds;
            // Two blinks across the 0.7 s refusal window: lit for 0 to 0.175 s and 0.35 to 0.525
            // s.
            bool flashing = refusing && Blink(sinceRefusal / RefusalSeconds, 2);

            slot.Seconds.EnableInClassList("hud-slot__seconds--flash",
                flashing && slot.Refusal == HotbarRefusal.Cooldown);
            slot.Number?.EnableInClassList("hud-slot__number--flash",
                flashing && slot.Refusal == HotbarRefusal.GlobalCooldown);

            // The refusal shakes the cell sideways; a press sinks it by a pixel.
            var offset = new Vector2(refusing ? Shake(sinceRefusal) : 0f, pressed ? 1f : 0f);
            // The style is written only when the offset changes. A zero offset clears the inline
            // translate rather than setting it to zero.
            if (offset != slot.Offset)
            {
                slot.Offset = offset;
                slot.Root.style.translate = offset == Vector2.zero
                    ? new StyleTranslate(StyleKeyword.Null)
                    : new StyleTranslate(new Translate(new Length(offset.x), new Length(offset.y)));
            }

            float ready = Fade(now - slot.ReadyAt, ReadySeconds);
            slot.Root.EnableInClassList("hud-slot--ready", !empty && ready > 0f);

            // A confirm glows at full strength fading over 0.32 s; the ready shimmer is capped at
            // 0.6, and the stronger of the two wins.
            float glow = empty ? 0f : Mathf.Max(Fade(now - slot.ConfirmedAt, ConfirmSeconds), 0.6f * ready);
            // Small changes are skipped to save style writes, but the final zero is always
            // written, so the glow never sticks faintly lit.
            if (Mathf.Abs(glow - slot.GlowShown) > 0.01f || (glow == 0f && slot.GlowShown != 0f))
            {
                slot.GlowShown = glow;
                slot.Glow.style.opacity = glow;
            }
        }

        /// <summary>
        /// The two resource readouts, and the answer to spending what you do not have: the
        /// refused track flashes and a notch marks how much the press needed.
        /// </summary>
        private void RefreshResources(float now)
        {
            AbilityBook book = _hud.Book;
            if (book == null || _energyFill == null || _manaFill == null) { return; }

            float fraction = book.Energy.Fraction;
            if (!Mathf.Approximately(fraction, _paintedEnergy))
            {
                _energyFill.style.width = Length.Percent(fraction * 100f);
                _paintedEnergy = fraction;
            }

            // Mana is measured against the maximum the character's own skills allow.
            int max = CombatRules.MaxManaFor(Skills()?.Book?.Own);
            float residual = book.Mana.FractionOf(max);
            if (!Mathf.Approximately(residual, _paintedMana))
            {
                _manaFill.style.width = Length.Percent(residual * 100f);
                _paintedMana = residual;
            }

            float age = now - _resourceFlashAt;
            bool live = _resourceFlash != HotbarRefusal.None && age >= 0f && age < ResourceFlashSeconds;
            bool flash = live && Blink(age / ResourceFlashSeconds, 3);

            FlashResource(_energyTrack, _energyNotch, live && _resourceFlash == HotbarRefusal.Energy, flash,
                _resourceFlashCost / 100f);
            FlashResource(_manaTrack, _manaNotch, live && _resourceFlash == HotbarRefusal.Mana, flash,
                max > 0 ? (float)_resourceFlashCost / max : 0f);

            // Once the window has passed, the refusal is forgotten, so a later time jump cannot
            // bring the flash back.
            if (!live) { _resourceFlash = HotbarRefusal.None; }
        }

        /// <summary>
        /// Blinks the refused track and shows the notch at the needed fraction for as long as
        /// the refusal is live.
        /// </summary>
        private static void FlashResource(VisualElement track, VisualElement notch, bool flashing, bool lit, float needed)
        {
            if (track == null || notch == null) { return; }
            track.EnableInClassList("hud-resource--flash", flashing && lit);

            DisplayStyle display = flashing ? DisplayStyle.Flex : DisplayStyle.None;
            // The display is written only when it differs, to avoid dirtying the style every
            // frame.
            if (notch.style.display != display) { notch.style.display = display; }

            if (flashing)
            {
                notch.style.left = Length.Percent(Mathf.Clamp01(needed) * 100f);
            }
        }

        /// <summary>
        /// Draws one cell's ability: its icon by resource path
        /// (<see cref="Abilities.IconPath"/>) when there is one, and its name when there is not.
        /// </summary>
        private static void Fill(Slot slot, AbilityId ability)
        {
            slot.Root.EnableInClassList("hud-slot--empty", ability == AbilityId.None);

            if (ability == AbilityId.None)
            {
                slot.Root.style.backgroundImage = StyleKeyword.None;
                slot.Name.text = string.Empty;
                return;
            }

            // The ability's own art when it exists, the name when it does not.
            Texture2D icon = AbilityIcons.Load(Abilities.IconPath(ability));
            if (icon != null)
            {
                slot.Root.style.backgroundImage = new StyleBackground(icon);
                slot.Name.text = string.Empty;
                return;
            }

            slot.Root.style.backgroundImage = StyleKeyword.None;
            slot.Name.text = Abilities.DisplayName(ability);
        }

        /// <summary>
        /// Said once per panel: the character has more abilities than the document has
        /// hotbar cells for.
        /// </summary>
        private void WarnIfShort(AbilityBook book)
        {
            // The warning is logged once per component instance, not once per document, and only
            // when the book has more slots than there are cells.
            if (_warnedAboutSlots || book.Slots.Count <= _slots.Count) { return; }
            _warnedAboutSlots = true;

            Debug.LogWarning(string.Format(
                "This character has {0} abilities and HUD.uxml authors ", book.Slots.Count) +
                string.Format("{0} hotbar slots, so key {1} works but shows nothing. ",
                    _slots.Count, _slots.Count + 1) +
                string.Format("Add a 'hud-slot-{0}' beside the others.", _slots.Count + 1), this);
        }

        private void RefreshCharges(uint tick)
        {
            _riding.Clear();
            _riding.AddRange(_hud.Combat.Armed);
            // Quickening adds one more rider after the armed ones; riders beyond the authored
            // charge cells are not shown.
            if (_hud.Combat.IsQuickened(tick)) { _riding.Add(AbilityId.SwiftStrike); }

            for (int i = 0; i < _chargeSlots.Count; i++)
            {
                VisualElement slot = _chargeSlots[i];
                // Unused charge cells are hidden every frame, so a rider that ends leaves no stale
                // icon.
                if (i >= _riding.Count)
                {
                    slot.style.display = DisplayStyle.None;
                    continue;
                }

                slot.style.display = DisplayStyle.Flex;

                Texture2D icon = AbilityIcons.Load(Abilities.IconPath(_riding[i]));
                if (icon != null)
                {
                    slot.style.backgroundImage = new StyleBackground(icon);
                    _chargeNames[i].text = string.Empty;
                }
                else
                {
                    slot.style.backgroundImage = StyleKeyword.None;
                    _chargeNames[i].text = Abilities.DisplayName(_riding[i]);
                }
            }
        }

        private SkillsPanel Skills()
        {
            if (_skills == null) { _skills = GetComponent<SkillsPanel>(); }
            return _skills;
        }

        /// <summary>
        /// On for the first half of each of <paramref name="blinks"/> equal steps over the window.
        /// </summary>
        private static bool Blink(float progress, int blinks)
        {
            // There are blinks on/off pairs: with 3 blinks, progress 0.1 gives floor(0.6) = 0,
            // which is on, and 0.2 gives floor(1.2) = 1, which is off.
            return progress >= 0f && progress < 1f && Mathf.FloorToInt(progress * blinks * 2f) % 2 == 0;
        }

        /// <summary>
        /// Short and decaying, so the refusal reads as the answer rather than as the cell failing.
        /// </summary>
        private static float Shake(float seconds)
        {
            float progress = seconds / ShakeSeconds;
            if (progress < 0f || progress >= 1f) { return 0f; }

            // Three full sine cycles over 0.45 s, with a 4 px amplitude that falls linearly to
            // zero at the end.
            return ShakePixels * Mathf.Sin(progress * Mathf.PI * 6f) * (1f - progress);
        }

        private static float Fade(float seconds, float span)
        {
            // A value that runs linearly from 1 down to 0 over the span; it is 0 before the start
            // (negative) and from the end on.
            return seconds >= 0f && seconds < span ? 1f - seconds / span : 0f;
        }
    }
}
