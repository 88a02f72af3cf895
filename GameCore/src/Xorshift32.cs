namespace GameCore
{
    /// <summary>
    /// A seeded xorshift random source: the same seed gives the same sequence.
    /// </summary>
    public struct Xorshift32
    {
        private uint _state;

        /// <summary>
        /// A zero state would make xorshift return zero forever, so a zero seed is replaced by a
        /// fixed nonzero seed.
        /// </summary>
        public Xorshift32(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

        public uint Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        public int NextInclusive(int min, int max)
        {
            if (max <= min)
                return min;
            // Taking the remainder gives a value from min to max, both included; it leans slightly
            // toward low values when the span does not divide 2^32.
            return min + (int)(Next() % (uint)(max - min + 1));
        }
    }
}
