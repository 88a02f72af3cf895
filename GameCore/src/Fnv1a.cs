using System;

namespace GameCore
{
    /// <summary>
    /// 64-bit FNV-1a. Client and server compare the hashes built with it (content, tuning, dialogue
    /// option and quest step ids), so its definition never changes.
    /// </summary>
    public static class Fnv1a
    {
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>Folds every byte of <paramref name="data"/> into <paramref name="seed"/>.</summary>
        public static ulong Hash(byte[] data, ulong seed = OffsetBasis)
        {
            ulong hash = seed;
            foreach (byte b in data)
            {
                hash = Step(hash, b);
            }
            return hash;
        }

        /// <summary>Folds the four little-endian bytes of <paramref name="value"/> into the hash.</summary>
        public static ulong Combine(ulong hash, int value)
        {
            uint bits = (uint)value;
            hash = Step(hash, (byte)bits);
            hash = Step(hash, (byte)(bits >> 8));
            hash = Step(hash, (byte)(bits >> 16));
            return Step(hash, (byte)(bits >> 24));
        }

        /// <summary>Folds the float's bit pattern, as <see cref="Combine(ulong, int)"/> does an int.</summary>
        public static ulong Combine(ulong hash, float value)
            => Combine(hash, BitConverter.SingleToInt32Bits(value));

        private static ulong Step(ulong hash, byte b) => (hash ^ b) * Prime;
    }
}
