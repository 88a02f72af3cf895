using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A creature that stands where its spawner put it, and steps somewhere
    /// else a little while later; <b>or</b>, when <see cref="roams"/> is on,
    /// one that travels across its spawner's area, stays a while at each
    /// place, and goes on.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Wander", fileName = "NewWanderDef")]
    public class WanderDefAsset : EntityDefAsset
    {
        /// <summary>
        /// Travel across the spawner's whole area instead of strolling round where
        /// it appeared. A roamer walks to somewhere else its spawner could have
        /// put it — or to a live vein when one is near — stays a while, and goes on,
        /// so one spawner's creatures spread through a whole cave and move about it.
        /// It never leaves the spawner's area, and a cave spawner's creatures never
        /// leave the cave.
        ///
        /// Roam Radius then means how far one trip may go, and the pauses how long
        /// it stays at each place.
        /// </summary>
        [Tooltip(
            "Travel across the spawner's whole area instead of strolling round where it appeared. " +
            "A roamer walks to somewhere else its spawner could have put it — or to a live vein when " +
            "one is near — stays a while, and goes on, so one spawner's creatures spread through a " +
            "whole cave and move about it. It never leaves the spawner's area, and a cave spawner's " +
            "creatures never leave the cave.\n\n" +
            "Roam Radius then means how far one trip may go, and the pauses how long it stays at each place.")]
        [SerializeField] private bool roams;

        /// <summary>
        /// The one flag picks between pacing round the spawn point and roaming the spawner's area.
        /// </summary>
        public override EntityBehaviour Behaviour => roams ? EntityBehaviour.Roam : EntityBehaviour.Wander;

        /// <summary>True when this one travels between places rather than pacing round one.</summary>
        public bool Roams => roams;

        /// <summary>How far it may travel, in metres.</summary>
        public float RoamRadius => roamRadius;

        /// <summary>
        /// How far from its spawn point it will stray, in metres. Measured from where
        /// it was spawned rather than from where it currently is, so one that gets
        /// pushed around a corner comes home instead of drifting across the map a leg
        /// at a time.
        ///
        /// For a creature that <b>Roams</b>: how far one trip may go, from wherever it
        /// is. 15–30m is a good start in a cave.
        /// </summary>
        [Tooltip(
            "How far from its spawn point it will stray, in metres. Measured from where it was spawned " +
            "rather than from where it currently is, so one that gets pushed around a corner comes home " +
            "instead of drifting across the map a leg at a time.\n\n" +
            "For a creature that ROAMS: how far one trip may go, from wherever it is. 15–30m is a good " +
            "start in a cave.")]
        [SerializeField] private float roamRadius = 6f;

        /// <summary>
        /// Shortest time it stands still on arriving, in seconds. Converted to
        /// ticks at bake time, because the server counts in the simulation's
        /// clock.
        /// </summary>
        [Tooltip("Shortest time it stands still on arriving, in seconds. Converted to ticks at bake " +
                 "time, because the server counts in the simulation's clock.")]
        [SerializeField] private float pauseSecondsMin = 1.5f;

        /// <summary>
        /// Longest time it stands still. A range rather than one number because
        /// twenty chickens pausing in lockstep read as one chicken rendered
        /// twenty times.
        /// </summary>
        [Tooltip("Longest time it stands still. A range rather than one number because twenty chickens " +
                 "pausing in lockstep read as one chicken rendered twenty times.")]
        [SerializeField] private float pauseSecondsMax = 4f;

        public override EntityDef ToCoreDef()
        {
            // Seconds are turned into ticks here, so the core definition never sees seconds.
            return new WanderDef(
                Id, Key, DisplayName, PrefabKey, OptionArray(),
                roamRadius, PauseTicks(pauseSecondsMin), PauseTicks(pauseSecondsMax),
                Body, DialogueId, Combat, RespawnTicks, Appearance, BillboardKey, null, roams: roams);
        }

        /// <summary>
        /// Twenty ticks a second: 1.5s gives 30 ticks and 4s gives 80. Negative input clamps to 0
        /// rather than yielding a negative pause.
        /// </summary>
        private static int PauseTicks(float seconds)
            => Mathf.Max(0, Mathf.RoundToInt(seconds * SimConstants.TickRate));

        public override string Validate()
        {
            string common = base.Validate();
            if (common != null) return common;

            // Zero and negative radii are both rejected, so a baked wander always has somewhere to
            // go.
            if (roamRadius <= 0f)
            {
                return $"has a roam radius of {roamRadius}, so it would wander to exactly where " +
                       "it is standing. Give it a real radius, or use an Idle definition.";
            }
            // Checked before the range test, so a negative minimum reports itself rather than a
            // bad range.
            if (pauseSecondsMin < 0f)
                return $"pauses for {pauseSecondsMin}s, which is not a duration.";
            // Equal minimum and maximum pass, giving a fixed pause.
            if (pauseSecondsMax < pauseSecondsMin)
                return $"pauses for {pauseSecondsMin}..{pauseSecondsMax}s, which is not a range.";
            return null;
        }

        /// <summary>
        /// Warns when a pacing wander that fights has a leash no wider than its
        /// roam radius, so it could wander past its own leash.
        /// </summary>
        public override string Warn()
        {
            // A shared problem is reported first and ends the check, so only one warning is shown
            // at a time.
            string common = base.Warn();
            if (common != null) return common;

            // Only a pacing wander is measured against its leash — a roamer travels a
            // long way by design.
            if (!roams && Combat != null && Combat.MaxDamage > 0)
            {
                // Only fighting creatures get here, since MaxDamage must be above zero.
                float leash = CombatRules.LeashRangeFor(Combat);
                // Equal leash and radius warn too, because a creature at the edge of its radius
                // would already be at its leash.
                if (leash <= RoamRadius)
                {
                    return $"has a leash of {leash}m inside its roam radius of {RoamRadius}m, so " +
                           "it can wander past its own leash and will give up the instant anything " +
                           "hits it. Make the leash comfortably wider than the radius.";
                }
            }
            return null;
        }
    }
}
