using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A place of cover, marked on a prop, that a scared fish can make for.
    ///
    /// Attached to the root of a water prop — a bed of reeds out in the lake, piled
    /// rocks — it gives a fish an obstacle to head to once it has been scared.
    ///
    /// Scene view → Gizmos shows a solid ring where the cover ends, and a dashed
    /// ring where a fish counts as having reached it.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Prividor/Fish Cover")]
    public sealed class FishCoverAuthoring : MonoBehaviour
    {
        [Tooltip("Where the cover's middle is, relative to this object, in its local "
               + "space. For a prop whose pivot is not where the fish should head for.")]
        public Vector3 centre;

        /// <summary>
        /// The seven tenths is applied inside FishCover, not here; the dashed ring draws whatever
        /// Reach that type gives.
        /// </summary>
        [Tooltip("How big the cover is, in metres, measured flat from its centre. "
               + "A fish that gets seven tenths of the way in has reached it and hides "
               + "there — so make it a little wider than a post a fish cannot swim "
               + "through, and about as wide as a reed bed.")]
        [Min(0.5f)]
        public float radius = 2.0f;

        [Tooltip("How far the prop sways, in degrees, while a fish is eyeing it or "
               + "hiding in it. Nought for something that should not move, like a stone.")]
        [Range(0f, 15f)]
        public float swayDegrees = DefaultSway;

        /// <summary>The sway a prop gets unless set otherwise.</summary>
        const float DefaultSway = 4f;

        /// <summary>Where the cover's middle is, in the world, now.</summary>
        public Vector3 WorldCentre => transform.TransformPoint(centre);

        /// <summary>
        /// The cover as the model keeps it.
        ///
        /// Built on demand rather than cached, so a cover moved in the Scene view is
        /// current the next time it is asked for.
        /// </summary>
        public FishCover ToCover()
        {
            // Only x and z go to the model, so the cover is flat and the centre's height is
            // ignored.
            var at = WorldCentre;
            return new FishCover(at.x, at.z, radius);
        }

        /// <summary>
        /// Faint on every cover in view, bright on the selected one, so the chosen cover stands out
        /// among many.
        /// </summary>
        private void OnDrawGizmos() => DrawRings(new Color(0.35f, 0.8f, 1f, 0.35f));

        private void OnDrawGizmosSelected() => DrawRings(new Color(0.35f, 0.8f, 1f, 0.95f));

        private void DrawRings(Color colour)
        {
            var at = WorldCentre;
            Gizmos.color = colour;
            Ring(at, radius, dashed: false);
            // Reach is read from a FishCover built from the same centre and radius, so the dashed
            // ring always matches what the model counts as reached.
            var reached = new FishCover(at.x, at.z, radius).Reach;
            Ring(at, reached, dashed: true);
        }

        private static void Ring(Vector3 at, float r, bool dashed)
        {
            // 48 segments keep the ring smooth, and being even makes the dashes alternate evenly
            // all the way round.
            const int Steps = 48;
            for (var i = 0; i < Steps; i++)
            {
                // Skipping every odd segment leaves 24 drawn pieces with equal gaps, which makes
                // the ring dashed.
                if (dashed && (i & 1) == 1)
                {
                    continue;
                }

                // Sin on x and cos on z start the ring at local forward and lay it flat on the
                // water plane.
                var a = i / (float)Steps * Mathf.PI * 2f;
                var b = (i + 1) / (float)Steps * Mathf.PI * 2f;
                Gizmos.DrawLine(at + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r),
                                at + new Vector3(Mathf.Sin(b) * r, 0f, Mathf.Cos(b) * r));
            }
        }
    }
}
