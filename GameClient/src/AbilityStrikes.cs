/*
 * Plays a client-side dagger strike for each ability strike message the active world client
 * queues, following the struck entity while it can be seen. Update drains the queue into Spawn,
 * which resolves the ability's art, fixes the thrust line from the target's facing and body size,
 * and records a Live strike. Each frame Animate picks a phase from elapsed time against the
 * server's flight time: appear behind the target, hover, thrust, embed, fade, then a short
 * camera-facing flash at the entry. Strikes whose animation ends, or that outlive their client or
 * its readiness, are released, and each strike's GameObjects and materials are destroyed with it
 * while the built meshes stay shared and cached.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameClient
{
    /// <summary>
    /// Shows the strike visuals the server reports. An ability with authored art uses its
    /// strike prefab; the back shot falls back to a built dagger. Every strike is one-shot
    /// and never pooled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AbilityStrikes : MonoBehaviour
    {
        /// <summary>
        /// Timing shares are fractions of the strike's flight time: the blade turns in during the
        /// first 45%, hovers until 75% and thrusts for the rest, and DepthShare also sets how far
        /// outside the body it starts. With a 1 s flight the phases end at 0.45, 0.75 and 1.0 s,
        /// followed by 0.15 s embedded and 0.35 s of fade.
        /// </summary>
        private const float ChestShare = 0.55f;
        private const float DepthShare = 0.75f;
        private const float StabPitchDegrees = 32f;
        private const float AppearGap = 0.85f;
        private const float DrawBackGap = 1.05f;
        private const float AppearShare = 0.45f;
        private const float ThrustShare = 0.25f;
        private const float EmbedSeconds = 0.15f;
        private const float FadeSeconds = 0.35f;
        private const float FlashRadius = 0.5f;
        private const float FlashSeconds = 0.25f;
        /// <summary>
        /// Body height that gives a scale of 1; Spawn divides the target's height by it and clamps
        /// the result, so a 0.9 tall body gets 0.55 rather than 0.5 and a 3.6 tall body gets 1.6.
        /// </summary>
        private const float ReferenceHeight = 1.8f;
        private const float MinScale = 0.55f;
        private const float MaxScale = 1.6f;

        /// <summary>
        /// Per-ability prefab cache; a null entry records that the ability has no strike art, so
        /// Resources is not asked again.
        /// </summary>
        private readonly Dictionary<AbilityId, GameObject> _prefabs = new();
        /// <summary>
        /// Strikes still animating, each owning its objects and materials until Release.
        /// </summary>
        private readonly List<Live> _live = new();

        private SimRunner _runner;
        private EntityRenderer _entities;
        /// <summary>
        /// The client the current strikes were spawned for; when the runner switches clients they
        /// are discarded.
        /// </summary>
        private WorldClient _readFor;

        private void Awake()
        {
            // Both are read from this GameObject and either may be missing; uses check for null
            // first.
            _runner = GetComponent<SimRunner>();
            _entities = GetComponent<EntityRenderer>();
        }

        private void OnDestroy() => ReleaseAll();

        private void Update()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client is not null && !ReferenceEquals(client, _readFor))
            {
                _readFor = client;
                ReleaseAll();
            }

            // While there is no ready client nothing is shown and no strike messages are dequeued.
            if (client is null || !client.IsReady) { ReleaseAll(); return; }

            while (client.TryDequeueAbilityStrike(out var message)) Spawn(client, in message);

            // Messages are drained first, so a strike spawned this frame gets its first Animate
            // call, with this frame's dt, in the same Update.
            float dt = Time.deltaTime;
            // Walk backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var live = _live[i];
                live.Elapsed += dt;
                if (!Animate(client, live, dt)) { Release(live); _live.RemoveAt(i); }
            }
        }

        private void Spawn(WorldClient client, in AbilityStrikeMessage message)
        {
            var ability = (AbilityId)message.Ability;

            var prefab = PrefabFor(ability);
            // An ability without a prefab is dropped, except the back shot, which has a built
            // fallback.
            if (prefab is null && ability != AbilityId.ArcaneBackshots) return;

            // A target the client cannot place gets no visual at all.
            if (!client.TryGetEntityRenderState(message.TargetId, out var feet, out var yaw)) return;

            // Uses the player's body size when the renderer does not know the entity or its
            // definition.
            float height = BodySize.Player.Height, radius = BodySize.Player.Radius;
            if (_entities != null && _entities.Table.TryGet(message.TargetId, out var known) && known.Def is not null)
            {
                height = known.Def.Body.Height;
                radius = known.Def.Body.Radius;
            }

            // The blade comes from behind the struck entity, pitched down along its
            // facing, and enters at chest height.
            var facing = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var back = -facing;
            float angle = StabPitchDegrees * Mathf.Deg2Rad;
            // At 32 degrees the thrust is about 0.85 forward and 0.53 down; Place sets the blade
            // back along this line, so it starts behind and above the entry point.
            var stab = (facing * Mathf.Cos(angle) + Vector3.down * Mathf.Sin(angle)).normalized;

            // Back, Stab and the size values are fixed here from the yaw and body at spawn; only
            // LastImpact follows the target later. Flight turns the server's landing ticks into
            // seconds, kept at least 0.05 so the phase fractions in Animate never divide by zero.
            var live = new Live
            {
                TargetId = message.TargetId,
                Back = back,
                Stab = stab,
                Radius = radius,
                Height = height,
                Scale = Mathf.Clamp(height / ReferenceHeight, MinScale, MaxScale),
                Flight = Mathf.Max(message.LandsInTicks * SimConstants.TickDelta, 0.05f),
            };
            live.LastImpact = ImpactPoint(live, feet.ToUnity());

            // Abilities with authored art use their prefab; the back shot falls back
            // to the built dagger.
            if (prefab is not null)
            {
                live.Root = Instantiate(prefab, transform);
                live.Blade = live.Root.transform;
            }
            else
            {
                BuildDagger(live);
            }
            // Puts the point on the entry until Animate moves it back later this same frame.
            Place(live, live.LastImpact, 0f);

            _live.Add(live);
        }

        // The blade enters at the victim's chest, a little behind its centre.
        private static Vector3 ImpactPoint(Live live, Vector3 feet)
        {
            // For a 1.8 tall body of radius 0.4 this is 0.99 above the feet and 0.1 behind the
            // centre.
            float pull = live.Radius * 0.25f;
            return feet + Vector3.up * (live.Height * ChestShare) + live.Back * pull;
        }

        /// <summary>
        /// Returns false when the strike is finished and Update should release it. Distance is how
        /// far back along the thrust the point sits, in unscaled units that Place multiplies by
        /// Scale.
        /// </summary>
        private bool Animate(WorldClient client, Live live, float dt)
        {
            // The struck position follows the target while it can be seen; after that
            // the dagger embeds where it was last seen.
            if (client.TryGetEntityRenderState(live.TargetId, out var feet, out _))
                live.LastImpact = ImpactPoint(live, feet.ToUnity());

            float t = live.Elapsed, flight = live.Flight;
            float turn = flight * AppearShare, embed = flight * DepthShare;
            // Dividing by Scale cancels the multiply in Place, so the start clears the body by
            // three quarters of its radius in world units; radius 0.4 gives 0.3.
            float start = live.Radius * DepthShare / live.Scale;

            float distance, alpha, grow = 1f, roll = 0f;
            if (t < turn)
            {
                // It appears behind the victim and draws back while it turns into place.
                float u = t / turn;
                // With a 1 s flight, at t = 0.225 u is 0.5 and eased is 0.75, so the blade sits
                // 1.0 beyond start, at 85% size, rolled 45 degrees.
                float eased = 1f - (1f - u) * (1f - u);
                distance = start + Mathf.Lerp(AppearGap, DrawBackGap, eased);
                alpha = Mathf.SmoothStep(0f, 1f, u);
                grow = Mathf.Lerp(0.4f, 1f, eased);
                roll = Mathf.Lerp(180f, 0f, eased);
                SetTrail(live, false);
            }
            else if (t < embed)
            {
                distance = start + DrawBackGap + Mathf.Sin(t * 55f) * 0.015f; // hum at the back
                alpha = 1f;
            }
            else if (t < flight)
            {
                // Cubic ease-in: at u = 0.5 the blade has covered only 12.5% of the way, then
                // closes fast and reaches the entry at u = 1.
                float u = (t - embed) / (flight - embed);
                distance = (start + DrawBackGap) * (1f - u * u * u); // speeds up into the entry
                alpha = 1f;
                SetTrail(live, true);
            }
            else if (t < flight + EmbedSeconds)
            {
                // Held at the entry point for EmbedSeconds.
                distance = 0f;
                alpha = 1f;
                SetTrail(live, false);
            }
            else if (t < flight + EmbedSeconds + FadeSeconds)
            {
                // Over FadeSeconds the blade sinks a further 0.06 in, fades out and shrinks to 85%
                // size.
                float u = (t - flight - EmbedSeconds) / FadeSeconds;
                distance = -0.06f * u; // settles in
                alpha = 1f - u;
                grow = Mathf.Lerp(1f, AppearGap, u);
            }
            else
            {
                // Past the fade only the flash can still be running; once it is gone AnimateFlash
                // returns false and the strike ends. A frame long enough to jump from before the
                // entry straight here skips the flash and ends the strike at once.
                SetAlpha(live, 0f);
                return AnimateFlash(live, dt);
            }

            // The flash spawns once, on the first frame at or past Flight, and its first
            // AnimateFlash below already adds this frame's dt.
            if (!live.Struck && t >= flight) { live.Struck = true; SpawnFlash(live); }

            Place(live, live.LastImpact, distance * live.Scale, roll, grow);
            SetAlpha(live, alpha);
            // The flash result is ignored here so the blade keeps animating after the flash ends.
            AnimateFlash(live, dt);
            return true;
        }

        // Roll spins about the thrust; grow scales the blade on top of the strike's scale.
        private static void Place(Live live, Vector3 impact, float back, float roll = 0f, float grow = 1f)
        {
            if (live.Root == null) return;
            var root = live.Root.transform;
            // The point sits on impact and the dagger trails back along the thrust by back world
            // units; LookRotation turns local +Z onto Stab, so the -Z extent points away from the
            // entry.
            root.position = impact - live.Stab * back;
            root.rotation = Quaternion.LookRotation(live.Stab, Vector3.up) *
                            Quaternion.AngleAxis(roll, Vector3.forward);
            root.localScale = Vector3.one * (live.Scale * grow);
        }

        // Tinting the material alpha multiplies the alphas baked into the vertex colours.
        private static void SetAlpha(Live live, float alpha)
        {
            // Only the built dagger has these materials; a prefab strike is not tinted here.
            if (live.BladeMaterial != null)
                live.BladeMaterial.color = new Color(1f, 1f, 1f, alpha);
            if (live.GlowMaterial != null)
                live.GlowMaterial.color = new Color(1f, 1f, 1f, alpha);
        }

        // The trail emits only while the dagger thrusts.
        private static void SetTrail(Live live, bool emitting)
        {
            // Writes only on a change, since Animate calls this every frame in most phases.
            if (live.Trail != null && live.Trail.emitting != emitting)
                live.Trail.emitting = emitting;
        }

        // The struck flash, spawned at the entry point.
        private void SpawnFlash(Live live)
        {
            // Each flash has its own material because AnimateFlash fades it through the material
            // colour.
            live.Flash = new GameObject("BackshotFlash");
            live.Flash.transform.SetParent(transform, false);
            live.Flash.transform.position = live.LastImpact;
            // Queues 2999 to 3002 order trail, glow, blade and flash, so each draws after the one
            // before.
            live.FlashMaterial = NewMaterial("BackshotFlash", 3002);
            live.Flash.AddComponent<MeshFilter>().sharedMesh = FlashMesh();
            var renderer = live.Flash.AddComponent<MeshRenderer>();
            Quiet(renderer);
            renderer.sharedMaterial = live.FlashMaterial;
            live.FlashElapsed = 0f;
        }

        private static bool AnimateFlash(Live live, float dt)
        {
            // A strike with no flash reports done; Animate only acts on this in its final phase.
            if (live.Flash == null) return false;
            live.FlashElapsed += dt;
            float u = live.FlashElapsed / FlashSeconds;
            // The flash lasts 0.25 s from its spawn, so it is gone before the blade's fade ends.
            if (u >= 1f)
            {
                Object.Destroy(live.Flash);
                live.Flash = null;
                return false;
            }

            // It stays on the impact point and is turned along the camera's line of sight.
            var transform = live.Flash.transform;
            transform.position = live.LastImpact;
            var camera = Camera.main;
            // The disc lies in local XY, so pointing Z along the line of sight shows it face-on;
            // with no main camera it keeps its last rotation.
            if (camera != null)
                transform.rotation = Quaternion.LookRotation(
                    (transform.position - camera.transform.position));

            // A short bloom that fades out.
            float eased = 1f - (1f - u) * (1f - u);
            // The radius eases from 0.15 to 1 of FlashRadius times the strike scale, about 0.79
            // halfway through, while alpha falls linearly to zero.
            transform.localScale = Vector3.one *
                (Mathf.Lerp(EmbedSeconds, 1f, eased) * FlashRadius * live.Scale);
            live.FlashMaterial.color = new Color(1f, 1f, 1f, 1f - u);
            return true;
        }

        // ---- the built dagger -------------------------------------------------------
        // One vertex-coloured blade mesh, a scaled-up glow copy of it and a short trail.
        // Local space: the point is the origin, the edges lie on Y, the flats on X, and
        // the dagger extends along negative Z. The roll is applied in Place.
        private static readonly Color Edge = new(0.94f, 0.84f, 1f, 0.95f);
        private static readonly Color Spine = new(0.62f, 0.32f, 1f, 0.9f);
        private static readonly Color Hilt = new(0.42f, 0.18f, 0.82f, 0.95f);
        private static readonly Color Glow = new(0.7f, 0.4f, 1f, 0.22f);

        /// <summary>
        /// Along -Z the blade runs from 0 to -0.46, the guard to -0.49, the grip to -0.62 and the
        /// pommel to -0.66, where the trail is attached.
        /// </summary>
        private const float BladeLength = 0.46f;
        private const float BladeMid = 0.28f;         // how far up the blade is widest
        private const float BladeHalfWidthMid = 0.034f;
        private const float BladeHalfWidthBase = 0.04f;
        private const float BladeHalfThickness = 0.010f;
        private const float GuardLength = 0.030f;
        private const float GuardHalfSpan = 0.105f;
        private const float GuardHalfThickness = 0.020f;
        private const float GripLength = 0.130f;
        private const float GripHalf = 0.017f;
        private const float PommelLength = 0.040f;
        private const float PommelHalf = 0.03f;
        private const float Pommel = 0.66f;

        /// <summary>
        /// Built once and shared by every strike, so Release never destroys them.
        /// </summary>
        private static Mesh _daggerMesh;
        private static Mesh _glowMesh;
        private static Mesh _flashMesh;

        /// <summary>
        /// Creates the back shot's hierarchy under this object: a root that Place moves, with glow,
        /// blade and trail children, plus three materials the strike owns.
        /// </summary>
        private void BuildDagger(Live live)
        {
            live.Root = new GameObject("ArcaneBackshot");
            live.Root.transform.SetParent(transform, false);
            live.Blade = live.Root.transform;

            live.GlowMaterial = NewMaterial("BackshotGlow", 3000);
            live.BladeMaterial = NewMaterial("BackshotBlade", 3001);

            // A scaled-up glow copy of the blade, rolling with it inside the root.
            var glow = new GameObject("Glow");
            glow.transform.SetParent(live.Root.transform, false);
            // The glow is three times as wide across the flats, 1.4 times across the edges and
            // 1.08 times as long, shifted 0.03 towards the point.
            glow.transform.localScale = new Vector3(3.0f, 1.4f, 1.08f);
            glow.transform.localPosition = new Vector3(0f, 0f, 0.03f);
            glow.AddComponent<MeshFilter>().sharedMesh = DaggerMesh(true);
            var glowRenderer = glow.AddComponent<MeshRenderer>();
            Quiet(glowRenderer);
            glowRenderer.sharedMaterial = live.GlowMaterial;

            var blade = new GameObject("Blade");
            blade.transform.SetParent(live.Root.transform, false);
            blade.AddComponent<MeshFilter>().sharedMesh = DaggerMesh(false);
            var bladeRenderer = blade.AddComponent<MeshRenderer>();
            Quiet(bladeRenderer);
            bladeRenderer.sharedMaterial = live.BladeMaterial;

            // The trail starts at the end of the pommel.
            var trailTransform = new GameObject("Trail");
            trailTransform.transform.SetParent(live.Root.transform, false);
            trailTransform.transform.localPosition = new Vector3(0f, 0f, -0.66f);
            live.Trail = trailTransform.AddComponent<TrailRenderer>();
            live.TrailMaterial = NewMaterial("BackshotTrail", 2999);
            live.Trail.sharedMaterial = live.TrailMaterial;
            live.Trail.time = 0.16f;
            live.Trail.minVertexDistance = GuardHalfThickness;
            // Width follows the strike scale and tapers to zero along the 0.16 s trail.
            live.Trail.widthMultiplier = 0.09f * live.Scale;
            live.Trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            live.Trail.colorGradient = TrailColours();
            live.Trail.shadowCastingMode = ShadowCastingMode.Off;
            live.Trail.receiveShadows = false;
            // Off until Animate's thrust phase turns it on.
            live.Trail.emitting = false;
        }

        private static Gradient TrailColours()
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Edge, 0f), new GradientColorKey(Spine, 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        /// <summary>
        /// Each call makes a fresh Sprites/Default material, which draws vertex colours tinted by
        /// the material colour; the caller owns it and Release destroys it.
        /// </summary>
        private static Material NewMaterial(string name, int queue) => new(Shader.Find("Sprites/Default"))
        {
            name = name,
            renderQueue = queue,
        };

        /// <summary>
        /// Keeps the effect out of shadows and light and reflection probes.
        /// </summary>
        private static void Quiet(Renderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        // A diamond-section blade, then guard, grip and pommel boxes behind it. The glow
        // variant shares the shape and takes a single colour.
        private static Mesh DaggerMesh(bool glow)
        {
            // The blade and glow variants are cached separately.
            var cached = glow ? _glowMesh : _daggerMesh;
            if (cached != null) return cached;

            var b = new MeshBuilder(glow);
            var tip = Vector3.zero;

            // Two cross-sections: 0.28 back with half width 0.034, and the base 0.46 back with
            // 0.04, both 0.01 thick across the flats.
            BladeStation(-BladeMid, BladeHalfWidthMid, out var upMid, out var downMid,
                out var leftMid, out var rightMid);
            BladeStation(-BladeLength, BladeHalfWidthBase, out var upBase, out var downBase,
                out var leftBase, out var rightBase);

            // The blade: point to the widest station, then the widest station to the base.
            b.Tri(tip, upMid, rightMid, Edge, Edge, Spine);
            b.Tri(tip, rightMid, downMid, Edge, Spine, Edge);
            b.Tri(tip, downMid, leftMid, Edge, Edge, Spine);
            b.Tri(tip, leftMid, upMid, Edge, Spine, Edge);
            b.Quad(upMid, upBase, rightBase, rightMid, Edge, Edge, Spine, Spine);
            b.Quad(rightMid, rightBase, downBase, downMid, Spine, Spine, Edge, Edge);
            b.Quad(downMid, downBase, leftBase, leftMid, Edge, Edge, Spine, Spine);
            b.Quad(leftMid, leftBase, upBase, upMid, Spine, Spine, Edge, Edge);

            // The guard spans the blade's width; grip and pommel follow behind it.
            float z = -BladeLength;
            // The guard is 0.04 thick, 0.21 across the edges and 0.03 long, with Spine on its
            // front and back faces.
            b.Box(new Vector3(0f, 0f, z - GuardLength * 0.5f),
                new Vector3(GuardHalfThickness, GuardHalfSpan, GuardLength * 0.5f), Hilt, Spine);
            z -= GuardLength;
            b.Box(new Vector3(0f, 0f, z - GripLength * 0.5f),
                new Vector3(GripHalf, GripHalf, GripLength * 0.5f), Hilt, Hilt);
            z -= GripLength;
            b.Box(new Vector3(0f, 0f, z - PommelLength * 0.5f),
                new Vector3(PommelHalf, PommelHalf, PommelLength * 0.5f), Spine, Hilt);

            var mesh = b.ToMesh(glow ? "BackshotGlow" : "BackshotBlade");
            if (glow) _glowMesh = mesh; else _daggerMesh = mesh;
            return mesh;
        }

        // One cross-section of the blade at depth z: edges on Y, flats on X.
        private static void BladeStation(float z, float halfWidth,
            out Vector3 up, out Vector3 down, out Vector3 left, out Vector3 right)
        {
            up = new Vector3(0f, halfWidth, z);
            down = new Vector3(0f, -halfWidth, z);
            left = new Vector3(-BladeHalfThickness, 0f, z);
            right = new Vector3(BladeHalfThickness, 0f, z);
        }

        // A 24-sided burst fading towards its rim.
        private static Mesh FlashMesh()
        {
            if (_flashMesh != null) return _flashMesh;

            // The centre is vertex 0 and the rim vertices 1 to 24 lie on a unit circle; triangle i
            // fans the centre, i+1 and the next rim vertex, wrapping 24 back to 1.
            const int Rim = 24;
            var vertices = new Vector3[Rim + 1];
            var colours = new Color[Rim + 1];
            var indices = new int[Rim * 3];
            vertices[0] = Vector3.zero;
            colours[0] = new Color(1f, 0.95f, 1f, 0.95f);
            // The rim keeps Spine's colour at zero alpha, so each triangle fades from the bright
            // centre outwards.
            var rim = new Color(Spine.r, Spine.g, Spine.b, 0f);
            for (int i = 0; i < Rim; i++)
            {
                float angle = i * Mathf.PI * 2f / Rim;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                colours[i + 1] = rim;
                indices[i * 3] = 0;
                indices[i * 3 + 1] = i + 1;
                indices[i * 3 + 2] = (i + 1) % Rim + 1;
            }

            _flashMesh = new Mesh { name = "BackshotFlash", vertices = vertices, colors = colours, triangles = indices };
            _flashMesh.RecalculateBounds();
            return _flashMesh;
        }

        // Quad-split vertex accumulator: one material, one draw, no textures.
        private sealed class MeshBuilder
        {
            /// <summary>
            /// Every triangle gets its own three vertices, so faces share no vertices or colours;
            /// in glow mode every colour is replaced by Glow.
            /// </summary>
            private readonly bool _glow;
            private readonly List<Vector3> _vertices = new();
            private readonly List<Color> _colours = new();
            private readonly List<int> _triangles = new();

            public MeshBuilder(bool glow) => _glow = glow;

            public void Tri(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc)
            {
                int start = _vertices.Count;
                _vertices.Add(a); _vertices.Add(b); _vertices.Add(c);
                _colours.Add(_glow ? AbilityStrikes.Glow : ca);
                _colours.Add(_glow ? AbilityStrikes.Glow : cb);
                _colours.Add(_glow ? AbilityStrikes.Glow : cc);
                _triangles.Add(start); _triangles.Add(start + 1); _triangles.Add(start + 2);
            }

            /// <summary>
            /// Splits a-b-c-d into a-b-c and a-c-d, so corners must be given in order around the
            /// quad.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                             Color ca, Color cb, Color cc, Color cd)
            {
                Tri(a, b, c, ca, cb, cc);
                Tri(a, c, d, ca, cc, cd);
            }

            /// <summary>
            /// The four faces parallel to Z take the side colour; the front and back faces across Z
            /// take the end colour.
            /// </summary>
            public void Box(Vector3 centre, Vector3 half, Color side, Color end)
            {
                var c = centre;
                var h = half;
                var p000 = c + new Vector3(-h.x, -h.y, -h.z);
                var p001 = c + new Vector3(-h.x, -h.y, h.z);
                var p010 = c + new Vector3(-h.x, h.y, -h.z);
                var p011 = c + new Vector3(-h.x, h.y, h.z);
                var p100 = c + new Vector3(h.x, -h.y, -h.z);
                var p101 = c + new Vector3(h.x, -h.y, h.z);
                var p110 = c + new Vector3(h.x, h.y, -h.z);
                var p111 = c + new Vector3(h.x, h.y, h.z);
                Quad(p000, p001, p011, p010, side, side, side, side);
                Quad(p100, p110, p111, p101, side, side, side, side);
                Quad(p000, p100, p101, p001, side, side, side, side);
                Quad(p010, p011, p111, p110, side, side, side, side);
                Quad(p001, p101, p111, p011, end, end, end, end);
                Quad(p000, p010, p110, p100, end, end, end, end);
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(_vertices);
                mesh.SetColors(_colours);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        // ---- prefab lookup ------------------------------------------------------

        private GameObject PrefabFor(AbilityId ability)
        {
            // Each ability is resolved at most once per component, whether or not art was found.
            if (_prefabs.TryGetValue(ability, out var prefab)) return prefab;

            // A strike prefab is optional art: the ability works, silently, without one.
            var path = Abilities.StrikePath(ability);
            // An empty path gives null without touching Resources; a load that finds nothing is
            // cached as null too.
            prefab = string.IsNullOrEmpty(path) ? null : Resources.Load<GameObject>(path);
            _prefabs[ability] = prefab;
            return prefab;
        }

        private void ReleaseAll()
        {
            // Each strike is released before the list is cleared, so no destroyed objects stay
            // listed.
            for (int i = 0; i < _live.Count; i++) Release(_live[i]);
            _live.Clear();
        }

        /// <summary>
        /// Destroying Root takes the blade, glow and trail children with it; the flash is a
        /// separate child of this object and is destroyed on its own.
        /// </summary>
        private static void Release(Live live)
        {
            if (live.Root != null) Object.Destroy(live.Root);
            if (live.Flash != null) Object.Destroy(live.Flash);
            DestroyMaterial(live.BladeMaterial);
            DestroyMaterial(live.GlowMaterial);
            DestroyMaterial(live.TrailMaterial);
            DestroyMaterial(live.FlashMaterial);
        }

        // Materials are created per strike, so each is freed with it.
        private static void DestroyMaterial(Material material)
        {
            if (material != null) Object.Destroy(material);
        }

        /// <summary>
        /// Per-strike state: geometry fixed in Spawn, timers advanced each frame, and the objects
        /// and materials the strike owns.
        /// </summary>
        private sealed class Live
        {
            public int TargetId;
            public Vector3 Back;
            public Vector3 Stab;
            public float Radius;
            public float Height;
            public float Scale;
            public float Flight;
            public float Elapsed;
            public Vector3 LastImpact;
            public bool Struck;
            public GameObject Root;
            public Transform Blade;
            public TrailRenderer Trail;
            public Material BladeMaterial;
            public Material GlowMaterial;
            public Material TrailMaterial;
            public GameObject Flash;
            public Material FlashMaterial;
            public float FlashElapsed;
        }
    }
}
