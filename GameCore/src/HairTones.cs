namespace GameCore
{
    /// <summary>
    /// Which colour the hair is drawn in, next to <c>HairStyle</c>'s shape.
    /// </summary>
    public static class HairTones
    {
        public static readonly HairTone[] All =
        {
            HairTone.Black,
            HairTone.Brown,
            HairTone.Auburn,
            HairTone.Ginger,
            HairTone.Blonde,
            HairTone.Grey,
            HairTone.White,
        };

        public static int Count => All.Length;

        /// <summary>
        /// Whether the byte names one of the seven.
        /// </summary>
        public static bool IsDefined(byte value)
            => value <= (byte)HairTone.White;

        /// <summary>The human-readable caption for a colour, for the build view.</summary>
        public static string Label(HairTone tone) => tone switch
        {
            HairTone.Black  => "Black",
            HairTone.Brown  => "Brown",
            HairTone.Auburn => "Auburn",
            HairTone.Ginger => "Ginger",
            HairTone.Blonde => "Blonde",
            HairTone.Grey   => "Grey",
            HairTone.White  => "White",
            _               => "White",
        };

        /// <summary>
        /// The material asset a colour is drawn with, under any `Resources`
        /// folder — one per colour, named by the enum value.
        /// </summary>
        public static string MaterialPath(HairTone tone) => "HairTones/" + tone;
    }
}
