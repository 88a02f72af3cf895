using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Draws a camp: an area on the ground and the spawners standing inside it.
    ///
    /// The area is made of boxes and cylinders; only its footprint matters, height is
    /// ignored. Its members are not listed by hand: every entity spawner whose position
    /// falls inside the area belongs to the camp.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Glimgoria/Camp")]
    public class CampAuthoring : MonoBehaviour
    {
        public enum ShapeKind
        {
            Box,
            Cylinder,
        }

        /// <summary>
        /// One piece of a camp's area. Several of these make the area.
        /// </summary>
        [Serializable]
        public struct Shape
        {
            [Tooltip("A box or a cylinder. Several shapes make one area — use as many as the camp's outline needs.")]
            public ShapeKind kind;

            [Tooltip("Where this shape's centre is, relative to the camp object, in its local space.")]
            public Vector3 offset;

            [Tooltip("Box only: width (X) and depth (Z), in metres, before the camp object's scale.")]
            public Vector2 size;

            [Tooltip("Cylinder only: radius in metres, before the camp object's scale.")]
            public float radius;

            [Tooltip("Box only: an extra turn in degrees, on top of the camp object's own.")]
            public float yaw;
        }

        /// <summary>
        /// Height of the drawn posts and the upper outline; it is also the height of the line from
        /// the camp object.
        /// </summary>
        private const float PostHeight = 4f;

        [Tooltip("Where the camp is. Every entity spawner standing inside any of these shapes belongs to the camp. Only the footprint matters — height is ignored.")]
        [SerializeField] private Shape[] shapes = new Shape[]
        {
            new Shape { kind = ShapeKind.Box, size = new Vector2(30f, 30f), radius = 15f },
        };

        [Header("Chest")]
        [Tooltip("What appears in the camp once every creature in it is dead. Everybody who fought here and is at the camp when the last one falls gets a share, up to five — more than five and five are drawn at random. Leave it empty for a camp that pays nothing beyond its creatures' drops. Create one from Assets > Create > Glimgoria > Entity > Camp Chest; what it holds is on that asset.")]
        [SerializeField] private CampChestDefAsset chest;

        [Tooltip("Where the chest stands and which way it faces — an empty child placed where the chest should be. Its blue arrow is the way the chest's front faces. Leave it empty to put the chest at the camp object itself.")]
        [SerializeField] private Transform chestSpot;

        [Tooltip("Wireframe colour in the scene view. No effect on anything.")]
        [SerializeField] private Color gizmoColor = new Color(1f, 0.55f, 0.15f, 0.9f);

        /// <summary>The chest a share of this camp pays, or null for one that pays nothing.</summary>
        public CampChestDefAsset Chest => chest;

        /// <summary>
        /// The camp as the simulation will hold it. Null until it has at least one shape.
        /// </summary>
        public CampArea ToArea()
        {
            // With no shapes, there is no area, and Members returns an empty list.
            if (shapes == null || shapes.Length == 0)
            {
                return null;
            }

            CollisionVolume[] volumes = new CollisionVolume[shapes.Length];
            for (int i = 0; i < shapes.Length; i++)
            {
                volumes[i] = ToVolume(shapes[i]);
            }

            return new CampArea(volumes, ToChestSpot());
        }

        /// <summary>
        /// Where this camp's chest stands and which way it faces, or none when the camp
        /// has no chest. The facing is quantized here.
        /// </summary>
        private CampChestSpot ToChestSpot()
        {
            // A chest asset whose Id is not positive is treated the same as having no chest.
            if (chest == null || chest.Id <= 0)
            {
                return CampChestSpot.None;
            }

            Transform spot = ChestTransform;
            System.Numerics.Vector3 position = spot.position.ToNumerics();

            // Only the spot's yaw is kept, quantized the same way as input angles, so every peer
            // derives an identical facing.
            ushort yaw = InputCommand.QuantizeAngle(spot.eulerAngles.y * Mathf.Deg2Rad);

            return new CampChestSpot(chest.Id, position, yaw);
        }

        /// <summary>
        /// The object the chest stands on — <see cref="chestSpot"/> if one is placed, this
        /// object otherwise.
        /// </summary>
        private Transform ChestTransform
        {
            get { return chestSpot != null ? chestSpot : transform; }
        }

        /// <summary>
        /// One shape, in world space, scaled with the camp object.
        /// </summary>
        private CollisionVolume ToVolume(Shape shape)
        {
            // lossyScale is taken with Abs so that a mirrored camp object still gives positive
            // extents.
            Vector3 scale = transform.lossyScale;
            Vector3 center = transform.TransformPoint(shape.offset);

            if (shape.kind == ShapeKind.Cylinder)
            {
                // The larger of the two horizontal scales.
                float radius = Mathf.Max(0.01f, shape.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));

                return new CollisionVolume
                {
                    Shape = VolumeShape.Cylinder,
                    Center = center.ToNumerics(),
                    HalfX = radius,
                    HalfY = 1f,
                    HalfZ = radius,
                    YawRadians = 0f,
                };
            }

            return new CollisionVolume
            {
                Shape = VolumeShape.Box,
                Center = center.ToNumerics(),
                HalfX = Mathf.Max(0.01f, shape.size.x * Mathf.Abs(scale.x) * 0.5f),
                HalfY = 1f,
                HalfZ = Mathf.Max(0.01f, shape.size.y * Mathf.Abs(scale.z) * 0.5f),
                YawRadians = (transform.eulerAngles.y + shape.yaw) * Mathf.Deg2Rad,
            };
        }

        /// <summary>
        /// Every entity spawner that is standing in the camp.
        /// </summary>
        public List<EntitySpawnerAuthoring> Members()
        {
            List<EntitySpawnerAuthoring> members = new List<EntitySpawnerAuthoring>();
            CampArea area = ToArea();
            if (area == null)
            {
                return members;
            }

            // This is a scene-wide search rebuilt on every call, and the gizmo methods call it
            // every editor repaint.
            foreach (EntitySpawnerAuthoring spawner in FindObjectsByType<EntitySpawnerAuthoring>())
            {
                var position = spawner.ToSpawner().Position;
                // Membership is tested on X and Z only, so a spawner's height never affects which
                // camp it belongs to.
                if (area.Contains(position.X, position.Z))
                {
                    members.Add(spawner);
                }
            }

            return members;
        }

        private void OnDrawGizmos()
        {
            if (shapes == null)
            {
                return;
            }

            Gizmos.color = gizmoColor;

            foreach (Shape shape in shapes)
            {
                CollisionVolume volume = ToVolume(shape);
                DrawShape(volume);
            }

            // A line from the camp object up to each member.
            Vector3 origin = transform.position + Vector3.up * PostHeight;
            foreach (EntitySpawnerAuthoring spawner in Members())
            {
                Gizmos.DrawLine(origin, Centre(spawner) + Vector3.up * 2f);
            }

            DrawChest();
        }

        /// <summary>
        /// The chest, where it is placed: a small wireframe box and a line out of its
        /// front, showing which way it faces.
        /// </summary>
        private void DrawChest()
        {
            if (chest == null)
            {
                return;
            }

            Transform spot = ChestTransform;
            // Only the spot's yaw is drawn, matching the yaw that ToChestSpot hands to the
            // simulation.
            Quaternion rotation = Quaternion.Euler(0f, spot.eulerAngles.y, 0f);

            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.95f);
            Gizmos.matrix = Matrix4x4.TRS(spot.position, rotation, Vector3.one);
            Gizmos.DrawWireCube(new Vector3(0f, 0.4f, 0f), new Vector3(1.0f, 0.8f, 0.7f));
            // This starts at the front face (z of 0.35, half the 0.7 depth) and points along the
            // local +Z direction, the way the chest faces.
            Gizmos.DrawLine(new Vector3(0f, 0.4f, 0.35f), new Vector3(0f, 0.4f, 1.5f));
            // Gizmos.matrix persists across draw calls, so it is reset here to keep later gizmos
            // in world space.
            Gizmos.matrix = Matrix4x4.identity;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.45f);

            // A ring around each member, its own radius plus a margin.
            foreach (EntitySpawnerAuthoring spawner in Members())
            {
                EntitySpawner core = spawner.ToSpawner();
                // The ring's radius is the spawner's radius plus a fixed 8 m margin.
                DrawRing(Centre(spawner), core.Radius + 8f);
            }
        }

        /// <summary>
        /// One shape as a flat outline at its footprint and another above it, joined by
        /// posts at the corners or around the circle.
        /// </summary>
        private static void DrawShape(CollisionVolume volume)
        {
            Vector3 center = new Vector3(volume.Center.X, volume.Center.Y, volume.Center.Z);

            if (volume.Shape == VolumeShape.Cylinder)
            {
                DrawRing(center, volume.HalfX);
                DrawRing(center + Vector3.up * PostHeight, volume.HalfX);

                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 2f / 8f;
                    Vector3 post = new Vector3(Mathf.Cos(angle) * volume.HalfX, 0f, Mathf.Sin(angle) * volume.HalfX);
                    Gizmos.DrawLine(center + post, center + post + Vector3.up * PostHeight);
                }

                return;
            }

            Quaternion rotation = Quaternion.Euler(0f, volume.YawRadians * Mathf.Rad2Deg, 0f);
            // The size has zero height, so each wire cube draws as a flat rectangle.
            Vector3 size = new Vector3(volume.HalfX * 2f, 0f, volume.HalfZ * 2f);

            Gizmos.matrix = Matrix4x4.TRS(center, rotation, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, size);
            Gizmos.DrawWireCube(Vector3.up * PostHeight, size);

            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 corner = new Vector3(x * volume.HalfX, 0f, z * volume.HalfZ);
                    Gizmos.DrawLine(corner, corner + Vector3.up * PostHeight);
                }
            }

            // This is reset so the member lines drawn after it stay in world space.
            Gizmos.matrix = Matrix4x4.identity;
        }

        private static Vector3 Centre(EntitySpawnerAuthoring spawner)
        {
            var position = spawner.ToSpawner().Position;
            return new Vector3(position.X, position.Y, position.Z);
        }

        private static void DrawRing(Vector3 centre, float radius, int segments = 48)
        {
            // The ring starts at angle 0 and closes at segment 48, which ends back at the starting
            // point.
            Vector3 previous = centre + Vector3.right * radius;

            for (int i = 1; i <= segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                Vector3 next = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
