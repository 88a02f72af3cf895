namespace GameClient
{
    /// <summary>Which layers of the interface may show right now.</summary>
    public static class UiTier
    {
        /// <summary>
        /// Whether text drawn in the world (bars and labels over heads) may show: not while the
        /// character screen is up in front of the world.
        /// </summary>
        public static bool WorldText() => !CharacterIntroPanel.IsShowing;
    }
}
