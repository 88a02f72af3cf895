using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Draws the fish that has taken the line (term 301). Nothing here decides anything.
    /// Every position comes from the server's fish record, so a fish is drawn the same
    /// on every screen: swimming, running, hiding under cover, leaping and flopping on
    /// the bank.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FishView : MonoBehaviour
    {
        private readonly Dictionary<int, Shown> _shown = new Dictionary<int, Shown>();
        private readonly List<int> _fishers = new List<int>();
        private readonly List<int> _gone = new List<int>();

        private SimRunner _runner;
        private Transform _root;

        // Drawn just under the water line.
        private const float ModelYawOffset = 0f;
        private const float SurfaceOffset = -0.04f;
        // One size for every fish model.
        private const float FishScale = 1.25f;

        // A leap is drawn in the air, between the water and the bank, because that is
        // what the fish does (term 276).
        private const float LeapHeight = 4f;

        // Spin while it is flying (term 277), and the flop after a leap that missed the
        // bank. The sea shows it; no client decides it.
        private const float TwistPerSecond = 220f;
        private const float FlopHeight = 0.35f;
        private const float WakeSpacing = 0.35f;

        // Rings on the water while the fish circles or runs, and how far from the spot
        // they land (term 329).
        private const float CoilStirPerSecond = 12f;
        private const float RunStirPerSecond = 4f;
        private const float StirSpread = 0.9f;

        // How far the weed over a fish leans, by what the fish is doing (term 335), and
        // how quickly it is raised and set back.
        private const float SwayWhileEyeing = 1f;
        private const float SwayWhileHiding   = 1.3f;
        private const float SwayWhileRunning  = 0.45f;
        private const float SwayRisePerSecond = 5f;
        private const float SwayFallPerSecond = 1.5f;

        // Fish audio (term 333). One optional clip per mode, loaded from Resources by
        // the mode's name, with the splash on the water as the fallback for some modes.
        private const string SoundFolder = "Sounds/Fish/";
        private const string SplashFallback = "Sounds/Fishing/Splash";

        private GameObject _audioHost;
        private AudioSource _audio;
        private AudioClip _splash;

        // The fish's weight floats above it in an outlined font (term 324).
        private const string WeightFont = "Fonts/friz-quadrata-regular SDF";
        private const float WeightHeight = 0.32f;
        private const float WeightLift = 0.55f;

        private Material _weightMaterial;

        private ParticleSystem _ripples;
        private ParticleSystem _spray;
        private Material _rippleMaterial;
        private Material _sprayMaterial;
        private Texture2D _ringTexture;

        /// <summary>Cover is only looked for once it is needed.</summary>
        private FishCoverAuthoring[] _covers;
        private Quaternion[]         _coverRest;
        private float[]              _coverSway;
        private float[]              _coverWants;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            _root = new GameObject("FishView").transform;
            // The root is kept unparented so fish are placed in world space and do not move with
            // this object; everything built here hangs under it and is destroyed with it in
            // OnDestroy.
            _root.SetParent(null, false);

            _ringTexture = BuildRingTexture();
            _ripples = BuildRipples();
            _spray = BuildSpray();

            _audioHost = new GameObject("FishAudio");
            _audioHost.transform.SetParent(_root, false);
            _audio = GameAudio.NewSource(_audioHost, AudioChannel.Effects, 1f);
            // Fully 3D, heard from 4 units at full volume out to 45.
            _audio.spatialBlend = 1f;         // a fish that surfaces by another boat is heard there
            _audio.minDistance = 4f;
            _audio.maxDistance = 45f;

            _splash = Resources.Load<AudioClip>(SplashFallback);
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
            if (_rippleMaterial != null) Destroy(_rippleMaterial);
            if (_weightMaterial != null) Destroy(_weightMaterial);
            if (_sprayMaterial != null) Destroy(_sprayMaterial);
            if (_ringTexture != null) Destroy(_ringTexture);
        }

        private void LateUpdate()
        {
            // Every entry starts the frame undrawn; Draw marks the ones still hooked, and the
            // sweep below removes the rest, so a fish left out of this frame's data loses its
            // model and label in the same frame.
            foreach (KeyValuePair<int, Shown> pair in _shown) pair.Value.Drawn = false;

            // Every frame the weed starts from wanting nothing; the fish drawn below
            // say what they want of it (term 335).
            FindCover();
            for (int i = 0; i < _coverWants.Length; i++) _coverWants[i] = 0f;

            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client != null && client.IsReady)
            {
                double tick = client.RemoteRenderTick;
                CollisionWorld collision = _runner.Collision;

                // The list is refilled each frame; a fisher whose sample or line cannot be read
                // this frame is skipped and so is put away by the sweep below.
                _runner.HookedFish.CollectFishers(_fishers);
                for (int i = 0; i < _fishers.Count; i++)
                {
                    int characterId = _fishers[i];
                    GameCore.FishSample fish = default;
                    FishingLine line;
                    if (!_runner.HookedFish.TryGet(characterId, tick, out fish)) continue;
                    if (!_runner.TryGetLine(characterId, out line)) continue;

                    Draw(characterId, fish, line, collision, client);
                    WantSway(fish);
                }
            }

            Sway();

            // Anything that stopped being there is put away, its label with it.
            _gone.Clear();
            foreach (KeyValuePair<int, Shown> pair in _shown)
                if (!pair.Value.Drawn) _gone.Add(pair.Key);
            for (int i = 0; i < _gone.Count; i++)
            {
                // Destroying Body and the label's object is what frees them; removing the entry
                // alone would leave both in the scene under _root.
                Shown shown = _shown[_gone[i]];
                if (shown.Body   != null) Destroy(shown.Body);
                if (shown.Weight != null) Destroy(shown.Weight.gameObject);
                _shown.Remove(_gone[i]);
            }
        }

        private void Draw(int characterId, in GameCore.FishSample fish, FishingLine line, CollisionWorld collision, WorldClient client)
        {
            Shown shown;
            if (!_shown.TryGetValue(characterId, out shown))
            {
                shown = new Shown();
                _shown.Add(characterId, shown);
            }
            shown.Drawn = true;

            // ItemId starts at -1 in Shown, so the first frame always builds a model; a different
            // item on the same fisher replaces it and restarts the wake.
            if (shown.ItemId != fish.ItemId || shown.Body == null)
            {
                if (shown.Body != null) Destroy(shown.Body);
                // The lookup may fail; item is then null and the object is named by the raw id
                // instead of the item key.
                client.Items.TryGet(fish.ItemId, out ItemDef item);
                shown.Body = ItemModels.Create(item, out shown.Face);
                shown.Body.name = item != null ? "HookedFish_" + item.Key : $"HookedFish_{fish.ItemId}";
                shown.Body.transform.SetParent(_root, false);
                shown.Body.transform.localScale = Vector3.one * FishScale;
                shown.ItemId = fish.ItemId;
                shown.HasWake = false;
            }

            // The water line is taken just under the bobber; with no bobber it falls back to one
            // unit below the line object.
            float surface = line.TryGetBobber(out Vector3 bobber)
                ? bobber.y - 0.06f
                : line.transform.position.y - 1f;

            Vector3 at       = new Vector3(fish.X, surface + SurfaceOffset, fish.Z);
            Vector3 goingTo  = new Vector3(fish.TargetX, surface, fish.TargetZ);

            // LastMode starts at the enum's default, so a fish first seen in that mode raises no
            // splash or sound until its mode changes.
            if (fish.Mode != shown.LastMode)
            {
                OnModeChanged(shown, shown.LastMode, fish, at, goingTo, surface, collision);
                shown.LastMode = fish.Mode;
            }

            // ModeTicks read as seconds at 0.05 per tick: 40 ticks into a mode gives 2 seconds of
            // twist, 440 degrees.
            float time = fish.ModeTicks * SimConstants.TickDelta;
            Transform t = shown.Body.transform;
            float heading = fish.Heading * Mathf.Rad2Deg + ModelYawOffset;

            switch (fish.Mode)
            {
                case FishMode.Air:
                    t.position = InTheAir(fish, surface, collision, out Vector3 tangent);
                    // Near-zero tangents keep last frame's rotation, as LookRotation has no
                    // direction to face from a zero vector.
                    t.rotation = tangent.sqrMagnitude > 0.0001f
                        ? Quaternion.LookRotation(tangent, Vector3.up) * Quaternion.Euler(0f, 0f, time * TwistPerSecond)
                        : t.rotation;
                    shown.HasWake = false;
                    break;

                case FishMode.Flop:
                    t.position = OnTheBank(fish, surface, collision, out int hop);
                    // The roll flips sides with each hop, 70 then -70 degrees, so the fish lands
                    // on alternate flanks.
                    t.rotation = Quaternion.Euler(0f, heading, (hop & 1) == 0 ? 70f : -70f);   // turned over
                    shown.HasWake = false;
                    break;

                default:
                    float sway = fish.Mode == FishMode.Run
                        ? Mathf.Sin(Time.time * 16f) * 14f
                        : fish.Mode == FishMode.Thrash
                            ? Mathf.Sin(Time.time * 30f) * 35f
                            : fish.Mode == FishMode.Snag
                                ? Mathf.Sin(Time.time * 45f) * 10f
                                : Mathf.Sin(Time.time * 5f) * 6f;

                    float tilt = fish.Mode == FishMode.Thrash ? Mathf.Sin(Time.time * 22f) * 40f
                        : 0f;

                    // Hiding adds a small jitter of at most 0.05 on x and z; it shifts only where
                    // the body is drawn, and the wake and strain below use the unshaken position.
                    Vector3 shake = fish.Mode == FishMode.Snag
                        ? new Vector3(Mathf.Sin(Time.time * 41f), 0f, Mathf.Cos(Time.time * 37f)) * 0.05f
                        : Vector3.zero;

                    t.position = at + shake;
                    t.rotation = Quaternion.Euler(0f, heading + sway, tilt);

                    Wake(shown, at, fish.Mode);
                    Strain(shown, fish, at, surface);

                    Stir(shown, fish, goingTo);
                    break;
            }

            // The weight is shown above where the fish is drawn now.
            ShowWeight(shown, fish, t.position);

            // The face turns to the camera.
            if (shown.Face != null)
            {
                Camera camera = Camera.main;
                if (camera != null) shown.Face.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
            }

            shown.Body.SetActive(true);
        }

        private static readonly Color    WeightColour = new Color(1f, 0.82f, 0.36f, 1f);

        /// <summary>
        /// The fish's weight above it (term 324), shown while the fish has a weight and
        /// is out of the water, and hidden otherwise.
        /// </summary>
        private void ShowWeight(Shown shown, in FishSample fish, Vector3 at)
        {
            // The label is only shown out of the water and with a positive weight; otherwise an
            // existing label is hidden but kept for reuse.
            if (fish.Grams <= 0 || FishLog.InWater(fish.Mode))
            {
                if (shown.Weight != null) shown.Weight.gameObject.SetActive(false);
                return;
            }

            if (shown.Weight == null) shown.Weight = NewWeightLabel();

            TMPro.TextMeshPro label = shown.Weight;
            string text = GameCore.CollectionText.Weight(fish.Grams);
            // Text is only assigned when it differs, which avoids TMP rebuilding the mesh every
            // frame.
            if (label.text != text) label.text = text;

            label.transform.position = at + Vector3.up * WeightLift;
            Camera camera = Camera.main;
            if (camera != null) label.transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);

            label.gameObject.SetActive(true);
        }

        private TMPro.TextMeshPro NewWeightLabel()
        {
            GameObject go = new GameObject("FishWeight", typeof(TMPro.TextMeshPro));
            go.transform.SetParent(_root, false);

            // TMP's world variant, with no canvas: the glyph sits free above the model.
            TMPro.TextMeshPro label = go.GetComponent<TMPro.TextMeshPro>();
            // A missing font asset falls back to TMP's default; if that is also null no material
            // is made and the label keeps what TMP gives it.
            TMPro.TMP_FontAsset font = Resources.Load<TMPro.TMP_FontAsset>(WeightFont);
            if (font == null) font = TMPro.TMP_Settings.defaultFontAsset;
            label.font = font;
            // A dark underlay behind the glyph, so it reads against pale ground (term 324).
            if (_weightMaterial == null && font != null)
            {
                _weightMaterial = new Material(font.material) { name = "FishWeight" };
                // The underlay is only set up when the font's shader has the underlay properties;
                // otherwise the plain copy is used.
                if (_weightMaterial.HasProperty(TMPro.ShaderUtilities.ID_UnderlaySoftness))
                {
                    _weightMaterial.EnableKeyword(TMPro.ShaderUtilities.Keyword_Underlay);
                    _weightMaterial.SetColor(TMPro.ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.85f));
                    _weightMaterial.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetX, 0.3f);
                    _weightMaterial.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetY, -0.5f);
                    _weightMaterial.SetFloat(TMPro.ShaderUtilities.ID_UnderlayDilate, 0.8f);
                    _weightMaterial.SetFloat(TMPro.ShaderUtilities.ID_UnderlaySoftness, 0.8f);
                    TMPro.ShaderUtilities.UpdateShaderRatios(_weightMaterial);
                }
            }
            if (_weightMaterial != null) label.fontSharedMaterial = _weightMaterial;
            // 0.32 / 0.1 gives a fontSize of 3.2.
            label.fontSize = WeightHeight / 0.1f;
            label.color = WeightColour;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.overflowMode = TMPro.TextOverflowModes.Overflow;
            label.richText = false;
            label.raycastTarget = false;               // it is not a button

            // It casts and takes no shadow.
            MeshRenderer shade = go.GetComponent<MeshRenderer>();
            shade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shade.receiveShadows = false;

            // Created inactive; ShowWeight activates it only after text and position are set.
            go.SetActive(false);
            return label;
        }

        /// <summary>
        /// Where a fish that is not in the water is to be drawn, for something that is
        /// aimed at it (term 395). It is the same path the fish is drawn by. A fish that
        /// is in the water has no such place.
        /// </summary>
        public static bool TryGetOutOfTheWater(in GameCore.FishSample fish, float surface, GameCore.CollisionWorld collision, out Vector3 at)
        {
            switch (fish.Mode)
            {
                // Uses the same path functions the fish is drawn by, so anything aimed at it meets
                // the drawn body.
                case FishMode.Air:   at = InTheAir(fish, surface, collision, out _); return true;
                case FishMode.Flop: at = OnTheBank(fish, surface, collision, out _); return true;
                default: at = default; return false;
            }
        }

        /// <summary>
        /// From where the fish left the water (`fish.TargetX/TargetZ`) to the ground under
        /// the server's fish, on a sine that peaks half way. The tangent is what the body
        /// turns to.
        /// </summary>
        private static Vector3 InTheAir(in GameCore.FishSample fish, float surface, CollisionWorld collision, out Vector3 tangent)
        {
            // The leap takes 36 ticks; t is clamped, so past that the fish stays at the landing
            // point. At 18 ticks t is 0.5 and the fish is LeapHeight, 4 units, above the straight
            // line.
            float t = Mathf.Clamp01(fish.ModeTicks / 36f);
            Vector3 from = new Vector3(fish.TargetX, surface, fish.TargetZ);
            Vector3 to   = new Vector3(fish.X, GroundAt(fish.X, fish.Z, surface, collision), fish.Z);
            Vector3 at = Vector3.Lerp(from, to, t);
            at.y += Mathf.Sin(t * Mathf.PI) * LeapHeight;
            // The vertical term is the derivative of sin(t*PI)*LeapHeight, so the body points up
            // on leaving, level at the peak and down on landing.
            tangent = (to - from) + Vector3.up * (Mathf.PI * LeapHeight * Mathf.Cos(t * Mathf.PI));
            return at;
        }

        /// <summary>
        /// What is under a point, so a fish lands on the ground and not in a hole beside
        /// it. With no collision loaded it is the water's surface.
        /// </summary>
        private static float GroundAt(float x, float z, float surface, CollisionWorld collision)
        {
            if (collision == null) return surface;
            // The support query starts one unit above the water so ground slightly above the
            // surface is still found.
            return collision.SupportHeightAt(x, z, surface + 1f);
        }

        /// <summary>A leap that missed the bank: a flop at the same pace as it left it (term 309).</summary>
        private static Vector3 OnTheBank(in GameCore.FishSample fish, float surface, CollisionWorld collision, out int hop)
        {
            // One flop every 10 ticks; hop counts whole flops and flopPhase is the fraction through the
            // current one.
            float flops = fish.ModeTicks / 10f;
            hop = Mathf.FloorToInt(flops);
            float flopPhase = flops - hop;
            float airborne = 0.6f;

            // Every hop after the first rises and falls in the first part of its beat,
            // higher for a longer flop (term 343).
            float dx = fish.TargetX - fish.X, dz = fish.TargetZ - fish.Z;
            float reach = Mathf.Sqrt(dx * dx + dz * dz);
            // Height grows with the square root of the flop length over 0.55 and never drops below
            // FlopHeight: a length of 2.2 gives sqrt(4) = 2, so 0.7.
            float height = FlopHeight * Mathf.Sqrt(Mathf.Max(1f, FishingRules.FlopLength(reach) / 0.55f));
            // Hop 0 stays on the ground; later hops are airborne only for the first 60% of each
            // beat.
            float shown = hop > 0 && flopPhase < airborne ? Mathf.Sin(flopPhase / airborne * Mathf.PI) * height : 0f;

            // Lifted 0.05 above the ground so the body does not sink into it.
            return new Vector3(fish.X, GroundAt(fish.X, fish.Z, surface, collision) + 0.05f + shown, fish.Z);
        }

        /// <summary>
        /// Finds the cover in the scene once, with the rotation each piece rests at.
        /// </summary>
        private void FindCover()
        {
            if (_covers != null) return;
            _covers = FindObjectsByType<FishCoverAuthoring>();
            _coverRest = new Quaternion[_covers.Length];
            _coverSway = new float[_covers.Length];
            _coverWants = new float[_covers.Length];
            for (int i = 0; i < _covers.Length; i++) _coverRest[i] = _covers[i].transform.localRotation;
        }

        private void WantSway(in FishSample fish)
        {
            float amount = fish.Mode == FishMode.Coil ? SwayWhileEyeing
                : fish.Mode == FishMode.Snag ? SwayWhileHiding
                : fish.Mode == FishMode.Run ? SwayWhileRunning
                : 0f;
            // Only circling, hiding and running ask for sway; every other mode leaves the cover at
            // whatever the other fish want.
            if (amount <= 0f) return;

            for (int i = 0; i < _covers.Length; i++)
            {
                FishCoverAuthoring cover = _covers[i];
                if (cover == null) continue;
                // Only the weed at the spot the fish is heading for (term 335).
                Vector3 c = cover.WorldCentre;
                float dx = c.x - fish.TargetX, dz = c.z - fish.TargetZ;
                // Only cover whose centre lies within 0.25 of the target on the horizontal plane
                // is affected; height is ignored.
                if (dx * dx + dz * dz >= 0.25f * 0.25f) continue;

                // With several fish at one cover the strongest want wins rather than adding up.
                if (amount > _coverWants[i]) _coverWants[i] = amount;
            }
        }

        private void Sway()
        {
            for (int i = 0; i < _covers.Length; i++)
            {
                FishCoverAuthoring cover = _covers[i];
                if (cover == null) continue;

                float was = _coverSway[i];
                // Rises at 5 per second and falls at 1.5, so a full sway of 1 builds in 0.2 s and
                // settles over about 0.67 s.
                float rate = _coverWants[i] > was ? SwayRisePerSecond : SwayFallPerSecond;
                float now = Mathf.MoveTowards(was, _coverWants[i], rate * Time.deltaTime);
                _coverSway[i] = now;

                // The rest rotation is restored only on the frame the sway reaches zero; after
                // that the cover's transform is left untouched.
                if (now <= 0.001f)
                {
                    if (was > 0.001f) cover.transform.localRotation = _coverRest[i];
                    continue;
                }

                float lean = cover.swayDegrees * now;
                // Offsetting time by 1.7 per piece keeps neighbouring weed out of step.
                float time = Time.time + i * 1.7f;
                cover.transform.localRotation = _coverRest[i] * Quaternion.Euler(
                    Mathf.Sin(time * 9f) * lean, 0f,
                    Mathf.Sin(time * 6.3f) * lean * 0.8f);
            }
        }

        /// <summary>
        /// A spray once when a running fish pulls the line tight (term 326). It must ease
        /// below a lower tension before it can splash again (`Shown.Loaded`).
        /// </summary>
        private void Strain(Shown shown, in FishSample fish, Vector3 at, float surface)
        {
            // Two thresholds: a spray fires when tension reaches 0.9, and no new one can fire
            // until tension has dropped below 0.5 or the fish stops running.
            bool loaded = fish.Mode == FishMode.Run && fish.Tension >= (shown.Loaded ? 0.5f : 0.9f);
            if (loaded && !shown.Loaded) Splash(new Vector3(at.x, surface + 0.02f, at.z), 4, StirSpread);
            shown.Loaded = loaded;
        }

        /// <summary>
        /// A ring on the water where the fish is (term 329), each time it has moved a
        /// spacing's worth, and often at random while it thrashes or hides.
        /// </summary>
        private void Wake(Shown shown, Vector3 at, FishMode mode)
        {
            // The first frame with a wake only records the position, so a freshly built or
            // resurfaced fish does not ring where it was last seen.
            if (!shown.HasWake) { shown.LastWake = at; shown.HasWake = true; return; }

            // Thrashing and hiding use a tiny spacing and also ring at random about ten times a
            // second, since they barely move.
            float spacing = mode == FishMode.Thrash || mode == FishMode.Snag ? 0.02f : WakeSpacing;
            if ((at - shown.LastWake).sqrMagnitude >= spacing * spacing
                || ((mode == FishMode.Thrash || mode == FishMode.Snag) && Random.value < Time.deltaTime * 10f))
            {
                // SurfaceOffset is added back so the ring sits on the water and not at the fish's
                // drawn depth.
                Ripple(new Vector3(at.x, at.y - SurfaceOffset + 0.02f, at.z), mode == FishMode.Thrash || mode == FishMode.Snag ? StirSpread : 0.6f, StirSpread);
                shown.LastWake = at;
            }
        }

        /// <summary>
        /// Rings stirred up around the spot the fish is heading for while it circles or
        /// runs (term 329), at a steady rate per second.
        /// </summary>
        private void Stir(Shown shown, in FishSample fish, Vector3 cover)
        {
            float rate = fish.Mode == FishMode.Coil ? CoilStirPerSecond : fish.Mode == FishMode.Run ? RunStirPerSecond : 0f;
            // The owed fraction is dropped when the fish stops circling or running, so a later
            // mode does not start with a backlog.
            if (rate <= 0f) { shown.StirOwed = 0f; return; }

            // Rings accrue fractionally: circling at 12 per second and 60 frames per second owes
            // 0.2 a frame, one ring every fifth frame; a long frame can emit several at once.
            shown.StirOwed += rate * Time.deltaTime;
            while (shown.StirOwed >= 1f)
            {
                shown.StirOwed -= 1f;
                Vector2 spot = Random.insideUnitCircle * StirSpread;
                Ripple(new Vector3(cover.x + spot.x, cover.y + 0.02f, cover.z + spot.y), Random.Range(0.35f, 0.7f), 0.8f);
            }
        }

        /// <summary>
        /// A splash or ring where a new mode begins, and the mode's sound.
        /// </summary>
        private void OnModeChanged(Shown shown, FishMode was, in FishSample fish, Vector3 at, Vector3 cover, float surface, CollisionWorld collision)
        {
            Vector3 water = new Vector3(at.x, surface + 0.02f, at.z);

            switch (fish.Mode)
            {
                case FishMode.Run: Splash(water, 6, 1.2f); Ripple(water, 1.2f, 0.8f); break;

                case FishMode.Thrash:
                    Splash(water, 14, 1.7f);
                    Ripple(water, 1.7f, 1f);
                    break;

                case FishMode.Snag:
                    // A ring at the cover it is making for.
                    Ripple(new Vector3(cover.x, surface + 0.02f, cover.z), 1.6f, 1.1f);
                    break;

                case FishMode.Air:
                    // The leap leaves the water where the fish broke it.
                    Vector3 up = new Vector3(fish.TargetX, surface + 0.02f, fish.TargetZ);
                    Splash(up, 18, 2.2f);
                    Ripple(up, 1.8f, 1.1f);
                    break;
            }

            // A leap is heard where the fish broke the water, not where it is drawn now.
            PlayModeSound(fish.Mode, fish.Mode == FishMode.Air ? new Vector3(fish.TargetX, surface, fish.TargetZ) : water);
        }

        /// <summary>
        /// One sound for a mode beginning: the mode's own clip where there is one, and
        /// the splash for a thrash or a leap without a clip of its own (term 333). Other
        /// modes without a clip are left silent.
        /// </summary>
        private void PlayModeSound(FishMode mode, Vector3 at)
        {
            // The clip is looked up by the mode's enum name each time a mode begins.
            AudioClip clip = Resources.Load<AudioClip>(SoundFolder + mode);
            if (clip == null && (mode == FishMode.Thrash || mode == FishMode.Air)) clip = _splash;
            if (clip == null || _audio == null) return;

            // There is one shared source, so moving it also moves any one-shot still playing from
            // it.
            _audioHost.transform.position = at;
            // A random pitch within 8% keeps repeated sounds from sounding identical.
            _audio.pitch = 1f + Random.Range(-0.08f, 0.08f);
            _audio.PlayOneShot(clip);
        }

        /// <summary>One ring, expanding and fading out (term 251).</summary>
        public void Ripple(Vector3 at, float size, float seconds)
        {
            if (_ripples == null) return;

            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                startSize = size,
                startLifetime = seconds,
                applyShapeToPosition = false
            };
            // Each ring's size and lifetime come from the caller; the system's defaults are
            // overridden here.
            _ripples.Emit(emit, 1);
        }

        /// <summary>
        /// A burst of drops (term 251), thrown sideways and up from a point and pulled
        /// back down by the emitter's gravity.
        /// </summary>
        public void Splash(Vector3 at, int drops, float power)
        {
            if (_spray == null) return;

            for (int i = 0; i < drops; i++)
            {
                // Normalised then scaled, so every drop moves sideways at between 0.3 and 1 times
                // power, never straight up.
                Vector2 sideways = Random.insideUnitCircle.normalized * Random.Range(0.3f, 1f) * power;
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = new Vector3(sideways.x, Random.Range(1.2f, 2.2f) * power, sideways.y),
                    startLifetime = Random.Range(0.35f, 0.6f),
                    applyShapeToPosition = false
                };
                _spray.Emit(emit, 1);
            }
        }

        /// <summary>
        /// An annulus with the opacity concentrated into the ring itself and nothing
        /// inside it, so the circle that grows is all there is (term 251).
        /// </summary>
        private static Texture2D BuildRingTexture()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "FishRipple" };
            texture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres mapped to -1..1, so radius 1 touches the texture's edge.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);

                    // 1 at the middle of the band, 0 at its edges: the ripple's own
                    // width, whatever size it is drawn at.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.82f) / 0.13f);
                    byte alpha = (byte)(band * band * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps are built, and the texture is made non-readable, so its pixels are not
            // kept on the CPU side.
            texture.Apply(false, true);
            return texture;
        }

        private ParticleSystem BuildRipples()
        {
            GameObject go = new GameObject("FishRipples");
            go.transform.SetParent(_root, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Emission rate is zero and the system is stopped then played, so particles only ever
            // come from Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = 0.6f;
            main.startColor = new Color(1f, 1f, 1f, 0.75f);
            // World space keeps rings where they were emitted even if _root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.enabled = false;

            // Grows, then thins out as it goes.
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Drawn size runs from a quarter of the start size up to the full size over the ring's
            // life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.25f, 1f, 1f));

            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            colour.color = new ParticleSystem.MinMaxGradient(fade);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            // The render queue of 3040 draws rings before the spray's 3070, so drops appear over
            // them.
            _rippleMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = _ringTexture,
                renderQueue = 3040
            };
            renderer.sharedMaterial = _rippleMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        private ParticleSystem BuildSpray()
        {
            GameObject go = new GameObject("FishSpray");
            go.transform.SetParent(_root, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = 0.5f;
            main.startSpeed = 0f;
            main.startSize = 0.07f;
            main.startColor = new Color(0.9f, 0.96f, 1f, 0.95f);
            // Drops have no start speed; Splash gives each its velocity and this gravity pulls
            // them back down.
            main.gravityModifier = 1.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.enabled = false;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            _sprayMaterial = new Material(Shader.Find("Sprites/Default")) { renderQueue = 3070 };
            renderer.sharedMaterial = _sprayMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// Everything drawn for one fish, and what is remembered of it between frames.
        /// </summary>
        private sealed class Shown
        {
            public int          ItemId  = -1;
            public GameObject   Body;
            public Transform    Face;
            public FishMode     LastMode;
            /// <summary>
            /// Position of the last ring, compared against the spacing in Wake; only meaningful
            /// once HasWake is set.
            /// </summary>
            public Vector3      LastWake;
            public bool         HasWake;
            public float        StirOwed;
            public bool         Drawn;
            /// <summary>
            /// True while a running fish's strain spray has fired and tension has not yet eased
            /// below the lower threshold.
            /// </summary>
            public bool         Loaded;
            public TMPro.TextMeshPro Weight;
        }
    }
}
