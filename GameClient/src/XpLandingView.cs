/*
 * Each frame LateUpdate reads the skill book's XP stacks and clock, projects a point beside the
 * hero into panel coordinates, and draws three sets of UI Toolkit elements from that shared state.
 * The three are a rolling number per stack, pooled glowing sparks that fly from a released stack
 * to its skill's bar, and a card of per-skill rows whose bars chase the XP that has arrived. The
 * steps run in a fixed order, because later ones read what earlier ones set: the anchor, the ids
 * of stacks in the book, the flights and the rows. Animation times come from the book's clock, not
 * Unity's frame time. Everything is cleared when the active client changes or the component is
 * disabled, and forgotten when the layer loses its panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The place XP lands.
    ///
    /// Three things. A number above the hero's head that rolls up as a stack of XP grows. Glowing
    /// lights that leave it once the stack is released, fly to the skill's bar and pay it. And a
    /// card of skill bars that is there only while the lights are still coming, and takes itself
    /// away a little after the last one has landed.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public sealed class XpLandingView : MonoBehaviour
    {
        /// <summary>
        /// Class name passed to the shell when the layer is attached.
        /// </summary>
        private const string LayerClass = "xp-layer";

        /// <summary>The old XP drops' column. It is switched off and warned about, rather than
        /// destroyed.</summary>
        private const string OldDropsObject = "XpDrops";

        /// <summary>The anchor's height above the hero's position.</summary>
        private const float ShoulderHeight = 1.44f;

        /// <summary>The anchor's sideways offset, in metres along the camera's right.</summary>
        private const float SideMetres = 0.85f;

        /// <summary>Beyond this distance from the camera the anchor is given up.</summary>
        private const float MaxDistance = 45f;

        private const float LineHeight = 40f;
        /// <summary>
        /// Vertical pixels between stacked lines; a line's slot times this is added to the anchor's
        /// y, so slot 2 sits 88 px below slot 0.
        /// </summary>
        private const float LineSpacing = 44f;
        /// <summary>
        /// A line fades in over 0.15 s and rolls to a new total over 0.26 s; after each gain its
        /// scale jumps by 0.28 and eases back over 0.18 s.
        /// </summary>
        private const float FadeInSeconds = 0.15f;
        private const float RollSeconds = 0.26f;
        private const float PopSeconds = 0.18f;
        private const float PopScale = 0.28f;

        /// <summary>How long the number of a single gain stays up, and how far it rises.</summary>
        private const float FlickSeconds = 0.8f;
        private const float FlickRise = 28f;
        /// <summary>
        /// Once released, a line shows white for 0.12 s and then fades over 0.2 s, which ends
        /// exactly at DepartAfter (0.32 s), when the line is dropped.
        /// </summary>
        private const float FlashSeconds = 0.12f;
        private const float FadeOutSeconds = 0.2f;

        /// <summary>The smallest and largest number of lights one released stack flies as.</summary>
        private const int FewestLights = 3;
        private const int MostLights = 12;

        /// <summary>About how much XP one light is worth when the count is chosen.</summary>
        private const int XpPerLight = 10;

        /// <summary>The release burst's length, and how far apart its lights start.</summary>
        private const float BurstSeconds = 0.2f;
        private const float SparkSpread = 0.3f;

        /// <summary>The release burst's near point, in pixels.</summary>
        private const float BurstNearest = 8f;

        /// <summary>The release burst's far point, in pixels; also how far above its line a flick
        /// starts.</summary>
        private const float BurstFurthest = 22f;

        /// <summary>How much a light's arc bows out sideways off the straight source-to-skill line.</summary>
        private const float BendLeast = 12f;
        private const float BendMost = 45f;

        /// <summary>Where a leap ends and the flight's own arc takes over.</summary>
        private const float DepartAfter = 0.32f;

        /// <summary>How long a light takes to arrive once it departs.</summary>
        private const float TravelSeconds = 0.55f;

        /// <summary>The longest gap between the departures of two lights of one release.</summary>
        private const float LongestStagger = 0.045f;

        /// <summary>How close a light is allowed to land to the stack's landing time.</summary>
        private const float LandingMargin = 0.03f;

        /// <summary>
        /// Pixel sizes of a light's halo and core, and the number of extra halos each light carries
        /// as its trail.
        /// </summary>
        private const float LightSize = 26f;
        private const float CoreSize = 7f;
        private const int TrailLength = 3;

        /// <summary>How far back in time each earlier position of a light's trail is drawn.</summary>
        private const float TrailStep = 0.022f;
        /// <summary>
        /// A landing ring's life, and how long the card takes to fade and slide in.
        /// </summary>
        private const float LandRingSeconds = 0.36f;
        private const float CardInSeconds = 0.18f;

        /// <summary>How long the card stays once there is nothing left in it.</summary>
        private const float CardHoldSeconds = 2.5f;
        /// <summary>
        /// The card's fade-out time, and the pixels it is offset sideways while coming in and
        /// going.
        /// </summary>
        private const float CardOutSeconds = 0.4f;
        private const float CardSlide = 28f;

        /// <summary>The bar's behaviour: the pause after an arrival before it moves, how quickly it
        /// catches up, and the least it moves per second.</summary>
        private const float FillPause = 0.18f;
        private const float FillSeconds = 0.16f;
        private const float FillFloorPerSecond = 50f;

        /// <summary>How long a bar sits full after reaching a new level.</summary>
        private const float LevelHoldSeconds = 0.45f;

        /// <summary>
        /// How long a row's background takes to ease back after a level is reached.
        /// </summary>
        private const float RowFlashSeconds = 0.9f;

        /// <summary>The pulse the well takes when a light arrives.</summary>
        private const float PulseSeconds = 0.22f;

        /// <summary>The share of a level past which the note is marked as near.</summary>
        private const float NearShare = 0.9f;

        /// <summary>
        /// Fixed colours at the resting end of the row flash and the well pulse.
        /// </summary>
        private static readonly Color Parchment = new Color(0.98039216f, 0.7647059f, 0.4627451f);
        private static readonly Color Band = new Color(0.89411765f, 0.69411767f, 0.41960785f);

        private SimRunner _runner;
        private Camera _camera;
        private VisualElement _layer;
        private VisualElement _card;
        /// <summary>
        /// The client whose stacks are on screen; when the active client differs, everything is
        /// cleared before anything is drawn.
        /// </summary>
        private WorldClient _drawnFor;
        /// <summary>
        /// Made once in Awake, shared by every halo, destroyed in OnDestroy.
        /// </summary>
        private Texture2D _glow;
        /// <summary>
        /// The book clock at the previous frame. It gives dt, and within a frame it serves as the
        /// time for code that is not passed now.
        /// </summary>
        private double _lastClock;
        /// <summary>
        /// The anchor in the layer's panel coordinates, meaningful only while _anchorValid; it is
        /// recomputed at the start of every frame.
        /// </summary>
        private Vector2 _anchor;
        private bool _anchorValid;

        /// <summary>
        /// Lines keyed by stack id; a released line stays here only until its lights depart.
        /// </summary>
        private readonly Dictionary<long, StackLine> _lines = new Dictionary<long, StackLine>();
        private readonly List<Flight> _flights = new List<Flight>();
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<Flick> _flicks = new List<Flick>();
        private readonly List<Ring> _rings = new List<Ring>();
        /// <summary>
        /// Ids of the stacks in the book this frame. ReadStacks rebuilds it, and DrawLines and the
        /// flights read it.
        /// </summary>
        private readonly HashSet<long> _inBook = new HashSet<long>();
        /// <summary>
        /// Scratch list of line ids to drop, since the dictionary cannot change while DrawLines
        /// enumerates it.
        /// </summary>
        private readonly List<long> _stale = new List<long>();

        /// <summary>
        /// Pools of hidden elements that stay children of the layer and are reused, so lights and
        /// flicks do not create new elements each time; rings are not pooled.
        /// </summary>
        private readonly Stack<VisualElement> _spareHalos = new Stack<VisualElement>();
        private readonly Stack<VisualElement> _spareCores = new Stack<VisualElement>();
        private readonly Stack<Label> _spareFlicks = new Stack<Label>();

        /// <summary>
        /// Clock time the card began to appear, or -1 while no card is showing; StartFlight sets it
        /// and EndCard resets it.
        /// </summary>
        private double _cardShownAt = -1d;

        /// <summary>When the card began to go, or MaxValue while there is something in it.</summary>
        private double _cardHideAt = double.MaxValue;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _glow = MakeGlow();
        }

        private void Start() => WarnAboutTheOldDrops();

        /// <summary>
        /// The texture is flagged HideAndDontSave, so it is not unloaded with the scene and must be
        /// destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_glow != null) Destroy(_glow);
        }

        /// <summary>
        /// Lists are emptied but _drawnFor is kept, so on re-enable drawing resumes from an empty
        /// state without a second clear.
        /// </summary>
        private void OnDisable() => ClearAll();

        /// <summary>
        /// Acts only on an object of that name that sits under a Canvas; it is deactivated and
        /// passed as the warning's context.
        /// </summary>
        private void WarnAboutTheOldDrops()
        {
            GameObject old = GameObject.Find(OldDropsObject);
            if (old == null || old.GetComponentInParent<Canvas>() == null) return;
            old.SetActive(false);
            Debug.LogWarning("'" + OldDropsObject + "' under the canvas is the old XP drops' column, "
                             + "replaced by " + nameof(XpLandingView) + ". It has been switched off; "
                             + "delete it from the scene.", old);
        }

        /// <summary>
        /// Runs after every Update of the frame. When the client is not ready, the panel or shell
        /// is missing, or no layer can be attached, nothing is drawn and existing elements are left
        /// as they are.
        /// </summary>
        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            SkillsPanel panel = SkillsPanel.Instance;
            UiShell shell = UiShell.Instance;

            // A different client, including a change to or from null, means the previous stacks'
            // elements no longer apply.
            if (!ReferenceEquals(client, _drawnFor))
            {
                _drawnFor = client;
                ClearAll();
            }

            if (client == null || !client.IsReady || panel == null || shell == null
                || !EnsureLayer(shell))
            {
                return;
            }

            SkillBook book = panel.Book;
            double now = book.Clock;
            // dt is the book clock's step, clamped to 0..0.1 s. A clock that goes back gives 0,
            // and the first frame or a long stall moves bars by at most 0.1 s of chase.
            float dt = (float)Math.Max(0d, Math.Min(0.1d, now - _lastClock));
            _lastClock = now;

            // The order matters. ReadStacks fills _inBook and starts flights before DrawLines and
            // FlyLights read them. FlyLights creates rows, and the card, and records landings
            // before DrawCard draws them. Rings started by this frame's landings are drawn in the
            // same frame.
            PlaceAnchor(client, shell);
            ReadStacks(book, now);
            DrawLines(now);
            DrawFlicks(now);
            FlyLights(book, now);
            DrawCard(book, now, dt);
            DrawRings(now);
        }

        // --------------------------------------------------------------------------------------
        // Anchor
        // --------------------------------------------------------------------------------------

        private void PlaceAnchor(WorldClient client, UiShell shell)
        {
            // The anchor stays invalid unless every step below succeeds, so lines and flicks hide
            // rather than stay where the hero was.
            _anchorValid = false;
            Camera camera = ResolveCamera();
            System.Numerics.Vector3 render;
            if (camera == null || !client.TryGetLocalRenderPosition(out render)) return;

            /* The anchor is above the hero and a little to the side of it, along the camera's right. */
            Vector3 world = render.ToUnity() + Vector3.up * ShoulderHeight + camera.transform.right * SideMetres;
            // Squared distance avoids a square root: a point more than 45 m away (2025 squared
            // metres) is dropped.
            if ((world - camera.transform.position).sqrMagnitude > MaxDistance * MaxDistance) return;

            Vector3 screen = camera.WorldToScreenPoint(world);
            // A non-positive z means the point is behind the camera, where the projected screen
            // position would be mirrored.
            if (screen.z <= 0f) return;

            Vector2 panelPoint;
            // Unity's screen y runs up from the bottom and panel y down from the top, so y is
            // flipped before the shell converts the point.
            if (shell.TryGetPanelPoint(new Vector2(screen.x, UnityEngine.Screen.height - screen.y),
                                       out panelPoint))
            {
                _anchor = panelPoint;
                _anchorValid = true;
            }
        }

        // --------------------------------------------------------------------------------------
        // The lines above the head
        // --------------------------------------------------------------------------------------

        private void ReadStacks(SkillBook book, double now)
        {
            // Walks the book's stacks in order, creating, updating or releasing lines and starting
            // flights. A built line starts its flight once, guarded by its ReleasedAt; a stack
            // with no line is guarded by IsFlying.
            _inBook.Clear();
            IReadOnlyList<SkillBook.XpStack> stacks = book.Stacks;
            for (int i = 0; i < stacks.Count; i++)
            {
                SkillBook.XpStack stack = stacks[i];
                _inBook.Add(stack.Id);

                StackLine line;
                if (!_lines.TryGetValue(stack.Id, out line))
                {
                    /* A stack released a while ago that the view never built a line for: its
                       lights fly straight away, once, from the anchor */
                    if (stack.IsReleased && now - stack.ReleasedAt > DepartAfter)
                    {
                        // A line is dropped DepartAfter after release, so later frames reach this
                        // branch. IsFlying then finds the flight started from that line, which
                        // stays in _flights while its stack is in the book, and no second launch
                        // happens.
                        if (IsFlying(stack.Id)) continue;
                        StartFlight(in stack, SpawnRect(null));
                        continue;
                    }

                    // A stack still building, or released within the last 0.32 s, gets a line. The
                    // checks below then roll it to its amount and, if it is released, start its
                    // lights from the label in the same frame.
                    line = BuildLine(in stack, now);
                    _lines.Add(stack.Id, line);
                }

                // Gains counts the gains on the stack, so a change means a new gain. The first
                // gain gives no flick because the new line itself shows that amount.
                if (stack.Gains != line.ShownGains)
                {
                    /* A later gain on the same stack: its own amount floats up off the line, and
                       the line rolls up to the stack's new total */
                    if (line.ShownGains > 0) StartFlick(line, stack.LastGain, now);

                    // The roll restarts from the value shown right now, so a gain in mid-roll
                    // carries on smoothly instead of jumping back.
                    line.RollFrom = Rolled(line, now);
                    line.RollTo = stack.Amount;
                    line.RollAt = now;
                    line.PopAt = now;
                    line.ShownGains = stack.Gains;
                }

                // ReleasedAt below zero marks a line not yet released, so this runs once per line.
                // The roll snaps to the final amount so the number is exact while it flashes.
                if (stack.IsReleased && line.ReleasedAt < 0d)
                {
                    line.ReleasedAt = stack.ReleasedAt;
                    line.RollFrom = line.RollTo = stack.Amount;
                    StartFlight(in stack, SpawnRect(line));
                }
            }

            // Each flight learns every frame whether its stack is still in the book. A flight
            // whose stack has gone lands all its lights at once in FlyLights and is then removed.
            for (int i = 0; i < _flights.Count; i++) _flights[i].InBook = _inBook.Contains(_flights[i].StackId);
        }

        private bool IsFlying(long stackId)
        {
            for (int i = 0; i < _flights.Count; i++)
            {
                if (_flights[i].StackId == stackId) return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an icon, an amount label in the skill's light colour, and a name label, then adds
        /// them to the layer at the lowest free slot. The icon is hidden when the skill has no
        /// sprite. PopAt starts at MinValue, so the line does not pop until ReadStacks records a
        /// gain.
        /// </summary>
        private StackLine BuildLine(in SkillBook.XpStack stack, double now)
        {
            VisualElement root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("xp-stack");

            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("xp-stack__icon");
            Sprite sprite = SkillIcons.Of(stack.Skill);
            if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
            else icon.style.display = DisplayStyle.None;

            Label amount = UiShell.NewLabel("xp-stack__amount");
            amount.pickingMode = PickingMode.Ignore;
            amount.style.color = new StyleColor(SkillIcons.LightColour(stack.Skill));

            Label skill = UiShell.NewLabel("xp-stack__skill");
            skill.pickingMode = PickingMode.Ignore;
            skill.text = Skill.DisplayName(stack.Skill) + " XP";

            root.Add(icon);
            root.Add(amount);
            root.Add(skill);
            _layer.Add(root);

            return new StackLine
            {
                Id = stack.Id,
                Skill = stack.Skill,
                Slot = FreeSlot(),
                Root = root,
                Icon = icon,
                Amount = amount,
                Name = skill,
                StartedAt = now,
                RollAt = now,
                PopAt = double.MinValue
            };
        }

        /// <summary>
        /// Finds the lowest slot no current line holds, rescanning from the start after each hit:
        /// with lines in slots 0 and 2 it returns 1, with 0 and 1 it returns 2. A released line
        /// keeps its slot until it is dropped, so a new stack does not overlap a fading one.
        /// </summary>
        private int FreeSlot()
        {
            int slot = 0;
            bool taken = true;
            while (taken)
            {
                taken = false;
                foreach (StackLine line in _lines.Values)
                {
                    if (line.Slot != slot) continue;
                    taken = true;
                    slot++;
                    break;
                }
            }

            return slot;
        }

        /// <summary>
        /// A cubic ease-out over 0.26 s from RollFrom to RollTo. Half way through (t = 0.5) eased
        /// is 1 - 0.125 = 0.875, so a roll from 0 to 40 shows 35.
        /// </summary>
        private static float Rolled(StackLine line, double now)
        {
            float t = Mathf.Clamp01((float)(now - line.RollAt) / RollSeconds);
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            return Mathf.Lerp(line.RollFrom, line.RollTo, eased);
        }

        /// <summary>
        /// Retires finished lines, then places, scales, tints and fades the rest around the anchor.
        /// </summary>
        private void DrawLines(double now)
        {
            _stale.Clear();

            foreach (StackLine line in _lines.Values)
            {
                bool released = line.ReleasedAt >= 0d;
                // An unreleased line's ReleasedAt is -1, so age is read only once the line is
                // released.
                double age = now - line.ReleasedAt;
                /* A released line lingers until its lights depart, and a shown one for as long as
                   its stack does. */
                if ((released && age > DepartAfter) || (!released && !_inBook.Contains(line.Id)))
                {
                    _stale.Add(line.Id);
                    continue;
                }

                if (!_anchorValid)
                {
                    /* The hero is somewhere we cannot project to — hide rather than freeze in place. */
                    line.Root.style.display = DisplayStyle.None;
                    continue;
                }

                line.Root.style.display = DisplayStyle.Flex;

                int rolled = Mathf.RoundToInt(Rolled(line, now));
                // Written holds the last integer written and starts at -1, so the first frame
                // writes and later frames set text only when the rounded value changes. Invariant
                // N0 groups thousands with commas, so 1234 shows as +1,234.
                if (rolled != line.Written)
                {
                    line.Written = rolled;
                    line.Amount.text = "+" + rolled.ToString("N0", CultureInfo.InvariantCulture);
                }

                float opacity = Mathf.Clamp01((float)(now - line.StartedAt) / FadeInSeconds);
                float scale = 1f;
                // A PopAt of MinValue makes popT huge, so there is no pop; within 0.18 s of a gain
                // the scale falls from 1.28 back to 1.
                float popT = (float)(now - line.PopAt) / PopSeconds;
                if (popT >= 0f && popT < 1f) scale = 1f + PopScale * (1f - popT);

                Color tint = SkillIcons.LightColour(line.Skill);
                if (released)
                {
                    // For the first 0.12 s after release the line is white at scale 1.12; then
                    // opacity falls from 1 to 0 over 0.2 s, and at 0.32 s the line is stale.
                    if (age < FlashSeconds) { tint = Color.white; scale = 1.12f; }
                    else opacity = Mathf.Clamp01(1f - (float)(age - FlashSeconds) / FadeOutSeconds);
                }

                line.Amount.style.color = new StyleColor(tint);
                line.Root.style.opacity = opacity;
                line.Root.style.scale = new Scale(new Vector3(scale, scale, 1f));
                // The line's origin goes to the anchor, 20 px up, with each slot 44 px lower.
                line.Root.style.translate = new Translate(new Length(_anchor.x),
                                                          new Length(_anchor.y + line.Slot * LineSpacing - 20f));
            }

            // Removal waits until after the loop because the dictionary is being enumerated above.
            for (int i = 0; i < _stale.Count; i++)
            {
                StackLine line = _lines[_stale[i]];
                line.Root.RemoveFromHierarchy();
                _lines.Remove(_stale[i]);
            }
        }

        /// <summary>
        /// Takes a pooled label when one is spare, otherwise makes a new one in the layer;
        /// DrawFlicks positions it.
        /// </summary>
        private void StartFlick(StackLine line, int amount, double now)
        {
            Label flick = _spareFlicks.Count > 0 ? _spareFlicks.Pop() : NewFlick();
            flick.text = "+" + amount.ToString("N0", CultureInfo.InvariantCulture);
            flick.style.color = new StyleColor(SkillIcons.LightColour(line.Skill));
            flick.style.display = DisplayStyle.Flex;
            _flicks.Add(new Flick { Label = flick, StackId = line.Id, At = now });
        }

        private Label NewFlick()
        {
            Label label = UiShell.NewLabel("xp-stack__flick");
            label.pickingMode = PickingMode.Ignore;
            _layer.Add(label);
            return label;
        }

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing. A flick goes back to the pool when its 0.8 s
        /// are up, when its line is gone or released, or when the anchor is invalid.
        /// </summary>
        private void DrawFlicks(double now)
        {
            for (int i = _flicks.Count - 1; i >= 0; i--)
            {
                Flick flick = _flicks[i];
                float t = (float)(now - flick.At) / FlickSeconds;
                StackLine line;
                if (t >= 1f || !_lines.TryGetValue(flick.StackId, out line) || line.ReleasedAt >= 0d
                    || !_anchorValid)
                {
                    flick.Label.style.display = DisplayStyle.None;
                    _spareFlicks.Push(flick.Label);
                    _flicks.RemoveAt(i);
                    continue;
                }

                /* Float upward from above the line. */
                float x = _anchor.x + 34f;
                float y = _anchor.y + line.Slot * LineSpacing - 20f - BurstFurthest - FlickRise * t;
                flick.Label.style.translate = new Translate(new Length(x), new Length(y));
                flick.Label.style.opacity = 1f - t;
            }
        }

        /// <summary>
        /// Where lights start: the amount label's bounds once laid out. Otherwise it is a 60 by 30
        /// box whose left edge is at the anchor, or at the layer's centre when the anchor is
        /// invalid, or at the origin when the layer has no usable bounds.
        /// </summary>
        private Rect SpawnRect(StackLine line)
        {
            if (line != null)
            {
                Rect label = line.Amount.worldBound;
                if (IsUsable(label)) return label;
            }

            Vector2 centre = _anchorValid ? _anchor : LayerCentre();
            return new Rect(centre.x, centre.y - 15f, 60f, 30f);
        }

        // --------------------------------------------------------------------------------------
        // The lights — they leave the number and pay the bar
        // --------------------------------------------------------------------------------------

        private void StartFlight(in SkillBook.XpStack stack, Rect from)
        {
            /* How many lights fly depends on the amount; together they carry all of it. */
            int count = Mathf.Clamp(Mathf.RoundToInt(stack.Amount / (float)XpPerLight), FewestLights, MostLights);

            /* The remainder of the split goes to the earliest lights. */
            int shareEach = stack.Amount / count;
            int lightsAtBase = stack.Amount - shareEach * count;

            float travel = 0.44999996f;
            // Departures are spaced by min(0.045 s, travel / (count - 1)): 12 lights leave about
            // 0.041 s apart, and 5 lights 0.045 s apart.
            float stagger = count > 1 ? Mathf.Min(LongestStagger, travel / (count - 1)) : 0f;

            Flight flight = new Flight
            {
                StackId = stack.Id,
                Skill = stack.Skill,
                Amount = stack.Amount,
                Sparks = new Spark[count],
                InBook = true
            };

            Color glow = SkillIcons.LightColour(stack.Skill);
            for (int i = 0; i < count; i++)
            {
                float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

                // Each light departs after DepartAfter plus its stagger and up to 0.02 s of
                // jitter, and would take 0.55 s. Its arrival is pulled back to 0.03 s before the
                // stack's LandsAt, but never to less than 0.1 s after departure. For example, with
                // release at 10.0 and LandsAt at 10.6, light 0 departs near 10.32 and arrives at
                // 10.57 instead of 10.87.
                double born = stack.ReleasedAt + DepartAfter + i * stagger + UnityEngine.Random.Range(0f, 0.02f);
                double arrive = born + TravelSeconds;

                double boundary = stack.LandsAt - LandingMargin;
                double effectiveArrive = Math.Min(arrive, boundary);

                Spark spark = new Spark
                {
                    Share = shareEach + (i < lightsAtBase ? 1 : 0),
                    Start = new Vector2(from.center.x + from.width * SparkSpread
                                        * UnityEngine.Random.Range(-1f, 1f),
                                        from.center.y + UnityEngine.Random.Range(-4f, 4f)),
                    /* The vertical part is squashed, so the burst spreads as an ellipse */
                    Dir = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading) * 0.6f),
                    Dist = UnityEngine.Random.Range(BurstNearest, BurstFurthest),
                    /* How far the arc bows out sideways off the straight line to the skill */
                    Bend = UnityEngine.Random.Range(BendLeast, BendMost),
                    Phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
                    Born = stack.ReleasedAt + FlashSeconds,
                    Depart = born,
                    Arrive = Math.Max(born + 0.1d, effectiveArrive),
                    Halo = TakeHalo(glow),
                    Core = TakeCore(),
                    Trail = new VisualElement[TrailLength]
                };
                // Each light takes a halo, a core and three more halos for its trail from the
                // pools.
                for (int c = 0; c < TrailLength; c++) spark.Trail[c] = TakeHalo(glow);
                flight.Sparks[i] = spark;
            }

            _flights.Add(flight);
            // The first flight starts the card's in-animation when no card is showing, and any
            // flight cancels a pending hide.
            if (_cardShownAt < 0d) _cardShownAt = _lastClock;
            _cardHideAt = double.MaxValue;
        }

        /// <summary>
        /// Walks flights backwards so finished ones can be removed. Each landing adds its share to
        /// the row's Gained, sets the arrival time that DrawCard waits FillPause after, pulses the
        /// well, and starts a ring at the aim point.
        /// </summary>
        private void FlyLights(SkillBook book, double now)
        {
            for (int f = _flights.Count - 1; f >= 0; f--)
            {
                Flight flight = _flights[f];
                // The first time a skill flies, RowFor creates its row, and through BuildRow the
                // card as well.
                Row row = RowFor(flight.Skill, book);
                bool anyFlying = false;

                for (int i = 0; i < flight.Sparks.Length; i++)
                {
                    Spark spark = flight.Sparks[i];
                    if (spark.Landed) continue;

                    // The aim is recomputed for each light because the bar's target point moves as
                    // XP arrives and the bar fills.
                    Vector2 target = Target(row, book);

                    if (now >= spark.Arrive || !flight.InBook)
                    {
                        /* The light has arrived, or its stack has left the book: it lands now. */
                        spark.Landed = true;
                        Hide(spark);

                        row.Gained += spark.Share;
                        row.LastArrival = now;
                        row.PulseAt = now;
                        StartRing(target, now);
                        continue;
                    }

                    anyFlying = true;

                    // Before Born a light waits hidden but still counts as flying.
                    if (now < spark.Born)
                    {
                        Hide(spark);
                        continue;
                    }

                    Vector2 position = SparkAt(spark, now, target);
                    Place(spark.Halo, position, LightSize, 1f);
                    Place(spark.Core, position, CoreSize, 1f);

                    /* The trail is drawn at earlier points along the same path, smaller and fainter
                       the further back it is. */
                    for (int t = 0; t < TrailLength; t++)
                    {
                        // Trail points lie 0.022, 0.044 and 0.066 s back, at 0.7, 0.55 and 0.4 of
                        // 26 px, with opacities 0.45, 0.32 and 0.19. A point earlier than Born is
                        // hidden.
                        double at = now - (t + 1) * TrailStep;
                        if (at < spark.Born)
                        {
                            spark.Trail[t].style.display = DisplayStyle.None;
                            continue;
                        }

                        float size = LightSize * (0.7f - 0.15f * t);
                        float opacity = 0.45f - 0.13f * t;
                        Place(spark.Trail[t], SparkAt(spark, at, target), size, opacity);
                    }
                }

                // A flight whose lights have all landed is kept while its stack remains in the
                // book. This keeps the card busy and lets ReadStacks' IsFlying check block a
                // second launch. Its elements go back to the pools only once the stack has left.
                if (!anyFlying && !flight.InBook)
                {
                    ReleaseElements(flight);
                    _flights.RemoveAt(f);
                }
            }
        }

        /// <summary>Where a spark is: an eased leap out from its start until it departs, then a
        /// quadratic bezier to its target whose control point is pushed sideways off the straight
        /// line by the spark's bend, on the upper side.</summary>
        private static Vector2 SparkAt(Spark spark, double t, Vector2 target)
        {
            // The burst runs 0.2 s from Born. Depart is at least 0.2 s after Born (0.32 - 0.12),
            // so the leap has fully eased out to the popout point by departure.
            double born = spark.Born;
            /* Ease-out leap until Depart, then the flight's own arc */
            float burst = Mathf.Clamp01((float)(t - born) / BurstSeconds);
            float eased = 1f - (1f - burst) * (1f - burst) * (1f - burst);
            Vector2 popout = spark.Start + spark.Dir * spark.Dist;

            if (t < spark.Depart)
            {
                // A vertical sine of up to 2 px that grows with the burst, offset per light by its
                // Phase.
                float wobble = Mathf.Sin((float)(t - born) / 0.09f + spark.Phase) * 2f * burst;
                return spark.Start + spark.Dir * (spark.Dist * eased) + new Vector2(0f, wobble);
            }

            // u runs from 0 at departure to 1 at arrival. Arrive is at least 0.1 s after Depart,
            // so the division is never by zero. Squaring u makes the light start slowly and speed
            // up into the bar.
            float u = Mathf.Clamp01((float)((t - spark.Depart) / (spark.Arrive - spark.Depart)));
            float travel = u * u;

            /* The bow runs along the line's normal, turned to point up the screen (screen y points
               down) */
            Vector2 line = target - popout;
            // For a near-zero chord (under 0.1 px long) the code uses Vector2.down instead; its y
            // is negative, so it points up the screen.
            Vector2 normal = line.sqrMagnitude > 0.01f
                ? new Vector2(-line.y, line.x).normalized
                : Vector2.down;
            if (normal.y > 0f) normal = -normal;

            // The control point is the chord's midpoint pushed Bend pixels along the upward
            // normal. The quadratic Bezier below starts at popout and ends exactly on target.
            Vector2 control = (popout + target) * 0.5f + normal * spark.Bend;
            float inv = 1f - travel;
            return inv * inv * popout + 2f * inv * travel * control + travel * travel * target;
        }

        /// <summary>
        /// Shows an element as a square of the given size centred on a point, by shifting its
        /// top-left corner back by half the size.
        /// </summary>
        private static void Place(VisualElement element, Vector2 centre, float size, float opacity)
        {
            element.style.display = DisplayStyle.Flex;
            element.style.width = size;
            element.style.height = size;
            element.style.opacity = opacity;
            element.style.translate = new Translate(new Length(centre.x - size * 0.5f),
                                                    new Length(centre.y - size * 0.5f));
        }

        /// <summary>
        /// A pooled halo is retinted, hidden until placed, and brought to the front so newer lights
        /// draw above older elements.
        /// </summary>
        private VisualElement TakeHalo(Color glow)
        {
            VisualElement halo = _spareHalos.Count > 0 ? _spareHalos.Pop() : NewHalo();
            halo.style.unityBackgroundImageTintColor = glow;
            halo.style.display = DisplayStyle.None;
            halo.BringToFront();
            return halo;
        }

        /// <summary>
        /// The halo's look comes from the glow texture; its size is set later by Place.
        /// </summary>
        private VisualElement NewHalo()
        {
            VisualElement halo = new VisualElement { pickingMode = PickingMode.Ignore };
            halo.AddToClassList("xp-spark");
            halo.style.backgroundImage = new StyleBackground(Background.FromTexture2D(_glow));
            _layer.Add(halo);
            return halo;
        }

        private VisualElement TakeCore()
        {
            VisualElement core = _spareCores.Count > 0 ? _spareCores.Pop() : NewCore();
            core.style.display = DisplayStyle.None;
            core.BringToFront();
            return core;
        }

        private VisualElement NewCore()
        {
            VisualElement core = new VisualElement { pickingMode = PickingMode.Ignore };
            core.AddToClassList("xp-spark__core");
            _layer.Add(core);
            return core;
        }

        /// <summary>
        /// Hides a light's halo, core and every trail halo.
        /// </summary>
        private static void Hide(Spark spark)
        {
            spark.Halo.style.display = DisplayStyle.None;
            spark.Core.style.display = DisplayStyle.None;
            for (int c = 0; c < spark.Trail.Length; c++) spark.Trail[c].style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Returns every element of a flight to the pools, hidden; the elements stay in the layer.
        /// </summary>
        private void ReleaseElements(Flight flight)
        {
            for (int i = 0; i < flight.Sparks.Length; i++)
            {
                Spark spark = flight.Sparks[i];
                Hide(spark);
                _spareHalos.Push(spark.Halo);
                _spareCores.Push(spark.Core);
                for (int c = 0; c < spark.Trail.Length; c++) _spareHalos.Push(spark.Trail[c]);
            }
        }

        /// <summary>
        /// A ring is created for each landing and removed by DrawRings rather than pooled.
        /// </summary>
        private void StartRing(Vector2 at, double now)
        {
            VisualElement ring = new VisualElement { pickingMode = PickingMode.Ignore };
            ring.AddToClassList("xp-land");
            _layer.Add(ring);
            _rings.Add(new Ring { Element = ring, At = at, StartedAt = now });
        }

        /// <summary>
        /// Over 0.36 s a ring grows from 10 to 36 px, with its corner radius kept at half its size
        /// so it stays round, and fades to zero. The loop runs backwards so removal is safe.
        /// </summary>
        private void DrawRings(double now)
        {
            for (int i = _rings.Count - 1; i >= 0; i--)
            {
                Ring ring = _rings[i];
                float t = (float)(now - ring.StartedAt) / LandRingSeconds;
                if (t >= 1f)
                {
                    ring.Element.RemoveFromHierarchy();
                    _rings.RemoveAt(i);
                    continue;
                }

                float size = 10f + LightSize * t;
                ring.Element.style.width = size;
                ring.Element.style.height = size;
                SetRadius(ring.Element, size * 0.5f);
                ring.Element.style.opacity = 1f - t;
                ring.Element.style.translate = new Translate(new Length(ring.At.x - size * 0.5f),
                                                             new Length(ring.At.y - size * 0.5f));
            }
        }

        // --------------------------------------------------------------------------------------
        // The card — there while there is something to show, and no longer
        // --------------------------------------------------------------------------------------

        private Row RowFor(SkillId skill, SkillBook book)
        {
            // A linear lookup by skill; rows last until the card ends.
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Skill == skill) return _rows[i];
            }

            Row row = BuildRow(skill);

            /* A new row's bar starts where the XP already arrived says it is */
            row.FillXp = Arrived(skill, book, _lastClock);
            _rows.Add(row);
            return row;
        }

        /// <summary>
        /// Ensures the card exists, then builds the well, head, bar and note; rows after the first
        /// get a modifier class. Fill and pending are siblings inside the bar, and DrawRow sizes
        /// them as percentages.
        /// </summary>
        private Row BuildRow(SkillId skill)
        {
            EnsureCard();

            VisualElement root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("xp-card__row");
            if (_rows.Count > 0) root.AddToClassList("xp-card__row--later");

            /* The badge: the skill's icon or initial (SkillIcons.Apply) in a well bordered with
               the skill's bar colour */
            VisualElement well = new VisualElement { pickingMode = PickingMode.Ignore };
            well.AddToClassList("xp-card__well");
            Color tint = SkillIcons.BarColour(skill);
            well.style.borderTopColor = tint;
            well.style.borderRightColor = tint;
            well.style.borderBottomColor = tint;
            well.style.borderLeftColor = tint;
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("xp-card__icon");
            Label initial = UiShell.NewLabel("xp-card__initial");
            initial.pickingMode = PickingMode.Ignore;
            well.Add(icon);
            well.Add(initial);
            SkillIcons.Apply(skill, well, icon, initial);

            VisualElement body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("xp-card__body");

            VisualElement head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("xp-card__head");
            Label name = UiShell.NewLabel("xp-card__skill");
            name.pickingMode = PickingMode.Ignore;
            name.text = Skill.DisplayName(skill);
            Label level = UiShell.NewLabel("xp-card__level");
            level.pickingMode = PickingMode.Ignore;
            VisualElement spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.AddToClassList("xp-card__spacer");
            Label gain = UiShell.NewLabel("xp-card__gain");
            gain.pickingMode = PickingMode.Ignore;
            gain.style.color = new StyleColor(tint);
            head.Add(name);
            head.Add(level);
            head.Add(spacer);
            head.Add(gain);

            VisualElement bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("xp-card__bar");
            VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("xp-card__fill");
            fill.style.backgroundColor = new StyleColor(tint);
            /* The bar fills with the skill's bar colour; the part that has arrived but not yet
               filled is shown in the skill's light colour */
            VisualElement pending = new VisualElement { pickingMode = PickingMode.Ignore };
            pending.AddToClassList("xp-card__pending");
            pending.style.backgroundColor = new StyleColor(SkillIcons.LightColour(skill));
            bar.Add(fill);
            bar.Add(pending);

            Label note = UiShell.NewLabel("xp-card__note");
            note.pickingMode = PickingMode.Ignore;
            body.Add(head);
            body.Add(bar);
            body.Add(note);

            root.Add(well);
            root.Add(body);
            _card.Add(root);

            return new Row
            {
                Skill = skill,
                Root = root,
                Well = well,
                Bar = bar,
                Fill = fill,
                Pending = pending,
                Level = level,
                Gain = gain,
                Note = note
            };
        }

        /// <summary>The XP that has arrived for a skill: what the book has landed, plus the share
        /// of every light of that skill that has landed or is due by now.</summary>
        private double Arrived(SkillId skill, SkillBook book, double now)
        {
            // Flights whose stack has left the book are skipped, so only the book's landed figure
            // counts for them. For example, 500 landed plus a flight of 10, 10, 9 whose first two
            // lights are due gives 520.
            double arrived = book.LandedXpOf(skill);
            for (int i = 0; i < _flights.Count; i++)
            {
                Flight flight = _flights[i];
                if (flight.Skill != skill || !flight.InBook) continue;
                for (int s = 0; s < flight.Sparks.Length; s++)
                {
                    if (flight.Sparks[s].Landed || now >= flight.Sparks[s].Arrive) arrived += flight.Sparks[s].Share;
                }
            }

            return arrived;
        }

        /// <summary>Where a light aims: the point on the row's bar that the arrived XP reaches, or
        /// a fixed point near the layer's lower right while the bar has no usable bounds.</summary>
        private Vector2 Target(Row row, SkillBook book)
        {
            // The fallback point is 126 px left of and 98 px above the layer's bottom-right
            // corner. On a usable bar the point is inset 1 px at each end.
            Rect bar = row.Bar.worldBound;
            if (!IsUsable(bar))
            {
                Rect layer = _layer.worldBound;
                return new Vector2(layer.xMax - 16f - 110f, layer.yMax - 68f - 30f);
            }

            float share = EdgeShare(row, book);
            return new Vector2(bar.xMin + 1f + (bar.width - 2f) * share, bar.center.y);
        }

        /// <summary>
        /// While the row holds after a level-up, the aim is the bar's end. Otherwise the level
        /// comes from the bar's FillXp, and arrived XP, capped at the next level, is taken as a
        /// share of that level's span. A level spanning 1000 to 1500 with 1250 arrived gives 0.5.
        /// At the maximum level the share is 1.
        /// </summary>
        private float EdgeShare(Row row, SkillBook book)
        {
            if (_lastClock < row.HoldUntil) return 1f;

            int level = XpCurve.LevelForXp((long)row.FillXp);
            if (level >= XpCurve.MaxLevel) return 1f;

            long current = XpCurve.XpForLevel(level);
            long next = XpCurve.XpForLevel(level + 1);
            double arrived = Math.Min(Arrived(row.Skill, book, _lastClock), next);
            return Mathf.Clamp01((float)((arrived - (double)current) / (next - current)));
        }

        /// <summary>
        /// Nothing happens until a flight has set _cardShownAt. The card is busy while any flight
        /// exists, any row holds after a level, or any bar is below its arrived XP; only busy
        /// frames hold off the hide timer.
        /// </summary>
        private void DrawCard(SkillBook book, double now, float dt)
        {
            if (_card == null || _cardShownAt < 0d) return;
            bool busy = _flights.Count > 0;

            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                double arrived = Arrived(row.Skill, book, now);

                if (now < row.HoldUntil) busy = true;
                else if (row.FillXp < arrived)
                {
                    busy = true;
                    // A bar waits FillPause (0.18 s) after the last landing before it moves, so
                    // the pending part shows first.
                    if (now - row.LastArrival >= FillPause) Chase(row, arrived, now, dt);
                }
                else if (row.FillXp > arrived)
                {
                    // A bar ahead of the arrived figure snaps down to it instead of animating.
                    row.FillXp = arrived;
                }

                DrawRow(row, arrived, now);
            }

            // The first idle frame sets the hide time 2.5 s ahead, after which the card fades over
            // 0.4 s. Turning busy again resets it to MaxValue, and the card returns straight to
            // full.
            if (busy) _cardHideAt = double.MaxValue;
            else if (_cardHideAt == double.MaxValue) _cardHideAt = now + CardHoldSeconds;

            float shown = Mathf.Clamp01((float)(now - _cardShownAt) / CardInSeconds);
            float gone = now > _cardHideAt ? Mathf.Clamp01((float)(now - _cardHideAt) / CardOutSeconds) : 0f;

            _card.style.display = DisplayStyle.Flex;
            /* The card fades and slides in, and fades and slides out the same way */
            _card.style.opacity = shown * (1f - gone);
            // The card is offset 28 px to the right as it comes in, eases to 0, and moves back out
            // to 28 px as it goes.
            _card.style.translate = new Translate(new Length((1f - shown) * CardSlide + gone * CardSlide),
                                                  new Length(0f));
            // Once the card is fully gone its rows are dropped, so the next flight builds fresh
            // rows.
            if (gone >= 1f) EndCard();
        }

        /// <summary>
        /// Moves FillXp toward arrived by the larger of a proportional step (gap times dt / 0.16)
        /// and a floor of 50 XP per second, never past arrived. At dt 0.016, a gap of 100 moves 10
        /// XP and a gap of 5 moves 0.8. Crossing the next level's XP stops exactly there, starts
        /// the hold and flash, and records the new level.
        /// </summary>
        private void Chase(Row row, double arrived, double now, float dt)
        {
            int level = XpCurve.LevelForXp((long)row.FillXp);
            if (level >= XpCurve.MaxLevel)
            {
                /* There is no next level, so nothing is chased */
                row.FillXp = arrived;
                return;
            }

            double speed = Math.Max((arrived - row.FillXp) * dt / FillSeconds, dt * FillFloorPerSecond);
            double value = Math.Min(arrived, row.FillXp + speed);
            long next = XpCurve.XpForLevel(level + 1);

            if (value >= next)
            {
                /* Full for a beat at the new level */
                value = next;
                row.HoldUntil = now + LevelHoldSeconds;
                row.FlashAt = now;
                row.LevelledTo = level + 1;
            }

            row.FillXp = value;
        }

        /// <summary>
        /// Fill is the bar's progress through its own level, and pending is the arrived XP beyond
        /// it, capped at the next level and at the room left in the bar. While holding, or at the
        /// maximum level, the bar shows full with no pending part. span is at least 1, so a level
        /// whose floor equals its next figure cannot divide by zero.
        /// </summary>
        private void DrawRow(Row row, double arrived, double now)
        {
            bool holding = now < row.HoldUntil;
            int level = XpCurve.LevelForXp((long)row.FillXp);

            bool maxed = level >= XpCurve.MaxLevel;
            long floor = XpCurve.XpForLevel(level);
            long nextAt = maxed ? floor : XpCurve.XpForLevel(level + 1);
            double span = Math.Max(1L, nextAt - floor);
            float fill = maxed || holding ? 1f : Mathf.Clamp01((float)((row.FillXp - floor) / span));
            float pending = maxed || holding
                ? 0f
                : Mathf.Clamp01((float)((Math.Min(arrived, (double)nextAt) - row.FillXp) / span));
            pending = Mathf.Min(pending, 1f - fill);
            row.Fill.style.width = Length.Percent(fill * 100f);
            row.Pending.style.left = Length.Percent(fill * 100f);
            row.Pending.style.width = Length.Percent(pending * 100f);
            // A pending part under 0.2% of the bar is hidden.
            row.Pending.style.display = pending > 0.002f ? DisplayStyle.Flex : DisplayStyle.None;

            row.Level.text = "Lv " + level.ToString(CultureInfo.InvariantCulture);

            int gained = row.Gained;

            /* What is left to the next level, from the XP that has arrived */
            int arrivedLevel = XpCurve.LevelForXp((long)arrived);
            long nextLevel = arrivedLevel >= XpCurve.MaxLevel ? 0L : XpCurve.XpForLevel(arrivedLevel + 1) - (long)arrived;
            string detail = arrivedLevel >= XpCurve.MaxLevel ? "Highest level" : $"{nextLevel.ToString("N0", CultureInfo.InvariantCulture)} to level {arrivedLevel + 1}";

            // Once a row reaches a level, LevelledTo stays set for the rest of the card's life.
            if (row.LevelledTo > 0)
            {
                row.Gain.text = "Level " + row.LevelledTo.ToString(CultureInfo.InvariantCulture);
                row.Gain.EnableInClassList("xp-card__gain--level", true);
                row.Note.text = "+" + gained.ToString("N0", CultureInfo.InvariantCulture) + " XP · " + detail;
            }
            else
            {
                row.Gain.text = "+" + gained.ToString("N0", CultureInfo.InvariantCulture);
                row.Gain.EnableInClassList("xp-card__gain--level", false);
                row.Note.text = detail;
            }

            long stepAt = XpCurve.XpForLevel(arrivedLevel);
            long nextAt2 = XpCurve.XpForLevel(arrivedLevel + 1);
            // The note counts as near at 90% of the arrived level's span, for example 1450 of a
            // level spanning 1000 to 1500, and only while the row has not levelled. Otherwise the
            // inline colour is cleared so the stylesheet applies.
            bool near = row.LevelledTo == 0 && arrivedLevel < XpCurve.MaxLevel
                        && arrived - stepAt >= NearShare * (nextAt2 - stepAt);
            row.Note.EnableInClassList("xp-card__note--near", near);
            row.Note.style.color = near
                ? new StyleColor(SkillIcons.BarColour(row.Skill))
                : new StyleColor(StyleKeyword.Null);

            /* The row flashes when a level is reached and its well pulses when a light lands,
               each easing back */
            Color flash = SkillIcons.FlashColour(row.Skill);
            // FlashAt and PulseAt start at MinValue, which gives zero flare and pulse until set.
            // The flash eases from the flash colour back to Parchment over 0.9 s, the pulse from
            // the light colour to Band over 0.22 s, and then the inline colour is cleared.
            float flare = Mathf.Clamp01(1f - (float)(now - row.FlashAt) / RowFlashSeconds);
            row.Root.style.backgroundColor = flare > 0f
                ? new StyleColor(Color.Lerp(Parchment, flash, flare))
                : new StyleColor(StyleKeyword.Null);

            Color lit = SkillIcons.LightColour(row.Skill);
            float pulse = Mathf.Clamp01(1f - (float)(now - row.PulseAt) / PulseSeconds);
            row.Well.style.backgroundColor = pulse > 0f
                ? new StyleColor(Color.Lerp(Band, lit, pulse))
                : new StyleColor(StyleKeyword.Null);
        }

        /// <summary>
        /// The card is rebuilt when it is missing or detached from a panel. Inserting it at index 0
        /// makes it the layer's first child, so lines and lights added later draw over it. It stays
        /// hidden until DrawCard shows it.
        /// </summary>
        private void EnsureCard()
        {
            if (_card != null && _card.panel != null) return;
            _card = new VisualElement { pickingMode = PickingMode.Ignore };
            _card.AddToClassList("xp-card");
            _card.style.display = DisplayStyle.None;
            _layer.Insert(0, _card);
        }

        /// <summary>
        /// Keeps the card element but removes its rows and resets both timestamps, so the next
        /// StartFlight starts the in-animation again.
        /// </summary>
        private void EndCard()
        {
            for (int i = 0; i < _rows.Count; i++) _rows[i].Root.RemoveFromHierarchy();
            _rows.Clear();
            _cardShownAt = -1d;
            _cardHideAt = double.MaxValue;
            if (_card != null) _card.style.display = DisplayStyle.None;
        }

        // --------------------------------------------------------------------------------------
        // Plumbing
        // --------------------------------------------------------------------------------------

        private static void SetRadius(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// An element that has not been laid out can report a zero-sized or NaN worldBound; such
        /// rects are rejected.
        /// </summary>
        private static bool IsUsable(Rect rect) =>
            rect.width > 0f && rect.height > 0f
            && !float.IsNaN(rect.x) && !float.IsNaN(rect.y);

        private Vector2 LayerCentre()
        {
            Rect rect = _layer.worldBound;
            return IsUsable(rect) ? rect.center : Vector2.zero;
        }

        /// <summary>
        /// Camera.main is looked up again after the cached camera is destroyed, because Unity's
        /// null check reports destroyed objects as null.
        /// </summary>
        private Camera ResolveCamera()
        {
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }

        /// <summary>
        /// When the layer has left its panel, every tracked and pooled element belonged to it, so
        /// they are forgotten, not removed, before a new layer is attached. A null layer makes
        /// LateUpdate skip the frame.
        /// </summary>
        private bool EnsureLayer(UiShell shell)
        {
            if (_layer != null && _layer.panel != null) return true;
            ForgetElements();
            _layer = shell.AttachLayer(LayerClass);
            return _layer != null;
        }

        /// <summary>
        /// Removes live lines and rings from the layer, returns flight and flick elements to the
        /// pools, and ends the card. The pools are kept because their elements stay in the layer.
        /// With no layer, only the bookkeeping is reset.
        /// </summary>
        private void ClearAll()
        {
            if (_layer != null)
            {
                foreach (StackLine line in _lines.Values) line.Root.RemoveFromHierarchy();
                for (int i = 0; i < _flights.Count; i++) ReleaseElements(_flights[i]);
                for (int i = 0; i < _flicks.Count; i++)
                {
                    _flicks[i].Label.style.display = DisplayStyle.None;
                    _spareFlicks.Push(_flicks[i].Label);
                }

                for (int i = 0; i < _rings.Count; i++) _rings[i].Element.RemoveFromHierarchy();
                EndCard();
            }

            _lines.Clear();
            _flights.Clear();
            _flicks.Clear();
            _rings.Clear();
            _rows.Clear();
            _cardShownAt = -1d;
            _cardHideAt = double.MaxValue;
        }

        /// <summary>
        /// Drops every reference, pools included, without touching the elements, for use once the
        /// old layer is gone.
        /// </summary>
        private void ForgetElements()
        {
            _lines.Clear();
            _flights.Clear();
            _flicks.Clear();
            _rings.Clear();
            _rows.Clear();
            _spareHalos.Clear();
            _spareCores.Clear();
            _spareFlicks.Clear();
            _card = null;
            _cardShownAt = -1d;
            _cardHideAt = double.MaxValue;
        }

        /// <summary>A white disc whose alpha falls off toward its edge. The light's size comes
        /// from its element, not the texture.</summary>
        private static Texture2D MakeGlow()
        {
            // Alpha is (1 - d)², where d is the pixel's distance from the grid's centre (31.5,
            // 31.5) divided by 31.5 and clamped to 1. That gives about a quarter alpha half way
            // out and zero at the edge and in the corners.
            const int size = 64;
            const float centre = (size - 1) / 2f;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Mathf.Clamp01(new Vector2(x - centre, y - centre).magnitude / centre);
                    float falloff = (1f - distance) * (1f - distance);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(falloff * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // Builds no mipmaps and makes the texture no longer readable, which drops the CPU-side
            // copy of the pixels.
            texture.Apply(false, true);
            return texture;
        }

        // --------------------------------------------------------------------------------------

        private sealed class StackLine
        {
            public long Id;
            public SkillId Skill;
            public int Slot;
            public VisualElement Root;
            public VisualElement Icon;
            public Label Amount;
            public Label Name;

            /// <summary>
            /// ShownGains is the stack's gain count last read. RollFrom, RollTo and RollAt drive
            /// Rolled. A ReleasedAt of -1 means not released, and a Written of -1 forces the first
            /// text write.
            /// </summary>
            public int ShownGains;
            public float RollFrom;
            public int RollTo;
            public double RollAt;
            public double PopAt;
            public double StartedAt;
            public double ReleasedAt = -1d;
            public int Written = -1;
        }

        private sealed class Spark
        {
            public int Share;
            public Vector2 Start;
            public Vector2 Dir;
            public float Dist;
            public float Bend;
            public float Phase;
            /// <summary>
            /// Book-clock times at which the light appears for its burst, leaves its popout point,
            /// and lands.
            /// </summary>
            public double Born;
            public double Depart;
            public double Arrive;
            /// <summary>
            /// Set once, when the light's share is added to its row's Gained.
            /// </summary>
            public bool Landed;
            public VisualElement Halo;
            public VisualElement Core;
            public VisualElement[] Trail;
        }

        private sealed class Flight
        {
            public long StackId;
            public SkillId Skill;
            public int Amount;
            public Spark[] Sparks;
            /// <summary>
            /// ReadStacks refreshes this every frame.
            /// </summary>
            public bool InBook;
        }

        private sealed class Row
        {
            public SkillId Skill;
            public VisualElement Root;
            public VisualElement Well;
            public VisualElement Bar;
            public VisualElement Fill;
            public VisualElement Pending;
            public Label Level;
            public Label Gain;
            public Label Note;

            /// <summary>
            /// FillXp is the XP the bar shows, chased toward the arrived figure. Gained sums the
            /// shares landed on this card. LevelledTo is the last level reached, or 0 for none.
            /// </summary>
            public double FillXp;
            public int Gained;
            public int LevelledTo;

            /// <summary>
            /// These times start at MinValue, so a new row has no pause, hold, flash or pulse
            /// active.
            /// </summary>
            public double LastArrival = double.MinValue;
            public double HoldUntil = double.MinValue;
            public double FlashAt = double.MinValue;
            public double PulseAt = double.MinValue;
        }

        private sealed class Flick
        {
            public Label Label;
            public long StackId;
            /// <summary>
            /// Book-clock time the flick started.
            /// </summary>
            public double At;
        }

        private sealed class Ring
        {
            public VisualElement Element;
            /// <summary>
            /// The ring's centre: the light's aim point when it landed.
            /// </summary>
            public Vector2 At;
            public double StartedAt;
        }
    }
}
