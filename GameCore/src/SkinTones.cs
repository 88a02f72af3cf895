namespace GameCore
{
    /// <summary>
    /// Which skin tone the hands and head are drawn in.
    /// </summary>
    /// <remarks>
    /// The materials live at fixed client paths keyed only by this enum's name.
    /// </remarks>
    public static class SkinTones
    {
        public static readonly SkinTone[] All =
        {
            SkinTone.Porcelain,
            SkinTone.Pale,
            SkinTone.Fair,
            SkinTone.Tan,
            SkinTone.Olive,
            SkinTone.Brown,
            SkinTone.Deep,
        };

        public static int Count => All.Length;

        /// <summary>Whether the byte names one of the seven.</summary>
        public static bool IsDefined(byte value) => value <= (byte)SkinTone.Deep;

        /// <summary>
        /// The human-readable caption for a tone, for the build view.
        /// </summary>
        public static string Label(SkinTone tone) => tone switch
        {
            SkinTone.Porcelain => "Porcelain",
            SkinTone.Pale      => "Pale",
            SkinTone.Fair      => "Fair",
            SkinTone.Tan       => "Tan",
            SkinTone.Olive     => "Olive",
            SkinTone.Brown     => "Brown",
            SkinTone.Deep      => "Deep",
            /* A value that is not one of the seven reads as the default tone. */_ => "Porcelain",
        };

        /// <summary>
        /// The material asset a tone is drawn with, under any <c>Resources</c>
        /// folder. One per tone, named by the enum value.
        /// </summary>
        /// <remarks>
        /// Porcelain is drawn with the authored body material itself, so it has
        /// no path.
        /// </remarks>
        public static string MaterialPath(SkinTone tone) => tone == SkinTone.Porcelain
            ? string.Empty
            : "SkinTones/" + tone;
    }
}
