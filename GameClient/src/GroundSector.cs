using GameCore;
using UnityEngine;

namespace GameClient
{
    /// Draws ground that follows the terrain: a flat disc would either float over valleys or hide
    /// under hills, so this builds a fan of rings and lays each vertex's height out with
    /// <see cref="CollisionWorld.SupportHeightAt"/>. Each ring only ever lifts off the
    /// ground by <see cref="Lift"/>, so nothing pokes through the skin however the shape turns.
    ///
    /// Two visuals use it: the spell ring that follows the local player around, and the cleave cone
    /// drawn along an attack's sweep.
    internal sealed class GroundSector
    {
        /// How far vertices sit above the support found for them, in metres. Small enough to read as
        /// "on the ground," big enough to clear the tessellated skin where the two cross gently.
        public const float Lift = 0.05f;
        private const int Rings = 6;
        private const int Segments = 24;

        private readonly Mesh _mesh;
        private readonly Vector3[] _vertices;
        private readonly float _lift;
        private readonly Material _material;

        public GameObject Root { get; }

        /// <param name="extraLift">Extra metres added on top of <see cref="Lift"/>. Two sheets that have to
        /// both be faintly visible can't share a height - they'd overlap entirely - so one is raised a
        /// touch over the other.</param>
        /// <param name="innerAlpha">How opaque the disc is right under the caster, fading to
        /// <c>1</c> at the rim. Zero leaves nothing at the feet, a band around them. A small positive
        /// value keeps the standing circle drawn, just too faint to read as ground.</param>
        public GroundSector(string name, Color colour, Transform parent, float extraLift = 0f, float innerAlpha = 1f)
        {
            _lift = Lift + extraLift;
            // There is one extra vertex per ring and per column, so both rims and both edges of
            // the arc exist: 7 × 25 = 175 vertices, indexed r * 25 + s.
            _vertices = new Vector3[(Rings + 1) * (Segments + 1)];

            // Transparent at the hole, opaque at the rim. Vertex colour multiplies the material's.
            Color[] tint = null;
            if (innerAlpha < 1f)
            {
                tint = new Color[_vertices.Length];
                for (int r = 0; r <= Rings; r++)
                {
                    // For example, innerAlpha 0 gives alpha 0 at ring 0, 0.5 at ring 3 and 1 at
                    // the rim.
                    float a = Mathf.Lerp(innerAlpha, 1f, r / (float)Rings);
                    for (int s = 0; s <= Segments; s++)
                        tint[r * (Segments + 1) + s] = new Color(1f, 1f, 1f, a);
                }
            }

            int[] triangles = new int[Rings * Segments * 6];
            int t = 0;
            for (int r = 0; r < Rings; r++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    int a = r * (Segments + 1) + s;
                    int b = a + Segments + 1;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = b;
                    triangles[t++] = b + 1;
                }
            }

            _mesh = new Mesh { name = name + "Mesh" };
            _mesh.MarkDynamic();
            _mesh.SetVertices(_vertices);
            _mesh.SetTriangles(triangles, 0);
            // Colours are set only once. Rebuild never changes the vertex count, so they stay
            // matched to the vertices.
            if (tint != null)
                _mesh.SetColors(tint);

            Root = new GameObject(name);
            Root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _material = new Material(Shader.Find("Sprites/Default")) { color = colour };
            var renderer = Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Root.transform.SetParent(parent, false);
        }

        public bool ActiveSelf => Root != null && Root.activeSelf;

        public void SetColour(Color colour)
        {
            if (_material != null && _material.color != colour)
                _material.color = colour;
        }

        public void SetActive(bool active)
        {
            if (Root != null && Root.activeSelf != active)
                Root.SetActive(active);
        }

        /// <summary>
        /// Lays the sector out around <paramref name="origin"/>, whose Y is the height vertices are
        /// measured from, facing <paramref name="yawRadians"/>.
        /// </summary>
        /// <param name="innerRadius">Where the disc begins, so an annulus can be built out of
        /// what is otherwise a disc. Zero gives a full disc.</param>
        public void Rebuild(Vector3 origin, float yawRadians, float radius, float halfArcRadians, float feetY, CollisionWorld collision, float innerRadius = 0f)
        {
            for (int r = 0; r <= Rings; r++)
            {
                // Rings step evenly from innerRadius to radius. For example, inner 1 and radius 4
                // give reaches of 1, 1.5, 2 … 4.
                float reach = innerRadius + (radius - innerRadius) * r / Rings;
                for (int s = 0; s <= Segments; s++)
                {
                    // Columns span yaw ± halfArc. A half-arc of π closes a full circle, with the
                    // first and last column on the same spot. Sin on x and cos on z put yaw 0
                    // along +Z.
                    float angle = yawRadians - halfArcRadians + (2f * halfArcRadians) * s / Segments;
                    float x = Mathf.Sin(angle) * reach;
                    float z = Mathf.Cos(angle) * reach;

                    float support = collision != null
                        ? collision.SupportHeightAt(origin.x + x, origin.z + z, feetY)
                        : origin.y;
                    // Y is stored relative to origin.y because Root sits at origin. The lift is
                    // added after the support, so every vertex clears the ground by the same
                    // amount.
                    _vertices[r * (Segments + 1) + s] = new Vector3(x, support - origin.y + _lift, z);
                }
            }

            _mesh.SetVertices(_vertices);
            // Bounds must follow the new vertices, or the sector can be culled while it is still
            // on screen.
            _mesh.RecalculateBounds();
            // Rotation must stay identity: yaw is already baked into each vertex's x and z, so a
            // rotated root would turn the sector twice.
            Root.transform.SetPositionAndRotation(origin, Quaternion.identity);
        }
    }
}
