using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A body of water: a lake, river or pond.
    ///
    /// <h3>Where the surface is</h3>
    /// The transform's own height is the surface, offset by <see cref="surfaceOffset"/>, and the
    /// water reaches <see cref="depth"/> below it. Leave the offset at zero, so the surface and
    /// the visual mesh share one place to edit.
    ///
    /// <para/>A box or cylinder takes the transform's scale and yaw. A <see cref="Shape.River"/>
    /// instead places each of its nodes through the transform, because several points cannot be
    /// one matrix.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Prividor/Water Volume")]
    public class WaterVolumeAuthoring : MonoBehaviour
    {
        public enum Shape
        {
            Box,
            Cylinder,
            River
        }

        /// <summary>
        /// One node of a river's centreline, where it passes and how wide it is there. Local to the
        /// transform, so a river is a prefab and moving the prefab moves the river.
        /// </summary>
        [Serializable]
        public class RiverPoint
        {
            [Tooltip("Where the centreline passes, in this object's local space. Y is the water surface height at this node.")]
            public Vector3 LocalPosition;

            [Tooltip("How far the water reaches either side of the centreline here, before scale.")]
            [Min(0.01f)]
            public float HalfWidth = 4f;
        }

        [SerializeField] Shape shape = Shape.Box;

        [Tooltip("Offset of the water surface from this transform's position, in local space. Usually leave at zero: the transform's own height is then the surface, which is where you put the visual mesh.")]
        [SerializeField] Vector3 surfaceOffset = Vector3.zero;

        [Tooltip("Footprint, before this transform's scale. Box only.")]
        [SerializeField] Vector2 size = new Vector2(10f, 10f);

        [Tooltip("Radius, before scale. Cylinder only.")]
        [SerializeField] float radius = 5f;

        [Tooltip("How far the water reaches BELOW the surface, before scale. Must be deep enough to pass under the lakebed — a body that stops at the bed leaves a sliver players sink out of the bottom of. For a river, below the surface at every node.")]
        [SerializeField] float depth = 4f;

        [Tooltip("The river's centreline, upstream to downstream. River only. At least two.")]
        [SerializeField] List<RiverPoint> riverNodes = new List<RiverPoint>();

        [Tooltip("Wireframe colour in the scene view. No effect on the simulation.")]
        [SerializeField] Color gizmoColor = new Color(0.25f, 0.6f, 1f, 0.9f);

        public Shape VolumeShapeKind => shape;

        /// <summary>This transform's euler rotation, in degrees.</summary>
        public Vector3 EulerAngles => transform.eulerAngles;

        public IReadOnlyList<RiverPoint> RiverNodes => riverNodes;

        /// <summary>How deep the water runs below its surface, after this transform's scale.</summary>
        public float WorldDepth => depth * Mathf.Abs(transform.lossyScale.y);

        /// <summary>
        /// Whether this water can be baked at all, and if not, the one thing wrong with it. A
        /// river needs two nodes or it is no longer a river, and may have at most 256.
        /// </summary>
        public bool IsValid(out string why)
        {
            why = null;
            // Box and cylinder always pass: only a river has anything here to check.
            if (shape != Shape.River) return true;
            if (riverNodes == null || riverNodes.Count < 2) { why = "a river needs at least two nodes"; return false; }
            if (riverNodes.Count > 256)
            {
                why = $"a river may have at most 256 nodes, and this one has {riverNodes.Count}";
                return false;
            }
            for (int i = 0; i < riverNodes.Count; i++)
            {
                if (riverNodes[i] == null) { why = $"node {i} is empty"; return false; }
                // Written as a negation, so a NaN width fails as well as zero or below.
                if (!(riverNodes[i].HalfWidth > 0f)) { why = $"node {i} has no width"; return false; }
            }
            return true;
        }

        /// <summary>Bake to a world-space volume.</summary>
        public CollisionVolume ToVolume()
        {
            var scale = transform.lossyScale;

            // A river bakes its own nodes: it has no single centre for the generic path below to
            // measure.
            if (shape == Shape.River)
                return CollisionVolume.River(RiverNodesInWorld(), WorldDepth);

            var surface = transform.TransformPoint(surfaceOffset);
            float halfDepth = depth * Mathf.Abs(scale.y) * 0.5f;
            // The centre sits half the depth below the surface, so the volume's top is exactly the
            // surface. With depth 4 and a Y scale of 2, the centre is 4 below.
            var worldCenter = new Vector3(surface.x, surface.y - halfDepth, surface.z);

            if (shape == Shape.Cylinder)
            {
                // Plan scales of 2 and 3 on radius 5 give 15: the larger one wins because a
                // cylinder cannot be elliptical.
                float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                return new CollisionVolume
                {
                    Shape = VolumeShape.Cylinder,
                    Center = worldCenter.ToNumerics(),
                    HalfX = r,
                    HalfZ = r,
                    HalfY = halfDepth,
                    YawRadians = 0f
                };
            }

            return new CollisionVolume
            {
                Shape = VolumeShape.Box,
                Center = worldCenter.ToNumerics(),
                HalfX = size.x * Mathf.Abs(scale.x) * 0.5f,
                HalfY = halfDepth,
                HalfZ = size.y * Mathf.Abs(scale.z) * 0.5f,
                YawRadians = transform.eulerAngles.y * Mathf.Deg2Rad
            };
        }

        /// <summary>
        /// The centreline in world space: each node placed through this transform, its surface
        /// height taken from the placed Y, and its half-width scaled by the larger plan scale.
        /// </summary>
        public RiverNode[] RiverNodesInWorld()
        {
            var scale = transform.lossyScale;
            // A single scalar scales the width, so a river whose plan scale is uneven widens by
            // the larger axis in every direction.
            float planScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            var nodes = new RiverNode[riverNodes.Count];
            for (int i = 0; i < nodes.Length; i++)
            {
                var p = transform.TransformPoint(riverNodes[i].LocalPosition);
                // The constructor's argument order is X, Z, then surface Y, then width. Y comes
                // third, not second.
                nodes[i] = new RiverNode(p.x, p.z, p.y, riverNodes[i].HalfWidth * planScale);
            }
            return nodes;
        }

        /// <summary>Where the surface sits, in world space: the top of the baked volume.</summary>
        public float SurfaceY => ToVolume().TopY;

        // ----- Overlay -----
        // Drawn in OnDrawGizmos, so it shows in edit mode and play mode alike.

        void OnDrawGizmos()
        {
            string why;
            // An invalid body draws nothing, so a river with fewer than two nodes gives no visible
            // guide at all.
            if (!IsValid(out why)) return;

            if (shape == Shape.River) { DrawRiverGizmo(); return; }

            var v = ToVolume();
            var center = new Vector3(v.Center.X, v.Center.Y, v.Center.Z);
            var top = center + Vector3.up * v.HalfY;

            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);

            if (shape == Shape.Cylinder)
            {
                var bottom = center - Vector3.up * v.HalfY;
                DrawCircle(bottom, v.HalfX);
                for (int i = 0; i < 4; i++)
                {
                    float angle = i * Mathf.PI * 0.5f;
                    var edge = new Vector3(Mathf.Cos(angle) * v.HalfX, 0f, Mathf.Sin(angle) * v.HalfX);
                    Gizmos.DrawLine(bottom + edge, top + edge);
                }
                // The surface ring, bolder than the rest.
                Gizmos.color = gizmoColor;
                DrawCircle(top, v.HalfX);
                return;
            }

            var full = new Vector3(v.HalfX * 2f, v.HalfY * 2f, v.HalfZ * 2f);
            var pose = Quaternion.Euler(0f, v.YawRadians * Mathf.Rad2Deg, 0f);
            Gizmos.matrix = Matrix4x4.TRS(center, pose, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, full);

            Gizmos.color = gizmoColor;
            Gizmos.matrix = Matrix4x4.TRS(top, pose, Vector3.one);
            // The surface is drawn as a flat rectangle with zero height at the top, in the full
            // colour.
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(full.x, 0f, full.z));

            Gizmos.matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// The centreline and both banks, a ring at each node, and the depth below drawn faint.
        /// </summary>
        void DrawRiverGizmo()
        {
            var nodes = RiverNodesInWorld();
            float depth = WorldDepth;
            var dim = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);

            for (int s = 0; s + 1 < nodes.Length; s++)
            {
                var a = At(nodes[s]);
                var b = At(nodes[s + 1]);
                var side = Perpendicular(a, b);

                Gizmos.color = gizmoColor;
                Gizmos.DrawLine(a, b);
                // Each bank joins the two nodes' own half-widths, so the drawn bank tapers between
                // widths.
                Gizmos.DrawLine(a + side * nodes[s].HalfWidth, b + side * nodes[s + 1].HalfWidth);
                Gizmos.DrawLine(a - side * nodes[s].HalfWidth, b - side * nodes[s + 1].HalfWidth);

                Gizmos.color = dim;
                Gizmos.DrawLine(a - Vector3.up * depth, b - Vector3.up * depth);
            }

            for (int i = 0; i < nodes.Length; i++)
            {
                var p = At(nodes[i]);
                Gizmos.color = gizmoColor;
                DrawCircle(p, nodes[i].HalfWidth);
                Gizmos.color = dim;
                Gizmos.DrawLine(p, p - Vector3.up * depth);
            }
        }

        static Vector3 At(in RiverNode node) => new Vector3(node.X, node.SurfaceY, node.Z);

        // The horizontal normal of a segment, for laying the two banks out either side of it.
        static Vector3 Perpendicular(Vector3 a, Vector3 b)
        {
            var d = new Vector3(b.x - a.x, 0f, b.z - a.z);
            // Two nodes at the same XZ give no direction, so the banks fall back to world X rather
            // than to the NaN that Normalize would produce.
            if (d.sqrMagnitude < 1e-6f) return Vector3.right;
            d.Normalize();
            // This is the direction turned a quarter in the XZ plane: (1,0,0) becomes (0,0,-1).
            return new Vector3(d.z, 0f, -d.x);
        }

        static void DrawCircle(Vector3 center, float radius, int segments = 24)
        {
            var prev = center + new Vector3(radius, 0f, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                var next = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }
    }
}
