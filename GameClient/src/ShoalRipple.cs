using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameClient
{
    /// <summary>
    /// Rings spreading over the surface where there is a kind of fish to find — the cue the wire
    /// sheet calls for, so it is not the shadow.
    /// </summary>
    /// <remarks>
    /// ONE circle does not animate. The mesh is a set of rings out from the centre, every vertex
    /// carries the height of the LOCAL surface and lifts by <c>sin(k·(r + v·t))</c> — k sets the
    /// spacing between rings and v how fast they move. Animated on its own, the rings next
    /// to the placement would stand still while only the outer ones moved, and a pond that holds
    /// a duck's production would stop announcing it.
    ///
    /// Drawn ONLY where the ground under a vertex is under water. Clipped to the placement
    /// instead, a shoal beside a shore left its rings drawn over the bank — the placement's reach
    /// is what is fishable, the comb separately stops whatever would feel shallow above the
    /// beach, and the cue is meant to answer what the rod can be cast at (recorded 2026-07-26).
    /// Faded toward the edge rather than clipped, so no cut arrives.
    ///
    /// The renderer casts no shadow, so it does not draw into the shadow map — the ducks'
    /// light belongs to the water, not to the ripple over it. Part of what stops the ripple
    /// being read as the shadow taken off again (it
    /// "must not read as a shadow", and a second silhouette over the pond is what it read as).
    /// Two sections, not one: the ripple is where Amphibious's DO ✗ sits (2026-07-28), and the
    /// wire vocabulary is wire + body for dynamic things and wire + area for what is standing
    /// there. The shoal's disc and the area ring that used to say where to cast read as one
    /// thing; the disc stays, this is the area reading beside the wire.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class ShoalRipple : MonoBehaviour
    {
        /// <summary>Radians per metre of radius — rings half a metre apart, several visible
        /// across one placement.</summary>
        private const float WaveNumber = 12.566f;

        /// <summary>Peak lift, in metres — low against the authored ~0.6m tide, so the
        /// water stays what the sheet says it is made of.</summary>
        private const float Amplitude = 0.06f;

        /// <summary>Metres per second the rings travel.</summary>
        private const float WaveSpeed = 0.6f;

        /// <summary>Height above the local surface the whole set of rings sits.</summary>
        private const float SurfaceLift = 0.06f;

        /// <summary>
        /// (14 + 1) × (48 + 1) = 735 vertices and 14 × 48 × 2 = 1344 triangles per ripple.
        /// </summary>
        private const int Rings = 14;
        private const int Segments = 48;

        /// <summary>How far above / below a shoal's recorded height to look for the water around
        /// it — the same band the comb reads, so the two agree on what is wet there.</summary>
        private const float ProbeUp = 2f;
        /// <summary>
        /// Probing spans 2 m above to 6 m below in 0.4 m steps, which is 21 probes per point.
        /// </summary>
        private const float ProbeDown = 6f;
        private const float ProbeStep = 0.4f;

        /// <summary>Outside this, a ripple is not drawn and is not animated.</summary>
        /// <remarks>
        /// Recorded 2026-07-27: with four shoals within a fresh cast's anchor, the four
        /// animated meshes held the editor's frame rate to 9.3 fps where the same scene
        /// held 56–59 fps without them. The cost was the animation running on shoals the
        /// player could not see — this cut it back to what the mode reads.
        /// </remarks>
        private const float AnimateRange = 70f;

        /// <summary>Ring reach probed from each standing position, to find a wet bottom where no
        /// body is recorded — the same spiral the comb draws its area from, so the two always agree
        /// on what is wet there (recorded 2026-07-26, live; the ripple drew at none of three
        /// water_shoal placements while the comb covered all three).</summary>
        private const int SearchRings = 4;

        /// <summary>Crest lift toward white — low, so the crests brighten rather than turn
        /// opaque (not white water).</summary>
        private const float CrestWhiteness = 0.55f;

        /// <summary>Trough alpha — a ripple that can be missed is the intended weight.</summary>
        private const float TroughAlpha = 0.10f;

        /// <summary>Crest alpha — faint, and the faintest element in the wire.</summary>
        private const float CrestAlpha = 0.42f;

        /// <summary>The water's own blue, shifted toward sky-bright.</summary>
        private static readonly Color Trough = new Color(0.62f, 0.88f, 0.96f);

        private SimRunner _runner;
        private Transform _root;
        private Material _material;
        private readonly List<Ripple> _ripples = new List<Ripple>();
        private WorldClient _builtFor;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("ShoalRipples").transform;
            // No parent, so ripples sit in world space and do not move with this object.
            _root.SetParent(null, false);
            // A shader that uses vertex colour, so the per-vertex alpha written in Animate is what
            // fades the rings.
            _material = new Material(Shader.Find("Sprites/Default"))
            {
                color = Color.white,
                // Above the water's own queue so it reads over the surface, not into it.
                renderQueue = 3040,
            };
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
            if (_material != null) Destroy(_material);
        }

        private void LateUpdate()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            // Ripples are torn down whenever there is no ready client, and built again when one
            // returns.
            if (client == null || !client.IsReady) { Clear(); return; }
            // Built once per client instance. Only a different client causes a rebuild.
            if (!ReferenceEquals(client, _builtFor)) Rebuild(client, _runner.Collision);
            Animate();
        }

        private void Clear()
        {
            // Nothing built and nothing bound, so there is nothing to destroy.
            if (_ripples.Count == 0 && _builtFor == null) return;
            for (var i = 0; i < _ripples.Count; i++)
            {
                if (_ripples[i].Root != null) Destroy(_ripples[i].Root);
                if (_ripples[i].Mesh != null) Destroy(_ripples[i].Mesh);
            }
            _ripples.Clear();
            _builtFor = null;
        }

        private void Rebuild(WorldClient client, CollisionWorld collision)
        {
            Clear();
            // _builtFor stays null, so building is tried again next frame once collision exists.
            if (collision == null) return;
            // Set even when no ripple is found, so an empty world is not rebuilt every frame.
            _builtFor = client;

            var set = client.Interactables;
            for (var i = 0; i < set.Count; i++)
            {
                var placement = set.At(i);
                if (!client.Defs.TryGet(placement.DefId, out var def)
                    || def.Behaviour != InteractableBehaviour.Fish) continue;

                var shoalCentre = placement.Position.ToUnity();
                // The placement's own point first, then rings out to its reach. The disc reaches
                // what the rod can be cast at, so a ring standing on land under its own centre is
                // still drawn somewhere true (recorded 2026-07-27: the blarg_shoal and all three
                // duck ponds drew none).
                if (!TryWaterSurfaceNear(collision, shoalCentre, placement.Radius, out var surfaceY))
                {
                    // Was silent, which read as the shoal simply having no ripple
                    // (recorded 2026-07-27). Named so the next one is findable rather than
                    // another guess about why it is not there.
                    Debug.LogWarning(
                        $"ShoalRipple: shoal '{def.Key}' at {shoalCentre} has no water within its {placement.Radius}m " +
                        "reach — no ripple drawn. Check the WaterVolumeAuthoring body reaches the placement.");
                    continue;
                }

                var ripple = Build(placement, def.Key, surfaceY, collision);
                if (ripple != null) _ripples.Add(ripple);
            }
        }

        private Ripple Build(Interactable placement, string name, float surfaceY, CollisionWorld collision)
        {
            // The platform's own reach, from the same def the comb and the cast use: a pond is what
            // the fish's AREA says, not what the body it sits on measured (recorded 2026-07-27 on
            // water_premium — a pond with 13.3× the body's reach).
            var radius = placement.Radius;
            // A near-zero reach would collapse every ring onto the centre, so no ripple is built.
            if (radius <= 0.01f) return null;

            var perRing = Segments + 1;
            var vertexCount = (Rings + 1) * perRing;
            var vertices = new Vector3[vertexCount];
            var colours = new Color[vertexCount];
            var radii = new float[vertexCount];
            var fades = new float[vertexCount];

            // The outermost RING of a shoal reaches the shore — a pond's edge, or a placement
            // dropped close to land. That edge sat level with its neighbour, so the ring read the
            // ground as water and the shape with it (recorded 2026-07-27, live, after the
            // highlight was fixed the same way): the teal ring led the eye to where no one could
            // fish. Each vertex is read ON THE GROUND, and the mesh is laid along whether the
            // ground is water under it rather than cut at a chosen boundary. Sampling on the
            // ground is what keeps this true out where the terrain rises steeply: a probe at a
            // standing height clears a bank that stops below that height without ever meeting it,
            // which faded only the inner edge and left the outer ring standing over the land.
            var origin = new Vector3(placement.Position.X, surfaceY + SurfaceLift, placement.Position.Z);
            var wet = new float[vertexCount];
            for (var r = 0; r <= Rings; r++)
            {
                // Ring r sits at reach × r / 14. Ring 0 is every segment on the centre point.
                var spacing = radius * r / Rings;
                for (var s = 0; s <= Segments; s++)
                {
                    var index = r * perRing + s;
                    // s = 48 gives 2π, the same point as s = 0. The seam is duplicated so each
                    // ring's strip closes without wrapping indices.
                    var angle = (2f * Mathf.PI) * s / Segments;
                    var x = Mathf.Sin(angle) * spacing;
                    var z = Mathf.Cos(angle) * spacing;
                    vertices[index] = new Vector3(x, 0f, z);
                    radii[index] = spacing;
                    // The ground under the MESH, not the centre's surface, so a ground level
                    // between the two cannot read as water it is not.
                    wet[index] = collision.IsGroundUnderWater(
                        origin.x + x, origin.z + z, surfaceY)
                        ? 1f : 0f;
                }
            }

            // Averaged NINE-WIDE — the rings either side and the neighbours along each. The last
            // vertex repeats the first, so the wrap is handled rather than the ends averaging
            // against absent neighbours.
            Smooth(wet, perRing);

            for (var r = 0; r <= Rings; r++)
            {
                var t = (float)r / Rings;
                // 1 - t² is 1 at the centre, 0.75 halfway, and 0 at the outer ring. The edge is
                // always invisible, whatever the water.
                var envelope = 1f - t * t;
                for (var s = 0; s <= Segments; s++)
                {
                    var index = r * perRing + s;
                    // Fixed at build time. Animate reads it and never recomputes wetness.
                    fades[index] = envelope * wet[index];
                }
            }

            var mesh = new Mesh { name = $"{name}Ripple" };
            mesh.MarkDynamic();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(BuildTriangles(perRing), 0);
            // Colours are all zero, alpha included, so a ripple shows nothing until Animate first
            // colours it.
            mesh.SetColors(colours);

            var go = new GameObject($"Ripple:{name}");
            go.transform.SetParent(_root, false);
            // Vertices are local to this origin, which already carries the surface height plus the
            // lift.
            go.transform.SetPositionAndRotation(origin, Quaternion.identity);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            // No shadow casting or receiving, so the rings stay out of the shadow map.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return new Ripple
            {
                Root = go,
                Mesh = mesh,
                Vertices = vertices,
                Colours = colours,
                Radii = radii,
                Fades = fades,
                Centre = origin,
            };
        }

        private static int[] BuildTriangles(int perRing)
        {
            var triangles = new int[Rings * Segments * 6];
            var t = 0;
            for (var r = 0; r < Rings; r++)
            {
                for (var s = 0; s < Segments; s++)
                {
                    // Two triangles per quad, between segment s and s + 1 on ring r and the ring
                    // outside it.
                    var a = r * perRing + s;
                    var b = a + perRing;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = b;
                    triangles[t++] = b + 1;
                }
            }
            return triangles;
        }

        /// <summary>Averages each wetness reading with its neighbours across the rings and along
        /// them, so no shoreline boundary appears as a hard edge IN the shape. Wetness only: the
        /// crests are untouched, so the ring keeps its shape.</summary>
        private static void Smooth(float[] wet, int perRing)
        {
            // A copy, so each average reads the unsmoothed values, not ones already overwritten
            // this pass.
            var source = (float[])wet.Clone();
            for (var r = 0; r <= Rings; r++)
            {
                for (var s = 0; s <= Segments; s++)
                {
                    var sum = 0f;
                    var count = 0;
                    for (var dr = -1; dr <= 1; dr++)
                    {
                        var rr = r + dr;
                        if (rr < 0 || rr > Rings) continue;
                        for (var ds = -1; ds <= 1; ds++)
                        {
                            // The ring is a circle: s == Segments repeats s == 0, so wrap
                            // rather than stopping at the repeated seam.
                            var ss = (s + ds + Segments) % Segments;
                            sum += source[rr * perRing + ss];
                            count++;
                        }
                    }
                    wet[r * perRing + s] = count > 0 ? sum / count : 0f;
                }
            }
        }

        private void Animate()
        {
            if (_ripples.Count == 0) return;

            // No body until the first snapshot — until then every ripple animates.
            var player = _runner != null ? _runner.LocalBody : null;
            var hasPlayer = player != null;
            var playerPos = hasPlayer ? player.position : Vector3.zero;

            // With k = 12.566, the ring spacing is 2π / k = 0.5 m.
            var t = Time.time * WaveSpeed;
            for (var i = 0; i < _ripples.Count; i++)
            {
                var ripple = _ripples[i];
                if (hasPlayer)
                {
                    var dx = ripple.Centre.x - playerPos.x;
                    var dz = ripple.Centre.z - playerPos.z;
                    // Squared distances avoid a square root. 70 m compares against 4900.
                    if (dx * dx + dz * dz > AnimateRange * AnimateRange)
                    {
                        // A hidden ripple also skips its vertex update, which is where the saving
                        // is.
                        if (ripple.Root.activeSelf) ripple.Root.SetActive(false);
                        continue;
                    }
                }
                if (!ripple.Root.activeSelf) ripple.Root.SetActive(true);
                for (var v = 0; v < ripple.Vertices.Length; v++)
                {
                    var fade = ripple.Fades[v];
                    var wave = Mathf.Sin((ripple.Radii[v] + t) * WaveNumber);
                    var crest = wave * 0.5f + 0.5f;
                    ripple.Vertices[v].y = wave * Amplitude * fade;
                    // A crest is the SAME water brighter, not light laid over it: lift toward
                    // white only slightly and brighten the alpha, so the ring never turns
                    // opaque or paper-white — which is what read as a glitch on trial.
                    var colour = Color.Lerp(Trough, Color.white, crest * CrestWhiteness);
                    colour.a = Mathf.Lerp(TroughAlpha, CrestAlpha, crest) * fade;
                    ripple.Colours[v] = colour;
                }
                ripple.Mesh.SetVertices(ripple.Vertices);
                ripple.Mesh.SetColors(ripple.Colours);
                // Heights change every frame, so bounds are refreshed, or culling would use the
                // flat mesh.
                ripple.Mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Looks for the water at a placement, and around it when its own point is not in it (the
        /// area spiral the comb draws from). Returns whether any was found.
        /// </summary>
        private static bool TryWaterSurfaceNear(CollisionWorld collision, Vector3 at, float radius, out float surfaceY)
        {
            if (TryWaterSurface(collision, at.x, at.z, at.y, out surfaceY)) return true;
            for (var ring = 1; ring <= SearchRings; ring++)
            {
                var offset = radius * ring / SearchRings;
                // Twelve points, 30° apart, on each of four rings at a quarter, half, three
                // quarters and the full reach. That is at most 49 points counting the centre.
                for (var k = 0; k < 12; k++)
                {
                    var angle = 2f * Mathf.PI * k / 12;
                    var x = at.x + Mathf.Sin(angle) * offset;
                    var z = at.z + Mathf.Cos(angle) * offset;
                    if (TryWaterSurface(collision, x, z, at.y, out surfaceY)) return true;
                }
            }
            // Zero only fills the out parameter. Callers use it only when true is returned.
            surfaceY = 0f;
            return false;
        }

        private static bool TryWaterSurface(CollisionWorld collision, float x, float z, float y, out float surfaceY)
        {
            // The + 0.01 lets float build-up still reach the last step, 6 m down.
            for (var height = -ProbeUp; height <= ProbeDown + 0.01f; height += ProbeStep)
                if (collision.TryGetWaterSurface(x, y - height, z, out surfaceY)) return true;
            surfaceY = 0f;
            return false;
        }

        private sealed class Ripple
        {
            public GameObject Root;
            public Mesh Mesh;
            public Vector3[] Vertices;
            public Color[] Colours;
            public float[] Radii;
            public float[] Fades;
            public Vector3 Centre;
        }
    }
}
