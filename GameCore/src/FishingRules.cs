using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The tuning of fishing, shared by the server and the client: where a cast lands, how long a
    /// bite takes, how the line works on a fish, how luck and a rod raise a catch's chance, and
    /// what a catch pays.
    /// </summary>
    public static class FishingRules
    {
        // A hook lands 2 to 16 tiles out, the cast's circle, and 8 out when there is water there.
        private const float MinCastDistance = 2f;
        private const float MaxCastDistance = 16f;
        private const float CastDistance = 8f;

        private const float CastStep = 0.5f;

        // A cast that finds no water straight ahead swings out this far each way, a step at a time.
        private const float SearchStep = (float)(Math.PI / 12.0);

        private const int MinBiteTicks = 40;
        private const int MaxBiteTicks = 160;

        /// <summary>
        /// Where a cast straight along <paramref name="yaw"/> lands: the water of body
        /// <paramref name="pond"/> (or any, with <see cref="CollisionWorld.AnyWater"/>) nearest the
        /// usual cast distance along the line. False, with the hook at that distance, when the line
        /// crosses no such water.
        /// </summary>
        public static bool TryFindHook(CollisionWorld collision, int pond, Vector3 from, float yaw, out float hookX, out float hookZ)
        {
            float sin = (float)Math.Sin(yaw);
            float cos = (float)Math.Cos(yaw);
            hookX = from.X + sin * CastDistance;
            hookZ = from.Z + cos * CastDistance;
            if (collision == null) return false;

            bool found = false;
            float best = float.MaxValue;
            for (float distance = MinCastDistance; distance <= MaxCastDistance; distance += CastStep)
            {
                float x = from.X + sin * distance;
                float z = from.Z + cos * distance;
                float off = Math.Abs(distance - CastDistance);
                // Ties go to the nearer point, which is met first.
                if (off >= best || !collision.IsGroundUnderWater(pond, x, z, from.Y)) continue;
                best = off;
                hookX = x;
                hookZ = z;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// As <see cref="TryFindHook"/>, but when the water is not straight ahead the cast swings
        /// either side of <paramref name="yaw"/>, nearest first, until it finds some or has gone all
        /// the way round. False means no water of the body within the cast's circle.
        /// </summary>
        public static bool TryFindHookNear(CollisionWorld collision, int pond, Vector3 from, float yaw, out float hookX, out float hookZ)
        {
            if (TryFindHook(collision, pond, from, yaw, out hookX, out hookZ)) return true;
            for (int step = 1; step * SearchStep <= Math.PI + 0.001f; step++)
            {
                if (TryFindHook(collision, pond, from, yaw + step * SearchStep, out float x, out float z)
                    || TryFindHook(collision, pond, from, yaw - step * SearchStep, out x, out z))
                {
                    hookX = x;
                    hookZ = z;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ticks from the cast to the bite, 2 to 8 seconds, worked out from the bite's seed alone so
        /// that every client told the seed knows when the fish will take.
        /// </summary>
        public static int BiteDelayTicks(uint seed)
        {
            var rng = new Xorshift32(seed);
            return rng.NextInclusive(MinBiteTicks, MaxBiteTicks);
        }

        /// <summary>
        /// A run's progress per second: a fish let swim where it wants tires slowly, one held a
        /// quarter turn or more off the way it wants to go tires four times as fast.
        /// </summary>
        public static float TirePerSecond(float losing)
        {
            float held = Math.Min(1f, Math.Abs(losing) / (float)(Math.PI / 2.0));
            return 0.125f + 0.375f * held;
        }

        /// <summary>
        /// How much (0 to 1) a taut line pulls across a fish: the part of the pull square to its
        /// heading, weaker over a long line.
        /// </summary>
        public static float LineAcross(float headingToFisher, float heading, float fisherDistance)
        {
            float across = Math.Abs((float)Math.Sin(FishFight.AngleBetween(headingToFisher, heading)));
            // Full within 8 tiles, half at 16, never below 0.4.
            float reach = fisherDistance > 8f ? Math.Max(0.4f, 8f / fisherDistance) : 1f;
            return across * reach;
        }

        /// <summary>
        /// How fast (tiles a second) a taut line draws in a running fish swimming at
        /// <paramref name="angle"/> from the fisher's direction: 0.2 when it runs straight away,
        /// 0.7 across, 1.2 when it heads in.
        /// </summary>
        public static float LineHoldAt(float angle)
        {
            return 0.2f + 0.5f * (1f + (float)Math.Cos(angle));
        }

        /// <summary>
        /// One flop on land toward water <paramref name="distance"/> away: a third of the way,
        /// never shorter than 0.55 or longer than 2.2.
        /// </summary>
        public static float FlopLength(float distance)
        {
            return Math.Max(0.55f, Math.Min(2.2f, distance / 3f));
        }

        /// <summary>
        /// A tier's chance out of 1000 as parts per million of the catch roll, a quarter likelier for
        /// each point of luck.
        /// </summary>
        public static int LuckyChancePpm(int chance, int luck)
        {
            long ppm = (long)Math.Max(0, chance) * 1000L * (4 + Math.Max(0, luck)) / 4;
            return (int)Math.Min(1000000L, ppm);
        }

        /// <summary>
        /// Whether a rod helps with a fish needing <paramref name="needed"/>: a fish open to all is
        /// within any rod, and one with a level only within a rod of that skill at that level or
        /// above.
        /// </summary>
        public static bool RodReaches(CatchRod rod, SkillRequirement needed)
        {
            if (needed.IsEmpty) return true;
            return !rod.Reach.IsEmpty && rod.Reach.Skill == needed.Skill && rod.Reach.Level >= needed.Level;
        }

        /// <summary>
        /// A chance raised by a rod's finer-fish percent: all of it for fine and pristine fish, a
        /// tenth for a trophy, none for an ordinary fish.
        /// </summary>
        public static int RodChancePpm(int chance, FishGrade grade, int finerFishPercent)
        {
            // Tenths of the percent that this grade takes.
            int tenths = grade == FishGrade.Fine || grade == FishGrade.Pristine ? 10 : grade == FishGrade.Trophy ? 1 : 0;
            long ppm = chance + (long)chance * Math.Max(0, finerFishPercent) * tenths / 1000L;
            return (int)Math.Min(1000000L, ppm);
        }

        /// <summary>A find pays a tenth of the shoal's xp, at least 1.</summary>
        public static int FindXp(int xp)
        {
            return xp > 0 ? Math.Max(1, xp / 10) : 0;
        }

        /// <summary>
        /// The shoal's xp scaled by what the fish caught is worth against its staple fish; the
        /// shoal's own xp when either is worth nothing.
        /// </summary>
        public static int XpForFish(int xp, int worth, int baseWorth)
        {
            if (worth <= 0 || baseWorth <= 0) return xp;
            return (int)(((long)xp * worth + baseWorth / 2) / baseWorth);
        }

        /// <summary>
        /// What a landed fish pays with the fight's luck left (3 for a clean fight): all of it
        /// when clean, down to a tenth when every bit of luck was lost.
        /// </summary>
        public static int CatchXp(int xp, int luck)
        {
            int kept = Math.Max(0, Math.Min(3, luck));
            return (int)(((long)xp * (1 + 3 * kept) + 5) / 10);
        }

        /// <summary>How much of the walk input the body gets in a fishing phase.</summary>
        public static float MovementScaleFor(FishingPhase phase)
        {
            switch (phase)
            {
                // The cast is going out, and the strike is a moment's hold.
                case FishingPhase.Ready:
                case FishingPhase.Take:
                    return 0f;
                // A line in the water, or a fish on it, is walked with slowly.
                case FishingPhase.Bite:
                    return 0.5f;
                case FishingPhase.Pull:
                    return 0.6f;
                // Running for a landed fish, or walking off a still spot, is full speed.
                default:
                    return 1f;
            }
        }

        /// <summary>Whether the body keeps facing the aim, rather than its walk, while it moves.</summary>
        public static bool FacesAimWhileMoving(FishingPhase phase)
        {
            return phase == FishingPhase.Ready || phase == FishingPhase.Bite
                || phase == FishingPhase.Take || phase == FishingPhase.Pull;
        }

        /// <summary>Whether the body turns to the float or the fish on the line.</summary>
        public static bool FacesTheCatch(FishingPhase phase)
        {
            return phase == FishingPhase.Bite || phase == FishingPhase.Take
                || phase == FishingPhase.Pull || phase == FishingPhase.Still;
        }
    }
}
