using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Where a moving still-fishing spot is put out, and how long it and each of its catches take.
    /// </summary>
    public static class FishingSpotRules
    {
        // Dry ground must be this close, so somebody on the bank can reach the spot.
        private const float BankReach = 2.5f;
        private const float BankStep = 0.5f;

        // A spot that moves on lands at least this far from where it was, when it can.
        private const float MoveAtLeast = 4f;

        private const int Attempts = 48;

        /// <summary>
        /// A random point within <paramref name="radius"/> of <paramref name="centre"/> that is water
        /// of body <paramref name="pond"/> (any water for <see cref="CollisionWorld.AnyWater"/>)
        /// with a bank beside it; when <paramref name="avoid"/>, one well away from
        /// (<paramref name="avoidX"/>, <paramref name="avoidZ"/>) if there is one, else the
        /// farthest found. False when no such point turns up.
        /// </summary>
        public static bool TryPlace(CollisionWorld collision, Vector3 centre, float radius, int pond, bool avoid,
            float avoidX, float avoidZ, ref Xorshift32 rng, out float x, out float z)
        {
            x = centre.X;
            z = centre.Z;
            bool found = false;
            float farthest = -1f;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                float angle = FishFight.NextUnit(ref rng) * (float)(2.0 * Math.PI);
                // The square root spreads the points evenly over the disc.
                float distance = (float)Math.Sqrt(FishFight.NextUnit(ref rng)) * Math.Max(0f, radius);
                float px = centre.X + (float)Math.Sin(angle) * distance;
                float pz = centre.Z + (float)Math.Cos(angle) * distance;
                if (!IsBesideBank(collision, pond, px, pz, centre.Y)) continue;

                float dx = px - avoidX;
                float dz = pz - avoidZ;
                float away = avoid ? dx * dx + dz * dz : float.MaxValue;
                if (away <= farthest) continue;
                farthest = away;
                x = px;
                z = pz;
                found = true;
                if (away >= MoveAtLeast * MoveAtLeast) break;
            }
            return found;
        }

        /// <summary>Water of the body at the point, and dry ground within reach of it.</summary>
        private static bool IsBesideBank(CollisionWorld collision, int pond, float x, float z, float feetY)
        {
            if (!collision.IsGroundUnderWater(pond, x, z, feetY)) return false;
            for (float step = BankStep; step <= BankReach; step += BankStep)
            {
                for (int i = 0; i < FishFight.AroundX.Length; i++)
                {
                    if (!collision.IsGroundUnderWater(x + FishFight.AroundX[i] * step, z + FishFight.AroundZ[i] * step, feetY))
                        return true;
                }
            }
            return false;
        }

        /// <summary>How long a spot stays put: the authored stay, a quarter either side.</summary>
        public static int StayTicks(int stayTicks, ref Xorshift32 rng)
        {
            return Jitter(stayTicks, ref rng);
        }

        /// <summary>How long until the next catch at a spot: the authored interval, a quarter either side.</summary>
        public static int CatchTicks(int intervalTicks, ref Xorshift32 rng)
        {
            return Jitter(intervalTicks, ref rng);
        }

        private static int Jitter(int ticks, ref Xorshift32 rng)
        {
            int spread = ticks / 4;
            return Math.Max(1, ticks + rng.NextInclusive(-spread, spread));
        }
    }
}
