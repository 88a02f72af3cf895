using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// A shoal's road events. One is picked by weight, its band stacked in table order as in
    /// <see cref="CatchTable"/>.
    /// </summary>
    public sealed class HaulEventTable
    {
        private readonly HaulEventTier[] _tiers;

        public HaulEventTable(HaulEventTier[] tiers)
        {
            _tiers = tiers ?? Array.Empty<HaulEventTier>();
        }

        public int Count => _tiers.Length;

        public HaulEventTier At(int index) => _tiers[index];

        /// <summary>The sum of the positive weights: the top of the roll.</summary>
        public static int TotalWeight(IReadOnlyList<HaulEventTier> tiers)
        {
            int total = 0;
            for (var i = 0; i < tiers.Count; i++)
                if (tiers[i].Weight > 0) total += tiers[i].Weight;
            return total;
        }

        /// <summary>
        /// The tier whose band holds <paramref name="roll"/> (1 up to
        /// <see cref="TotalWeight"/>). With weights 3 and 1, rolls 1–3 take the first and 4 the
        /// second; false for a roll outside every band.
        /// </summary>
        public static bool TryPick(IReadOnlyList<HaulEventTier> tiers, int roll, out HaulEventTier tier)
        {
            int floor = 0;
            for (var i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].Weight <= 0) continue;
                floor += tiers[i].Weight;
                if (roll <= floor && roll > floor - tiers[i].Weight)
                {
                    tier = tiers[i];
                    return true;
                }
            }
            tier = default;
            return false;
        }
    }
}
