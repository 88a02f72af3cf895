namespace GameCore
{
    /// <summary>
    /// The garment slots a character's look is made of.
    /// </summary>
    public static class AppearanceSlots
    {
        /// <summary>Every slot but None, in slot order; callers list regions and bones in this order.</summary>
        public static readonly AppearanceSlot[] All =
        {
            AppearanceSlot.Shirt,
            AppearanceSlot.Trousers,
            AppearanceSlot.Head,
            AppearanceSlot.Hands,
            AppearanceSlot.Feet,
            AppearanceSlot.MainHand,
            AppearanceSlot.OffHand,
            AppearanceSlot.Carried,
            AppearanceSlot.Hair,
        };

        /// <summary>The slots worn on the body, which the wardrobe lists; the held ones are left out.</summary>
        public static readonly AppearanceSlot[] Worn =
        {
            AppearanceSlot.Shirt,
            AppearanceSlot.Trousers,
            AppearanceSlot.Head,
            AppearanceSlot.Hands,
            AppearanceSlot.Feet,
            AppearanceSlot.Hair,
        };

        /// <summary>Whether the slot hangs off a hand bone rather than being worn on the body.</summary>
        public static bool IsHeld(AppearanceSlot slot)
            => slot == AppearanceSlot.MainHand || slot == AppearanceSlot.OffHand || slot == AppearanceSlot.Carried;

        public static string Label(AppearanceSlot slot) => slot switch
        {
            AppearanceSlot.Shirt    => "Shirt",
            AppearanceSlot.Trousers => "Trousers",
            AppearanceSlot.Head     => "Head",
            AppearanceSlot.Hands    => "Hands",
            AppearanceSlot.Feet     => "Feet",
            AppearanceSlot.MainHand => "Main hand",
            AppearanceSlot.OffHand  => "Off hand",
            AppearanceSlot.Carried  => "Carried",
            AppearanceSlot.Hair     => "Hair",
            _                       => string.Empty,
        };
    }
}
