using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Something airborne - a bolt, or a held thing thrown - travelling to where your swing meant it
    /// to land, drawn over <see cref="SwingLog.Swing.TravelTicks"/> and removed at that moment.
    ///
    /// Everything driving it is per client and cosmetic, like the rest of the combat visuals in this
    /// folder. Nothing here reaches back into the model: it carries no combat components and writes
    /// nothing, so losing every projectile leaves the game exactly as it was, just unadorned.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Projectile : MonoBehaviour
    {
        /// <summary>Where the projectile is headed. So the same flight works for a character and for
        /// an entity, both put in front of an aim rather than each growing their own copy of this
        /// class.</summary>
        public interface IAim
        {
            /// <summary>False once the target can no longer be aimed at, which is when a flight
            /// stops tracking it and carries on to where it last was.</summary>
            bool TryAim(int entityId, out Vector3 point);
        }
        [Tooltip("Metres per second, used only when the server said the blow had no flight — a motion with a picture but no speed. A real bolt flies over the time the server gave it, whatever this says.")]
        [SerializeField] private float fallbackSpeed = 20f;

        [Tooltip("Seconds after the swing before the bolt leaves the tip, so it can be lined up with the release frame of the clip rather than its first frame. The flight is shortened by this much so the bolt still lands when the damage does; a delay longer than the flight is clamped to it.")]
        [SerializeField] private float launchDelay;

        [Tooltip("How high the bolt rises above the straight line at the middle of its flight, in metres. Zero for a beam that goes straight; a little for something lobbed.")]
        [SerializeField] private float arcHeight;

        [Tooltip("How long the object stays after landing with its particle systems told to stop emitting, so a trail can finish rather than being cut off in the air.")]
        [SerializeField] private float lingerSeconds = 1f;

        [Tooltip("Spawned where the bolt lands, facing back along its flight, and left to destroy itself. Optional.")]
        [SerializeField] private GameObject impactPrefab;

        private IAim _aim;
        private int _targetId;
        private System.Func<bool> _stillHeld;
        private Transform _tip;
        private Vector3 _from;
        private Vector3 _lastAim;
        private float _flightSeconds;
        private float _elapsed;
        private bool _released;
        private bool _landed;
        private readonly List<ParticleSystem> _particles = new List<ParticleSystem>();

        public void Launch(Transform tip, IAim aim, int targetId, float flightSeconds)
        {
            _tip = tip;
            _aim = aim;
            _targetId = targetId;
            _from = tip != null ? tip.position : transform.position;
            _elapsed = 0f;
            _released = false;
            _landed = false;

            // aim must not be null here. An unaimable target makes the flight start and end at the
            // tip.
            if (!_aim.TryAim(_targetId, out _lastAim))
                _lastAim = _from;

            // Distance over speed is used only when no flight time was given: 10 m at 20 m/s takes
            // 0.5 s. The 0.01 floors keep a zero speed or a zero flight from dividing by zero.
            float total = flightSeconds > 0f
                ? flightSeconds
                : Vector3.Distance(_from, _lastAim) / Mathf.Max(0.01f, fallbackSpeed);

            // For example, a 0.5 s flight with a 0.2 s delay waits 0.2 s and flies 0.3 s, still
            // landing on time. A 0.8 s delay is clamped to 0.5 s, leaving only the 0.01 s floor.
            float wait = Mathf.Clamp(launchDelay, 0f, total);
            _flightSeconds = Mathf.Max(0.01f, total - wait);
            _elapsed = -wait;

            transform.position = _from;
            GetComponentsInChildren(true, _particles);
        }

        /// <summary>
        /// Launch something that comes off the body rather than appears in front of it - a thrown
        /// shield - so that while it waits to take its place it follows the hand instead of being
        /// drawn at a point it is not at.
        /// </summary>
        public void Launch(Transform tip, IAim aim, int targetId, float flightSeconds, float holdSeconds,
            System.Func<bool> stillHeld)
        {
            Launch(tip, aim, targetId, flightSeconds);
            // The hold adds to the launch delay, keeping elapsed negative for longer. The flight
            // length itself is unchanged.
            _elapsed -= Mathf.Max(0f, holdSeconds);
            _stillHeld = stillHeld;
        }

        private void Update()
        {
            if (_landed)
                return;

            _elapsed += Time.deltaTime;

            // Still waiting to be thrown - carried in the hand rather than in mid-flight.
            if (_elapsed < 0f)
            {
                // stillHeld is only asked while waiting. Once thrown, the flight always runs to
                // the end.
                if (_stillHeld != null && !_stillHeld())
                {
                    Destroy(gameObject);
                    // Destroy only takes effect at the end of the frame, so the flag stops later
                    // Updates from running before then.
                    _landed = true;
                    return;
                }
                if (_tip != null)
                {
                    _from = _tip.position;
                    transform.position = _from;
                }
                return;
            }

            if (!_released)
            {
                _released = true;
                if (_tip != null)
                    _from = _tip.position; // it has left the tip; fly from where it has got to
            }

            // A target that can no longer be aimed at stops being tracked; the flight carries on
            // to where it last was rather than turning the wrong way or vanishing
            if (_aim != null && _aim.TryAim(_targetId, out var now))
                _lastAim = now;

            float t = Mathf.Clamp01(_elapsed / _flightSeconds);
            var previous = transform.position;
            var next = Vector3.Lerp(_from, _lastAim, t);
            // This is a parabola peaking at the midpoint. With arcHeight 2 it adds 1.5 m at t =
            // 0.25 and 2 m at t = 0.5, and zero at both ends.
            next.y += 4f * arcHeight * t * (1f - t);
            transform.position = next;

            var heading = next - previous;
            // The projectile faces along this frame's movement. This is skipped when it is nearly
            // still, because a zero look vector gives no rotation.
            if (heading.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(heading);

            if (t >= 1f)
                Land();
        }

        private void Land()
        {
            _landed = true;

            if (impactPrefab != null)
            {
                // Facing back along the flight, so a burst or a spark comes off the way it went in
                var back = _from - _lastAim;
                var rot = back.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(back) : Quaternion.identity;
                Instantiate(impactPrefab, _lastAim, rot);
            }

            // Emission stops but live particles keep playing, so a trail finishes during the
            // linger before the object is destroyed.
            for (int i = 0; i < _particles.Count; i++)
            {
                if (_particles[i] != null)
                    _particles[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            Destroy(gameObject, Mathf.Max(0f, lingerSeconds));
        }
    }
}
