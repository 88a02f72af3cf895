using System;

namespace GameCore
{
    /// <summary>
    /// What one caught fish weighs, around the typical weight of its kind.
    /// </summary>
    public static class FishWeight
    {
        // The spread of the exponential tail, as a share of the typical weight. With it about two
        // fish in three are within a fifth of typical, one in 350 or so is twice it and one in
        // 75,000 or so three times it.
        private const double Spread = 0.19;

        /// <summary>
        /// A catch's weight in grams: as often under <paramref name="typicalGrams"/> as over it,
        /// never down to nothing, and the bigger the rarer with no cap. 0 for a typical weight of 0
        /// (not a fish). Draws from <paramref name="rng"/> once whatever the weight.
        /// </summary>
        public static int Roll(int typicalGrams, ref Xorshift32 rng)
        {
            uint draw = rng.Next();
            if (typicalGrams <= 0) return 0;

            // The top bit picks the side; the other 31 give a uniform in (0, 1], so the log is finite.
            double uniform = ((draw & 0x7FFFFFFFu) + 1.0) / 2147483648.0;
            double tail = 1.0 + Spread * -Math.Log(uniform);
            double factor = (draw & 0x80000000u) != 0 ? tail : 1.0 / tail;
            return Math.Max(1, (int)Math.Round(typicalGrams * factor));
        }
    }
}
