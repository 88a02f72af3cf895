using System;

namespace GameCore
{
    /// <summary>
    /// What creatures hear: loud work draws idle ones within their hearing range to look.
    /// </summary>
    public static class HearingRules
    {
        /// <summary>An investigating creature walks at 0.6 of 8 m/s, 0.24 m a tick.</summary>
        private const float InvestigateMetersPerTick = 0.6f * SimConstants.MoveSpeed * SimConstants.TickDelta;

        /// <summary>Ticks an investigating creature needs to walk <paramref name="distance"/>.</summary>
        public static int TravelTicksFor(float distance)
            => (int)MathF.Ceiling(distance / InvestigateMetersPerTick);

        /// <summary>Whether every yield of this gathering skill makes a noise: picks ring on rock.</summary>
        public static bool IsLoud(SkillId skill) => skill == SkillId.Mining;
    }
}
