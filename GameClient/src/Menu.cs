namespace GameClient
{
    /// <summary>Where the game's own items sit in the editor's Create and Add Component menus.</summary>
    public static class Menu
    {
        public const string Root = "Game/";
    }
}
