using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Where a place sounds like itself — birdsong under a forest, a bell over a graveyard — faded by how far away the
    /// character is.
    ///
    /// <para>Holds the clips and the shape of its fade. Holds no audio source.</para>
    ///
    /// <para>"One bed" is the whole of the model. However many of these overlap the character, <c>AmbientAudio</c> plays
    /// the loudest place by itself and fades the others under it. They never sum — a wind loop used by three zones is not
    /// played three times where they overlap.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Glimgoria/Ambient Zone")]
    public class AmbientZone : MonoBehaviour
    {
        [Tooltip("The clips this place layers in. Several is the normal case — a forest is wind through trees AND birds. " +
                 "Two zones naming the same clip share one voice, so a wind loop used by three zones does not stack up where " +
                 "they overlap.")]
        [SerializeField] private AudioClip[] clips = System.Array.Empty<AudioClip>();

        [Tooltip("Full volume within this many metres of this transform, measured flat in XZ.")]
        [SerializeField] private float inner = 30f;

        [Tooltip("Silent beyond this many metres. Between the two it fades in. Make the gap wide — a few seconds of " +
                 "walking — or arriving reads as a switch being thrown.")]
        [SerializeField] private float outer = 60f;

        [Tooltip("How loud this place gets at full weight, before the master ambient level.")]
        [Range(0f, 1f)] [SerializeField] private float volume = 1f;

        [Tooltip("Wireframe colour in the scene view. No effect on anything.")]
        [SerializeField] private Color gizmoColor = new Color(0.45f, 0.9f, 0.55f, 0.9f);

        /// <summary>The clips in this place, for <c>AmbientAudio</c> to be handed.</summary>
        public System.Collections.Generic.IReadOnlyList<AudioClip> Clips => clips;

        /// <summary>
        /// How present this place is at a point, 0..1: full inside <c>Inner</c>, nothing past <c>Outer</c>, and a
        /// smoothed ramp between. Measured flat, so a cave roof does not mute the forest in its own garden.
        /// </summary>
        public float WeightAt(Vector3 point)
        {
            // Distance is taken in XZ only, so height never changes the weight: a point 10 m above
            // the centre still reads as distance 0.
            Vector3 at = transform.position;
            float dx = point.x - at.x;
            float dz = point.z - at.z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);

            // Clamped so a mis-authored pair — Inner above Outer — flattens the ramp rather than producing a negative.
            float far = Mathf.Max(outer, 0f);
            // Clamping Inner into 0..Outer means Near never exceeds Far, so the ramp denominator
            // below is never negative.
            float near = Mathf.Clamp(inner, 0f, far);

            if (distance <= near) return volume;
            // Equal radii would divide by zero below; with the gap at Epsilon or less, the edge is
            // a hard step from volume to silence.
            if (distance >= far || far - near <= Mathf.Epsilon) return 0f;

            // With Inner 30 and Outer 60, a point 45 m away is halfway, SmoothStep of 0.5 is 0.5,
            // so the weight is half of volume; the ends ease in and out rather than changing slope
            // abruptly.
            return volume * Mathf.SmoothStep(0f, 1f, (far - distance) / (far - near));
        }

        private void OnDrawGizmos()
        {
            Vector3 at = transform.position;

            // The outer ring draws at about a third of the colour's alpha so the two radii read
            // apart.
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);
            ZoneGizmos.DrawCircle(at, Mathf.Max(outer, 0f));
            Gizmos.color = gizmoColor;
            ZoneGizmos.DrawCircle(at, Mathf.Clamp(inner, 0f, Mathf.Max(outer, 0f)));
        }
    }
}
