using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Where the player appears, placed in a scene. Attach to an empty transform and put that in
    /// a prefab for a reusable spawn arrangement.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Prividor/Player Spawn")]
    public class PlayerSpawnAuthoring : MonoBehaviour
    {
        [Tooltip("Wireframe colour in the scene view. No effect on anything.")]
        [SerializeField] Color gizmoColor = new Color(0.35f, 0.75f, 1f, 0.9f);

        public Vector3 Position => transform.position;

        /// <summary>
        /// The player's capsule standing on the position: a ring at the feet, one at the head and
        /// four uprights between them.
        /// </summary>
        void OnDrawGizmos()
        {
            var origin = transform.position;
            Gizmos.color = gizmoColor;
            // The rings sit at the feet and at feet plus height, so the capsule is drawn standing
            // on the position rather than centred on it.
            DrawRing(origin, BodySize.Player.Radius);
            DrawRing(origin + Vector3.up * BodySize.Player.Height, BodySize.Player.Radius);
            for (int i = 0; i < 4; i++)
            {
                float angle = i / 4f * Mathf.PI * 2f;
                var edge = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * BodySize.Player.Radius;
                Gizmos.DrawLine(origin + edge, origin + edge + Vector3.up * BodySize.Player.Height);
            }

            // A tall, faint column so a spawn is findable when it is hidden inside a gate, a cave
            // mouth, or a group of trees.
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.4f);
            // The column is a fixed 12 units, independent of the body size, and drawn at 40% of
            // the colour's alpha.
            Gizmos.DrawLine(origin, origin + Vector3.up * 12f);
        }

        static void DrawRing(Vector3 center, float radius, int segments = 24)
        {
            // A zero or negative radius draws no ring. The four uprights are still drawn,
            // collapsed onto the origin.
            if (radius <= 0f) return;
            var prev = center + Vector3.right * radius;
            for (int i = 1; i <= segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                var next = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }
    }
}
