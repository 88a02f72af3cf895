using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The curtain drawn over a hop between scenes or worlds. While it is up, views that draw the
    /// world keep nothing of it on screen, since the next session reuses its ids.
    /// </summary>
    public class TransitionCurtain : MonoBehaviour
    {
        /// <summary>The curtain in the scene, if there is one.</summary>
        public static TransitionCurtain Instance { get; private set; }

        /// <summary>Whether the curtain is down over the world; set by whoever makes the hop.</summary>
        public bool IsUp { get; set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
