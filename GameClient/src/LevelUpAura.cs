/*
 * Turns each player level-up message from the active world client into a short-lived effect that
 * follows that character: a tinted column, rising halos, an expanding ground ring and a ground
 * glow. Every frame, LateUpdate drains the client's level-up queue into Begin and then steps each
 * live aura by its age through Draw, recycling it once Lifetime has passed. Aura objects are
 * pooled: Recycle parks them in a spare stack and Build creates new ones only when that stack is
 * empty. The column and halo meshes are built once in Awake and shared, while each aura owns its
 * own materials so it can be tinted alone. Switching to a different client, or a client that is
 * not ready, recycles every live aura.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameClient
{
    /// <summary>
    /// The visible half of the level-up fanfare: a column of light rising out of the
    /// level-up player, two rings climbing its length, a landing shockwave and a faint
    /// ground glow, all in the skill's colour.
    ///
    /// The column and rings are meshes drawn with `Sprites/Default`; the shockwave and the
    /// glow are ground sectors laid over the terrain.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public sealed class LevelUpAura : MonoBehaviour
    {
        // -----------------------------------------------------------------
        // Tuning.
        // -----------------------------------------------------------------

        /// <summary>How long one level-up stays on screen.</summary>
        private const float Lifetime = 1.9f;

        /// <summary>
        /// Compared squared against the camera distance; an aura farther away is hidden for that
        /// frame but keeps ageing.
        /// </summary>
        private const float MaxDistance = 60f;
        /// <summary>
        /// When a thirteenth aura begins, the one at index 0 is recycled; _live grows only by
        /// appending, so that is the earliest still running.
        /// </summary>
        private const int MostAtOnce = 12;

        /// <summary>
        /// Column timeline: it reaches full height at 0.22 s, stays fully opaque until 0.55 s, then
        /// fades linearly to nothing at 1.7 s, ahead of the 1.9 s Lifetime.
        /// </summary>
        private const float ColumnHeight = 3.4f;
        private const float ColumnRiseSeconds = 0.22f;
        private const float ColumnHoldSeconds = 0.55f;
        private const float ColumnGoneSeconds = 1.7f;

        /// <summary>
        /// These radii scale the unit-radius column mesh; the outer sleeve is wider and fainter
        /// than the inner core.
        /// </summary>
        private const float InnerRadius = 0.42f;
        private const float OuterRadius = 0.78f;
        private const float InnerAlpha = 0.62f;
        private const float OuterAlpha = 0.26f;

        /// <summary>
        /// Halos sets the size of each aura's halo arrays in Build; with a stagger of 0.24 s and a
        /// rise of 0.95 s, halo 0 runs from 0 to 0.95 s and halo 1 from 0.24 to 1.19 s.
        /// </summary>
        private const int Halos = 2;
        private const float HaloStagger = 0.24f;
        private const float HaloRiseSeconds = Lifetime / 2f;
        private const float HaloFromHeight = 0.1f;
        private const float HaloToHeight = 2.35f;
        private const float HaloFromRadius = 0.95f;
        private const float HaloToRadius = 0.48f;
        private const float HaloAlpha = 0.9f;
        private const float HaloBand = 0.14f;

        /// <summary>
        /// The shockwave grows from 0.5 to 2.6 over 0.9 s, and Draw passes its radius minus
        /// RingWidth, floored at zero, as the last Rebuild argument.
        /// </summary>
        private const float RingSeconds = 0.9f;
        private const float RingFromRadius = 0.5f;
        private const float RingToRadius = 2.6f;
        private const float RingWidth = 0.16f;
        private const float RingAlpha = 0.95f;

        private const float GlowRadius = 1.2f;
        private const float GlowAlpha = 0.45f;

        private SimRunner _runner;
        private Camera _camera;
        private Transform _root;
        /// <summary>
        /// Client whose queue was last drained, compared by reference so a reopened world is
        /// noticed even when it looks equal.
        /// </summary>
        private WorldClient _drainedFor;

        private Mesh _column;
        private Mesh _halo;

        /// <summary>
        /// Live auras in start order; spares are reused before Build is called.
        /// </summary>
        private readonly List<Aura> _live = new List<Aura>();
        private readonly Stack<Aura> _spare = new Stack<Aura>();

        /// <summary>
        /// The shared meshes must exist before Build runs, and Build is first reached lazily from
        /// Begin.
        /// </summary>
        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            _root = new GameObject("LevelUpAuras").transform;
            _root.SetParent(transform, false);

            _column = BuildColumn();
            _halo = BuildHalo();
        }

        private void OnDestroy()
        {
            foreach (Aura aura in _live)
            {
                Dispose(aura);
            }
            foreach (Aura aura in _spare)
            {
                Dispose(aura);
            }
            if (_column != null)
            {
                Object.Destroy(_column);
            }
            if (_halo != null)
            {
                Object.Destroy(_halo);
            }
        }

        /// <summary>
        /// LateUpdate works in a fixed order: reset on a client change, drain the queue, then
        /// animate or hide.
        /// </summary>
        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;

            // The world was closed and reopened under us. Whatever it announced before that,
            // it announced to a client that no longer exists; the new one will say it again
            // if it still applies.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                RecycleAll();
            }

            // A client that is not ready has its queue left alone and shows no auras.
            if (client == null || !client.IsReady)
            {
                RecycleAll();
                return;
            }

            while (client.TryDequeuePlayerLevelUp(out PlayerLevelUpMessage message))
            {
                Begin(message);
            }

            // The camera may be null; the distance test below is then skipped.
            Camera camera = ResolveCamera();

            // While the Character panel is showing, every aura is hidden.
            bool inspecting = CharacterIntroPanel.IsShowing;

            // Walks backwards because Recycle removes from _live while the loop runs.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Aura aura = _live[i];
                float age = Time.time - aura.StartedAt;
                if (age >= Lifetime)
                {
                    Recycle(i);
                    continue;
                }

                // A hidden aura still ages, so when the panel closes it resumes at its current age
                // or has already expired.
                if (inspecting || !TryGetFeet(client, aura.CharacterId, out Vector3 feet)
                    || camera != null && (feet - camera.transform.position).sqrMagnitude > MaxDistance * MaxDistance)
                {
                    aura.Root.SetActive(false);
                    aura.Ring.SetActive(false);
                    aura.Glow.SetActive(false);
                    continue;
                }

                Draw(aura, feet, age);
            }
        }

        /// <summary>
        /// Each message starts one aura, evicting the earliest live one first when MostAtOnce is
        /// reached.
        /// </summary>
        private void Begin(in PlayerLevelUpMessage message)
        {
            if (_live.Count >= MostAtOnce)
            {
                Recycle(0);
            }

            Aura aura = _spare.Count > 0 ? _spare.Pop() : Build();
            aura.CharacterId = message.CharacterId;
            aura.Colour = SkillIcons.LightColour(message.Skill);
            aura.StartedAt = Time.time;
            aura.Live = true;
            _live.Add(aura);
        }

        /// <summary>
        /// Worked case at age 1.0 s: height is EaseOut(1) = 1, and fade is 1 − 0.45/1.15 ≈ 0.609,
        /// so the inner core's alpha is 0.62 × 0.609 ≈ 0.377.
        /// </summary>
        private void Draw(Aura aura, Vector3 feet, float age)
        {
            Color colour = aura.Colour;
            aura.Root.SetActive(true);
            aura.Root.transform.position = feet;

            // --- The beam. It rises, holds — long enough to read — then gives way.
            float height = EaseOut(Mathf.Clamp01(age / ColumnRiseSeconds));
            float fade = age < ColumnHoldSeconds
                ? 1f
                : Mathf.Clamp01(1f - (age - ColumnHoldSeconds) / (ColumnGoneSeconds - ColumnHoldSeconds));

            // The faintest of flicker so a still player does not stand inside a dead object.
            float flicker = 1f + 0.08f * Mathf.Sin(age * 9f);

            // Only the inner radius flickers, by ±8% with a period of about 0.7 s; the outer
            // sleeve is 92% of the inner height.
            aura.Inner.localScale = new Vector3(InnerRadius * flicker, ColumnHeight * height, InnerRadius * flicker);
            aura.Outer.localScale = new Vector3(OuterRadius, ColumnHeight * height * 0.92f, OuterRadius);
            aura.InnerMaterial.color = new Color(colour.r, colour.g, colour.b, InnerAlpha * fade);
            aura.OuterMaterial.color = new Color(colour.r, colour.g, colour.b, OuterAlpha * fade);

            // --- The rings climbing through it.
            for (int n = 0; n < aura.Halos.Length; n++)
            {
                // Halo 1 at age 0.5: t = (0.5 − 0.24)/0.95 ≈ 0.274 and eased ≈ 0.617, so the
                // radius is ≈ 0.66, the height ≈ 1.49 and the alpha 0.9 × 0.726 ≈ 0.65.
                float t = (age - n * HaloStagger) / HaloRiseSeconds;
                Transform halo = aura.Halos[n];
                // t ≤ 0 means this halo's stagger has not yet elapsed, and t ≥ 1 means it has
                // finished climbing.
                if (t <= 0f || t >= 1f)
                {
                    halo.gameObject.SetActive(false);
                    continue;
                }

                float eased = EaseOut(t);
                float radius = Mathf.Lerp(HaloFromRadius, HaloToRadius, eased);
                halo.gameObject.SetActive(true);
                halo.localPosition = new Vector3(0f, Mathf.Lerp(HaloFromHeight, HaloToHeight, eased), 0f);
                halo.localScale = new Vector3(radius, 1f, radius);
                aura.HaloMaterials[n].color = new Color(colour.r, colour.g, colour.b, HaloAlpha * (1f - t));
            }

            CollisionWorld collision = _runner.Collision;

            // --- The shockwave that meets the ground.
            float wave = Mathf.Clamp01(age / RingSeconds);
            // At age 0.45, wave = 0.5 and EaseOut gives 0.875, so the radius is ≈ 2.34, the inner
            // edge ≈ 2.18 and the alpha 0.475.
            if (wave < 1f)
            {
                float radius = Mathf.Lerp(RingFromRadius, RingToRadius, EaseOut(wave));
                aura.Ring.SetColour(new Color(colour.r, colour.g, colour.b, RingAlpha * (1f - wave)));
                aura.Ring.Rebuild(feet, 0f, radius, Mathf.PI, feet.y, collision, Mathf.Max(0f, radius - RingWidth));
                aura.Ring.SetActive(true);
            }
            else
            {
                aura.Ring.SetActive(false);
            }

            // --- The pool of light at its base.
            aura.Glow.SetColour(new Color(colour.r, colour.g, colour.b, GlowAlpha * fade));
            // The glow is rebuilt every frame at the feet and uses the column's fade, so it
            // disappears at 1.7 s together with the beam.
            aura.Glow.Rebuild(feet, 0f, GlowRadius, Mathf.PI, feet.y, collision, 0f);
            aura.Glow.SetActive(true);
        }

        /// <summary>
        /// Cubic ease-out: 0 maps to 0, 1 to 1 and 0.5 to 0.875. Callers pass values that are
        /// already in [0, 1].
        /// </summary>
        private static float EaseOut(float t)
        {
            // Decelerates into place rather than arriving late.
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>
        /// The local player is looked up through its own render position and everyone else through
        /// remote render state. If the local lookup fails, the id is not retried as a remote, and
        /// the method returns false.
        /// </summary>
        private static bool TryGetFeet(WorldClient client, int characterId, out Vector3 feet)
        {
            if (characterId == client.CharacterId)
            {
                if (client.TryGetLocalRenderPosition(out System.Numerics.Vector3 local))
                {
                    feet = local.ToUnity();
                    return true;
                }
            }
            else if (client.TryGetRemoteRenderState(characterId, out System.Numerics.Vector3 remote, out _))
            {
                feet = remote.ToUnity();
                return true;
            }

            feet = default;
            return false;
        }

        // -----------------------------------------------------------------
        // Building
        // -----------------------------------------------------------------

        private Aura Build()
        {
            // One pooled aura: a root holding the column core, the sleeve and the halos, which all
            // share the class meshes.
            var go = new GameObject("LevelUpAura");
            go.transform.SetParent(_root, false);

            var aura = new Aura
            {
                Root = go,
                Halos = new Transform[Halos],
                HaloMaterials = new Material[Halos],
            };

            aura.Inner = Piece("Column", _column, go.transform, out aura.InnerMaterial);
            aura.Outer = Piece("ColumnGlow", _column, go.transform, out aura.OuterMaterial);
            for (int i = 0; i < Halos; i++)
            {
                aura.Halos[i] = Piece("Halo", _halo, go.transform, out aura.HaloMaterials[i]);
            }

            // Both sectors are given _root rather than the aura's own object, so every hide and
            // show switches them separately from Root.
            aura.Glow = new GroundSector("LevelUpGlow", Color.white, _root, 0f, 0f);
            aura.Ring = new GroundSector("LevelUpRing", Color.white, _root, 0.01f, 1f);

            // A new aura starts hidden; Draw shows it on its first frame in range.
            go.SetActive(false);
            aura.Ring.SetActive(false);
            aura.Glow.SetActive(false);
            return aura;
        }

        /// <summary>
        /// Creates a child renderer that uses the shared mesh but a new material of its own, so
        /// auras can be tinted independently; Dispose destroys that material.
        /// </summary>
        private static Transform Piece(string name, Mesh mesh, Transform parent, out Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            material = new Material(Shader.Find("Sprites/Default"));
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Moves an aura from _live to the spare stack and hides all three of its parts. RemoveAt
        /// shifts later entries, which callers account for by looping backwards or removing index
        /// 0.
        /// </summary>
        private void Recycle(int index)
        {
            Aura aura = _live[index];
            _live.RemoveAt(index);
            aura.Live = false;
            aura.Root.SetActive(false);
            aura.Ring.SetActive(false);
            aura.Glow.SetActive(false);
            _spare.Push(aura);
        }

        private void RecycleAll()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Recycle(i);
            }
        }

        /// <summary>
        /// Destroys the materials made by Piece and the aura's root object.
        /// </summary>
        private static void Dispose(Aura aura)
        {
            if (aura.InnerMaterial != null)
            {
                Object.Destroy(aura.InnerMaterial);
            }
            if (aura.OuterMaterial != null)
            {
                Object.Destroy(aura.OuterMaterial);
            }
            for (int i = 0; i < aura.HaloMaterials.Length; i++)
            {
                if (aura.HaloMaterials[i] != null)
                {
                    Object.Destroy(aura.HaloMaterials[i]);
                }
            }
            if (aura.Root != null)
            {
                Object.Destroy(aura.Root);
            }
        }

        /// <summary>
        /// Caches Camera.main; a destroyed camera compares equal to null in Unity, so it is looked
        /// up again.
        /// </summary>
        private Camera ResolveCamera()
        {
            if (_camera == null)
            {
                _camera = Camera.main;
            }
            return _camera;
        }

        /// <summary>
        /// An open unit-radius tube: rings of 32 segments at three heights, joined by a strip
        /// per segment, fading from opaque at the base to clear at the top.
        /// </summary>
        private static Mesh BuildColumn()
        {
            // The loop runs i up to segments, so each level has 33 vertices and the last repeats
            // the first at 2π, closing the tube: 99 vertices in all.
            const int segments = 32;

            // Base, a quarter of the way up, then the top, fully faded.
            float[] levels = { 0f, 0.25f, 1f };
            float[] alphas = { 1f, 0.8f, 0f };

            var vertices = new Vector3[levels.Length * (segments + 1)];
            var colours = new Color[vertices.Length];
            for (int level = 0; level < levels.Length; level++)
            {
                for (int i = 0; i <= segments; i++)
                {
                    float angle = 2f * Mathf.PI * i / segments;
                    int index = level * (segments + 1) + i;
                    vertices[index] = new Vector3(
                        Mathf.Sin(angle),
                        levels[level],
                        Mathf.Cos(angle));

                    // White, so the material colour tints the whole thing.
                    colours[index] = new Color(1f, 1f, 1f, alphas[level]);
                }
            }

            // Two bands between three levels, each with 32 quads of two triangles, gives 384
            // indices.
            var triangles = new int[(levels.Length - 1) * segments * 6];
            int cursor = 0;
            for (int level = 0; level < levels.Length - 1; level++)
            {
                for (int i = 0; i < segments; i++)
                {
                    int a = level * (segments + 1) + i;
                    // b is the vertex directly above a on the next level; a+1 and b+1 are their
                    // neighbours around the tube.
                    int b = a + segments + 1;
                    triangles[cursor++] = a;
                    triangles[cursor++] = b;
                    triangles[cursor++] = a + 1;
                    triangles[cursor++] = a + 1;
                    triangles[cursor++] = b;
                    triangles[cursor++] = b + 1;
                }
            }

            var mesh = new Mesh { name = "LevelUpColumn" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A flat, brightest-at-the-rim ring with the centre gone.</summary>
        private static Mesh BuildHalo()
        {
            // Two rings of 41 vertices each, inner and outer, joined by 40 quads.
            const int segments = 40;

            // Stops short of the rim so it reads as a ring, not a fogged-in disc.
            const float innerRadius = 0.86f;

            var vertices = new Vector3[(segments + 1) * 2];
            var colours = new Color[vertices.Length];
            for (int i = 0; i <= segments; i++)
            {
                float angle = 2f * Mathf.PI * i / segments;
                float sin = Mathf.Sin(angle);
                float cos = Mathf.Cos(angle);
                // The inner edge has 0.35 alpha and the rim is opaque white, so the ring brightens
                // outward.
                vertices[i] = new Vector3(sin * innerRadius, 0f, cos * innerRadius);
                vertices[segments + 1 + i] = new Vector3(sin, 0f, cos);
                colours[i] = new Color(1f, 1f, 1f, 0.35f);
                colours[segments + 1 + i] = Color.white;
            }

            var triangles = new int[segments * 6];
            int cursor = 0;
            for (int i = 0; i < segments; i++)
            {
                int inner = i;
                int outer = segments + 1 + i;
                triangles[cursor++] = inner;
                triangles[cursor++] = outer;
                triangles[cursor++] = inner + 1;
                triangles[cursor++] = inner + 1;
                triangles[cursor++] = outer;
                triangles[cursor++] = outer + 1;
            }

            var mesh = new Mesh { name = "LevelUpHalo" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Per-aura state: the scene objects to animate, plus the target character, the tint and
        /// the start time that Draw reads.
        /// </summary>
        private sealed class Aura
        {
            public GameObject Root;
            public Transform Inner;
            public Transform Outer;
            public Material InnerMaterial;
            public Material OuterMaterial;
            public Transform[] Halos;
            public Material[] HaloMaterials;
            public GroundSector Ring;
            public GroundSector Glow;

            public int CharacterId;
            public Color Colour;
            public float StartedAt;
            public bool Live;
        }
    }
}
