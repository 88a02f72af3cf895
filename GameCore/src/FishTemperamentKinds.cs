namespace GameCore
{
    /// <summary>
    /// The temperament kinds a catch tier may carry.
    /// </summary>
    public static class FishTemperamentKinds
    {
        /// <summary>`true` for a defined kind.</summary>
        public static bool IsDefined(byte value) => value <= (byte)FishTemperamentKind.Monster;
    }
}
