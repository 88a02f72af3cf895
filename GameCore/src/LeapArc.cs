using System;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The ballistic line of a leap or a shove. Movement flies it with no steering and full
    /// gravity, so the launch velocity alone decides where it comes down.
    /// </summary>
    public static class LeapArc
    {
        /// <summary>
        /// The launch velocity and flight ticks that bring a body from <paramref name="from"/>
        /// down on <paramref name="landing"/>. The leap crosses the ground at
        /// <see cref="Abilities.LeapSpeed"/> but flies at least
        /// <see cref="Abilities.LeapMinFlightTicks"/>, and longer while it would leave the ground
        /// slower than <see cref="Abilities.LeapMinLaunchSpeed"/>; false when no flight up to
        /// <see cref="Abilities.LeapMaxFlightTicks"/> will do.
        /// </summary>
        public static bool TryPlan(Vector3 from, Vector3 landing, out Vector3 launchVelocity, out int ticks)
        {
            float dx = landing.X - from.X;
            float dz = landing.Z - from.Z;
            float reach = MathF.Sqrt(dx * dx + dz * dz);
            int first = (int)MathF.Ceiling(reach / (Abilities.LeapSpeed * SimConstants.TickDelta));
            if (first < Abilities.LeapMinFlightTicks) first = Abilities.LeapMinFlightTicks;

            // A short drop would leave the ground barely moving; a longer flight throws it up
            // higher first, so it still reads as a leap.
            for (ticks = first; ticks <= Abilities.LeapMaxFlightTicks; ticks++)
            {
                launchVelocity = VelocityFor(dx, landing.Y - from.Y, dz, ticks);
                if (launchVelocity.LengthSquared() >= Abilities.LeapMinLaunchSpeed * Abilities.LeapMinLaunchSpeed)
                    return true;
            }
            launchVelocity = default;
            ticks = 0;
            return false;
        }

        /// <summary>
        /// The state taking off on <paramref name="launchVelocity"/>. The leap keeps
        /// <see cref="Abilities.LeapGraceTicks"/> beyond its planned flight, so float drift that
        /// lands it a tick late does not hand it back to walking mid-air.
        /// </summary>
        public static CharacterState Launch(in CharacterState state, Vector3 launchVelocity, int ticks)
        {
            var next = state;
            int leapTicks = ticks + Abilities.LeapGraceTicks;
            next.Velocity = launchVelocity;
            next.LeapTicks = (byte)(leapTicks > byte.MaxValue ? byte.MaxValue : leapTicks);
            next.OnGround = false;
            return next;
        }

        /// <summary>
        /// The velocity that carries a body <paramref name="distance"/> along the flat unit
        /// <paramref name="direction"/> and brings it down on level ground after
        /// <paramref name="flightTicks"/>.
        /// </summary>
        public static Vector3 Shove(Vector2 direction, float distance, int flightTicks)
        {
            return VelocityFor(direction.X * distance, 0f, direction.Y * distance, flightTicks);
        }

        private static Vector3 VelocityFor(float dx, float rise, float dz, int ticks)
        {
            float seconds = ticks * SimConstants.TickDelta;
            // Movement takes a tick of gravity off before each move, so n ticks fall
            // g·dt²·n(n+1)/2. Aiming LeapLandingDip below the ground makes the last tick touch it.
            float vy = (rise - Abilities.LeapLandingDip) / seconds
                + SimConstants.Gravity * SimConstants.TickDelta * (ticks + 1) * 0.5f;
            return new Vector3(dx / seconds, vy, dz / seconds);
        }
    }
}
