/*
 * Draws the local player's fishing aids each frame. In the water these are rings round the hooked
 * fish, a target marker with a dotted path, and a pull gauge. Above the fish float a row of run
 * pips and a status word, and a ground ring appears when the fish is in Flop mode. Awake paints
 * every texture in code, builds the meshes and sprites under one root object, and hides them.
 * LateUpdate reads the runner's session, line and hooked-fish sample, then calls the Draw methods,
 * and each of these lays or hides its own marks. State kept between frames drives the one-off
 * flashes, and Forget clears it whenever the sample is lost.
 */
using System;
using System.Collections.Generic;
using GameCore;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GameClient
{
    /// <summary>
    /// Reads its SimRunner and FishView with GetComponent on the same object, so a second copy
    /// would draw every mark twice.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FishingView : MonoBehaviour
    {
        /// <summary>
        /// Ring line thickness is at least RimWidth and grows by RimPerMetre for each metre of
        /// camera distance (see RimFor).
        /// </summary>
        private const float RimWidth = 0.1f;
        private const float RimPerMetre = 0.006f;
        /// <summary>
        /// LayBand spreads a line thickness into a band of radius ± line × Band / 2.
        /// </summary>
        private const float Band = 3f;
        /// <summary>
        /// One full turn in radians, passed as the sweep for closed rings.
        /// </summary>
        private const float TurnCircle = 2f * Mathf.PI;
        private const float FishRingRadius = 0.8f;
        private const float TargetRingRadius = 0.55f;
        private const float GlowAlpha = 0.3f;
        private const float BreathDepth = 0.15f;
        private const float BreathRate = 2.2f;
        private const float HidingBreathRate = 5f;
        private const float HeldEase = 4f;
        private const float BurstSeconds = 0.75f;
        private const float BurstSpread = 1.4f;
        /// <summary>
        /// The threshold on fish.Turning for "held", and the floor below which HoldFrom returns 0.
        /// </summary>
        private const float HeldAt = 0.05f;

        private const int GaugeQuads = 96;
        /// <summary>
        /// Gauge thickness in world units, floored at GaugeWidth and otherwise GaugeWidthLines rim
        /// lines; it sits GaugeGapLines rims outside the fish ring.
        /// </summary>
        private const float GaugeWidth = 0.13f;
        private const float GaugeWidthLines = 1.3f;
        private const float GaugeGapLines = 1.1f;
        private const float TrackAlpha = 0.6f;
        private const float SlotAlpha = 0.85f;
        /// <summary>
        /// Gauge slot alphas are scaled by this while the fish is coiling and by 1 while it runs.
        /// </summary>
        private const float CoilingPullShare = 0.6f;
        private const float BeadLines = 2.6f;
        private const float SlackBeadAlpha = 0.45f;

        private const int Dashes = 12;
        private const float DashTurnsPerSecond = 0.2f;
        private const int Ticks = 6;
        private const float TickTurnsPerSecond = -0.3f;
        private const float TickRadiusShare = 0.62f;
        private const float PulseSeconds = 1.2f;
        private const float PulseSpread = 1.1f;

        private const float PathWidth = 0.2f;
        private const float PathWidthPerMetre = 0.011f;
        private const float PathPeriod = 1.25f;
        private const float PathDotsPerSecond = 2.5f;
        private const float PathFade = 0.6f;

        private const int RingQuads = 64;
        private const int StripQuads = 4;

        /// <summary>
        /// Pips are scaled to about PipPixels on screen, but never below PipWorld world units.
        /// </summary>
        private const float PipWorld = 0.17f;
        private const float PipPixels = 12f;
        private const float PipSpacing = 1.45f;
        private const float PipGlowSize = 2.4f;
        private const float HoopSize = 1.7f;
        private const float PipFlareSize = 4f;
        private const float WordEms = 1.15f;
        private const float WordGap = 0.45f;
        private const float StandLift = 0.08f;
        private const float WordHoldSeconds = 0.3f;
        /// <summary>
        /// Loaded through Resources.Load; BuildStanding falls back to the TMP default font if it is
        /// absent.
        /// </summary>
        private const string WordFont = "Fonts/friz-quadrata-regular SDF";

        /// <summary>
        /// Every mark made by Pond, kept so OnDestroy can destroy each one.
        /// </summary>
        private readonly List<PondMark> _pond = new();
        /// <summary>
        /// Sprite pairs grown by EnsurePips and never shrunk; DrawStanding hides the ones past the
        /// current run count.
        /// </summary>
        private readonly List<Pip> _pips = new();

        private SimRunner _runner;
        private FishView _fishView;
        private Camera _camera;
        private Transform _root;
        private Texture2D _rimTexture;
        private Texture2D _glowTexture;
        private Texture2D _flareTexture;
        private Texture2D _dashTexture;
        private Texture2D _dotTexture;
        private Texture2D _pipTexture;
        private Texture2D _spotTexture;
        private Texture2D _hoopTexture;
        private Texture2D _barTexture;
        private PondMark _path;
        private PondMark _targetGlow;
        private PondMark _targetPulse;
        private PondMark _targetTicks;
        private PondMark _targetDashes;
        private PondMark _fishGlow;
        private PondMark _fishRim;
        private PondMark _fishGold;
        private PondMark _goldHead;
        private PondMark _gaugeTrack;
        private PondMark _gaugeSlots;
        private PondMark _lineBead;
        private PondMark _burst;
        /// <summary>
        /// One alpha per gauge slot edge, so it holds Quads + 1 values.
        /// </summary>
        private float[] _slotAlpha;
        private GroundSector _grabGlow;
        private GroundSector _grab;
        private Transform _standing;
        private Material _glowMaterial;
        private Material _pipMaterial;
        private Material _hoopMaterial;
        private Material _wordMaterial;
        private Sprite _pipSprite;
        private Sprite _spotSprite;
        private Sprite _hoopSprite;
        private SpriteRenderer _hoop;
        private TextMeshPro _wordText;

        private static readonly Color TrackShade = new(0.05f, 0.06f, 0.08f, 1f);
        private static readonly Color PullFrom = new(0.36f, 0.86f, 0.44f, 1f);
        private static readonly Color Track = new(0.86f, 0.91f, 0.96f, 1f);
        private static readonly Color Gold = new(1f, 0.8f, 0.2f, 1f);
        private static readonly Color Flare = new(1f, 0.95f, 0.7f, 1f);
        private static readonly Color Red = new(0.92f, 0.3f, 0.26f, 1f);
        private static readonly Color Heading = new(1f, 0.52f, 0.2f, 1f);
        private static readonly Color Unlit = new(0.3f, 0.33f, 0.38f, 1f);
        private static readonly Color Line = new(0.93f, 0.9f, 0.84f, 1f);
        private static readonly Color GrabColour = new(1f, 0.97f, 0.9f, 1f);

        /// <summary>
        /// The phase and nibble state from the last frame, so MarkTheFloat reacts only when they
        /// change.
        /// </summary>
        private FishingPhase _seenPhase;
        private bool _wasNibbling;
        /// <summary>
        /// The won-run count from the last frame; -1 means no earlier sample, so the first sample
        /// after Forget starts no burst.
        /// </summary>
        private int _lastWon = -1;
        /// <summary>
        /// The shown word, its mode and when it was set. Say uses them to hold a word briefly
        /// within one mode.
        /// </summary>
        private FishMode _wordMode;
        private string _word;
        private float _wordSince;
        /// <summary>
        /// While this is negative infinity the burst age is infinite, so no burst draws until a run
        /// is won.
        /// </summary>
        private float _burstAt = float.NegativeInfinity;
        private int _flaredPip = -1;
        /// <summary>
        /// Eases between 0 and 1 toward the "held" state and blends the rings, bead and hoop toward
        /// gold.
        /// </summary>
        private float _held;

        private void Awake()
        {
            // The runner supplies the client, session, line, hooked-fish samples and collision
            // world read every frame.
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("FishingView").transform;
            // The root is left unparented, so the marks sit in world space and don't follow this
            // object's transform.
            _root.SetParent(null, false);

            // The textures come from shade functions of u and v in 0..1. The rim is opaque in the
            // middle third of v with a halo out to its edges, and the glow's alpha rises as v^2.2
            // (0.22 at v = 0.5).
            _rimTexture = Paint("FishRim", 4, RingQuads, static (_, v) =>
                White(Neon(Mathf.Abs(v - 0.5f), 1f / 6f)));
            _glowTexture = Paint("FishGlow", 4, RingQuads, static (_, v) =>
                White(Mathf.Pow(v, 2.2f)));
            // The flare is solid below v = 0.14, fades out by 0.3, and keeps a faint (1 − v)²
            // tail.
            _flareTexture = Paint("FishFlare", 4, RingQuads, static (u, v) =>
                White(Mathf.Max(1f - Step(0.14f, 0.3f, v), 0.55f * (1f - v) * (1f - v))));
            _dashTexture = Paint("FishDash", RingQuads, RingQuads, static (u, v) =>
            {
                // The distance along u ignores a flat middle of ±0.12, which stretches each dash
                // into a capsule.
                float du = Mathf.Max(0f, Mathf.Abs(u - 0.5f) - 0.12f) * 1.2f;
                float dv = Mathf.Abs(v - 0.5f);
                return White(Neon(Mathf.Sqrt(du * du + dv * dv), 1f / 6f));
            });
            _dotTexture = Paint("FishDot", RingQuads, RingQuads, static (u, v) =>
            {
                // u is scaled by PathPeriod to undo the stretch of a tile that is 1.25 path widths
                // long, so each dot stays round.
                float du = (u - 0.5f) * PathPeriod;
                float dv = v - 0.5f;
                return White(Neon(Mathf.Sqrt(du * du + dv * dv), 0.19f));
            });
            _pipTexture = Paint("FishPip", RingQuads, RingQuads, PipShade, false);
            _spotTexture = Paint("FishSpot", RingQuads, RingQuads, static (u, v) =>
            {
                float r = Mathf.Clamp01(Radius(u, v));
                return White((1f - r) * (1f - r));
            }, false);
            // The hoop is a thin ring near radius 0.8 of the sprite, solid within 0.06 and gone by
            // 0.12. The bar is solid for |v − 0.5| < 0.36.
            _hoopTexture = Paint("FishHoop", RingQuads, RingQuads, static (u, v) =>
                White(1f - Step(0.06f, 0.12f, Mathf.Abs(Radius(u, v) - 0.8f))), false);
            _barTexture = Paint("FishGaugeBar", StripQuads, RingQuads, static (_, v) =>
                White(1f - Step(0.36f, 0.5f, Mathf.Abs(v - 0.5f))));

            // The third argument is added to PondMark.Marks as the draw order, so a higher layer
            // draws over a lower one.
            _path = Pond("FishHeadingDots", _dotTexture, 0, StripQuads);
            _targetGlow = Pond("FishTargetGlow", _glowTexture, 1, RingQuads);
            _targetPulse = Pond("FishTargetPulse", _rimTexture, 2, RingQuads);
            _targetTicks = Pond("FishTargetTicks", _dashTexture, 3, RingQuads);
            _targetDashes = Pond("FishTargetDashes", _dashTexture, 4, RingQuads);
            _fishGlow = Pond("FishGlow", _glowTexture, 5, RingQuads);
            _fishRim = Pond("FishRim", _rimTexture, 6, RingQuads);
            _fishGold = Pond("FishTired", _rimTexture, 7, RingQuads);
            _goldHead = Pond("FishTiredHead", _flareTexture, 8, 32);
            _gaugeTrack = Pond("FishGaugeTrack", _barTexture, 9, GaugeQuads);
            _gaugeSlots = Pond("FishGaugeSlots", _barTexture, 10, GaugeQuads);
            _lineBead = Pond("FishLineBead", _flareTexture, 12, 32);
            _burst = Pond("FishRunWon", _rimTexture, 13, RingQuads);
            // Sized from the slot mark's quad count, one value per edge, to match the loop in
            // DrawPull.
            _slotAlpha = new float[_gaugeSlots.Quads + 1];

            _grabGlow = new GroundSector("FishGrabGlow", GrabColour, _root, 0f, 0f);
            _grab = new GroundSector("FishGrabRing", GrabColour, _root, 0.01f, 1f);

            // BuildStanding needs _pipTexture, _spotTexture and _hoopTexture, so it must follow
            // the painting above. Every mark then starts hidden.
            BuildStanding();
            HideWater();
            HideStanding();
            HideGrab();
        }

        private void OnDisable()
        {
            // Skips the hiding when Awake never built the marks, since the Hide methods use them
            // without checks.
            if (_fishGlow == null)
                return;
            HideWater();
            HideStanding();
            HideGrab();
        }

        private void OnDestroy()
        {
            // Destroying the root also takes its children, the standing sprites and word. The
            // materials, sprites and textures were made in code, so each one is destroyed here.
            if (_root != null)
                Destroy(_root.gameObject);
            foreach (var mark in _pond)
                mark.Destroy();
            Destroy(_glowMaterial);
            Destroy(_pipMaterial);
            Destroy(_hoopMaterial);
            Destroy(_wordMaterial);
            Destroy(_pipSprite);
            Destroy(_spotSprite);
            Destroy(_hoopSprite);
            Destroy(_rimTexture);
            Destroy(_glowTexture);
            Destroy(_flareTexture);
            Destroy(_dashTexture);
            Destroy(_dotTexture);
            Destroy(_pipTexture);
            Destroy(_spotTexture);
            Destroy(_hoopTexture);
            Destroy(_barTexture);
        }

        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            FishingSession session = _runner != null ? _runner.Fishing : null;
            // Without a ready client and an active fishing session everything hides. Resetting the
            // phase and nibble state lets the next session's first nibble and bite fire their
            // effects.
            if (client == null || !client.IsReady || session == null || !session.IsFishing)
            {
                _seenPhase = FishingPhase.None;
                _wasNibbling = false;
                Forget();
                return;
            }

            if (_fishView == null)
                _fishView = GetComponent<FishView>();

            FishingLine line = _runner.LocalLine;
            // No float gives a zero bobber position, and the surface height below then falls back
            // to the body.
            bool hasFloat = line != null && line.TryGetBobber(out _);
            Vector3 bobber = hasFloat && line.TryGetBobber(out Vector3 at) ? at : Vector3.zero;

            MarkTheFloat(session, hasFloat, bobber);

            Camera camera = ResolveCamera();
            FishSample fish = default;
            // Samples the hooked fish at the client's render tick. A missing camera or sample
            // clears all marks through Forget.
            if (camera != null && _runner.HookedFish.TryGet(client.CharacterId, client.RemoteRenderTick, out fish))
            {
                // Marks sit just under the float's height. Without a float they use the angler's
                // body height, or 0.
                float surface = hasFloat
                    ? bobber.y - 0.06f
                    : _runner.LocalBody != null ? _runner.LocalBody.position.y : 0f;
                DrawMarks(fish, surface, camera);
                DrawGrab(fish, surface, camera);
            }
            else
            {
                Forget();
            }
        }

        /// <summary>
        /// Clears the per-fish state as well as the marks. The next fish then starts with no burst,
        /// no held blend and no flared pip.
        /// </summary>
        private void Forget()
        {
            _lastWon = -1;
            _held = 0f;
            _burstAt = float.NegativeInfinity;
            _flaredPip = -1;
            HideWater();
            HideStanding();
            HideGrab();
        }

        /// <summary>
        /// Reacts only on changes: a ripple when nibbling starts, and a splash and ripple when the
        /// phase becomes Bite. The seen state updates even with no float, so a change missed then
        /// is not replayed later.
        /// </summary>
        private void MarkTheFloat(FishingSession session, bool hasFloat, Vector3 bobber)
        {
            bool nibbling = session.Nibbling;
            if (hasFloat && _fishView != null)
            {
                if (nibbling && !_wasNibbling)
                    _fishView.Ripple(bobber, 0.55f, 0.6f);
                if (session.Phase == FishingPhase.Bite && _seenPhase != FishingPhase.Bite)
                {
                    _fishView.Splash(bobber, 10, 1.1f);
                    _fishView.Ripple(bobber, BurstSpread, 0.9f);
                }
            }
            _wasNibbling = nibbling;
            _seenPhase = session.Phase;
        }

        private void DrawMarks(in FishSample fish, float surface, Camera camera)
        {
            // Out-of-water modes hide the water and standing marks only; DrawGrab handles the
            // ground ring on its own.
            if (!FishLog.InWater(fish.Mode))
            {
                HideWater();
                HideStanding();
                return;
            }

            // Runs won is total minus left, clamped to 0..total. If it grows since the last frame,
            // a burst starts and the newest won pip flares; a jump of two flares only the last
            // one.
            int won = Mathf.Clamp(fish.RunsTotal - fish.RunsLeft, 0, fish.RunsTotal);
            if (_lastWon >= 0 && won > _lastWon)
            {
                _burstAt = Time.time;
                _flaredPip = won - 1;
            }
            _lastWon = won;

            bool held = fish.Mode == FishMode.Run && fish.Turning > HeldAt;
            // At HeldEase = 4 per second, _held takes 0.25 s to go fully from 0 to 1.
            _held = Mathf.MoveTowards(_held, held ? 1f : 0f, HeldEase * Time.deltaTime);

            Vector3 far = FarDirection(camera);
            // Yaw is measured from +Z toward +X, matching the sin/cos pair used for ring points
            // below, so arcs start on the side away from the camera.
            float farYaw = Mathf.Atan2(far.x, far.z);
            Vector3 at = new Vector3(fish.X, surface, fish.Z);

            DrawFishRing(at, farYaw, fish, camera);
            // The target marker and pull gauge show only while the fish coils or runs.
            if (fish.Mode == FishMode.Coil || fish.Mode == FishMode.Run)
            {
                DrawHeading(at, new Vector3(fish.TargetX, surface, fish.TargetZ), camera);
                DrawPull(at, fish, camera);
            }
            else
            {
                HideHeading();
                HidePull();
            }
            DrawStanding(at, far, fish, won, camera);
        }

        private void DrawFishRing(Vector3 at, float farYaw, in FishSample fish, Camera camera)
        {
            float rim = RimFor(camera, at);
            bool hiding = fish.Mode == FishMode.Snag;
            bool caught = fish.Mode == FishMode.Spent;
            Color track = hiding ? Red : Track;
            // The glow breathes between 0.85 and 1.15 of its base alpha, faster while hiding. Its
            // alpha is 0.3 × breathe × (1 + 0.5 × held), up to about 0.52.
            float breathe = 1f + BreathDepth * Mathf.Sin(Time.time * (hiding ? HidingBreathRate : BreathRate));
            Color glow = caught ? Gold : Color.Lerp(track, Gold, _held);
            _fishGlow.SetColour(WithAlpha(glow, GlowAlpha * breathe * (1f + 0.5f * _held)));
            _fishGlow.LayRing(at, 0f, FishRingRadius, 0f, TurnCircle);
            _fishRim.SetColour(track);
            LayBand(_fishRim, at, FishRingRadius, rim, farYaw, TurnCircle);

            // A spent fish shows a full gold ring. Otherwise progress fills the arc from the far
            // side; for example, 0.25 sweeps a quarter turn.
            float ran = caught ? 1f : Mathf.Clamp01(fish.Progress);
            if (ran > 0.002f && !hiding)
            {
                float sweep = ran * TurnCircle;
                _fishGold.SetColour(Gold);
                LayBand(_fishGold, at, FishRingRadius, rim, farYaw, sweep);
                // The flaring head marks the arc's leading end and is dropped once the arc is
                // nearly closed. Its alpha wavers between 0.6 and 1.
                if (ran < 0.999f)
                {
                    float angle = farYaw + sweep;
                    Vector3 head = at + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * FishRingRadius;
                    _goldHead.SetColour(WithAlpha(Flare, FishRingRadius + 0.2f * Mathf.Sin(Time.time * 9f)));
                    _goldHead.LayRing(head, 0f, rim * PipGlowSize, 0f, TurnCircle);
                }
                else
                {
                    _goldHead.SetActive(false);
                }
            }
            else
            {
                _fishGold.SetActive(false);
                _goldHead.SetActive(false);
            }

            // Age runs from 0 to 1 over BurstSeconds. Ease-out grows the radius from 0.8 to 0.8 ×
            // 2.4 = 1.92; at age 0.5, ease is 0.75 and the radius 1.64. The line thins and fades
            // as it grows.
            float age = (Time.time - _burstAt) / BurstSeconds;
            if (age >= 0f && age < 1f)
            {
                float ease = 1f - (1f - age) * (1f - age);
                float radius = FishRingRadius * (1f + BurstSpread * ease);
                _burst.SetColour(WithAlpha(Gold, 0.95f * Mathf.Pow(1f - age, 1.5f)));
                LayBand(_burst, at, radius, rim * (GaugeWidthLines - 0.6f * age), farYaw, TurnCircle);
            }
            else
            {
                _burst.SetActive(false);
            }
        }

        /// <summary>
        /// The target uses four marks: a glow disc, dashes turning 0.2 turns per second, inner
        /// ticks turning the other way, and a rim that expands to 2.1× its radius and fades every
        /// 1.2 s. The turn arguments are in tile units, so they scale by the counts.
        /// </summary>
        private void DrawHeading(Vector3 at, Vector3 cover, Camera camera)
        {
            float rim = RimFor(camera, cover) * 0.8f;
            float t = Time.time;
            _targetGlow.SetColour(WithAlpha(Heading, 0.24f));
            _targetGlow.LayRing(cover, 0f, TargetRingRadius, 0f, TurnCircle);
            _targetDashes.SetColour(Heading);
            LayBand(_targetDashes, cover, TargetRingRadius, rim, 0f, TurnCircle, Dashes,
                Mathf.Repeat(t * DashTurnsPerSecond, 1f) * Dashes);
            _targetTicks.SetColour(WithAlpha(Heading, 0.6f));
            LayBand(_targetTicks, cover, TargetRingRadius * TickRadiusShare, rim * 0.6f, 0f, TurnCircle, Ticks,
                Mathf.Repeat(t * TickTurnsPerSecond, 1f) * Ticks);
            float pulse = (t % PulseSeconds) / PulseSeconds;
            _targetPulse.SetColour(WithAlpha(Heading, 0.6f * (1f - pulse) * (1f - pulse)));
            LayBand(_targetPulse, cover, TargetRingRadius * (1f + PulseSpread * pulse), rim * 0.7f,
                0f, TurnCircle);

            Vector3 across = cover - at;
            across.y = 0f;
            float distance = across.magnitude;
            // The path runs between the outer edges of the two ring bands. With rims of 0.1 and
            // 0.08 these sit at 0.95 and 0.67 from each centre, so the path hides unless the
            // centres are more than 1.92 apart.
            float fromRim = FishRingRadius + RimFor(camera, at) * Band * 0.5f;
            float toRim = TargetRingRadius + rim * Band * 0.5f;
            if (distance <= fromRim + toRim + 0.3f)
            {
                _path.SetActive(false);
                return;
            }
            Vector3 bearing = across / distance;
            // Path width grows with camera distance and is floored at 0.2. The tile length and
            // scroll offset move the dots 2.5 tiles per second toward the target.
            float width = Mathf.Max(0.2f, Vector3.Distance(camera.transform.position, at) * PathWidthPerMetre);
            float tile = width * PathPeriod;
            _path.SetColour(WithAlpha(Heading, 0.95f));
            _path.LayStrip(at + bearing * fromRim, cover - bearing * toRim,
                width, tile, Mathf.Repeat(t * PathDotsPerSecond, 1f) * tile, PathFade);
        }

        /// <summary>
        /// The gauge circles the fish ring. Each slot's alpha is how much line-across hold the
        /// angler has from that bearing, relative to the fish's heading; the bead marks the side
        /// toward the angler.
        /// </summary>
        private void DrawPull(Vector3 at, in FishSample fish, Camera camera)
        {
            Transform angler = _runner.LocalBody;
            if (angler == null)
            {
                HidePull();
                return;
            }
            float rim = RimFor(camera, at);
            float awayX = angler.position.x - at.x;
            float awayZ = angler.position.z - at.z;
            float distance = Mathf.Sqrt(awayX * awayX + awayZ * awayZ);
            float heading = fish.Heading;
            float share = fish.Mode == FishMode.Coil ? CoilingPullShare : 1f;
            // The slots start at the fish's heading, and the bearings fed to HoldFrom match that
            // start, so index i sits at heading + 2π·i/slots.
            int slots = _gaugeSlots.Quads;
            for (int i = 0; i <= slots; i++)
                _slotAlpha[i] = HoldFrom(heading + TurnCircle * i / slots, heading, distance) * share;
            GaugeBand(rim, out float innerRadius, out float outerRadius);
            _gaugeTrack.SetColour(WithAlpha(TrackShade, TrackAlpha));
            _gaugeTrack.LayRing(at, innerRadius, outerRadius, 0f, TurnCircle);
            _gaugeSlots.SetColour(WithAlpha(PullFrom, SlotAlpha));
            _gaugeSlots.LayRing(at, innerRadius, outerRadius, heading, TurnCircle, 1f, 0f, _slotAlpha);

            // With the angler right above the fish there is no direction for the bead, and this
            // avoids dividing by a near-zero distance.
            if (distance <= 0.01f)
            {
                _lineBead.SetActive(false);
                return;
            }
            Color tint = Color.Lerp(Track, Gold, _held);
            Vector3 toward = new Vector3(awayX / distance, 0f, awayZ / distance);
            bool taut = fish.Tension > 0.01f;
            _lineBead.SetColour(WithAlpha(tint, taut ? 1f : SlackBeadAlpha));
            // The bead sits mid-gauge toward the angler. Its radius is the larger of 2.6 rims and
            // 1.2 gauge thicknesses; at rim 0.1 and thickness 0.13 that gives max(0.26, 0.156) =
            // 0.26.
            _lineBead.LayRing(at + toward * ((innerRadius + outerRadius) * 0.5f), 0f,
                Mathf.Max(rim * BeadLines, (outerRadius - innerRadius) * PulseSeconds), 0f, TurnCircle);
        }

        /// <summary>
        /// Bearings within 45° of the heading give 0. Otherwise the across value above HeldAt is
        /// rescaled and curved; for example, across 0.5 gives (0.45 / 0.95)^0.7 ≈ 0.59.
        /// </summary>
        private static float HoldFrom(float bearing, float heading, float distance)
        {
            float across = Mathf.Abs(FishFight.AngleBetween(bearing, heading)) > Mathf.PI / 4f
                ? FishingRules.LineAcross(bearing, heading, distance) : 0f;
            if (across <= HeldAt)
                return 0f;
            float span = 1f - HeldAt;
            return Mathf.Pow((across - HeldAt) / span, 0.7f);
        }

        /// <summary>
        /// At rim 0.1 the band runs from 0.91 to 1.04. At rim 0.3 it runs from 1.13 to 1.52, once
        /// the rim-based width passes the 0.13 floor.
        /// </summary>
        private static void GaugeBand(float rim, out float inner, out float outer)
        {
            inner = FishRingRadius + rim * GaugeGapLines;
            outer = inner + Mathf.Max(GaugeWidth, rim * GaugeWidthLines);
        }

        private static void LayBand(PondMark mark, Vector3 centre, float radius, float line, float fromYaw,
                                    float sweep, float tiles = 1f, float turn = 0f)
        {
            float half = line * Band * 0.5f;
            mark.LayRing(centre, Mathf.Max(0f, radius - half), radius + half, fromYaw, sweep, tiles, turn);
        }

        private void DrawStanding(Vector3 at, Vector3 far, in FishSample fish, int won, Camera camera)
        {
            float rim = RimFor(camera, at);
            GaugeBand(rim, out _, out float outer);
            // The pips stand just past whichever reaches further, the ring band or the gauge. At
            // rim 0.1 that is max(0.15, 0.24) = 0.24, placing the base 1.04 beyond centre and 0.08
            // up.
            float gap = Mathf.Max(rim * Band * 0.5f, outer - FishRingRadius);
            Vector3 base_ = at + far * (FishRingRadius + gap) + Vector3.up * StandLift;
            Transform eye = camera.transform;
            float depth = Vector3.Dot(base_ - eye.position, eye.forward);
            // Depth is measured along the camera's view axis; at or behind the near plane the
            // billboard is hidden.
            if (depth <= camera.nearClipPlane)
            {
                HideStanding();
                return;
            }
            // Keeps pips about 12 pixels tall. With a 60° view, 1080 pixels and depth 20, that is
            // 20 × 0.00107 × 12 ≈ 0.26.
            float scale = Mathf.Max(PipWorld, depth * WorldUnitsPerPixel(camera) * PipPixels);
            // Faces the same way as the camera, so the row stays flat to the screen.
            _standing.SetPositionAndRotation(base_, Quaternion.LookRotation(eye.forward, eye.up));
            _standing.localScale = Vector3.one * scale;
            _standing.gameObject.SetActive(true);

            int total = Mathf.Max(0, fish.RunsTotal);
            bool hiding = fish.Mode == FishMode.Snag;
            bool caught = fish.Mode == FishMode.Spent;
            float now = Time.time;
            // Centres the row on the base. For example, 3 pips sit at −1.45, 0 and 1.45.
            float start = -(total - 1) * PipSpacing / 2f;
            float burst = Mathf.Clamp01((now - _burstAt) / BurstSeconds);
            EnsurePips(total);
            bool ringUp = false;
            for (int i = 0; i < _pips.Count; i++)
            {
                Pip pip = _pips[i];
                if (i >= total)
                {
                    pip.Disc.gameObject.SetActive(false);
                    pip.Glow.gameObject.SetActive(false);
                    continue;
                }
                Vector3 place = new(start + i * PipSpacing, 0.5f, 0f);
                // The live pip is the next run to win; a spent fish has no live pip and so no
                // hoop.
                bool live = i == won && !caught;
                pip.Disc.transform.localPosition = place;
                pip.Glow.transform.localPosition = place;
                pip.Disc.gameObject.SetActive(true);
                if (i < won)
                {
                    pip.Disc.color = Gold;
                    // Only the newest won pip flares, shrinking its glow from 4 to 2.4 and fading
                    // it from 1 to 0.5 over BurstSeconds.
                    bool flaring = i == _flaredPip && burst < 1f;
                    float size = flaring ? Mathf.Lerp(PipFlareSize, PipGlowSize, burst) : PipGlowSize;
                    float alpha = flaring ? Mathf.Lerp(1f, 0.5f, burst) : 0.5f;
                    pip.Glow.color = WithAlpha(Gold, alpha);
                    pip.Glow.transform.localScale = Vector3.one * size;
                    pip.Glow.gameObject.SetActive(true);
                }
                else if (live && hiding)
                {
                    pip.Disc.color = Red;
                    pip.Glow.color = WithAlpha(Red, 0.35f + 0.3f * Mathf.Abs(Mathf.Sin(now * 4f)));
                    pip.Glow.transform.localScale = Vector3.one * PipGlowSize;
                    pip.Glow.gameObject.SetActive(true);
                }
                else
                {
                    pip.Disc.color = Unlit;
                    pip.Glow.gameObject.SetActive(false);
                }
                if (live && !hiding)
                {
                    float beat = Mathf.Abs(Mathf.Sin(now * 4f));
                    // The hoop beats between 0.55 and 1 alpha and grows slightly on each beat.
                    _hoop.color = WithAlpha(Color.Lerp(Track, Gold, _held), TargetRingRadius + 0.45f * beat);
                    _hoop.transform.localPosition = place;
                    _hoop.transform.localScale = Vector3.one * (HoopSize + BreathDepth * beat);
                    ringUp = true;
                }
            }
            _hoop.gameObject.SetActive(ringUp);

            // The word sits one spacing above the pips, or just above the base when there are
            // none, raised half its height.
            float word = (total > 0 ? PipSpacing : 0f) + WordEms * 0.5f;
            _wordText.transform.localPosition = new Vector3(0f, word, 0f);
            Say(fish);
        }

        /// <summary>
        /// Maps the mode, and in Run the turning and tension, to a word and colour. Within one mode
        /// a new word waits until the last has shown for WordHoldSeconds, which damps flicker
        /// between Held, Taking line and Running. A mode change shows at once.
        /// </summary>
        private void Say(in FishSample fish)
        {
            string word;
            Color colour;
            switch (fish.Mode)
            {
                case FishMode.Coil:
                    word = "Coiling";
                    colour = Track;
                    break;
                case FishMode.Run:
                    if (fish.Turning > HeldAt) { word = "Held"; colour = Gold; }
                    else if (fish.Tension >= 0.9f) { word = "Taking line"; colour = Line; }
                    else { word = "Running"; colour = Track; }
                    break;
                case FishMode.Thrash:
                    word = "Turned";
                    colour = Gold;
                    break;
                case FishMode.Snag:
                    word = "Hiding";
                    colour = Red;
                    break;
                case FishMode.Spent:
                    word = "Spent";
                    colour = Gold;
                    break;
                default:
                    word = null;
                    colour = Track;
                    break;
            }
            // A held-back word doesn't restart the timer, so it appears on the first frame after
            // the 0.3 s pass if it still applies.
            bool changed = word != _word;
            if (changed && fish.Mode == _wordMode && Time.time - _wordSince < WordHoldSeconds)
                return;
            if (changed || fish.Mode != _wordMode)
            {
                _wordMode = fish.Mode;
                _word = word;
                _wordSince = Time.time;
                SetWord(word, colour);
            }
        }

        private void SetWord(string word, Color colour)
        {
            // A null word, from modes without a label, hides the text.
            if (string.IsNullOrEmpty(word))
            {
                _wordText.gameObject.SetActive(false);
                return;
            }
            _wordText.text = word.ToUpperInvariant();
            _wordText.color = colour;
            _wordText.gameObject.SetActive(true);
        }

        private void DrawGrab(in FishSample fish, float surface, Camera camera)
        {
            // The ground ring shows only in Flop mode. Its height comes from the collision world
            // when there is one, sampled from 1 above the surface.
            if (fish.Mode != FishMode.Flop)
            {
                HideGrab();
                return;
            }
            CollisionWorld world = _runner.Collision;
            float y = (world != null ? world.SupportHeightAt(fish.X, fish.Z, surface + 1f) : surface);
            Vector3 at = new(fish.X, y, fish.Z);
            float rim = RimFor(camera, at);
            // Breathes at 8 rad/s, moving the glow alpha between 0.2 and 0.35 and the ring alpha
            // between 0.55 and 0.95.
            float breathe = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
            _grabGlow.SetColour(WithAlpha(GrabColour, 0.2f + BreathDepth * breathe));
            _grab.SetColour(WithAlpha(GrabColour, TargetRingRadius + 0.4f * breathe));
            _grabGlow.Rebuild(at, 0f, GaugeWidthLines, Mathf.PI, y, world, 0f);
            _grab.Rebuild(at, 0f, GaugeWidthLines, Mathf.PI, y, world, GaugeWidthLines - rim);
            _grabGlow.SetActive(true);
            _grab.SetActive(true);
        }

        private static float RimFor(Camera camera, Vector3 at)
        {
            // The floor holds for cameras closer than about 16.7 m; at 50 m the line is 0.3 thick.
            return Mathf.Max(RimWidth, Vector3.Distance(camera.transform.position, at) * RimPerMetre);
        }

        private static float WorldUnitsPerPixel(Camera camera)
        {
            // Gives the world height that one pixel covers at unit depth, from the vertical view
            // angle. pixelHeight is floored at 1.
            float half = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            return 2f * Mathf.Tan(half) / Mathf.Max(camera.pixelHeight, 1);
        }

        private static Color WithAlpha(Color colour, float alpha)
        {
            colour.a = Mathf.Clamp01(alpha);
            return colour;
        }

        private static Vector3 FarDirection(Camera camera)
        {
            Vector3 away = camera.transform.forward;
            away.y = 0f;
            // Looking straight down leaves no horizontal part, so this falls back to +Z.
            return away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
        }

        private void HideHeading()
        {
            _path.SetActive(false);
            _targetGlow.SetActive(false);
            _targetPulse.SetActive(false);
            _targetTicks.SetActive(false);
            _targetDashes.SetActive(false);
        }

        private void HideWater()
        {
            _fishGlow.SetActive(false);
            _fishRim.SetActive(false);
            _fishGold.SetActive(false);
            _goldHead.SetActive(false);
            _burst.SetActive(false);
            HideHeading();
            HidePull();
        }

        private void HidePull()
        {
            _gaugeTrack.SetActive(false);
            _gaugeSlots.SetActive(false);
            _lineBead.SetActive(false);
        }

        private void HideStanding()
        {
            // Clearing the word state makes Say re-send the word the next time the billboard
            // shows.
            _word = null;
            _wordMode = FishMode.None;
            if (_standing != null)
                _standing.gameObject.SetActive(false);
        }

        private void HideGrab()
        {
            _grabGlow.SetActive(false);
            _grab.SetActive(false);
        }

        private Camera ResolveCamera()
        {
            // Caches Camera.main; Unity's null check finds it again if the cached camera was
            // destroyed.
            if (_camera == null)
                _camera = Camera.main;
            return _camera;
        }

        private PondMark Pond(string name, Texture2D texture, int layer, int quads)
        {
            PondMark mark = new(name, _root, texture, PondMark.Marks + layer, quads);
            _pond.Add(mark);
            return mark;
        }

        private void BuildStanding()
        {
            _standing = new GameObject("FishStanding").transform;
            _standing.SetParent(_root, false);
            _glowMaterial = StandingMaterial("FishPipGlow", 0);
            _pipMaterial = StandingMaterial("FishPip", 1);
            _hoopMaterial = StandingMaterial("FishPipHoop", 2);
            _pipSprite = SpriteOf(_pipTexture);
            _spotSprite = SpriteOf(_spotTexture);
            _hoopSprite = SpriteOf(_hoopTexture);
            _hoop = NewSprite("Hoop", _hoopSprite, _hoopMaterial);

            GameObject word = new("Word", typeof(TextMeshPro));
            word.transform.SetParent(_standing, false);
            _wordText = word.GetComponent<TextMeshPro>();
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>(WordFont);
            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
                Debug.LogWarning($"FishingView: no font at Resources/{WordFont}; falling back to the TMP default.");
            }
            _wordText.font = font;
            // A copy of the font material, so the underlay settings and render queue don't change
            // the shared font asset.
            _wordMaterial = new Material(font.material) { name = "FishWord" };
            // The underlay shadow is set only when the font's shader supports it.
            if (_wordMaterial.HasProperty(ShaderUtilities.ID_UnderlaySoftness))
            {
                _wordMaterial.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                _wordMaterial.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, SlotAlpha));
                _wordMaterial.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.3f);
                _wordMaterial.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.5f);
                _wordMaterial.SetFloat(ShaderUtilities.ID_UnderlayDilate, FishRingRadius);
                _wordMaterial.SetFloat(ShaderUtilities.ID_UnderlaySoftness, FishRingRadius);
                ShaderUtilities.UpdateShaderRatios(_wordMaterial);
            }
            // Places the word in the render queue, with the value fixed here.
            _wordMaterial.renderQueue = 3083;
            _wordText.fontSharedMaterial = _wordMaterial;
            _wordText.fontSize = 11.5f;
            _wordText.characterSpacing = 8f;
            _wordText.alignment = TextAlignmentOptions.Center;
            _wordText.textWrappingMode = TextWrappingModes.NoWrap;
            _wordText.overflowMode = TextOverflowModes.Overflow;
            _wordText.richText = false;
            _wordText.raycastTarget = false;
            MeshRenderer renderer = word.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            word.SetActive(false);
            _standing.gameObject.SetActive(false);
        }

        private void EnsurePips(int count)
        {
            while (_pips.Count < count)
            {
                Pip pip = new()
                {
                    Glow = NewSprite("PipGlow", _spotSprite, _glowMaterial),
                    Disc = NewSprite("Pip", _pipSprite, _pipMaterial),
                };
                _pips.Add(pip);
            }
        }

        private SpriteRenderer NewSprite(string name, Sprite sprite, Material material)
        {
            GameObject go = new(name);
            go.transform.SetParent(_standing, false);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return renderer;
        }

        private static Material StandingMaterial(string name, int layer)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // The layers 0, 1 and 2 above PondMark.Standing draw the glow, then the disc, then the
            // hoop.
            return new Material(shader) { name = name, renderQueue = PondMark.Standing + layer };
        }

        private static Sprite SpriteOf(Texture2D texture)
        {
            // Pixels per unit equals the texture width, so each sprite is one unit across before
            // the billboard's scale.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), texture.width);
        }

        private static Color PipShade(float u, float v)
        {
            // A light disc with a dark outer band from radius 0.7 to 0.8 and a glare spot offset
            // toward u = 0.36, v = 0.66. Alpha fades from radius 0.92 to the edge.
            float r = Radius(u, v);
            float tired = Step(0.7f, 0.8f, r);
            float dx = u - 0.5f + 0.14f;
            float dz = v - 0.5f - 0.16f;
            float glare = 1f - Step(0f, 0.3f, Mathf.Sqrt(dx * dx + dz * dz));
            float shade = Mathf.Lerp(0.8f + 0.2f * glare, 0.08f, tired);
            return new Color(shade, shade, shade, 1f - Step(0.92f, 1f, r));
        }

        private static float Neon(float distance, float core)
        {
            // Fully opaque up to about core − 0.03, soft to core + 0.03, then a 0.42-strength halo
            // that fades out by distance 0.5.
            float line = 1f - Step(core - 0.03f, core + 0.03f, distance);
            float halo = 1f - Step(core, 0.5f, distance);
            return Mathf.Max(line, 0.42f * halo * halo);
        }

        private static float Radius(float u, float v)
        {
            float dx = u - 0.5f;
            float dz = v - 0.5f;
            // Doubled so the edge midpoints of the texture square sit at radius 1.
            return Mathf.Sqrt(dx * dx + dz * dz) * 2f;
        }

        private static float Step(float from, float to, float x)
        {
            // Smoothstep: 0 at or below from, 1 at or above to, with the cubic 3t² − 2t³ between.
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        private static Color White(float alpha)
        {
            return new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
        }

        private delegate Color Shade(float u, float v);

        /// <summary>
        /// Samples the shade at each pixel centre, row by row from the bottom. U repeats for tiled
        /// marks but V always clamps, and mipmaps are built for the trilinear filtering.
        /// </summary>
        private static Texture2D Paint(string name, int width, int height, Shade shade, bool repeat = true)
        {
            Texture2D texture = new(width, height, TextureFormat.RGBA32, true) { name = name };
            texture.wrapModeU = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = shade((x + 0.5f) / width, v);
            }
            texture.SetPixels32(pixels);
            // Builds the mip chain and keeps the pixel data readable.
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// The glow and disc sprites for one run pip, moved and tinted together by DrawStanding.
        /// </summary>
        private sealed class Pip
        {
            public SpriteRenderer Glow;
            public SpriteRenderer Disc;
        }
    }
}
