using UnityEngine;

namespace Unity.FPS.UI
{
    public class QuitGameButton : MonoBehaviour
    {

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        /// <summary>
        /// Application.Quit does nothing in the editor, so the log line is the only visible sign
        /// there that the button was pressed.
        /// </summary>
        public void QuitGame()
        {
            Debug.Log("Test");
            Application.Quit();
        }
    }
}
