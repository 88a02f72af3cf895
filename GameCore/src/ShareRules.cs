namespace GameCore
{
    /// <summary>
    /// How shared work is divided.
    /// </summary>
    public static class ShareRules
    {
        /// <summary>
        /// How long a person who joined someone&#39;s work shares it, in ticks. Six thousand
        /// is 300 seconds.
        /// </summary>
        public const int ShareWindowTicks = 6000;

        /// <summary>
        /// <paramref name="sharers"/> who share the action split its result: the quotient,
        /// with a remainder nobody is owed. One person is none, so the common case is
        /// unchanged.
        /// </summary>
        public static int ShareOf(int total, int sharers)
        {
            // One sharer or fewer (including zero or negative) keeps the whole total, avoiding
            // division by zero.
            if (sharers <= 1)
            {
                return total;
            }
            // Integer division drops the remainder: 10 split 3 ways gives 3 each.
            return total / sharers;
        }
    }
}
