namespace GameCore
{
    /// <summary>
    /// Wire tokens naming bones, shared by both ends.
    /// </summary>
    public static class AppearanceAttachments
    {
        public const string RightHand = "hand.R";
        public const string LeftHand  = "hand.L";
        public const string Spine     = "spine.001";

        /// <summary>
        /// The point a projectile leaves from at the end of a cast.
        /// </summary>
        public const string TipAnchor = "Tip";

        /// <summary>
        /// The socket a slot weights its carried bone into, or the empty string
        /// for the slots that are not carried.
        /// </summary>
        public static string For(AppearanceSlot slot) => slot switch
        {
            AppearanceSlot.MainHand => RightHand,
            AppearanceSlot.OffHand  => LeftHand,
            AppearanceSlot.Carried  => Spine,
            _                       => string.Empty,
        };

        /// <summary>The bones a carried slot can name, in slot order.</summary>
        public static string[] All()
        {
            // Same shape as the region list: only MainHand, OffHand and Carried name a bone, so at
            // most three entries come back.
            var names = new System.Collections.Generic.List<string>(AppearanceSlots.All.Length);
            foreach (var slot in AppearanceSlots.All)
            {
                // An empty name marks a slot that carries nothing and is dropped rather than
                // returned as a blank bone.
                var name = For(slot);
                if (name.Length > 0) names.Add(name);
            }
            return names.ToArray();
        }
    }
}
