/*
 * Places one interactable in a scene: which definition it is, where its reach is centred, and how
 * far that reach extends in world metres. ToInteractable bakes these into the core's Interactable
 * record. Before baking, it runs a one-time migration, so radii authored when reach still scaled
 * with the prop keep their size. OnValidate and the scene gizmo both go through that same
 * migration, and Reset marks a freshly added component as already current.
 */
using GameCore;
using UnityEngine;

namespace GameClient
{
    [DisallowMultipleComponent]
    [AddComponentMenu(Menu.Root + "Interactable")]
    public class InteractableAuthoring : MonoBehaviour
    {
        [Tooltip("What this is. Create definitions from Assets > Create > " +
                 "Glimgoria > Interactable. Adding a new sort of fishing spot is " +
                 "a new asset here, not a code change.")]
        [SerializeField] private InteractableDefAsset definition;

        [Tooltip("Offset from this transform's position, in local space. Put " +
                 "it where the player should stand near — the water's edge, not " +
                 "the middle of the lake.")]
        [SerializeField] private Vector3 center = Vector3.zero;

        [Tooltip("How close the player must be, in world metres — the prop's " +
                 "scale does not change it. Measured in three dimensions, so a " +
                 "clifftop directly above this does not count as standing at it.\n\n" +
                 "For a quest marker an 'ambush ... at' or 'summon ... at' line " +
                 "names, this is the size of the place: the ambush springs, or " +
                 "the NPC appears, once somebody on the step is inside it. Make " +
                 "it the room.")]
        [SerializeField] private float radius = 2.5f;

        [Tooltip("Wireframe colour in the scene view. No effect on anything.")]
        [SerializeField] private Color gizmoColor = new Color(1.0f, 0.85f, 0.3f, 0.9f);

        // Marks radii already calibrated against the prop's scale, so a scene
        // authored before the distance measure changed keeps the reach it was
        // given.
        private const int CurrentFormat = 1;
        /// <summary>
        /// A component serialized without this field reads as zero, so MigrateIfNeeded treats it as
        /// old; Reset sets the current format for new ones.
        /// </summary>
        [SerializeField, HideInInspector] private int formatVersion;

        /// <summary>
        /// The placed record. A marker with no definition carries id 0.
        /// </summary>
        public Interactable ToInteractable()
        {
            MigrateIfNeeded();
            // TransformPoint moves, rotates and scales the offset with the prop, while the radius
            // stays in plain metres.
            return new Interactable
            {
                DefId = definition != null ? definition.Id : 0,
                Position = transform.TransformPoint(center).ToNumerics(),
                Radius = radius,
            };
        }

        private void MigrateIfNeeded()
        {
            // Radii used to be scaled by the prop. Carrying the scale across
            // once leaves the authored reach exactly as it was.
            if (formatVersion >= CurrentFormat) return;

            Vector3 scale = transform.lossyScale;
            // Takes the largest absolute axis of the world scale. For example, radius 2.5 on a
            // prop scaled (2, -3, 1) becomes 7.5. Abs keeps a mirrored axis from making the radius
            // negative.
            radius *= Mathf.Max(Mathf.Abs(scale.x),
                                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            formatVersion = CurrentFormat;
        }
        private void OnValidate() => MigrateIfNeeded();
        private void Reset() => formatVersion = CurrentFormat;

        public InteractableDefAsset Definition => definition;

        private void OnDrawGizmos()
        {
            // Draws from the baked record, so the rings show exactly the position and radius that
            // are exported, migration included.
            Interactable reach = ToInteractable();
            Vector3 c = new Vector3(reach.Position.X, reach.Position.Y, reach.Position.Z);

            Gizmos.color = gizmoColor;
            DrawRing(c, reach.Radius, Vector3.right,   Vector3.forward);
            DrawRing(c, reach.Radius, Vector3.right,   Vector3.up);
            DrawRing(c, reach.Radius, Vector3.forward, Vector3.up);
        }

        private static void DrawRing(Vector3 center, float radius,
                                     Vector3 axisA, Vector3 axisB, int segments = 24)
        {
            Vector3 prev = center + axisA * radius;
            // With 24 segments, t runs from 2π/24 up to 2π, so the last segment closes back onto
            // the starting point.
            for (int i = 1; i <= segments; i++)
            {
                float t = i / (float)segments * Mathf.PI * 2f;
                Vector3 next = center + (axisA * Mathf.Cos(t) + axisB * Mathf.Sin(t)) * radius;
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }
    }
}
