namespace GameCore
{
    /// <summary>
    /// Wire tokens naming body regions, shared by both ends.
    /// </summary>
    /// <remarks>
    /// Two nouns drift from the "region name equals slot name" symmetry:
    /// Shirt clothes the Torso, and Trousers clothes the Legs.
    /// </remarks>
    public static class AppearanceRegions
    {
        public const string Torso = "Torso";
        public const string Legs = "Legs";
        public const string Hands = "Hands";
        public const string Feet = "Feet";

        /// <summary>
        /// The region a body-garment slot fades, or the empty string for the
        /// slots that have none.
        /// </summary>
        public static string For(AppearanceSlot slot) => slot switch
        {
            AppearanceSlot.Shirt    => Torso,
            AppearanceSlot.Trousers => Legs,
            AppearanceSlot.Hands    => Hands,
            AppearanceSlot.Feet     => Feet,
            _                       => string.Empty,
        };

        /// <summary>The four regions, in slot order.</summary>
        public static string[] All()
        {
            // Sized for every slot, though only the four body-garment slots add a name; the rest
            // map to the empty string and are skipped.
            var names = new System.Collections.Generic.List<string>(AppearanceSlots.All.Length);
            foreach (var slot in AppearanceSlots.All)
            {
                // Order follows AppearanceSlots.All, so reordering that array reorders the result.
                var name = For(slot);
                if (name.Length > 0) names.Add(name);
            }
            return names.ToArray();
        }
    }
}
