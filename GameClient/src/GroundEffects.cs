using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Spawns and lingers the effect a <see cref="GroundEffectMessage"/> names. Knows nothing about who sent it or why.
    /// </summary>
    /// <remarks>
    /// <para>An effect is held past its time until its particles have died, rather than only until its own duration, which would cut a trail short.</para>
    /// </remarks>
    [RequireComponent(typeof(SimRunner))]
    public class GroundEffects : MonoBehaviour
    {
        /// <summary>The radius disc's tint: violet under a spell, sand under anything else.</summary>
        private static readonly Color Footprint = new Color(0.65f, 0.35f, 1f, 0.35f);
        private static readonly Color Landing = new Color(0.85f, 0.78f, 0.65f, 0.4f);

        private sealed class Live
        {
            public GroundSector Disc;
            public GameObject Particles;
            public ParticleSystem[] Systems;
            public Vector3 Position;
            public AbilityId Ability;
            public float SecondsLeft;
        }

        private readonly List<Live> _live = new List<Live>();
        private SimRunner _runner;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            CollisionWorld collision = _runner.Collision;

            // With no ready client, every effect is torn down at once rather than left to linger.
            if (client == null || !client.IsReady)
            {
                ReleaseAll();
                return;
            }

            GroundEffectMessage message;
            while (client.TryDequeueGroundEffect(out message)) Spawn(message, collision);

            // Walked backwards, so RemoveAt does not skip the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Live live = _live[i];
                live.SecondsLeft -= Time.deltaTime;

                // Out of time: stop emitting, and let the particles already out finish before the effect goes.
                if (live.SecondsLeft <= 0f)
                {
                    // A lingering effect stays in the list and is checked again each frame. Its
                    // disc is already gone, so the Rebuild below is never reached for it.
                    if (Linger(live)) continue;
                    Release(live);
                    _live.RemoveAt(i);
                    continue;
                }

                // The disc is laid over the collision world again each frame.
                if (collision != null)
                {
                    // The fixed 0 and PI go into Rebuild's direction and angle arguments on every
                    // call, here and in Spawn.
                    live.Disc.Rebuild(live.Position, 0f, Abilities.GroundRadius(live.Ability),
                        Mathf.PI, live.Position.y, collision, 0f);
                }
            }
        }

        private void Spawn(in GroundEffectMessage message, CollisionWorld collision)
        {
            var ability = (AbilityId)message.Ability;
            float radius = Abilities.GroundRadius(ability);
            // Abilities with no radius, or messages with no duration, spawn nothing at all.
            if (radius <= 0f || message.DurationTicks == 0) return;

            var position = new Vector3(message.X, message.Y, message.Z);
            var live = new Live
            {
                Ability = ability,
                Position = position,
                SecondsLeft = message.DurationTicks * SimConstants.TickDelta
            };

            live.Disc = new GroundSector("GroundEffect", Abilities.IsSpell(ability) ? Footprint : Landing, transform, 0f, 0.4f);
            // Laid over whatever it lands on.
            if (collision != null)
            {
                live.Disc.Rebuild(position, 0f, radius, Mathf.PI, position.y, collision, 0f);
            }

            // An ability with no effect prefab shows only its disc.
            GameObject prefab = Resources.Load<GameObject>(Abilities.GroundEffectPath(ability));
            if (prefab != null)
            {
                live.Particles = Instantiate(prefab, position, prefab.transform.rotation, transform);
                // Grabbed once, so the wait for an effect to die does not have to search the whole tree for each look.
                live.Systems = live.Particles.GetComponentsInChildren<ParticleSystem>();
            }

            _live.Add(live);
        }

        /// <summary>Tears down the disc, stops the particles emitting and returns whether any of them are still alive, so nothing is torn away mid-trail.</summary>
        private static bool Linger(Live live)
        {
            if (live.Disc != null)
            {
                // The disc goes as soon as time is up, while the particles may still run on. The
                // field is nulled so a later pass does not destroy it twice.
                if (live.Disc.Root != null) Destroy(live.Disc.Root);
                live.Disc = null;
            }

            bool alive = false;
            if (live.Systems != null)
            {
                for (int i = 0; i < live.Systems.Length; i++)
                {
                    ParticleSystem system = live.Systems[i];
                    if (system == null) continue;

                    // Stop emitting without destroying mid-trail: the trail belongs to particles already spawned.
                    if (system.isEmitting) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);

                    // False means IsAlive checks only this system. Each child is already in
                    // Systems, so each is checked there.
                    alive |= system.IsAlive(false);
                }
            }

            return alive;
        }

        private void ReleaseAll()
        {
            for (int i = 0; i < _live.Count; i++) Release(_live[i]);
            _live.Clear();
        }

        private static void Release(Live live)
        {
            if (live.Disc != null && live.Disc.Root != null) Destroy(live.Disc.Root);
            // Destroying the particles removes their child systems with them.
            if (live.Particles != null) Destroy(live.Particles);
        }
    }
}
