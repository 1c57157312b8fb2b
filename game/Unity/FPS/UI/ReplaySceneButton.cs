/*
 * A button that loads the scene name stored in a SceneNameHolder. It fires either through
 * LoadTargetScene or when it is selected and Submit is pressed. On LoseScene it re-reads the
 * holder every frame, so the name is current when the button fires.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Unity.FPS.Gameplay;
using Unity.FPS.Game;

namespace Unity.FPS.UI
{
    public class ReplaySceneButton : MonoBehaviour
    {

        public string SceneName = "";
        public GameObject sceneObject;
        
        // Update is called once per frame
        void Update()
        {
            if (SceneManager.GetActiveScene().name == "LoseScene") {
                if (GameObject.Find("Scene Holder")) {
                    sceneObject = GameObject.Find("Scene Holder");
                    SceneName = sceneObject.GetComponent<SceneNameHolder>().sceneName;
                }
            }
            if (EventSystem.current.currentSelectedGameObject == this.gameObject && Input.GetButtonDown("Submit")){
                LoadTargetScene();
            }
        }

        public void LoadTargetScene() {
            // sceneObject stays null when no object named Scene Holder was found or assigned, and
            // then the fixed VoidSpace scene loads instead of SceneName.
            if (sceneObject != null){
                SceneManager.LoadScene(SceneName);
            } else {
                SceneManager.LoadScene("VoidSpace");
            }
        }

    }
}
