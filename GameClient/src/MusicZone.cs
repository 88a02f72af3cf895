using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Where a place has a song — a forest, a town, each with its own music.
    ///
    /// <para>A component of its own, and deliberately NOT an <see cref="AmbientZone"/>: the two answer different
    /// questions. An ambient zone is a bed blended by distance all the time; a song starts a beat after somebody
    /// arrives, plays one at a time with rests between, and fades out when they leave.</para>
    ///
    /// <para>Holds the songs and the shape of its range. Holds no audio source: <c>MusicAudio</c> plays one song for
    /// the whole client, so wherever the character is there is a single deck and a single volume fader for it to be.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Glimgoria/Music Zone")]
    public class MusicZone : MonoBehaviour
    {
        [Tooltip("The songs this place plays — one at a time, at random, never the same one twice running, with a rest " +
                 "between them. One clip is fine: it plays, rests, plays again.")]
        [SerializeField] private AudioClip[] clips = System.Array.Empty<AudioClip>();

        [Tooltip("A visit begins when the character comes within this many metres of this transform, measured flat " +
                 "in XZ. The song starts a beat after that, at full volume — so put this where somebody is properly " +
                 "IN the place, not at its edge.")]
        [SerializeField] private float inner = 30f;

        [Tooltip("A visit ends beyond this many metres, and the song stops. Between the two the song gets quieter with " +
                 "distance, so walking out is a fade. Keep a real gap — a few seconds of walking — or crossing the edge " +
                 "twice restarts the song twice. Setting it close to Inner is a hard edge with a short fade, which is " +
                 "what some MMOs do at a town gate.")]
        [SerializeField] private float outer = 60f;

        [Tooltip("How loud this place's music is at full weight, before the music level in Settings.")]
        [Range(0f, 1f)] [SerializeField] private float volume = 1f;

        [Tooltip("Wireframe colour in the scene view. No effect on anything. Amber by default so it reads apart " +
                 "from an ambient zone's green.")]
        [SerializeField] private Color gizmoColor = new Color(0.95f, 0.72f, 0.28f, 0.9f);

        /// <summary>The songs in this place, for <c>MusicAudio</c> to be handed.</summary>
        public IReadOnlyList<AudioClip> Clips => clips;

        /// <summary>
        /// Whether there is anything to play. A zone with no clips still mounts — silently, with a note from
        /// <c>MusicAudio</c> — so leaving one unfilled fails by an inspector reading, not by a component error.
        /// </summary>
        public bool HasMusic
        {
            get
            {
                // A zone whose array holds only nulls counts as having no music, and MusicAudio
                // never enters it.
                for (var index = 0; index < clips.Length; index++) if (clips[index] != null) return true;

                return false;
            }
        }

        /// <summary>Enter at Inner, where the weight is full.</summary>
        public bool IsInside(Vector3 point) => DistanceTo(point) <= Near;

        /// <summary>Beyond Outer the visit ends.</summary>
        public bool IsOutside(Vector3 point) => DistanceTo(point) >= Far;

        /// <summary>
        /// How present this place is at a point, 0..1: full inside <c>Inner</c>, nothing past <c>Outer</c>, and the
        /// same smoothed ramp <see cref="AmbientZone.WeightAt"/> uses between them.
        /// </summary>
        public float WeightAt(Vector3 point)
        {
            var distance = DistanceTo(point);
            var far = Far;
            var near = Near;

            if (distance <= near) return volume;
            // Equal radii would divide by zero below; with the gap at Epsilon or less, the edge is
            // a hard step from volume to silence.
            if (distance >= far || far - near <= Mathf.Epsilon) return 0f;

            // With Inner 30 and Outer 60, 45 m away gives half of volume; a song then plays at
            // that fraction of its envelope.
            return volume * Mathf.SmoothStep(0f, 1f, (far - distance) / (far - near));
        }

        // Clamped so a mis-authored pair — Inner above Outer — flattens the ramp rather than producing a negative.
        private float Far => Mathf.Max(outer, 0f);

        /// <summary>
        /// Clamped into 0..Far so Near never exceeds Far, which also keeps the enter threshold
        /// inside the exit threshold.
        /// </summary>
        private float Near => Mathf.Clamp(inner, 0f, Far);

        private float DistanceTo(Vector3 point)
        {
            var at = transform.position;
            var dx = point.x - at.x;
            var dz = point.z - at.z;

            // XZ only, so a character on a bridge over the centre is fully inside.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private void OnDrawGizmos()
        {
            var at = transform.position;

            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, gizmoColor.a * 0.35f);
            ZoneGizmos.DrawCircle(at, Far);
            Gizmos.color = gizmoColor;
            ZoneGizmos.DrawCircle(at, Near);
        }
    }
}
