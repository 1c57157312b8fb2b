/*
 * In every scene except MainMenu, which is skipped by name, each OnGUI pass draws a fixed IMGUI
 * box showing the active scene's name and a two-line note.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    // Static placeholder UI for non-gameplay scenes (MainMenu has its own UI).
    public class PregameSceneBootstrap : MonoBehaviour
    {
        private void OnGUI()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene == "MainMenu")
            {
                return;
            }

            GUI.Box(new Rect(20f, 20f, 520f, 110f), GUIContent.none);
            GUI.Label(new Rect(36f, 32f, 490f, 28f), "PREGAME SETUP — " + scene);
            GUI.Label(new Rect(36f, 60f, 490f, 56f), "Use MainMenu for Steam/local party.\nFindGame / Lobby stubs reserved for later.");
        }
    }
}
