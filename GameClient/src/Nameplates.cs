/*
 * Draws floating labels over remote players, the local player and world entities, rebuilt in every
 * LateUpdate from the active world client. Each visible body gets a camera-facing billboard, keyed
 * in one dictionary and borrowed from a pool. Each billboard is scaled so it shrinks with depth
 * until it reaches a pixel floor. Players and friendly entities get a coloured name, with a quest
 * mark and a fill count where those apply; everything else with health gets a frame built from one
 * vertex-coloured mesh, icon quads and small words. After placing, plates are depth-sorted into
 * sorting orders, and any key not placed this frame goes back to the pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameCore;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

namespace GameClient
{
    /// <summary>
    /// Every plate, managed: the names over players and creatures, a health bar over anything that can be fought, its
    /// effect icons and cast bar, the quest-giver mark and a barrel's fill count.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class Nameplates : MonoBehaviour
    {
        /// <summary>The longest any plate draws, in metres: players' labels.</summary>
        public const float MaxDistance = 60f;

        /// <summary>
        /// The cut-off for every entity plate, framed or not, measured straight from the camera to
        /// the plate's anchor; player plates use MaxDistance instead.
        /// </summary>
        public const float MaxEntityDistance = 28f;

        /// <summary>Headroom above the collider's top: a billboard floated exactly at height put its own bottom edge ON the
        /// creature's head, which is what "too close" is — not a naming rule, an arithmetic one.</summary>
        private const float Headroom = 0.35f;

        /// <summary>
        /// Dark outline around the glyphs, in TMP's units: 1.0 is one _GradientScale of the atlas, which at this project's
        /// 90pt sampling with 9px of padding is about 0.11 em — so at the fifteen-pixel nominal em the whole dial is under
        /// two pixels. OFF, and on purpose: a ring about a pixel wide was tried on 2026-09-11 and looked bad — on a serif at
        /// plate sizes it clogs the letters — so the underlay below carries a name over grass and sky by itself. Left as a
        /// dial rather than deleted because the arithmetic above is the thing worth keeping.
        /// </summary>
        [Header("Legibility")]
        [Tooltip("Dark outline around the glyphs, in TMP's units: 1.0 is one _GradientScale of the atlas, which at this project's 90pt sampling with 9px of padding is about 0.11 em — so at the fifteen-pixel nominal em the whole dial is under two pixels. OFF, and on purpose: a ring about a pixel wide was tried on 2026-09-11 and looked bad — on a serif at plate sizes it clogs the letters — so the underlay below carries a name over grass and sky by itself. Left as a dial rather than deleted because the arithmetic above is the thing worth keeping.")]
        [Range(0f, 1f), SerializeField] private float outlineWidth = 0f;

        /// <summary>
        /// Only read with an outline: how far the face is pushed back out, in the same units, to give the letters back what
        /// a ring eats — TMP draws it astride the edge, half inside, so an outline alone thins every stem.
        /// </summary>
        [Tooltip("Only read with an outline: how far the face is pushed back out, in the same units, to give the letters back what a ring eats — TMP draws it astride the edge, half inside, so an outline alone thins every stem.")]
        [Range(0f, 1f), SerializeField] private float faceDilate = 0f;

        /// <summary>
        /// Worked through ScaleAt: with a 60° vertical field of view and a 1080-pixel view, one
        /// pixel at depth d spans about 0.00107·d metres. So 0.16 m per em is about 15 px at 10 m,
        /// and the 10 px floor takes over past roughly 15 m.
        /// </summary>
        [Header("Size")]
        [Tooltip("How tall a name is in the world, in metres per em of the font — a capital letter is about 0.7 of it. A name shrinks with distance exactly as the body under it does, which is what makes it read as hanging over the body rather than pasted on the screen. 0.16 draws a name over a creature ten metres from the camera at the fifteen pixels the constant-size plates used to hold everywhere, so what changed is the near ones and the far ones.")]
        [SerializeField] private float worldHeight = 0.16f;

        /// <summary>
        /// Read only in ScaleAt, which both TryPlace and TryMeasure use, so a caller's measured
        /// footprint holds the same floor as the drawn plate.
        /// </summary>
        [Tooltip("The smallest a name may be drawn on screen, in pixels per em. Past the distance where worldHeight would fall under this, a plate holds this size instead of shrinking further — a name at the far end of MaxDistance is otherwise two pixels tall, which is a smudge rather than a label. Everything stacked on a plate is sized off the same number, so a bar over a far creature holds too.")]
        [SerializeField] private float minPixelHeight = 10f;

        /// <summary>
        /// Compared in SmallTextSize against ems per pixel. At the 10 px floor, 8 px is 0.8 em,
        /// which beats the 0.72 em default, so this floor wins whenever the name is drawn under
        /// about 11.1 px per em.
        /// </summary>
        [Tooltip("The smallest the status word and the cast bar's words may be drawn, in pixels. They are 0.72 of the name, which at the minPixelHeight floor is seven pixels — a word nobody can read — so past where that would happen they stop shrinking with the name and hold this instead.")]
        [SerializeField] private float minSmallTextPixels = 8f;

        [Tooltip("The soft dark shadow under the letters, and the whole of a name's edge: what carries it over sky and grass. Offset in TMP's units, a little down and to the right; zero softness is a hard copy.")]
        [SerializeField] private Vector2 underlayOffset = new Vector2(0.3f, -0.5f);

        /// <summary>
        /// ResolveMaterial applies this with the offset and softness only when the font's shader
        /// exposes underlay properties. It is read once, when the shared material is first built,
        /// so later changes do not reach existing text.
        /// </summary>
        [Range(0f, 1f), SerializeField] private float underlayDilate = 0.8f;

        [Range(0f, 1f), SerializeField] private float underlaySoftness = 0.8f;

        /// <summary>
        /// ResolveFont loads this once and caches it; an empty path or a missing asset falls back
        /// to TMP's default font and logs a warning.
        /// </summary>
        [Tooltip("Font asset under Resources. Friz Quadrata, the face the mockup of 2026-09-11 settled on: one weight, so a selected name's bold is TMP's synthetic bold on it, and a tight face — its ascender sits a twentieth of an em above its capitals where Open Sans's sits a third — which is why anything stacked on a name asks TryMeasure rather than assuming a line height.")]
        [SerializeField] private string fontResourcePath = "Fonts/friz-quadrata-regular SDF";

        /// <summary>
        /// Frame geometry in ems, the plate's local unit. The bar is centred on the anchor, 10.5
        /// wide and 1.55 tall, and the icon row starts 0.3 em above its top edge (1.075 − 0.775).
        /// </summary>
        private const float FrameWidth = 10.5f;        // 105px
        private const float BarHalfHeight = 0.775f;    // 15.5px tall
        private const float IconBottom = 1.075f;       // 10.75px above the name's centre

        /// <summary>
        /// Icon wells are 1.5 em squares laid rightward from the frame's left edge at a 1.72 em
        /// pitch: slot 0 starts at −5.25 and slot 1 at −3.53.
        /// </summary>
        private const float IconSize = 1.5f;
        private const float IconGap = 0.22f;
        private const float IconEdgeEms = 0.09f;       // the icon well's edge
        private const float MinIconEdgePixels = 1f;    // and never less than a drawn pixel

        /// <summary>
        /// The cast bar mirrors the icon row below the health bar: it is one em tall, with its top
        /// 0.3 em under the bar's bottom edge at −0.775.
        /// </summary>
        private const float CastTop = -1.075f;
        private const float CastBottom = -2.075f;

        /// <summary>
        /// The quest mark is a bold '!' at 2.6 em, placed 0.3 em above whatever top SetMarker is
        /// handed.
        /// </summary>
        private const float MarkerEms = 2.6f;
        private const float MarkerGapEms = 0.3f;

        // Beside the name.
        private const float CountEms = 0.85f;
        /// <summary>
        /// Measured from the right end of the centred name to the count's left pivot.
        /// </summary>
        private const float CountGapEms = 0.45f;
        private const float CountPopSeconds = 0.6f;    // how long the raised figure keeps bouncing and fading back to plate colour
        private const float CountFloatSeconds = 1.1f;  // how long the '+N' takes to rise and fade
        private const float CountPopScale = 0.75f;     // the raised figure starts 75% bigger and shrinks down onto its 0.85em
        /// <summary>
        /// SetCount scales the figure by 1 + 0.75·e^(−8t)·cos(15t). At t = 0 that is 1.75, by 0.1 s
        /// about 1.02, and near 0.2 s it undershoots to about 0.85 before settling.
        /// </summary>
        private const float CountPopDamping = 8f;
        private const float CountPopWobble = 15f;
        private const float CountFloatRiseEms = 1.3f;  // how far the '+N' climbs

        // An edge drawn in true pixels, not as a fraction of the bar.
        private const float EdgeEms = 0.12f;

        /// <summary>
        /// Edges are max(EdgeEms, MinEdgePixels ÷ emPixels). At 15 px per em that gives 0.12 em,
        /// about 1.8 px; at the 10 px floor the pixel minimum wins with 0.15 em.
        /// </summary>
        private const float MinEdgePixels = 1.5f;
        private const float TextPad = 0.42f;           // 4.2px: the status word's margin from the bar
        private const float CastPad = 0.36f;           // 3.6px: the cast row's margin
        private const float SmallTextEms = 0.72f;

        /// <summary>
        /// CreateFrame builds this many icon renderers per frame; DressIcons fills at most two and
        /// hides the rest.
        /// </summary>
        private const int MaxIcons = 4;                // bleeding, provoked, and two spare

        // The trail holds before it drains, so a hit reads as a hit and not as noise.
        private const float TrailHoldSeconds = 0.15f;
        /// <summary>
        /// The drain rate is therefore 2.5 bars per second. A drop from 1.0 to 0.6 holds for 0.15
        /// s, then takes about another 0.16 s to catch up.
        /// </summary>
        private const float TrailSeconds = 0.4f;       // full health to empty once it starts

        /// <summary>
        /// Each plate in depth order owns a block starting at 100 + 4·i. Bars sit at the base,
        /// icons one above, and every text two above, so a nearer plate's bars cover a farther
        /// plate's words.
        /// </summary>
        private const int OrderBase = 100;
        private const int OrdersPerPlate = 4;

        /// <summary>
        /// Fetched in Awake; RequireComponent guarantees a SimRunner sits on this object.
        /// </summary>
        private SimRunner _runner;
        private Camera _camera;                        // falls back to Camera.main, which is cached and cheap
        private EntityRenderer _entities;              // RequireComponent(SimRunner) does not cover it, so resolve lazily
        private Targeting _targeting;                  // likewise: what is selected, which is whose plate is bold
        private QuestJournalPanel _journal;            // and whose turn-in is marked

        /// <summary>
        /// Created in Awake, detached from this object; every plate hangs under it, and OnDestroy
        /// destroys it along with them.
        /// </summary>
        private Transform _root;                       // our own hierarchy
        private TMP_FontAsset _font;
        /// <summary>
        /// The single TMP material shared by every text here. It is copied from the font's material
        /// and given the underlay and an optional outline.
        /// </summary>
        private Material _material;
        private Material _barMaterial;
        /// <summary>
        /// One material per distinct icon texture, so every well showing the same effect shares it;
        /// all are destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<Texture2D, Material> _iconMaterials = new Dictionary<Texture2D, Material>();
        private Mesh _iconQuad;
        /// <summary>
        /// Set once in Awake; Quad converts the colour constants to linear before writing them as
        /// vertex colours when this is true.
        /// </summary>
        private bool _linear;

        // The line's extents in ems, read off TMP once rather than typed.
        private float _lineTop;
        /// <summary>
        /// Both values are positive ems: _lineTop above the anchor, _lineBottom below it.
        /// MeasureLine fills them from the first text ever created, and _lineMeasured stops any
        /// second measurement.
        /// </summary>
        private float _lineBottom;
        private bool _lineMeasured;

        /// <summary>
        /// Plates on screen by key: a player's character id, or an entity's id negated, so both
        /// kinds can share one dictionary.
        /// </summary>
        private readonly Dictionary<int, Plate> _live = new Dictionary<int, Plate>();
        /// <summary>
        /// Hidden plates kept for reuse, still carrying their frame, marker and count objects and
        /// their last layout.
        /// </summary>
        private readonly Stack<Plate> _pool = new Stack<Plate>();
        /// <summary>
        /// Keys placed during the current frame; RetireUnseen pools every live plate whose key is
        /// missing from it.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Scratch list for RetireUnseen, since _live cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<int> _retired = new List<int>();
        private readonly List<int> _remoteIds = new List<int>();
        /// <summary>
        /// Every plate placed this frame with its depth; Order sorts it, and LateUpdate clears it
        /// first thing.
        /// </summary>
        private readonly List<Placed> _placed = new List<Placed>();

        // One growable list, refilled per plate.
        private readonly List<Vector3> _vertices = new List<Vector3>();
        /// <summary>
        /// DressFrame clears these, and Quad appends to them for the bar, icon wells and cast bar.
        /// They are then copied into that frame's mesh before the next plate refills them.
        /// </summary>
        private readonly List<Color> _colours = new List<Color>();
        private readonly List<int> _triangles = new List<int>();

        /// <summary>
        /// EntityState picks exactly one of these per entity per frame. It drives both the name
        /// colour and the bar palette.
        /// </summary>
        public enum PlateState
        {
            Friendly = 0,
            Idle = 1,
            Hostile = 2,
            Stunned = 3,
            Evading = 4,
        }

        /// <summary>The plate's own progress colours: the fill's dark and light ends, and the trail.</summary>
        private readonly struct BarColours
        {
            public readonly Color Dark;
            public readonly Color Light;
            public readonly Color Trail;

            public BarColours(Color dark, Color light, Color trail)
            {
                this.Dark = dark;
                this.Light = light;
                this.Trail = trail;
            }
        }

        /// <summary>
        /// Players always use PlayerColour. EntityColour gives Friendly, Hostile, Stunned and
        /// Evading their own colours, and sends Idle to AttackableColour.
        /// </summary>
        private static readonly Color PlayerColour = new Color(0.553f, 0.714f, 0.961f, 1f);
        private static readonly Color FriendlyColour = new Color(0.624f, 0.894f, 0.627f, 1f);
        private static readonly Color AttackableColour = new Color(0.957f, 0.780f, 0.361f, 1f);
        private static readonly Color HostileColour = new Color(1.000f, 0.294f, 0.231f, 1f);
        private static readonly Color StunnedColour = new Color(0.718f, 0.482f, 0.910f, 1f);
        private static readonly Color EvadingColour = new Color(0.765f, 0.780f, 0.812f, 1f);
        private static readonly Color QuestMarkerColour = new Color(0.961f, 0.773f, 0.094f, 1f);

        // The barrel count, total/max, to the right of the name.
        private static readonly Color CountColour = new Color(0.980f, 0.870f, 0.550f, 1f);

        /// <summary>The count at the cap.</summary>
        private static readonly Color CountFullColour = new Color(1.000f, 0.550f, 0.240f, 1f);
        /// <summary>The pop's first frame.</summary>
        private static readonly Color CountFlashColour = Color.white;
        /// <summary>The floating '+N' text.</summary>
        private static readonly Color CountFloatColour = new Color(1.000f, 0.800f, 0.200f, 1f);

        /// <summary>
        /// Health-bar palettes by state; BarFor gives Idle, and Friendly should it ever reach a
        /// frame, the IdleBar palette.
        /// </summary>
        private static readonly BarColours IdleBar = new BarColours(
            new Color(0.420f, 0.290f, 0.047f, 1f),
            new Color(0.722f, 0.518f, 0.122f, 1f),
            new Color(0.941f, 0.812f, 0.478f, 1f));
        private static readonly BarColours HostileBar = new BarColours(
            new Color(0.471f, 0.039f, 0.039f, 1f),
            new Color(0.800f, 0.184f, 0.173f, 1f),
            new Color(0.937f, 0.541f, 0.392f, 1f));
        private static readonly BarColours StunnedBar = new BarColours(
            new Color(0.267f, 0.063f, 0.416f, 1f),
            new Color(0.541f, 0.243f, 0.776f, 1f),
            new Color(0.784f, 0.604f, 0.949f, 1f));
        private static readonly BarColours EvadingBar = new BarColours(
            new Color(0.220f, 0.235f, 0.267f, 1f),
            new Color(0.478f, 0.498f, 0.541f, 1f),
            new Color(0.706f, 0.722f, 0.753f, 1f));

        /// <summary>
        /// A running cast fills from CastDark toward CastLight as it progresses; an interrupted one
        /// fills the whole track with the Cut pair and fades out.
        /// </summary>
        private static readonly Color CastDark = new Color(0.541f, 0.282f, 0.031f, 1f);
        private static readonly Color CastLight = new Color(0.890f, 0.631f, 0.173f, 1f);
        private static readonly Color CutDark = new Color(0.353f, 0.086f, 0.086f, 1f);
        private static readonly Color CutLight = new Color(0.604f, 0.227f, 0.200f, 1f);
        /// <summary>
        /// Track is the empty part behind a fill. Edge is the border, swapped for PickedEdge on the
        /// selected creature.
        /// </summary>
        private static readonly Color Track = new Color(0.078f, 0.086f, 0.110f, 1f);
        private static readonly Color Edge = new Color(0f, 0f, 0f, 1f);
        // The selected edge.
        private static readonly Color PickedEdge = new Color(0.949f, 0.929f, 0.800f, 1f);

        private static readonly Color FrameText = new Color(1f, 0.980f, 0.941f, 1f);   // near-white, per the mockup

        /// <summary>
        /// Painted into an icon well whose texture could not be loaded, in place of the icon.
        /// </summary>
        private static readonly Color MissingIcon = new Color(0.45f, 0.10f, 0.10f, 1f);

        /// <summary>One plate. Text belongs to every plate; a frame only to one being drawn as a health bar.</summary>
        private sealed class Plate
        {
            /// <summary>
            /// Positioned, rotated and scaled in TryPlace; deactivated when pooled.
            /// </summary>
            public GameObject Go;
            public TextMeshPro Text;
            /// <summary>
            /// The last string given to Text, compared before assigning so an unchanged name is not
            /// re-set. SetCount also compares against it to notice when the name's width may have
            /// changed.
            /// </summary>
            public string Written;

            /// <summary>Which frame this plate is drawn with, so recentring it when that flips is not done every frame.</summary>
            public bool Framed;

            /// <summary>
            /// The living frame, or null for a plate that is only a name. Made on first need and kept on the pooled plate.
            /// </summary>
            public Frame Frame;

            /// <summary>
            /// The quest mark over the plate. Its own object so `Text` stays a name.
            /// </summary>
            public TextMeshPro Marker;
            /// <summary>
            /// Mirrors whether Marker is active, so SetMarker toggles the object only on a change.
            /// </summary>
            public bool MarkerShown;

            /// <summary>
            /// The barrel count beside a barrel's name, and the '+N' that rises from it.
            /// </summary>
            public TextMeshPro Count;
            public TextMeshPro CountFloat;
            /// <summary>
            /// CountShown mirrors whether Count is active. CountCapacity is the capacity last
            /// written into its text, and CountBeside is the name its position was last measured
            /// against.
            /// </summary>
            public bool CountShown;
            public int CountCapacity;
            public string CountBeside;

            /// <summary>
            /// Sentinels meaning "nothing yet". NaN forces SetMarker to position a new marker. A
            /// count of −1 means no earlier value, so the first count shown does not pop. A pop
            /// time of −1 means no pop is running.
            /// </summary>
            public float MarkerTop = float.NaN;
            public int CountValue = -1;
            public float CountPoppedAt = -1f;
        }

        /// <summary>
        /// One plate's health bar: one mesh of flat-colour quads, the effect icons, and the status and cast words.
        /// </summary>
        private sealed class Frame
        {
            /// <summary>
            /// Child of the plate, toggled by SetFramed, so a pooled plate keeps its frame hidden
            /// rather than rebuilding it.
            /// </summary>
            public GameObject Go;
            public Mesh Mesh;                              // flat colours
            public MeshRenderer Bars;                      // the frame's own material
            public MeshRenderer[] Icons;                   // one per status effect, disabled where it does not apply

            public TextMeshPro Status;                     // evading/stunned word, empty otherwise
            /// <summary>
            /// Each *Written field holds the last string assigned to its text, so WriteText skips
            /// unchanged words.
            /// </summary>
            public string StatusWritten;

            public TextMeshPro CastLabel;                  // left
            public string CastLabelWritten;
            public TextMeshPro CastTime;                   // right, seconds left
            public string CastTimeWritten;

            /// <summary>
            /// Which creature this frame has been drawing, so its trail starts over when its plate is recycled into another
            /// creature's.
            /// </summary>
            public int Key;
            /// <summary>
            /// False on a new frame and on one whose plate was retired. That makes Remember restart
            /// the trail at the current fraction instead of draining from a stale value.
            /// </summary>
            public bool Remembers;

            /// <summary>The fraction the trail shows, which drains down to whatever the creature says.</summary>
            public float Trail;
            /// <summary>
            /// TrailHold counts down the seconds before the trail may drain. LastFraction is the
            /// previous frame's fraction, used to spot a fresh drop.
            /// </summary>
            public float TrailHold;
            public float LastFraction;
        }

        /// <summary>What a caller measuring a plate gets: the em in pixels and the line's extents around the anchor.</summary>
        public readonly struct Footprint
        {
            public readonly float EmPixels;           // one em of the name, in screen pixels
            public readonly float TopAboveAnchor;     // the line's top edge above that anchor, on screen
            public readonly float BottomBelowAnchor;  // its bottom edge, positive downward

            public Footprint(float emPixels, float topAboveAnchor, float bottomBelowAnchor)
            {
                this.EmPixels = emPixels;
                this.TopAboveAnchor = topAboveAnchor;
                this.BottomBelowAnchor = bottomBelowAnchor;
            }
        }

        /// <summary>The whole of what a living frame needs to know, gathered once per plate and used to dress it.</summary>
        private struct FrameLook
        {
            public PlateState State;
            /// <summary>
            /// Health over max health, clamped to 0..1; it is 0 when max health is not positive.
            /// </summary>
            public float Fraction;
            public bool Selected;
            public string Status;               // null when the status column is empty

            public bool Bleeding;
            public bool Provoked;

            /// <summary>
            /// AddEntities sets at most one of Casting and Cut. CastProgress runs 0..1, and CutFade
            /// falls from 1 to 0 over 0.8 s after an interruption.
            /// </summary>
            public bool Casting;
            public string CastLabel;
            public float CastProgress;
            public float CastSecondsLeft;

            public bool Cut;
            public float CutFade;
        }

        /// <summary>A plate's identity inside the depth sort: draw order must run farthest-first so the nearest writes last.</summary>
        private struct Placed
        {
            /// <summary>
            /// Distance along the camera's forward axis, not straight-line distance, so plates in
            /// the same view plane sort as equals.
            /// </summary>
            public float Depth;
            public Plate Plate;
        }

        public static PlateState EntityState(WorldClient client, int entityId, in EntityTable.Known known)
        {
            // Precedence: no health means Friendly. Otherwise evading beats stunned, stunned beats
            // engaged, and a creature not engaged with the local player is Idle.
            if (!known.HasHealth)
            {
                return PlateState.Friendly;
            }
            if (client.IsEntityEvading(entityId))
            {
                return PlateState.Evading;
            }
            if (client.IsEntityStunned(entityId))
            {
                return PlateState.Stunned;
            }
            if (!client.IsEntityEngagedWithLocal(entityId))
            {
                return PlateState.Idle;
            }
            return PlateState.Hostile;
        }

        public static Color EntityColour(WorldClient client, int entityId, in EntityTable.Known known)
        {
            // Idle falls to the default branch, AttackableColour.
            switch (EntityState(client, entityId, in known))
            {
                case PlateState.Friendly:
                    return FriendlyColour;
                case PlateState.Hostile:
                    return HostileColour;
                case PlateState.Stunned:
                    return StunnedColour;
                case PlateState.Evading:
                    return EvadingColour;
                default:
                    return AttackableColour;
            }
        }

        /// <summary>Where a framed plate's top sits, in ems: the bar's top, or the icon row's when there are effects.</summary>
        public static float FrameTopEms(WorldClient client, int entityId)
        {
            // Without effects this is 0.775 em. With bleeding or provoked it is 1.075 + 1.5 =
            // 2.575 em, so SetMarker floats the mark at 1.075 or 2.875 em.
            if (!HasEffects(client, entityId))
            {
                return BarHalfHeight;
            }
            return IconBottom + IconSize;
        }

        private static bool HasEffects(WorldClient client, int entityId)
        {
            // The same two effects DressIcons draws, so the marker's height and the icon row
            // agree.
            return client.IsEntityBleeding(entityId) || client.IsEntityProvoked(entityId);
        }

        private static BarColours BarFor(PlateState state)
        {
            // Friendly and Idle both reach the default, IdleBar.
            switch (state)
            {
                case PlateState.Hostile:
                    return HostileBar;
                case PlateState.Stunned:
                    return StunnedBar;
                case PlateState.Evading:
                    return EvadingBar;
                default:
                    return IdleBar;
            }
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            // Captured once; Quad reads it for every vertex colour.
            _linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            _root = new GameObject("Nameplates").transform;
        }

        private void OnDestroy()
        {
            // Destroys what this component made at run time: the shared text and bar materials,
            // each cached icon material, the shared icon mesh, and the root with every plate under
            // it.
            if (_material != null)
            {
                Destroy(_material);
            }
            if (_barMaterial != null)
            {
                Destroy(_barMaterial);
            }
            foreach (Material material in _iconMaterials.Values)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            if (_iconQuad != null)
            {
                Destroy(_iconQuad);
            }
            if (_root != null)
            {
                Destroy(_root.gameObject);
            }
        }

        private void LateUpdate()
        {
            // Clearing both first means an early return leaves _seen empty. RetireUnseen then
            // pools every live plate, so all plates vanish while there is no ready client or
            // camera, or while the character intro shows.
            _seen.Clear();
            _placed.Clear();
            WorldClient client = _runner.ActiveClient;
            Camera camera = ResolveCamera();
            if (client == null || !client.IsReady || camera == null || CharacterIntroPanel.IsShowing)
            {
                RetireUnseen();
                return;
            }
            // The order matters. Players and entities are placed first, Order then needs every
            // placement of the frame, and RetireUnseen needs _seen complete.
            Vector3 eye = camera.transform.position;
            AddPlayers(client, camera, eye);
            AddEntities(client, camera, eye, Time.deltaTime);
            Order();
            RetireUnseen();
        }

        private void AddPlayers(WorldClient client, Camera camera, Vector3 eye)
        {
            // Refills the shared id list. Each remote player whose render state is available is
            // anchored 2 m plus Headroom, 2.35 m, over their feet, never bolded.
            client.GetRemoteCharacterIds(_remoteIds);
            System.Numerics.Vector3 local = default, position = default;
            float yaw = default;
            AirState air = default;
            foreach (int id in _remoteIds)
            {
                if (client.TryGetRemoteRenderState(id, out position, out yaw, out air))
                {
                    // A player whose name cannot be read gets no plate, because PlaceName returns
                    // null for a null name.
                    PlaceName(camera, eye, PlateKey(id), NumericsExtensions.ToUnity(position), 2f, NameOf(client, id), PlayerColour, MaxDistance, false);
                }
            }
            // The local player gets a plate too, keyed by its own character id.
            if (client.TryGetLocalRenderState(out local, out air))
            {
                PlaceName(camera, eye, PlateKey(client.CharacterId), NumericsExtensions.ToUnity(local), 2f, NameOf(client, client.CharacterId), PlayerColour, MaxDistance, false);
            }
        }

        private void AddEntities(WorldClient client, Camera camera, Vector3 eye, float dt)
        {
            EntityTable.Known known = default;
            System.Numerics.Vector3 position = default;
            float yaw = default;
            // Without an EntityRenderer no entity is placed this frame, so all entity keys go
            // unseen and retire.
            EntityTable table = Entities();
            if (table == null)
            {
                return;
            }
            EntityRenderer renderer = _entities;
            // With no Targeting or no selection this is InteractTarget.None, which never matches
            // an entity.
            InteractTarget selected = Selected()?.Target ?? InteractTarget.None;
            foreach (int id in table.Ids)
            {
                if (!table.TryGet(id, out known) || !client.TryGetEntityRenderState(id, out position, out yaw))
                {
                    continue;
                }
                PlateState state = EntityState(client, id, in known);
                // TryPlace adds Headroom back, so the anchor lands exactly at EntityNameHeight
                // above the feet.
                float height = Targeting.EntityNameHeight(in known) - Headroom;
                // An empty display name becomes null. A friendly entity without a name then gets
                // no plate at all, while a framed one still shows its bar with an empty name.
                string name = string.IsNullOrEmpty(known.DisplayName) ? null : known.DisplayName;
                bool isSelected = selected.Kind == TargetKind.Entity && selected.Id == id;
                int key = PlateKey(0, id);
                bool hasQuest = HasQuestFor(client, in known);
                if (state == PlateState.Friendly)
                {
                    Plate named = PlaceName(camera, eye, key, NumericsExtensions.ToUnity(position), height, name, FriendlyColour, MaxEntityDistance, isSelected);
                    if (named != null)
                    {
                        // _lineTop is already measured here: a plate exists, and Create measures
                        // on its first call.
                        SetMarker(named, hasQuest, _lineTop);
                        // The count shows only when the table reports a fill; otherwise SetCount
                        // hides it and forgets the last value.
                        bool filled = table.TryGetFill(id, out int count, out int capacity);
                        SetCount(named, filled, count, capacity);
                    }
                }
                else if (TryPlace(camera, eye, key, NumericsExtensions.ToUnity(position), height, MaxEntityDistance, out Plate framed, out float emPixels))
                {
                    FrameLook look = default;
                    look.State = state;
                    // Example: 30 of 120 health gives 0.25; a max of 0 gives an empty bar instead
                    // of a division by zero.
                    look.Fraction = known.MaxHealth > 0 ? Mathf.Clamp01((float)known.Health / known.MaxHealth) : 0f;
                    look.Selected = isSelected;
                    look.Status = state == PlateState.Evading ? "Evading" : state == PlateState.Stunned ? "Stunned" : null;
                    look.Bleeding = client.IsEntityBleeding(id);
                    look.Provoked = client.IsEntityProvoked(id);
                    // A wind-up takes priority over a sustained special, which takes priority over
                    // a recent interruption; without a renderer none is shown.
                    if (renderer != null)
                    {
                        if (renderer.TryGetWindUp(id, out float windUp, out EntitySpecial windUpSpecial, out _, out float windUpLeft))
                        {
                            look.Casting = true;
                            look.CastLabel = EntitySpecials.DisplayName(windUpSpecial);
                            look.CastProgress = windUp;
                            look.CastSecondsLeft = windUpLeft;
                        }
                        else if (renderer.TryGetSustained(id, out EntitySpecial sustained, out _, out float remaining, out float duration))
                        {
                            look.Casting = true;
                            look.CastLabel = EntitySpecials.DisplayName(sustained);
                            // Progress is time remaining over duration, so this bar empties as it
                            // runs: 3 of 6 s left draws half.
                            look.CastProgress = duration > 0f ? Mathf.Clamp01(remaining / duration) : 0f;
                            look.CastSecondsLeft = remaining;
                        }
                        else if (renderer.TryGetInterrupted(id, out _, out float sinceCut))
                        {
                            look.Cut = true;
                            // 1 at the moment of interruption, 0.75 after 0.2 s, and 0 from 0.8 s
                            // on.
                            look.CutFade = 1f - Mathf.Clamp01(sinceCut / 0.8f);
                        }
                    }
                    DressFrame(framed, key, name, in look, emPixels, dt);
                    // Above the icon row when effects show, otherwise above the bar.
                    SetMarker(framed, hasQuest, FrameTopEms(client, id));
                }
            }
        }

        private bool HasQuestFor(WorldClient client, in EntityTable.Known known)
        {
            // QuestJournalPanel is looked up lazily and retried on each call until found.
            if (_journal == null)
            {
                _journal = GetComponent<QuestJournalPanel>();
            }
            QuestJournal journal = _journal != null ? _journal.Journal : null;
            // A journal whose Serial is 0 is treated as offering nothing, as is a missing one.
            if (journal == null || journal.Serial == 0)
            {
                return false;
            }
            // The skill set is null when no skills panel instance exists; it is passed on as is.
            SkillSet skills = SkillsPanel.Instance != null ? SkillsPanel.Instance.Book.Own : null;
            return QuestGivers.HasQuestFor(client.Quests, known.DefId, skills, journal.Log);
        }

        private void SetMarker(Plate plate, bool shown, float topEms)
        {
            // Hiding only deactivates the object. The marker is kept, and MarkerTop keeps its
            // value, so showing it again at the same height moves nothing.
            if (!shown)
            {
                if (plate.MarkerShown)
                {
                    plate.Marker.gameObject.SetActive(false);
                    plate.MarkerShown = false;
                }
                return;
            }
            // Built on first need and kept with the pooled plate: a 26-point bold '!' in a 4×4
            // box, baseline-aligned.
            if (plate.Marker == null)
            {
                plate.Marker = NewText(plate.Go.transform, "QuestMarker", MarkerEms * 10f, TextAlignmentOptions.Baseline);
                plate.Marker.text = "!";
                plate.Marker.color = QuestMarkerColour;
                plate.Marker.fontStyle = FontStyles.Bold;
                plate.Marker.rectTransform.sizeDelta = new Vector2(4f, 4f);
            }
            if (!plate.MarkerShown)
            {
                plate.Marker.gameObject.SetActive(true);
                plate.MarkerShown = true;
            }
            // The position is rewritten only when the requested top changes, for example when a
            // creature gains its first effect.
            if (plate.MarkerTop != topEms)
            {
                plate.MarkerTop = topEms;
                plate.Marker.rectTransform.localPosition = new Vector3(0f, topEms + MarkerGapEms, 0f);
            }
        }

        private void SetCount(Plate plate, bool shown, int count, int capacity)
        {
            // Hiding forgets the last value, the name it sat beside and any pop. A count shown
            // again then starts without popping.
            if (!shown)
            {
                if (plate.CountShown)
                {
                    plate.Count.gameObject.SetActive(false);
                    plate.CountFloat.gameObject.SetActive(false);
                    plate.CountShown = false;
                }
                plate.CountValue = -1;
                plate.CountBeside = null;
                plate.CountPoppedAt = -1f;
                return;
            }
            // The first use builds both the count and its rising copy, pivoted on their left edge
            // so the text extends rightward from their position.
            if (plate.Count == null)
            {
                plate.Count = NewText(plate.Go.transform, "BarrelCount", CountEms * 10f, TextAlignmentOptions.Left);
                plate.Count.rectTransform.pivot = new Vector2(0f, 0.5f);
                plate.Count.rectTransform.sizeDelta = new Vector2(6f, 2f);
                plate.Count.fontStyle = FontStyles.Bold;
                plate.CountFloat = NewText(plate.Go.transform, "BarrelCountRise", CountEms * 10f, TextAlignmentOptions.Left);
                plate.CountFloat.rectTransform.pivot = new Vector2(0f, 0.5f);
                plate.CountFloat.rectTransform.sizeDelta = new Vector2(6f, 2f);
                plate.CountFloat.fontStyle = FontStyles.Bold;
                plate.CountFloat.gameObject.SetActive(false);
            }
            if (!plate.CountShown)
            {
                plate.Count.gameObject.SetActive(true);
                plate.CountShown = true;
            }
            // Recomputed only when the name changes. The name is centred, so half its preferred
            // width is its right end: a 4-em name puts the count's left edge at 2 + 0.45 = 2.45
            // em.
            if (plate.CountBeside != plate.Written)
            {
                plate.CountBeside = plate.Written;
                float halfName = string.IsNullOrEmpty(plate.Written) ? 0f : plate.Text.GetPreferredValues(plate.Written).x * 0.5f;
                plate.Count.rectTransform.localPosition = new Vector3(halfName + CountGapEms, 0f, 0f);
            }
            // A pop fires only on an increase over a known value. Going from 3 to 5 shows '+2',
            // and reaching capacity shows "Full!"; a decrease or the first value only rewrites the
            // text.
            if (plate.CountValue >= 0 && count > plate.CountValue)
            {
                plate.CountPoppedAt = Time.time;
                plate.CountFloat.text = count >= capacity ? "Full!" : string.Format("+{0}", count - plate.CountValue);
                plate.CountFloat.gameObject.SetActive(true);
            }
            if (count != plate.CountValue || capacity != plate.CountCapacity)
            {
                plate.Count.text = string.Format("{0}/{1}", count, capacity);
                plate.CountValue = count;
                plate.CountCapacity = capacity;
            }
            // A capacity of 0 never counts as full.
            Color colour = capacity > 0 && count >= capacity ? CountFullColour : CountColour;
            // Infinity when no pop has run, so both animations drop to their settled branch.
            float age = plate.CountPoppedAt >= 0f ? Time.time - plate.CountPoppedAt : float.PositiveInfinity;
            if (age < CountPopSeconds)
            {
                float bounce = Mathf.Exp(-CountPopDamping * age) * Mathf.Cos(CountPopWobble * age);
                plate.Count.transform.localScale = Vector3.one * (1f + CountPopScale * bounce);
                plate.Count.color = Color.Lerp(CountFlashColour, colour, age / CountPopSeconds);
            }
            else
            {
                plate.Count.transform.localScale = Vector3.one;
                plate.Count.color = colour;
            }
            if (age < CountFloatSeconds)
            {
                // An ease-out rise. At t = 0.5 the curve is at 0.75, so the '+N' sits 0.6 + 0.975
                // em above the count, at 0.75 alpha.
                float t = age / CountFloatSeconds;
                float eased = 1f - (1f - t) * (1f - t);
                Vector3 from = plate.Count.rectTransform.localPosition;
                plate.CountFloat.rectTransform.localPosition = new Vector3(from.x, from.y + 0.6f + CountFloatRiseEms * eased, 0f);
                plate.CountFloat.color = Faded(CountFloatColour, 1f - t * t);
                return;
            }
            // Once the rise ends, the copy is switched off once and then left alone.
            if (plate.CountFloat.gameObject.activeSelf)
            {
                plate.CountFloat.gameObject.SetActive(false);
            }
        }

        private static int PlateKey(int characterId = 0, int entityId = 0)
        {
            // A nonzero character id wins; otherwise the entity id is negated. Character 7 keys as
            // 7, entity 7 as −7.
            if (characterId == 0)
            {
                return -entityId;
            }
            return characterId;
        }

        private Plate PlaceName(Camera camera, Vector3 eye, int key, Vector3 feet, float bodyHeight, string name, Color colour, float maxDistance, bool selected)
        {
            // Returns null for a missing name, or when TryPlace rejects the anchor as too far or
            // behind the camera.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!TryPlace(camera, eye, key, feet, bodyHeight, maxDistance, out Plate plate, out _))
            {
                return null;
            }
            // A pooled plate, or one whose creature stopped being fightable, may still carry the
            // frame layout, so it is reset to a bare name first. Colour and weight are then set
            // every frame.
            SetFramed(plate, false);
            Write(plate, name);
            plate.Text.color = colour;
            plate.Text.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            return plate;
        }

        private bool TryPlace(Camera camera, Vector3 eye, int key, Vector3 feet, float bodyHeight, float maxDistance, out Plate plate, out float emPixels)
        {
            plate = null;
            emPixels = 0f;
            // Every plate's anchor sits at bodyHeight plus Headroom above the feet position given.
            Vector3 anchor = feet + Vector3.up * (bodyHeight + Headroom);
            if (Vector3.Distance(anchor, eye) > maxDistance)
            {
                return false;
            }
            // Depth along the camera's forward axis; an anchor behind the camera or in its plane
            // is rejected before a plate is borrowed.
            float depth = Vector3.Dot(anchor - eye, camera.transform.forward);
            if (depth <= 0f)
            {
                return false;
            }
            plate = Borrow(key);
            Transform transform = plate.Go.transform;
            // The plate takes the camera's own rotation rather than turning toward the eye, so
            // every plate lies parallel to the screen.
            transform.SetPositionAndRotation(anchor, Quaternion.LookRotation(camera.transform.forward, camera.transform.up));
            float scale = ScaleAt(camera, depth);
            transform.localScale = Vector3.one * scale;
            // The em's size in pixels. At depth 10 in the 60°, 1080 px view, 0.16 ÷ 0.0107 gives
            // about 15 px. At depth 30 the floor sets the scale to 0.32 m, which is 10 px.
            emPixels = scale / (depth * WorldUnitsPerPixel(camera));
            _seen.Add(key);
            _placed.Add(new Placed { Depth = depth, Plate = plate });
            return true;
        }

        private static void Write(Plate plate, string name)
        {
            // Skips the TMP assignment when the string is unchanged.
            if (plate.Written != name)
            {
                plate.Text.text = name;
                plate.Written = name;
            }
        }

        private void SetFramed(Plate plate, bool framed)
        {
            // The layout changes only on a flip, so a plate that stays framed or bare costs
            // nothing here.
            if (plate.Framed == framed)
            {
                return;
            }
            plate.Framed = framed;
            RectTransform rect = plate.Text.rectTransform;
            if (framed)
            {
                if (plate.Frame == null)
                {
                    plate.Frame = CreateFrame(plate.Go.transform);
                }
                plate.Frame.Go.SetActive(true);
                // Framed, the name is left-aligned from 0.42 em inside the bar's left edge, at
                // −4.83, and cut with an ellipsis. Its weight and colour are set only on this
                // flip, so selection on a frame shows as the edge colour, not bold.
                plate.Text.alignment = TextAlignmentOptions.Left;
                plate.Text.overflowMode = TextOverflowModes.Ellipsis;
                plate.Text.fontStyle = FontStyles.Normal;
                plate.Text.color = FrameText;
                rect.pivot = new Vector2(0f, 0.5f);
                rect.localPosition = new Vector3(-(FrameWidth * 0.5f - TextPad), 0f, 0f);
                return;
            }
            if (plate.Frame != null)
            {
                plate.Frame.Go.SetActive(false);
            }
            // Bare, it is back to a centred 40×4 box that overflows. Colour and weight are left
            // for PlaceName to set.
            plate.Text.alignment = TextAlignmentOptions.Center;
            plate.Text.overflowMode = TextOverflowModes.Overflow;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localPosition = Vector3.zero;
            rect.sizeDelta = new Vector2(40f, 4f);
        }

        private void DressFrame(Plate plate, int key, string name, in FrameLook look, float emPixels, float dt)
        {
            SetFramed(plate, true);
            // A framed plate may have no name, so null becomes an empty string for TMP.
            Write(plate, name ?? string.Empty);
            Frame frame = plate.Frame;
            // The trail is updated before drawing, so this frame's bar already shows the held or
            // drained trail.
            Remember(frame, key, look.Fraction, dt);
            float half = FrameWidth * 0.5f;
            // Ems per screen pixel, used to turn the pixel minimums into ems; 0 when the em size
            // is unknown, which leaves the em defaults in force.
            float pixel = emPixels > 0f ? 1f / emPixels : 0f;
            float edge = Mathf.Max(EdgeEms, MinEdgePixels * pixel);
            _vertices.Clear();
            _colours.Clear();
            _triangles.Clear();
            BarColours bar = BarFor(look.State);
            float left = -half + edge;
            float width = FrameWidth - 2f * edge;
            float top = BarHalfHeight - edge;
            float bottom = -BarHalfHeight + edge;
            // Quads are appended in painting order: border, track, trail, then fill, each drawn
            // over the last inside the one mesh.
            Quad(-half, -BarHalfHeight, half, BarHalfHeight, look.Selected ? PickedEdge : Edge);
            Quad(left, bottom, left + width, top, Track);
            if (frame.Trail > 0f)
            {
                Quad(left, bottom, left + width * frame.Trail, top, bar.Trail);
            }
            if (look.Fraction > 0f)
            {
                // The fill's right end is tinted by its length: a half bar ends halfway between
                // Dark and Light, and a full one on Light.
                Quad(left, bottom, left + width * look.Fraction, top, bar.Dark, Color.Lerp(bar.Dark, bar.Light, look.Fraction));
            }
            // Icon wells and the cast bar append to the same lists, so they must run before the
            // lists are uploaded.
            DressIcons(frame, in look, half, pixel);
            DressCast(frame, in look, half, edge, pixel);
            frame.Mesh.Clear();
            frame.Mesh.SetVertices(_vertices);
            frame.Mesh.SetColors(_colours);
            frame.Mesh.SetTriangles(_triangles, 0);
            float small = SmallTextSize(pixel);
            bool hasStatus = !string.IsNullOrEmpty(look.Status);
            float statusWidth = 0f;
            frame.Status.gameObject.SetActive(hasStatus);
            if (hasStatus)
            {
                WriteText(frame.Status, ref frame.StatusWritten, look.Status);
                frame.Status.fontSize = small * 10f;
                statusWidth = frame.Status.GetPreferredValues(look.Status).x;
                // The status box is just wider than the word, right-pivoted 0.42 em inside the
                // right edge.
                frame.Status.rectTransform.sizeDelta = new Vector2(statusWidth + 0.1f, 2f * BarHalfHeight);
                frame.Status.rectTransform.localPosition = new Vector3(half - TextPad, 0f, 0f);
            }
            // The name gets whatever the status leaves. That is 10.5 − 0.84 = 9.66 em alone, or
            // 6.24 em beside a 3-em status word.
            float nameWidth = FrameWidth - 2f * TextPad - (hasStatus ? statusWidth + TextPad : 0f);
            plate.Text.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, nameWidth), 2f * BarHalfHeight);
        }

        private void DressIcons(Frame frame, in FrameLook look, float half, float pixel)
        {
            // Bleeding takes the first slot whenever present, so the icon order is stable.
            int slot = 0;
            if (look.Bleeding)
            {
                DressIcon(frame, slot++, AbilityId.Bleed, half, pixel);
            }
            if (look.Provoked)
            {
                DressIcon(frame, slot++, AbilityId.Provoke, half, pixel);
            }
            for (int i = slot; i < frame.Icons.Length; i++)
            {
                if (frame.Icons[i].gameObject.activeSelf)
                {
                    frame.Icons[i].gameObject.SetActive(false);
                }
            }
        }

        private void DressIcon(Frame frame, int slot, AbilityId ability, float half, float pixel)
        {
            // Slots past the renderer array are dropped with no well drawn.
            if (slot >= frame.Icons.Length)
            {
                return;
            }
            float x = -half + slot * (IconSize + IconGap);
            float y = IconBottom;
            float edge = Mathf.Max(IconEdgeEms, MinIconEdgePixels * pixel);
            // The well's border goes into the frame mesh; the icon renderer draws its texture over
            // it one sorting order higher.
            Quad(x, y, x + IconSize, y + IconSize, Edge);
            MeshRenderer icon = frame.Icons[slot];
            Material material = IconMaterial(AbilityIcons.Load(Abilities.IconPath(ability)));
            // Without a texture, the well is filled with MissingIcon and the renderer is hidden.
            if (material == null)
            {
                Quad(x + edge, y + edge, x + IconSize - edge, y + IconSize - edge, MissingIcon);
                icon.gameObject.SetActive(false);
                return;
            }
            if (!icon.gameObject.activeSelf)
            {
                icon.gameObject.SetActive(true);
            }
            icon.sharedMaterial = material;
            // The icon is inset by the edge on every side and scaled from the shared unit quad
            // around the well's centre.
            float size = IconSize - 2f * edge;
            Transform transform = icon.transform;
            transform.localPosition = new Vector3(x + IconSize * 0.5f, y + IconSize * 0.5f, 0f);
            transform.localScale = new Vector3(size, size, 1f);
        }

        private void DressCast(Frame frame, in FrameLook look, float half, float edge, float pixel)
        {
            // The label shows for a cast or an interruption; the seconds show only for a running
            // cast.
            bool shown = look.Casting || look.Cut;
            frame.CastLabel.gameObject.SetActive(shown);
            frame.CastTime.gameObject.SetActive(shown && look.Casting);
            if (!shown)
            {
                return;
            }
            // Only an interruption fades; while casting, alpha is 1, which is why the cast fill
            // below is drawn unfaded.
            float alpha = look.Cut ? look.CutFade : 1f;
            float left = -half + edge;
            float width = FrameWidth - 2f * edge;
            float top = CastTop - edge;
            float bottom = CastBottom + edge;
            Quad(-half, CastBottom, half, CastTop, Faded(Edge, alpha));
            Quad(left, bottom, left + width, top, Faded(Track, alpha));
            if (look.Cut)
            {
                Quad(left, bottom, left + width, top, Faded(CutDark, alpha), Faded(CutLight, alpha));
            }
            else if (look.CastProgress > 0f)
            {
                Quad(left, bottom, left + width * look.CastProgress, top, CastDark, Color.Lerp(CastDark, CastLight, look.CastProgress));
            }
            float fontSize = SmallTextSize(pixel) * 10f;
            float middle = (CastTop + CastBottom) * 0.5f;
            float height = CastTop - CastBottom;
            Color colour = Faded(FrameText, alpha);
            WriteText(frame.CastLabel, ref frame.CastLabelWritten, look.Cut ? "Interrupted" : look.CastLabel ?? string.Empty);
            frame.CastLabel.fontSize = fontSize;
            frame.CastLabel.color = colour;
            frame.CastLabel.rectTransform.localPosition = new Vector3(-half + CastPad, middle, 0f);
            float timeWidth = 0f;
            if (look.Casting)
            {
                // Rounds up to a tenth, so 1.23 s reads "1.3" and 0.01 s reads "0.1". The
                // invariant culture keeps '.' as the separator.
                string seconds = (Mathf.Ceil(look.CastSecondsLeft * 10f) / 10f).ToString("0.0", CultureInfo.InvariantCulture);
                WriteText(frame.CastTime, ref frame.CastTimeWritten, seconds);
                frame.CastTime.fontSize = fontSize;
                frame.CastTime.color = colour;
                // The width is reserved from "0.0" rather than the live digits, so the label's
                // room does not change as the seconds tick.
                timeWidth = frame.CastTime.GetPreferredValues("0.0").x;
                frame.CastTime.rectTransform.sizeDelta = new Vector2(timeWidth + 0.1f, height);
                frame.CastTime.rectTransform.localPosition = new Vector3(half - CastPad, middle, 0f);
            }
            float labelWidth = FrameWidth - 2f * CastPad - (look.Casting ? timeWidth + CastPad : 0f);
            frame.CastLabel.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, labelWidth), height);
        }

        private float SmallTextSize(float pixel)
        {
            // Ems per pixel times the pixel floor, against the em default, whichever is larger.
            return Mathf.Max(SmallTextEms, minSmallTextPixels * pixel);
        }

        private static void Remember(Frame frame, int key, float fraction, float dt)
        {
            // A new or recycled frame starts with the trail level with the fill, so nothing drains
            // on first sight.
            if (!frame.Remembers || frame.Key != key)
            {
                frame.Key = key;
                frame.Remembers = true;
                frame.Trail = fraction;
                frame.TrailHold = 0f;
                frame.LastFraction = fraction;
                return;
            }
            // Every fresh drop restarts the 0.15 s hold, so repeated hits keep the trail still
            // until they pause.
            if (fraction < frame.LastFraction)
            {
                frame.TrailHold = TrailHoldSeconds;
            }
            frame.LastFraction = fraction;
            // A heal, or no change below the trail's level, snaps the trail to the fill.
            if (fraction >= frame.Trail)
            {
                frame.Trail = fraction;
                return;
            }
            if (frame.TrailHold > 0f)
            {
                frame.TrailHold -= dt;
                return;
            }
            // Drains at 1/TrailSeconds of the bar per second: with dt 0.016 it moves 0.04 per
            // frame.
            frame.Trail = Mathf.MoveTowards(frame.Trail, fraction, dt / TrailSeconds);
        }

        private static void WriteText(TextMeshPro text, ref string written, string value)
        {
            if (written != value)
            {
                text.text = value;
                written = value;
            }
        }

        private static Color Faded(Color colour, float alpha)
        {
            // Multiplies, so a colour that is already translucent keeps its own alpha scaled.
            colour.a *= alpha;
            return colour;
        }

        private void Quad(float x0, float y0, float x1, float y1, Color colour)
        {
            Quad(x0, y0, x1, y1, colour, colour);
        }

        private void Quad(float x0, float y0, float x1, float y1, Color left, Color right)
        {
            // Vertices run bottom-left, bottom-right, top-left, top-right. Colours alternate left
            // and right, giving a horizontal gradient, and the two triangles share the 1–2
            // diagonal.
            int first = _vertices.Count;
            _vertices.Add(new Vector3(x0, y0, 0f));
            _vertices.Add(new Vector3(x1, y0, 0f));
            _vertices.Add(new Vector3(x0, y1, 0f));
            _vertices.Add(new Vector3(x1, y1, 0f));
            Color leftColour = _linear ? left.linear : left;
            Color rightColour = _linear ? right.linear : right;
            _colours.Add(leftColour);
            _colours.Add(rightColour);
            _colours.Add(leftColour);
            _colours.Add(rightColour);
            _triangles.Add(first);
            _triangles.Add(first + 2);
            _triangles.Add(first + 1);
            _triangles.Add(first + 1);
            _triangles.Add(first + 2);
            _triangles.Add(first + 3);
        }

        private void Order()
        {
            // Farthest first, so the nearest plate gets the highest orders and draws last.
            _placed.Sort((a, b) => b.Depth.CompareTo(a.Depth));
            for (int i = 0; i < _placed.Count; i++)
            {
                Plate plate = _placed[i].Plate;
                int order = OrderBase + i * OrdersPerPlate;
                plate.Text.sortingOrder = order + 2;
                if (plate.MarkerShown)
                {
                    plate.Marker.sortingOrder = order + 2;
                }
                if (plate.CountShown)
                {
                    plate.Count.sortingOrder = order + 2;
                    plate.CountFloat.sortingOrder = order + 2;
                }
                // Frame parts are ordered only on framed plates; a bare plate's hidden frame keeps
                // stale orders until it is framed again.
                if (plate.Framed && plate.Frame != null)
                {
                    Frame frame = plate.Frame;
                    frame.Bars.sortingOrder = order;
                    for (int j = 0; j < frame.Icons.Length; j++)
                    {
                        frame.Icons[j].sortingOrder = order + 1;
                    }
                    frame.Status.sortingOrder = order + 2;
                    frame.CastLabel.sortingOrder = order + 2;
                    frame.CastTime.sortingOrder = order + 2;
                }
            }
        }

        private static float WorldUnitsPerPixel(Camera camera)
        {
            // The world height of one pixel at depth 1 for a perspective camera: 2·tan(fov/2) ÷
            // pixelHeight. The Max guards a zero-height view.
            float halfFov = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            return 2f * Mathf.Tan(halfFov) / Mathf.Max(camera.pixelHeight, 1);
        }

        private float ScaleAt(Camera camera, float depth)
        {
            // Metres per em: worldHeight, or the minPixelHeight floor converted to metres at this
            // depth, whichever is larger.
            return Mathf.Max(worldHeight, depth * WorldUnitsPerPixel(camera) * minPixelHeight);
        }

        /// <summary>Where a plate anchored at `anchor` would draw its line on screen, or false when it is behind the camera.</summary>
        public bool TryMeasure(Camera camera, Vector3 anchor, out Footprint footprint)
        {
            // Uses the same depth and scale arithmetic as TryPlace, without its distance cut-off,
            // so the footprint matches a plate drawn at that anchor.
            float depth = Vector3.Dot(anchor - camera.transform.position, camera.transform.forward);
            if (depth <= 0f)
            {
                footprint = default(Footprint);
                return false;
            }
            // May build and pool a plate so the line's extents exist.
            EnsureLineMeasured();
            float emPixels = ScaleAt(camera, depth) / (depth * WorldUnitsPerPixel(camera));
            footprint = new Footprint(emPixels, _lineTop * emPixels, _lineBottom * emPixels);
            return true;
        }

        private void EnsureLineMeasured()
        {
            // Measuring happens only inside Create. With none made yet, one is built, hidden and
            // pooled, so the next Borrow reuses it instead of wasting it.
            if (_lineMeasured)
            {
                return;
            }
            Plate plate = Create();
            plate.Go.SetActive(false);
            _pool.Push(plate);
        }

        private void MeasureLine(TextMeshPro sample)
        {
            // "Ag" spans both an ascender and a descender. ForceMeshUpdate fills textInfo now
            // rather than at the next render.
            sample.text = "Ag";
            sample.ForceMeshUpdate(true, false);
            _lineTop = sample.textInfo.lineInfo[0].ascender;
            // TMP gives the descender below the baseline as a negative value; it is negated into a
            // positive downward extent.
            _lineBottom = -sample.textInfo.lineInfo[0].descender;
            _lineMeasured = true;
            sample.text = string.Empty;
        }

        private Plate Borrow(int key)
        {
            // The same key returns the same plate on every frame it stays visible, which is what
            // lets names, counts and trails persist.
            if (_live.TryGetValue(key, out Plate live))
            {
                return live;
            }
            Plate plate;
            if (_pool.Count > 0)
            {
                plate = _pool.Pop();
                plate.Go.SetActive(true);
            }
            else
            {
                plate = Create();
            }
            _live[key] = plate;
            return plate;
        }

        private Plate Create()
        {
            GameObject go = new GameObject("Nameplate");
            go.transform.SetParent(_root, false);
            // Font size 10 is one em, and the plate's scale turns that em into world metres.
            TextMeshPro text = NewText(go.transform, "Name", 10f, TextAlignmentOptions.Center);
            text.rectTransform.sizeDelta = new Vector2(40f, 4f);
            // The very first text created provides the line extents for every plate after it.
            if (!_lineMeasured)
            {
                MeasureLine(text);
            }
            return new Plate { Go = go, Text = text };
        }

        private Frame CreateFrame(Transform plate)
        {
            GameObject go = new GameObject("Frame");
            go.transform.SetParent(plate, false);
            Mesh mesh = new Mesh { name = "NameplateFrame" };
            // Marked dynamic because DressFrame rewrites it every frame the plate is framed.
            mesh.MarkDynamic();
            GameObject barsGo = new GameObject("Bars");
            barsGo.transform.SetParent(go.transform, false);
            barsGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer bars = barsGo.AddComponent<MeshRenderer>();
            bars.sharedMaterial = BarMaterial();
            Quiet(bars);
            // The icon renderers share one quad mesh and start hidden; DressIcon sets their
            // material and transform when an effect appears.
            MeshRenderer[] icons = new MeshRenderer[MaxIcons];
            for (int i = 0; i < icons.Length; i++)
            {
                GameObject iconGo = new GameObject("Effect");
                iconGo.transform.SetParent(go.transform, false);
                iconGo.AddComponent<MeshFilter>().sharedMesh = IconQuad();
                icons[i] = iconGo.AddComponent<MeshRenderer>();
                Quiet(icons[i]);
                iconGo.SetActive(false);
            }
            // Status and cast time pivot on their right edge and the cast label on its left, so
            // DressFrame and DressCast position them by edges.
            TextMeshPro status = NewText(go.transform, "Status", SmallTextEms * 10f, TextAlignmentOptions.Right);
            status.rectTransform.pivot = new Vector2(1f, 0.5f);
            status.color = FrameText;
            TextMeshPro castLabel = NewText(go.transform, "Cast", SmallTextEms * 10f, TextAlignmentOptions.Left);
            castLabel.rectTransform.pivot = new Vector2(0f, 0.5f);
            castLabel.overflowMode = TextOverflowModes.Ellipsis;
            TextMeshPro castTime = NewText(go.transform, "CastTime", SmallTextEms * 10f, TextAlignmentOptions.Right);
            castTime.rectTransform.pivot = new Vector2(1f, 0.5f);
            return new Frame { Go = go, Mesh = mesh, Bars = bars, Icons = icons, Status = status, CastLabel = castLabel, CastTime = castTime };
        }

        private TextMeshPro NewText(Transform parent, string name, float fontSize, TextAlignmentOptions alignment)
        {
            // Rich text is off, so angle brackets in a name are shown as written. Wrapping is off,
            // so a name stays on one line.
            GameObject go = new GameObject(name, typeof(TextMeshPro));
            go.transform.SetParent(parent, false);
            TextMeshPro text = go.GetComponent<TextMeshPro>();
            text.font = ResolveFont();
            text.fontSharedMaterial = ResolveMaterial(text);
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.richText = false;
            return text;
        }

        private Material BarMaterial()
        {
            // Sprites/Default draws the mesh's vertex colours; one instance is shared by every
            // frame's bars.
            if (_barMaterial == null)
            {
                _barMaterial = new Material(Shader.Find("Sprites/Default")) { name = "NameplateBars" };
            }
            return _barMaterial;
        }

        private Material IconMaterial(Texture2D texture)
        {
            // A null texture returns null, which makes DressIcon paint the MissingIcon fill
            // instead.
            if (texture == null)
            {
                return null;
            }
            if (!_iconMaterials.TryGetValue(texture, out Material material))
            {
                material = new Material(Shader.Find("Sprites/Default")) { name = "NameplateEffect", mainTexture = texture };
                _iconMaterials[texture] = material;
            }
            return material;
        }

        private Mesh IconQuad()
        {
            if (_iconQuad != null)
            {
                return _iconQuad;
            }
            // A unit quad centred on the origin with full UVs, shared by every icon renderer and
            // scaled per icon.
            _iconQuad = new Mesh { name = "NameplateEffectQuad" };
            _iconQuad.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
            });
            _iconQuad.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            });
            _iconQuad.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            return _iconQuad;
        }

        private static void Quiet(Renderer renderer)
        {
            // No shadows or probes on bars and icons.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private Material ResolveMaterial(TextMeshPro sample)
        {
            // Built once from the first text's material and then shared by all text; the dials are
            // not read again.
            if (_material != null)
            {
                return _material;
            }
            _material = new Material(sample.fontSharedMaterial) { name = "Nameplate" };
            bool changed = false;
            // The outline is applied only with a positive width and a shader that has the
            // property; face dilate rides along with it.
            if (outlineWidth > 0f && _material.HasProperty(ShaderUtilities.ID_OutlineWidth))
            {
                _material.EnableKeyword(ShaderUtilities.Keyword_Outline);
                _material.SetFloat(ShaderUtilities.ID_OutlineWidth, outlineWidth);
                _material.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 1f));
                _material.SetFloat(ShaderUtilities.ID_FaceDilate, faceDilate);
                changed = true;
            }
            // The underlay is applied whenever the shader supports it, in black at 0.85 alpha.
            if (_material.HasProperty(ShaderUtilities.ID_UnderlaySoftness))
            {
                _material.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                _material.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.85f));
                _material.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, underlayOffset.x);
                _material.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, underlayOffset.y);
                _material.SetFloat(ShaderUtilities.ID_UnderlayDilate, underlayDilate);
                _material.SetFloat(ShaderUtilities.ID_UnderlaySoftness, underlaySoftness);
                changed = true;
            }
            // Ratios are recomputed only after the outline or underlay was set, since those change
            // the shader's padding needs.
            if (changed)
            {
                ShaderUtilities.UpdateShaderRatios(_material);
            }
            return _material;
        }

        private TMP_FontAsset ResolveFont()
        {
            // Cached after the first lookup, so the fallback warning normally appears once.
            if (_font != null)
            {
                return _font;
            }
            if (!string.IsNullOrEmpty(fontResourcePath))
            {
                _font = Resources.Load<TMP_FontAsset>(fontResourcePath);
            }
            if (_font == null)
            {
                _font = TMP_Settings.defaultFontAsset;
                Debug.LogWarning("Nameplates: no font at Resources/" + fontResourcePath + "; falling back to the TMP default.");
            }
            return _font;
        }

        private void RetireUnseen()
        {
            _retired.Clear();
            // Two passes: keys are collected first, because _live cannot be changed while being
            // enumerated.
            foreach (KeyValuePair<int, Plate> pair in _live)
            {
                if (!_seen.Contains(pair.Key))
                {
                    _retired.Add(pair.Key);
                }
            }
            foreach (int key in _retired)
            {
                Plate plate = _live[key];
                _live.Remove(key);
                if (plate.Frame != null)
                {
                    // Forgetting the creature means a recycled frame restarts its trail rather
                    // than draining toward a new creature's health.
                    plate.Frame.Remembers = false;
                }
                // Hides the marker and count and clears the count's memory. The framed layout and
                // written text stay on the pooled plate, and SetFramed and Write correct them on
                // reuse.
                SetMarker(plate, false, 0f);
                SetCount(plate, false, 0, 0);
                plate.Go.SetActive(false);
                _pool.Push(plate);
            }
        }

        private string NameOf(WorldClient client, int characterId)
        {
            // Null means the plate is skipped for this frame.
            if (!client.TryGetName(characterId, out string name))
            {
                return null;
            }
            return name;
        }

        private EntityTable Entities()
        {
            // Looked up lazily and retried on every call while missing.
            if (_entities == null)
            {
                _entities = GetComponent<EntityRenderer>();
            }
            if (_entities == null)
            {
                return null;
            }
            return _entities.Table;
        }

        private Selection Selected()
        {
            // Looked up lazily and retried on every call while missing; null leaves nothing
            // selected.
            if (_targeting == null)
            {
                _targeting = GetComponent<Targeting>();
            }
            if (_targeting == null)
            {
                return null;
            }
            return _targeting.Selected;
        }

        private Camera ResolveCamera()
        {
            // Re-resolved whenever the cached camera is null, which includes a destroyed camera,
            // since Unity objects compare equal to null once destroyed.
            if (_camera == null)
            {
                _camera = Camera.main;
            }
            return _camera;
        }
    }
}
