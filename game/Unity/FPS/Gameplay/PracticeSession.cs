/*
 * Reports whether the active scene is the practice scene, matched by exact name.
 */
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    // Solo training scene.
    public static class PracticeSession
    {
        public const string SceneName = "PracticeArena";
        public static bool IsActive => SceneManager.GetActiveScene().name == SceneName;
    }
}
