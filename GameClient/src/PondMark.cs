using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// One textured mesh that can be re-laid every frame - a ring around a pond's
    /// centre or a strip from one point to another - drawn with a material of its own
    /// at the render queue it is given.
    /// <para>
    /// <b>A mesh, not sprites, because the shape is a ring.</b> A billboard always
    /// points at the camera, and a circle lying flat around the pond cannot be drawn
    /// that way.
    /// </para>
    /// <para>
    /// <b>The tint comes from the material; the vertices carry only alpha.</b>
    /// </para>
    /// </summary>
    internal sealed class PondMark
    {
        /// <summary>
        /// Render queue values for use with the constructor's queue. Higher values draw later, so
        /// marks draw over ripples and standing marks draw last.
        /// </summary>
        public const int Ripples = 3040;
        public const int Marks = 3050;
        public const int AboveTheWater = 3070;
        public const int Standing = 3080;

        /// <summary>
        /// Height of every vertex above the origin the mesh is laid at.
        /// </summary>
        private const float Lift = 0.03f;

        public GameObject Root { get; private set; }

        private readonly Mesh _mesh;
        private readonly Vector3[] _vertices;
        private readonly Vector2[] _uvs;
        private readonly Color[] _colours;
        private readonly Material _material;
        private readonly int _quads;

        /// <summary>Quads per ring or strip.</summary>
        public int Quads { get { return _quads; } }

        public PondMark(string name, Transform parent, Texture2D texture, int queue, int quads)
        {
            _quads = quads;
            // The quads form one strip with two vertices per step. For quads = 4, that is 10
            // vertices and 24 triangle indices.
            _vertices = new Vector3[(quads + 1) * 2];
            _uvs = new Vector2[_vertices.Length];
            _colours = new Color[_vertices.Length];

            int[] triangles = new int[quads * 6];
            int t = 0;
            for (int i = 0; i < quads; i++)
            {
                // Each quad joins step i (a, a+1) to step i+1 (a+2, a+3), with the same winding
                // for both triangles.
                int a = i * 2;
                triangles[t++] = a;
                triangles[t++] = a + 1;
                triangles[t++] = a + 2;
                triangles[t++] = a + 2;
                triangles[t++] = a + 1;
                triangles[t++] = a + 3;
            }
            for (int i = 0; i < _colours.Length; i++) _colours[i] = Color.white;

            _mesh = new Mesh { name = name + "Mesh" };
            // These are re-laid every frame it is on, which is what makes them move.
            _mesh.MarkDynamic();
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colours);
            _mesh.SetTriangles(triangles, 0);

            Root = new GameObject(name);
            Root.transform.SetParent(parent, false);
            MeshFilter filter = Root.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;

            // A material of its own, so its colour and queue touch nothing else.
            _material = new Material(Shader.Find("Sprites/Default")) { name = name, mainTexture = texture, renderQueue = queue };

            MeshRenderer renderer = Root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            Root.SetActive(false);
        }

        public void SetColour(Color colour)
        {
            // Set only when different, so the material is not marked changed every frame.
            if (_material.color != colour) _material.color = colour;
        }

        public void SetActive(bool active)
        {
            // A ring with zero sweep still lays degenerate quads, but a strip under 0.0001 long is
            // hidden instead.
            if (Root.activeSelf != active) Root.SetActive(active);
        }

        /// <summary>
        /// A ring band around the pond's centre. <paramref name="turn"/> rotates the
        /// texture, so spokes that should track the water can be made to track it.
        /// <paramref name="rowAlpha"/> is one alpha per step along the ring, so parts of
        /// it can fade without dimming the whole mark.
        /// </summary>
        public void LayRing(Vector3 centre, float inner, float outer, float fromYaw, float sweep, float tiles = 1f, float turn = 0f, float[] rowAlpha = null)
        {
            // The u coordinate runs over "tiles" repeats of the texture per full turn; for tiles =
            // 6, u advances 6 / (2π) per radian.
            float uPerRadian = tiles / (2f * Mathf.PI);
            for (int i = 0; i <= _quads; i++)
            {
                // Yaw is measured from +z toward +x, which is why sin is used for x and cos for z.
                float yaw = fromYaw + sweep * i / _quads;
                float sin = Mathf.Sin(yaw);
                float cos = Mathf.Cos(yaw);
                float u = yaw * uPerRadian - turn;
                int v = i * 2;
                _vertices[v] = new Vector3(sin * inner, Lift, cos * inner);
                _vertices[v + 1] = new Vector3(sin * outer, Lift, cos * outer);
                _uvs[v] = new Vector2(u, 0f);
                _uvs[v + 1] = new Vector2(u, 1f);
                // rowAlpha must hold at least quads + 1 entries, one per step.
                Color c = new Color(1f, 1f, 1f, rowAlpha != null ? rowAlpha[i] : 1f);
                _colours[v] = c;
                _colours[v + 1] = c;
            }
            Commit(centre);
        }

        /// <summary>
        /// A band from one point to another, <paramref name="width"/> across, its texture
        /// moved along by <paramref name="travel"/> and its ends faded over
        /// <paramref name="fade"/>.
        /// </summary>
        public void LayStrip(Vector3 from, Vector3 to, float width, float period, float travel, float fade)
        {
            Vector3 along = to - from;
            // Flattened to the horizontal, so the strip lies flat whatever the ends' heights.
            along.y = 0f;
            float length = along.magnitude;
            if (length < 0.0001f) { SetActive(false); return; }
            along /= length;

            // Perpendicular to its own heading.
            Vector3 across = new Vector3(along.z, 0f, -along.x) * (width * 0.5f);

            // Fade is capped at half the length so the two fades cannot cross. With length 1 and
            // fade 2, fade becomes 0.5.
            fade = Mathf.Min(fade, length * 0.5f);
            for (int i = 0; i <= _quads; i++)
            {
                float distance;
                // The two end points are transparent; the points next to them sit one
                // fade in from each end.
                if (i == 0) distance = 0f;
                else if (i == _quads) distance = length;
                else if (i == 1) distance = fade;
                else if (i == _quads - 1) distance = length - fade;
                else distance = fade + (length - 2f * fade) * (i - 1) / Mathf.Max(1, _quads - 2);

                float alpha = distance <= 0f || distance >= length ? 0f : 1f;
                Vector3 centre = along * distance + Vector3.up * Lift;
                // Texture period is in world units; raising travel scrolls the texture toward
                // "to". A period of 0 gives infinite u.
                float u = (distance - travel) / period;

                int v = i * 2;
                _vertices[v] = centre + across;
                _vertices[v + 1] = centre - across;
                _uvs[v] = new Vector2(u, 0f);
                _uvs[v + 1] = new Vector2(u, 1f);
                _colours[v] = new Color(1f, 1f, 1f, alpha);
                _colours[v + 1] = new Color(1f, 1f, 1f, alpha);
            }
            Commit(from);
        }

        /// <summary>
        /// The mesh and material were created here, so they are destroyed here. Root is not
        /// destroyed by this method.
        /// </summary>
        public void Destroy()
        {
            Object.Destroy(_mesh);
            Object.Destroy(_material);
        }

        private void Commit(Vector3 origin)
        {
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colours);
            // Bounds must follow the new vertices, or the mesh may be culled while on screen.
            _mesh.RecalculateBounds();
            // Put at the origin; the vertices above are offsets from it.
            Root.transform.SetPositionAndRotation(origin, Quaternion.identity);
            SetActive(true);
        }
    }
}
