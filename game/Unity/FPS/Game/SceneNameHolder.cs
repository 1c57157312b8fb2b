using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Lives on the "Scene Holder" object of a level and survives the load of the lose screen,
    /// carrying the final score and the level to play again.
    /// </summary>
    public class SceneNameHolder : MonoBehaviour
    {
        public int score;
        /// <summary>Level to play again.</summary>
        public string sceneName;

        private static SceneNameHolder s_Current;

        private void Awake()
        {
            // A replayed level brings its own holder; the one from the previous run is dropped so
            // only the fresh score is found.
            if (s_Current != null && s_Current != this)
                Destroy(s_Current.gameObject);
            s_Current = this;

            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (s_Current == this)
                s_Current = null;
        }
    }
}
