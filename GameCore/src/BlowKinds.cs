namespace GameCore
{
    /// <summary>
    /// Helpers for the kind of force a blow lands as, read from the byte that carries it.
    /// </summary>
    public static class BlowKinds
    {
        /// <summary>
        /// True for a value a blow can land as.
        /// </summary>
        public static bool IsDefined(int value) => value >= (int)BlowKind.Normal && value <= (int)BlowKind.Critical;

        /// <summary>An out-of-range byte is read as the common kind.</summary>
        public static BlowKind FromByte(byte value) => IsDefined(value) ? (BlowKind)value : BlowKind.Normal;
    }
}
