using UnityEngine;
using UnityEngine.Serialization;
using GameCore;

namespace GameClient
{
    /// <summary>
    /// Authoring component for a scene's <see cref="GameCore.EntitySpawner"/> list.
    ///
    /// Not a <c>Box2DColliderAuthoring</c>: that one is a <c>MonoBehaviour</c> wearing a
    /// <c>SimShape</c> interface purely so a single-shape baker could carry it, and an entity
    /// spawner needs five values rather than a shape's two. Wearing the interface would put
    /// it on every one of its own pickers for nothing — the same small compromise that
    /// already makes the interactable markers show up as collider slots, which is worth not
    /// repeating here.
    ///
    /// <para>
    /// A spawner authors the <b>region creatures live in</b>, not the spot they appear
    /// on. Its transform position is that marker — the server casts down from just above
    /// it to find the first ground — and <c>spawnRadius</c> is how far from it creatures
    /// may be. Authoring a spread is not optional, and placing it is no longer as
    /// dangerous as it once was: see <see cref="EntitySpawner.Radius"/>.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Glimgoria/Entity Spawner")]
    public class EntitySpawnerAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("What appears here. Create definitions from Assets > Create > Glimgoria > Entity. Adding a new sort of creature is a new asset here, not a code change.")]
        private EntityDefAsset definition;

        [SerializeField, Tooltip("Offset from this transform's position, in local space. " +
                                 "This is the marker: where the server starts looking for ground, " +
                                 "and the centre of the Spawn Radius. Put it on the floor somewhere " +
                                 "a creature could stand.")]
        private Vector3 center = Vector3.zero;

        [FormerlySerializedAs("scatterRadius")]
        [SerializeField, Tooltip("How far from the marker creatures may appear, in metres " +
                                 "(multiplied by this object's scale). They appear anywhere a creature " +
                                 "could walk to from the marker inside this radius, at ANY height — every " +
                                 "level of a cave, up ramps and down drops — and never inside rock, props, " +
                                 "walls or deep water. A marker in a cave only ever uses that cave; one " +
                                 "outside never goes into one. So one spawner with a radius the size of the " +
                                 "cave fills the whole cave.\n\n" +
                                 "Each creature then wanders round where IT appeared, by its definition's " +
                                 "Roam Radius (the faint outer ring), and is leashed from there — or, if its " +
                                 "definition Roams, travels all over this same area.\n\n" +
                                 "Under 1m the spawner is a spot: things appear exactly on the marker, which " +
                                 "is what a shopkeeper or a guard at a post wants.\n\n" +
                                 "Select the spawner and press Show Where They Appear to see the places in " +
                                 "the Scene view.")]
        private float spawnRadius = 3f;

        [SerializeField, Tooltip("How many to keep alive. Each one that dies comes back after " +
                                 "its definition's respawn time, at a fresh place inside the Spawn Radius.")]
        private int count = 1;

        [SerializeField, Tooltip("Wireframe colour in the scene view. No effect on anything.")]
        private Color gizmoColor = new Color(0.4f, 0.9f, 0.5f, 0.9f);

        public EntitySpawner ToSpawner()
        {
            // The largest absolute axis of the world scale is used, so a non-uniform or mirrored
            // transform can only make the radius bigger, never smaller or negative.
            float scale = Mathf.Max(
                Mathf.Abs(transform.lossyScale.x),
                Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));

            return new EntitySpawner
            {
                DefId = definition != null ? definition.Id : 0,
                Position = transform.TransformPoint(center).ToNumerics(),
                Radius = Mathf.Max(0f, spawnRadius * scale),
                Count = Mathf.Max(0, count)
            };
        }

        void OnDrawGizmos()
        {
            // The gizmo is built from the same ToSpawner result the bake uses, so the rings show
            // the scaled radius that is actually sent.
            EntitySpawner spawn = ToSpawner();

            Vector3 position = new Vector3(spawn.Position.X, spawn.Position.Y, spawn.Position.Z);

            Gizmos.color = gizmoColor;
            DrawRing(position, spawn.Radius, Vector3.right, Vector3.forward);

            // A vertical tick to show where the centre is once the radius grows past itself.
            Gizmos.DrawLine(position, position + Vector3.up * 2f);

            // How far a wanderer may stray from where it appeared: a dim ring, because it is
            // scenery rather than a promise about where things stand.
            if (definition is WanderDefAsset wandering && !wandering.Roams && wandering.RoamRadius > 0f)
            {
                Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);
                // The roam ring is drawn from the edge of the spawn radius. A creature can appear
                // at the rim and then wander by RoamRadius more from there.
                DrawRing(position, spawn.Radius + wandering.RoamRadius, Vector3.right, Vector3.forward);
            }

            CombatDef combat = definition != null ? definition.Combat : null;
            // A definition with no combat, or combat that does no damage, gets no reach or leash
            // rings.
            if (combat == null || combat.MaxDamage <= 0) { return; }

            // How far this creature's swing reaches, if it lands a melee hit at all — the same
            // number the server tests with, so the selected scene shows the hit it will actually
            // make rather than an approximation of one.
            Gizmos.color = new Color(1f, 0.35f, 0.2f, 0.8f);
            Vector3 reachCenter = position;
            float range = CombatRules.EnemyProfileFor(combat).Range;
            BodySize body = definition.Body;
            // The reach is measured against a player-sized target, so it depends on this
            // creature's body size as well as its weapon range.
            DrawRing(reachCenter, CombatRules.ReachBetween(range, body, BodySize.Player), Vector3.right, Vector3.forward);

            // And the leash: how far the creature will follow before it gives up the chase.
            Gizmos.color = new Color(0.4f, 0.7f, 1f, 0.5f);
            DrawRing(position, CombatRules.LeashRangeFor(combat), Vector3.right, Vector3.forward);
        }

        static void DrawRing(Vector3 center, float radius, Vector3 axisA, Vector3 axisB, int segments = 32)
        {
            // A zero radius draws nothing, so a spot spawner shows only the vertical tick.
            if (radius <= 0f) { return; }

            Vector3 previous = center + axisA * radius;
            for (int i = 1; i <= segments; i++)
            {
                // The loop runs through i equal to segments, which closes the ring back at its
                // starting point.
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                Vector3 next = center + (axisA * Mathf.Cos(angle) + axisB * Mathf.Sin(angle)) * radius;
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }

        /// <summary>What appears here. Read by each scene's bake.</summary>
        public EntityDefAsset Definition => definition;

        /// <summary>How many to keep alive, once the world is in.</summary>
        public int Count => count;

        /// <summary>
        /// Where the picture draws the appearances. The one number the bake cannot turn into a
        /// disc, because a cave's reach is not a circle — see
        /// <see cref="Box2DWorldLoader.AttachEntitySpawnDiscs"/>.
        /// </summary>
        public float AuthoredRadius => spawnRadius;
    }
}
