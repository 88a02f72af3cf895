using UnityEngine;

namespace GameClient
{
    // Shows where a fish is worth wading out to: a glow, spreading ripples and
    // bubbles laid flat on the water surface under the spot.
    [DisallowMultipleComponent]
    public sealed class FishingSpotView : MonoBehaviour
    {
        const int   RingCount   = 4;
        const float RingLife    = 1.8f;
        const float RingStart   = 0.15f;
        const float RingEnd     = 0.95f;
        const float RingScatter = 0.3f;   // metres, so they do not read as one ripple machine-gunned

        const int   BubbleCount   = 9;
        const float BubbleScatter = 0.45f;
        const float BubbleMin     = 0.035f;
        const float BubbleMax     = 0.08f;
        const float BubbleLifeMin = 0.3f;
        const float BubbleLifeMax = 0.75f;

        const float GlowRadius = 1.15f;
        const float GlowLift   = 0.035f;
        const float RingLift   = 0.045f;
        const float BubbleLift = 0.06f;

        const float ProbeUp       = 3f;     // how high above the spot the probe starts
        const float ProbeDown     = 1f;     // how far below the spot the probe ends
        const float ProbeStep     = 0.2f;
        const float ReprobeDistance = 0.25f;

        const float GlowAlpha    = 0.22f;
        const float RingAlpha    = 0.75f;   // peak of each ring's fade-in, before the curve
        const float BubbleAlpha  = 0.9f;

        static readonly Color Foam = new Color(0.88f, 0.97f, 1f);

        static Material _material;
        static Mesh _ringMesh;
        static Mesh _discMesh;
        static Mesh _glowMesh;
        static SimRunner _runner;

        readonly Ring[] _rings = new Ring[RingCount];
        readonly Bubble[] _bubbles = new Bubble[BubbleCount];
        Transform _surface;
        Transform _glow;
        float _surfaceY;
        bool _hasSurface;

        /// <summary>
        /// NaN marks "never probed": any distance to it compares false, so the first LateUpdate
        /// always probes.
        /// </summary>
        Vector2 _probedAt = new Vector2(float.NaN, float.NaN);
        float _probedFor = float.NaN;

        void Awake()
        {
            EnsureShared();

            // One face-up container. It moves the whole decal to the surface in
            // LateUpdate and never rotates, so the disc has no up/down flip and
            // can use the shared +Y-facing meshes.
            _surface = new GameObject("Surface").transform;
            // worldPositionStays false keeps the container at the spot's own origin, so lift is a
            // pure local Y offset.
            _surface.SetParent(transform, false);

            _glow = Layer("Glow", _glowMesh, _surface);
            _glow.localPosition = new Vector3(0f, GlowLift, 0f);
            _glow.localScale = new Vector3(GlowRadius, 1f, GlowRadius);

            // A ring's vertex colours are baked once into its own mesh instance;
            // only the object's colour is animated at runtime.
            for (var i = 0; i < RingCount; i++)
            {
                // Each ring gets its own copy because its vertex colours are rewritten every
                // frame; writing to the shared mesh would fade all rings and spots together.
                var mesh = Instantiate(_ringMesh);
                var t = Layer("Ring" + i, mesh, _surface);
                _rings[i] = new Ring
                {
                    Transform = t,
                    Mesh = mesh,
                    Colours = mesh.colors,
                    Age = RingLife * i / RingCount,
                    Offset = Random.insideUnitCircle * RingScatter,
                };
            }

            for (var i = 0; i < BubbleCount; i++)
            {
                // Start spread within one life, so they never pulse by together.
                _bubbles[i] = new Bubble
                {
                    Transform = Layer("Bubble" + i, _discMesh, _surface),
                    Age = Random.Range(0f, BubbleLifeMax),
                    Life = 0f,
                };
            }
        }

        /// <summary>
        /// Only the per-ring mesh copies belong to this component; the static shared meshes and
        /// material outlive it and are left alone.
        /// </summary>
        void OnDestroy()
        {
            for (var i = 0; i < RingCount; i++)
                if (_rings[i] != null && _rings[i].Mesh != null) Destroy(_rings[i].Mesh);
        }

        void OnEnable()
        {
            // Re-enabling the same instance must not reuse a stale probe.
            _probedAt = new Vector2(float.NaN, float.NaN);
        }

        void LateUpdate()
        {
            FindSurface();

            // Face-up, no roll or pitch, at the water surface when one was found.
            var lift = _hasSurface ? _surfaceY - transform.position.y : 0f;
            _surface.localPosition = new Vector3(0f, lift, 0f);

            var dt = Time.deltaTime;

            var t = Time.time;
            // The glow breathes by ±5% of its radius, one cycle roughly every 2.7 s (2π / 2.3).
            var pulse = GlowRadius * (1f + 0.05f * Mathf.Sin(t * 2.3f));
            _glow.localScale = new Vector3(pulse, 1f, pulse);

            for (var i = 0; i < RingCount; i++) StepRing(_rings[i], dt);
            for (var i = 0; i < BubbleCount; i++) StepBubble(_bubbles[i], dt);
        }

        static void StepRing(Ring ring, float dt)
        {
            ring.Age += dt;
            if (ring.Age >= RingLife)
            {
                // Subtracting rather than zeroing keeps the overshoot, so the rings keep their
                // even phase spacing after a long frame.
                ring.Age -= RingLife;
                ring.Offset = Random.insideUnitCircle * RingScatter;
            }

            var u = ring.Age / RingLife;
            // Ripples slow as they spread, like a real wavefront.
            var eased = 1f - (1f - u) * (1f - u);
            var scale = Mathf.Lerp(RingStart, RingEnd, eased);
            ring.Transform.localPosition = new Vector3(ring.Offset.x, RingLift, ring.Offset.y);
            ring.Transform.localScale = new Vector3(scale, 1f, scale);

            // Fade in over the first stretch, so a ring never pops into existence,
            // then fade out as it spreads.
            var fade = RingAlpha * Mathf.Clamp01(u / 0.12f) * (1f - u);
            var colours = ring.Colours;
            var profile = _ringProfile;
            // The alpha is taken from the untouched base profile, never from last frame's colours,
            // so the scaling does not compound frame after frame.
            for (var i = 0; i < colours.Length; i++)
                colours[i] = new Color(Foam.r, Foam.g, Foam.b, profile[i].a * fade);
            ring.Mesh.colors = colours;
        }

        static void StepBubble(Bubble bubble, float dt)
        {
            bubble.Age += dt;

            // Life starts at 0, so the first step always rolls a fresh life, size and position for
            // every bubble.
            if (bubble.Age >= bubble.Life)
            {
                // A negative age is a deliberate stagger, so each bubble
                // surfaces after its own gap instead of together.
                bubble.Age = -Random.Range(0f, 0.4f);
                bubble.Life = Random.Range(BubbleLifeMin, BubbleLifeMax);
                bubble.Size = Random.Range(BubbleMin, BubbleMax);
                var at = Random.insideUnitCircle * BubbleScatter;
                bubble.Transform.localPosition = new Vector3(at.x, BubbleLift, at.y);
            }

            // While the stagger age is negative, the bubble is hidden by zero scale rather than by
            // disabling its object.
            if (bubble.Age < 0f || bubble.Life <= 0f)
            {
                bubble.Transform.localScale = Vector3.zero;
                return;
            }

            var u = bubble.Age / bubble.Life;
            // Swells from nothing rather than appearing at full size, and
            // reaches full size just as it breaks.
            var size = bubble.Size * Mathf.Sin(u * Mathf.PI * 0.5f);
            bubble.Transform.localScale = new Vector3(size, 1f, size);
        }

        void FindSurface()
        {
            var pos = transform.position;
            var xz = new Vector2(pos.x, pos.z);

            // Already probed for where it is: the common case, since every
            // spot sits still. A spot that has moved falls through to a fresh probe.
            if (!float.IsNaN(_probedAt.x) && (xz - _probedAt).sqrMagnitude < ReprobeDistance * ReprobeDistance
                && Mathf.Abs(pos.y - _probedFor) < ReprobeDistance)
            {
                return;
            }

            _probedAt = xz;
            _probedFor = pos.y;
            // Cleared before probing, so a probe that finds no water drops the old surface instead
            // of keeping it.
            _hasSurface = false;

            // Cached statically and shared by every spot, so the scene search runs once rather
            // than once per spot per probe.
            if (_runner == null) _runner = FindAnyObjectByType<SimRunner>();
            var collision = _runner != null ? _runner.Collision : null;
            if (collision == null)
            {
                // Leave _probedAt unresolved so it is tried again once the
                // world has loaded, rather than being remembered as "none".
                _probedAt = new Vector2(float.NaN, float.NaN);
                return;
            }

            // Walk the probe height down from above the spot until a water
            // surface is found.
            for (float step = ProbeUp, bottom = -ProbeDown; step >= bottom; step -= ProbeStep)
            {
                if (collision.TryGetWaterSurface(pos.x, pos.y + step, pos.z, out var surface))
                {
                    _surfaceY = surface;
                    _hasSurface = true;
                    return;
                }
            }
        }

        static Transform Layer(string name, Mesh mesh, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            // An emitted disc needs no lighting or shadows.
            renderer.sharedMaterial = _material;
            // Shadows are off in both directions so the flat decals never darken or mark the
            // water.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return go.transform;
        }

        // Vertex colours are the whole of the look, so each static layer bakes
        // its alpha into its own mesh: a centre against its rim for the glow,
        // its full wavefront against its quiet edges for a ring.
        static void EnsureShared()
        {
            if (_material == null)
            {
                _material = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "FishingSpot",
                    color = Color.white,
                    // On the transparent queue, drawn after ordinary
                    // transparent geometry.
                    renderQueue = 3040,
                };
            }

            if (_ringMesh == null)
            {
                _ringMesh = BuildRing(48, 0.78f, BubbleAlpha);
                // Kept before any instance copies the mesh, as the base that StepRing scales each
                // frame.
                _ringProfile = _ringMesh.colors;
            }
            if (_discMesh == null) _discMesh = BuildDisc(12, BubbleAlpha, 0.54f);
            if (_glowMesh == null) _glowMesh = BuildDisc(32, GlowAlpha, 0f);
        }

        // Base colours of the ring mesh, for scaling down without rebuilding.
        static Color[] _ringProfile;

        static Mesh BuildRing(int segments, float inner, float middle)
        {
            // Three vertices per spoke, at the inner radius, the middle radius and the unit rim;
            // alpha is 0, 1, 0 so the band is brightest in the middle and fades at both edges.
            var vertices = new Vector3[segments * 3];
            var colours  = new Color[segments * 3];
            // Two quads per segment (inner-to-middle and middle-to-outer), which makes 4 triangles
            // and 12 indices.
            var tris     = new int[segments * 2 * 6];

            for (var i = 0; i < segments; i++)
            {
                var angle = Mathf.PI * 2f * i / segments;
                var sin = Mathf.Sin(angle);
                var cos = Mathf.Cos(angle);

                vertices[i * 3 + 0] = new Vector3(sin * inner, 0f, cos * inner);
                vertices[i * 3 + 1] = new Vector3(sin * middle, 0f, cos * middle);
                vertices[i * 3 + 2] = new Vector3(sin, 0f, cos);

                colours[i * 3 + 0] = new Color(Foam.r, Foam.g, Foam.b, 0f);
                colours[i * 3 + 1] = new Color(Foam.r, Foam.g, Foam.b, 1f);
                colours[i * 3 + 2] = new Color(Foam.r, Foam.g, Foam.b, 0f);

                var a = i * 3;
                // The modulo joins the last spoke back to the first, closing the ring without
                // duplicate vertices.
                var b = ((i + 1) % segments) * 3;
                var t = i * 12;
                tris[t + 0] = a + 0; tris[t + 1] = a + 1; tris[t + 2] = b + 0;
                tris[t + 3] = b + 0; tris[t + 4] = a + 1; tris[t + 5] = b + 1;
                tris[t + 6] = a + 1; tris[t + 7] = a + 2; tris[t + 8] = b + 1;
                tris[t + 9] = b + 1; tris[t + 10] = a + 2; tris[t + 11] = b + 2;
            }

            // Colours are per vertex and blend across each triangle, so the segment count sets how
            // smooth the gradient and the outline look.
            var mesh = new Mesh { name = "FishingSpotRing", vertices = vertices, colors = colours, triangles = tris };
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh BuildDisc(int segments, float centreAlpha, float rimAlpha)
        {
            var vertices = new Vector3[segments + 1];
            var colours  = new Color[segments + 1];
            var tris     = new int[segments * 3];

            vertices[0] = Vector3.zero;
            colours[0] = new Color(Foam.r, Foam.g, Foam.b, centreAlpha);

            for (var i = 0; i < segments; i++)
            {
                var angle = Mathf.PI * 2f * i / segments;
                vertices[i + 1] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                colours[i + 1] = new Color(Foam.r, Foam.g, Foam.b, rimAlpha);

                var t = i * 3;
                tris[t + 0] = 0;
                tris[t + 1] = i + 1;
                // The last triangle wraps to rim vertex 1; vertex 0 is the centre and is never on
                // the rim.
                tris[t + 2] = ((i + 1) % segments) + 1;
            }

            var mesh = new Mesh { name = "FishingSpotDisc", vertices = vertices, colors = colours, triangles = tris };
            mesh.RecalculateBounds();
            return mesh;
        }

        sealed class Ring
        {
            public Transform Transform;
            public Mesh Mesh;
            public Color[] Colours;
            public float Age;
            public Vector2 Offset;
        }

        sealed class Bubble
        {
            public Transform Transform;
            public float Age;
            public float Life;
            public float Size;
        }
    }
}
