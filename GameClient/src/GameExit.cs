using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The game as a whole leaving — not logging out, not a scene change.
    /// </summary>
    public static class GameExit
    {
        public static void Quit()
        {
            // Does nothing in the editor's play mode.
            Application.Quit();
        }
    }
}
