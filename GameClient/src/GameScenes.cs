using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameClient
{
    /// <summary>Scene names shared between the client's scene loads.</summary>
    public static class GameScenes
    {
        public const string Login = "Login";
        /// <summary>
        /// The world scene's name in the build settings.
        /// </summary>
        public const string World = "SampleScene";

        /// <summary>
        /// Starts loading <paramref name="sceneName"/> in place of the current scenes, or logs a
        /// helpful error and returns null if it isn't in the build settings (e.g. a freshly-built
        /// project where the Login scene hasn't been generated yet).
        /// </summary>
        public static AsyncOperation TryLoad(string sceneName)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError($"The scene '{sceneName}' is not in the build settings, so it cannot be loaded. Run Glimgoria > Build Login Scene, which puts both scenes there in the right order.");
                return null;
            }

            // Single mode unloads every open scene.
            return SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }
    }
}
