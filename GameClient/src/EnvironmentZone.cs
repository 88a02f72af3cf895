using UnityEngine;

namespace GameClient
{

    /// <summary>
    /// Where the scene is, and so what it looks like.
    ///
    /// One place in the world, on a disc around whatever transform it sits on.
    /// Fully the zone's own look within <see cref="inner"/> of that transform
    /// horizontally; the scene's baked look outside <see cref="outer"/>; a
    /// cross-fade through the band between.
    ///
    /// Position only, on purpose: no rotation, no size, no collider, no trigger
    /// event. "Somewhere" is a point. Two zones may overlap freely — where they
    /// do, the higher priority's look wins there, by the same blend.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Glimgoria/Environment Zone")]
    public class EnvironmentZone : MonoBehaviour
    {
        [Tooltip("Fully this place's look within this many metres of this transform, measured flat in XZ.")]
        [SerializeField] private float inner = 80f;

        [Tooltip("The scene's own look (or the zone under this one) beyond this many metres. Between the two the look "
               + "blends in. Make the gap a good walk — fifty metres or more — or the sky visibly changes gear at a line on the ground.")]
        [SerializeField] private float outer = 160f;

        [SerializeField] private EnvironmentSettings settings = new EnvironmentSettings();

        [Tooltip("Where two zones overlap, the higher priority is blended in after the lower and so wins where "
               + "it is. A region is 0; a glade inside it is 1; a cave mouth inside the glade is 2.")]
        [SerializeField] private int priority;

        [Tooltip("Wireframe colour in the scene view. No effect on anything. Sky blue by default so it reads apart from "
               + "an ambient zone's green and a music zone's amber.")]
        [SerializeField] private Color gizmoColor = new Color(0.45f, 0.7f, 1f, 0.9f);

        /// <summary>What this place is, or null if the field is empty. Null makes the zone a no-op rather than a crash.</summary>
        public EnvironmentSettings Settings => settings;

        public int Priority => priority;

        /// <summary>Under this far from the transform the zone's look is full strength, in metres. XZ only.</summary>
        public float Inner => Near;

        /// <summary>Beyond this far the scene's own look stands, in metres. XZ only.</summary>
        public float Outer => Far;

        /// <summary>How fully this place's look stands at a point: 1 inside <see cref="Inner"/>, 0 beyond <see cref="Outer"/>, blended between.</summary>
        public float WeightAt(Vector3 point)
        {
            // Only this transform's position is read, so rotating or scaling the zone object
            // changes nothing about where its look stands.
            Vector3 at = transform.position;
            float dx = point.x - at.x;
            float dz = point.z - at.z;
            // Height is ignored: a point straight above or below the centre is at distance zero.
            float distance = Mathf.Sqrt(dx * dx + dz * dz);

            float far = Far;
            float near = Near;
            // Checked before the far test, so when inner and outer meet the disc inside still gets
            // full weight rather than none.
            if (distance <= near)
            {
                return 1f;
            }

            // A band of zero width has no blend to divide by; past the inner edge such a zone
            // counts for nothing.
            if (distance >= far || far - near <= Mathf.Epsilon)
            {
                return 0f;
            }

            // Smooth both ways, so crossing the line does not change rate as well as gear.
            return Mathf.SmoothStep(0f, 1f, (far - distance) / (far - near));
        }

        /// <summary>
        /// A negative outer counts as zero, so the zone then covers only its exact centre column.
        /// </summary>
        private float Far => Mathf.Max(outer, 0f);

        /// <summary>
        /// Inner is held inside 0..Far, so an inner set larger than outer is cut back to outer.
        /// With 80 and 160, a point 120 m off gets (160-120)/80 = 0.5 before smoothing.
        /// </summary>
        private float Near => Mathf.Clamp(inner, 0f, Far);

        // Authors often place a zone below or beside the thing it describes, so
        // the disc is flat on the ground rather than split across its height.
        private void OnDrawGizmos()
        {
            Vector3 at = transform.position;
            // The outer ring is drawn at about a third of the colour's alpha so the full-strength
            // ring reads apart from it.
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);
            ZoneGizmos.DrawCircle(at, Far, 48);

            Gizmos.color = gizmoColor;
            ZoneGizmos.DrawCircle(at, Near, 48);
        }
    }
}
