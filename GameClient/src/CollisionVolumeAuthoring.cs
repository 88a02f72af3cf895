using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Serialization;

namespace GameClient
{
    /// <summary>
    /// A standing volume that decides whether something blocks movement, attached to a scene prop,
    /// usually at the root of a prefab. Authored in the familiar Unity way: move, turn, and scale
    /// the transform, and the volume follows, rotations included.
    ///
    /// A volume is a LIST of parts rather than a single box, because that is what lets a house
    /// have collision only along its foundation and down its two side walls while the middle
    /// stays open, and lets a tower have a different radius on each storey. The gaps are not
    /// geometry at all: they are the spots where no part overlaps, so they cost nothing.
    ///
    /// Parts are built in the local space of the transform the script sits on, and the WHOLE set
    /// shares that transform: move the transform and every part moves together.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Prividor/Collision Volume")]
    public class CollisionVolumeAuthoring : MonoBehaviour
    {
        /// <summary>
        /// How the collision is worked out. Everything but <see cref="Fit.Manual"/> is derived
        /// from the render meshes by the fitting tool and stored as plain <see cref="parts"/>.
        /// Manual keeps the authored <see cref="parts"/> untouched.
        /// </summary>
        public enum Fit
        {
            /// <summary>One convex hull round the visible mesh: the default.</summary>
            Solid,
            /// <summary>Boxes fitted to the mesh.</summary>
            Boxes,
            /// <summary>Hand authored, nothing fitted or derived.</summary>
            Manual,
            /// <summary>Prop blocks nothing.</summary>
            None,
            /// <summary>For tree trunks.</summary>
            Trunk,
            /// <summary>For caves.</summary>
            Cave
        }

        [Tooltip("How this prop's collision is worked out. Everything but Manual is derived from the render meshes at bake time.")]
        [SerializeField] Fit fit;

        [SerializeField] List<Part> parts = new List<Part>();

        [Tooltip("Wireframe colour in the scene view. No effect on collision.")]
        [SerializeField] Color gizmoColor = new Color(0.3f, 0.9f, 1f, 0.9f);

        // --- Serialized format, and its migration. ---

        /// <summary>0 = a pre-versioning, pre-list component; 1 = versioned list; 2 = adds the fit mode.</summary>
        [SerializeField, HideInInspector] int formatVersion;

        // Version 0 stored one shape directly on the component. Those fields stay, hidden, so old
        // components can be read back.
        [FormerlySerializedAs("shape"), SerializeField, HideInInspector] Shape legacyShape;
        [FormerlySerializedAs("size"), SerializeField, HideInInspector] Vector3 legacySize = Vector3.one;
        [FormerlySerializedAs("radius"), SerializeField, HideInInspector] float legacyRadius = 0.5f;
        [FormerlySerializedAs("height"), SerializeField, HideInInspector] float legacyHeight = 2f;
        [FormerlySerializedAs("center"), SerializeField, HideInInspector] Vector3 legacyCenter;

        const int CurrentFormat = 2;

        public enum Shape
        {
            Box,
            Cylinder,
            Prism
        }

        /// <summary>
        /// How the component's parts come about. Whatever the answer, the bake reads <see cref="parts"/>
        /// and nothing else, so every mode is as canon as every other.
        /// </summary>
        public Fit FitMode { get { MigrateIfNeeded(); return fit; } }

        /// <summary>
        /// The authored parts. Built in the local space of THIS transform, not of each part:
        /// every part rides the one transform the script sits on, so move that and the set moves.
        /// Read only: edit through <see cref="SetPart"/>, <see cref="RemovePart"/> and <see cref="ReplaceParts"/>.
        /// </summary>
        public IReadOnlyList<Part> Parts { get { MigrateIfNeeded(); return parts; } }

        /// <summary>
        /// This transform's euler rotation, in degrees. Read by the fitting tool so a derived part
        /// can be stored already pulled back out of this transform's turn.
        /// </summary>
        public Vector3 EulerAngles => transform.eulerAngles;

        /// <summary>
        /// Swaps the whole set for new derived parts. Used by the fitting tool and nothing else:
        /// gameplay code reads the part through <see cref="ToVolume"/>.
        /// </summary>
        public void ReplaceParts(IEnumerable<Part> replacement)
        {
            // Stamped before the swap so a later read of Parts cannot run the migration over
            // derived parts and mark them Manual.
            formatVersion = CurrentFormat;
            // Copied into a fresh list, so the caller's enumerable is read once and later edits to
            // it do not reach the component.
            parts = new List<Part>(replacement);
        }

        /// <summary>
        /// Bakes one part to a world space <see cref="CollisionVolume"/>. The transform's scale,
        /// yaw and position apply; the part's own <see cref="Part.Yaw"/> then turns about that.
        /// </summary>
        public CollisionVolume ToVolume(in Part part)
        {
            // Absolute scale per axis: a mirrored transform still yields positive half extents,
            // and the winding of a prism is put right separately.
            var scale = transform.lossyScale;
            float sx = Mathf.Abs(scale.x), sy = Mathf.Abs(scale.y), sz = Mathf.Abs(scale.z);

            // TransformPoint applies the full transform, so the centre moves with position,
            // rotation and scale, including any lean in X or Z.
            Vector3 worldCenter = transform.TransformPoint(part.Center);

            switch (part.Shape)
            {
                case Shape.Cylinder:
                    // A cylinder can't be elliptical, so the footprint takes the larger of the two
                    // radial scales. Vertical scale always applies: it stretches the cylinder's own axis.
                    float radial = part.Radius * Mathf.Max(sx, sz);
                    // Cylinder yaw stays zero because a circle looks the same at every turn, which
                    // is why Part.Yaw is ignored for this shape.
                    return new CollisionVolume
                    {
                        Shape = VolumeShape.Cylinder,
                        Center = worldCenter.ToNumerics(),
                        HalfX = radial,
                        HalfZ = radial,
                        HalfY = part.Height * sy * 0.5f,
                        YawRadians = 0f
                    };

                case Shape.Prism:
                    return new CollisionVolume
                    {
                        Shape = VolumeShape.Prism,
                        Center = worldCenter.ToNumerics(),
                        HalfY = part.Height * sy * 0.5f,
                        Footprint = BakeFootprint(in part, sx, sz)
                    };

                default:
                    // Extent rotated into world axes and measured around the shape's own axes. Its
                    // yaw then adds to the transform's.
                    SinCos(part.Yaw, out var s, out var c);
                    // The part's local X edge, once scaled and turned by the part's yaw, has this
                    // length along the box's own X axis. With sx = 2, sz = 1 and a yaw of 90,
                    // extentX is 1 and extentZ is 2.
                    float extentX = Hypot(sx * c, sz * s);
                    float extentZ = Hypot(sx * s, sz * c);
                    return new CollisionVolume
                    {
                        Shape = VolumeShape.Box,
                        Center = worldCenter.ToNumerics(),
                        HalfX = part.Size.x * extentX * 0.5f,
                        HalfY = part.Size.y * sy * 0.5f,
                        HalfZ = part.Size.z * extentZ * 0.5f,
                        YawRadians = (transform.eulerAngles.y + part.Yaw) * Mathf.Deg2Rad
                    };
            }
        }

        /// <summary>
        /// Scales the part's plan and turns it by its yaw and the transform's, wound anticlockwise
        /// in world space.
        /// <para/>
        /// A reflecting scale (negative in X or Z) would flip the winding rather than merely rotate
        /// it, so the plan is reversed after the turn if it reads clockwise.
        /// </summary>
        System.Numerics.Vector2[] BakeFootprint(in Part part, float sx, float sz)
        {
            // Fewer than three corners encloses no area, so such a prism bakes with a null
            // footprint, and the overlay then draws nothing for it.
            if (part.Footprint == null || part.Footprint.Length < 3) return null;

            var world = new Vector2[part.Footprint.Length];
            for (int i = 0; i < world.Length; i++)
                world[i] = FootprintToWorld(part.Footprint[i], part.Yaw, sx, sz);

            // One reflecting axis reverses the order of the corners. Reading the array backwards
            // restores an anticlockwise outline without moving any vertex.
            bool reversed = SignedDoubleArea(world) < 0f;
            var result = new System.Numerics.Vector2[world.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var v = world[reversed ? world.Length - 1 - i : i];
                result[i] = new System.Numerics.Vector2(v.x, v.y);
            }
            return result;
        }

        /// <summary>A part-local vertex, to where the game stands it.</summary>
        public Vector2 FootprintToWorld(Vector2 vertex, float shapeYaw, float scaleX, float scaleZ)
        {
            // Order matters: the part's yaw turns the vertex first, then the transform's scale
            // applies, then the transform's yaw. WorldToFootprint undoes these steps in reverse
            // order.
            SinCos(shapeYaw, out var s, out var c);
            SinCos(transform.eulerAngles.y, out var bs, out var bc);
            var turned = Turn(vertex, s, c);
            return Turn(new Vector2(turned.x * scaleX, turned.y * scaleZ), bs, bc);
        }

        /// <summary>
        /// The same vertex taken the other way: from an offset in the world, back to where it sits
        /// in the part's own plan.
        /// </summary>
        public Vector2 WorldToFootprint(Vector2 worldOffset, float shapeYaw, float scaleX, float scaleZ)
        {
            SinCos(shapeYaw, out var s, out var c);
            SinCos(transform.eulerAngles.y, out var bs, out var bc);
            // Negating the sine inverts the turn, because cos(-a) equals cos(a) and sin(-a) equals
            // -sin(a).
            var unturned = Turn(worldOffset, -bs, bc);
            // The divisors are taken as absolute values, so a mirrored axis is not unflipped here.
            // A zeroed axis is clamped to 1e-4 rather than producing an infinity.
            return Turn(new Vector2(unturned.x / Nonzero(scaleX), unturned.y / Nonzero(scaleZ)), -s, c);
        }

        /// <summary>
        /// A turn through the angle whose sine and cosine are given. Note the sign: positive yaw
        /// turns the X axis towards -Z, and the shape and the transform share this convention, so
        /// one helper serves both.
        /// </summary>
        static Vector2 Turn(Vector2 v, float sin, float cos)
            => new Vector2(v.x * cos + v.y * sin, -v.x * sin + v.y * cos);

        /// <summary>A scale axis the author has zeroed cannot be divided by, and would bake as NaN.</summary>
        static float Nonzero(float scale)
        {
            float a = Mathf.Abs(scale);
            // The threshold works out to one ten-thousandth: a scale of 0 divides by 1e-4, so an
            // offset of 0.5 comes back as 5000.
            return a < 1e-4f ? 1e-4f : a;
        }

        /// <summary>Sets one part wholesale.</summary>
        public void SetPart(int index, in Part part)
        {
            MigrateIfNeeded();
            // There is no bounds check: an index outside 0..Count-1 throws, just as it does on the
            // List itself.
            parts[index] = part;
        }

        public void RemovePart(int index)
        {
            MigrateIfNeeded();
            parts.RemoveAt(index);
        }

        /// <summary>Double the signed area: positive when the corners read anticlockwise in the plan.</summary>
        static float SignedDoubleArea(Vector2[] polygon)
        {
            float area = 0f;
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                // This is the shoelace cross-term. For the unit square (0,0),(1,0),(1,1),(0,1) the
                // sum is 2, twice the area, and it is positive.
                area += a.x * b.y - b.x * a.y;
            }
            return area;
        }

        /// <summary>
        /// Whether an anticlockwise polygon is also free of dents. Support mapping needs this: on a
        /// concave outline some directions have no single best vertex.
        /// </summary>
        public static bool IsConvex(System.Numerics.Vector2[] polygon)
        {
            if (polygon == null || polygon.Length < 3) return false;
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                var c = polygon[(i + 2) % polygon.Length];
                // Negative cross is a right hand turn, which an anticlockwise outline must not have.
                if ((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) <= 0f) return false;
            }
            return true;
        }

        // sin and cos of an angle in degrees, with exact values at the quarter turns: a rotation of
        // 180 about Y must test as precisely as one of zero.
        static void SinCos(float degrees, out float sin, out float cos)
        {
            // Repeat folds the angle into 0..360, so -90 and 270 both hit the exact quarter-turn
            // case.
            float d = Mathf.Repeat(degrees, 360f);
            if (Mathf.Approximately(d, 0f) || Mathf.Approximately(d, 360f)) { sin = 0f; cos = 1f; return; }
            if (Mathf.Approximately(d, 90f)) { sin = 1f; cos = 0f; return; }
            if (Mathf.Approximately(d, 180f)) { sin = 0f; cos = -1f; return; }
            if (Mathf.Approximately(d, 270f)) { sin = -1f; cos = 0f; return; }
            float r = d * Mathf.Deg2Rad;
            sin = Mathf.Sin(r);
            cos = Mathf.Cos(r);
        }

        // Hypotenuse of two legs, exact when either leg is zero.
        static float Hypot(float a, float b)
        {
            a = Mathf.Abs(a);
            b = Mathf.Abs(b);
            // These early returns keep the result exact at zero, matching the exact 0 and 1 that
            // SinCos gives at the quarter turns.
            if (b == 0f) { return a; }
            if (a == 0f) { return b; }
            return Mathf.Sqrt(a * a + b * b);
        }

        void MigrateIfNeeded()
        {
            // The migration runs lazily on every accessor and in OnValidate. Once the version is
            // current, this check makes it a no-op.
            if (formatVersion >= CurrentFormat) return;

            if (parts == null) parts = new List<Part>();

            // The legacy shape becomes a part only when no list exists yet, so a component that
            // already had parts does not gain a duplicate.
            if (formatVersion < 1 && parts.Count == 0)
            {
                parts.Add(new Part
                {
                    Shape = legacyShape,
                    Center = legacyCenter,
                    Size = legacySize,
                    Radius = legacyRadius,
                    Height = legacyHeight,
                    Yaw = 0f
                });
            }

            // A component saved before format 2 carried no fit mode, and would read as a derived
            // fit that ignores everything it had authored. Anything with parts is therefore
            // hand-authored by construction, and is marked Manual.
            if (formatVersion < 2 && parts.Count > 0) fit = Fit.Manual;

            formatVersion = CurrentFormat;
        }

        void OnValidate()
        {
            MigrateIfNeeded();
        }

        void Reset()
        {
            // A newly added component starts current, so the migration never turns its empty list
            // into a legacy part.
            formatVersion = CurrentFormat;
            fit = Fit.Solid;
            parts = new List<Part>();
        }

        void OnDrawGizmos()
        {
            // The field is read directly here rather than through FitMode, so an unmigrated
            // component draws by its stored fit until something calls MigrateIfNeeded.
            if (fit != Fit.Manual) { DrawDerivedHint(); return; }

            Gizmos.color = gizmoColor;
            // Going through Parts triggers the migration, so an old component is drawn as it will
            // bake.
            var all = Parts;
            for (int i = 0; i < all.Count; i++)
            {
                var v = ToVolume(all[i]);
                DrawVolume(v, all[i].Shape);
            }
        }

        /// <summary>
        /// For a derived fit, the faint bounds of the meshes it is derived from, so the designer
        /// can see what is being fitted. None draws nothing, on purpose.
        /// </summary>
        void DrawDerivedHint()
        {
            if (fit == Fit.None) return;

            bool any = false;
            Bounds bounds = default;
            // Renderers on inactive children are skipped by this overload, and so are left out of
            // the hint.
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            if (!any) return;

            // Faint, and in world space: a hint, not a volume.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);
            Gizmos.DrawWireCube(bounds.center, bounds.size);
        }

        // ----- Overlay -----
        // One drawn volume per part, in world space, as baked.

        static void DrawVolume(in CollisionVolume volume, Shape shape)
        {
            var center = new Vector3(volume.Center.X, volume.Center.Y, volume.Center.Z);
            if (shape == Shape.Prism)
            {
                // Per edge: its top, its bottom, and the upright at its first corner.
                if (volume.Footprint == null) return;

                var up = Vector3.up * volume.HalfY;
                for (int i = 0; i < volume.Footprint.Length; i++)
                {
                    var p = volume.Footprint[i];
                    var q = volume.Footprint[(i + 1) % volume.Footprint.Length];
                    // Footprint corners are offsets from the centre, already scaled and turned in
                    // world XZ, so they add straight onto it.
                    var a = center + new Vector3(p.X, 0f, p.Y);
                    var b = center + new Vector3(q.X, 0f, q.Y);
                    Gizmos.DrawLine(a + up, b + up);
                    Gizmos.DrawLine(a - up, b - up);
                    Gizmos.DrawLine(a - up, a + up);
                }
                return;
            }

            if (shape == Shape.Cylinder)
            {
                DrawCircle(center + Vector3.up * volume.HalfY, volume.HalfX);
                DrawCircle(center - Vector3.up * volume.HalfY, volume.HalfX);
                for (int i = 0; i < 4; i++)
                {
                    float angle = i * Mathf.PI * 0.5f;
                    var edge = new Vector3(Mathf.Cos(angle) * volume.HalfX, 0f, Mathf.Sin(angle) * volume.HalfX);
                    Gizmos.DrawLine(center + edge - Vector3.up * volume.HalfY, center + edge + Vector3.up * volume.HalfY);
                }
                return;
            }

            // Gizmos.matrix is shared state. It is set for the rotated box and put back to
            // identity right after, so the lines of later shapes are not rotated with it.
            Gizmos.matrix = Matrix4x4.TRS(center, Quaternion.Euler(0f, volume.YawRadians * Mathf.Rad2Deg, 0f), Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(volume.HalfX * 2f, volume.HalfY * 2f, volume.HalfZ * 2f));
            Gizmos.matrix = Matrix4x4.identity;
        }

        static void DrawCircle(Vector3 center, float radius, int segments = 24)
        {
            // Each step draws the chord from the previous point, so with 24 segments the loop
            // closes at an angle of 2π, back on the starting point.
            var prev = center + new Vector3(radius, 0f, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                var next = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }

        /// <summary>
        /// One shape, in this transform's local space. <see cref="Center"/> is an offset from the
        /// component's own position and keeps moving with it, which is what lets a tower's three
        /// storeys share one transform.
        /// </summary>
        [Serializable]
        public struct Part
        {
            public Shape Shape;

            [Tooltip("Offset from this transform's position, in local space.")]
            public Vector3 Center;

            [Tooltip("Full size of the box, before this transform's scale. Box only.")]
            public Vector3 Size;

            [Tooltip("Radius, before scale. Cylinder only.")]
            public float Radius;

            [Tooltip("Full height, before scale. Cylinder and prism.")]
            public float Height;

            [Tooltip("Extra yaw for this shape alone, on top of the prop's own. This is what lets one house hold both its front wall and its side walls. Ignored by cylinders. Box and prism.")]
            public float Yaw;

            [Tooltip("Convex plan, in the shape's own XZ, as offsets from Center. Prism only. Usually filled in by Prividor > Fit Collision To Mesh rather than typed.")]
            public Vector2[] Footprint;

            /// <summary>
            /// All fields are filled in, so switching the shape in the inspector never leaves a
            /// zero size or a null footprint.
            /// </summary>
            public static Part Default => new Part
            {
                Shape = Shape.Box,
                Center = Vector3.zero,
                Size = Vector3.one,
                Radius = 0.5f,
                Height = 2f,
                Yaw = 0f,
                Footprint = Array.Empty<Vector2>()
            };
        }
    }
}
