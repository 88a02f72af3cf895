using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Yaw maths shared by creatures and blows. Yaw 0 faces +Z and grows toward +X, in radians.
    /// </summary>
    public static class Facing
    {
        /// <summary>
        /// The same turn wrapped into -PI (exclusive) up to PI, so it names the short way round.
        /// </summary>
        public static float Shortest(float radians) => FishFight.AngleBetween(radians, 0f);

        /// <summary>
        /// The yaw that looks from <paramref name="from"/> at <paramref name="to"/> on the ground
        /// plane; NaN when the two stand on the same spot, as there is nothing to face.
        /// </summary>
        public static float Toward(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            if (dx == 0f && dz == 0f) return float.NaN;
            return MathF.Atan2(dx, dz);
        }

        /// <summary>
        /// Turns <paramref name="current"/> toward <paramref name="target"/> the short way, by at
        /// most <paramref name="maxTurn"/>; a target within reach is taken exactly.
        /// </summary>
        public static float TurnToward(float current, float target, float maxTurn)
        {
            float delta = Shortest(target - current);
            if (delta > maxTurn) delta = maxTurn;
            else if (delta < -maxTurn) delta = -maxTurn;
            return Shortest(current + delta);
        }
    }
}
