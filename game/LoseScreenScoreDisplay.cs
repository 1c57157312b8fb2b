/*
 * Shows the final score and the saved high score on the lose screen. The score comes from a
 * SceneNameHolder found at Start by the object name Scene Holder, and the high score is read from
 * PlayerPrefs every frame.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Unity.FPS.Game;

public class LoseScreenScoreDisplay : MonoBehaviour
{
    public GameObject sceneObject;
    public SceneNameHolder sceneHolder;
    public TextMeshProUGUI scoreDisplay;
    public TextMeshProUGUI highScoreDisplay;
    
    void Start()
    {
        if (GameObject.Find("Scene Holder")) {
            sceneObject = GameObject.Find("Scene Holder");
            sceneHolder = sceneObject.GetComponent<SceneNameHolder>();
        }
    }

    void Update()
    {
        // If no holder was found or assigned, neither text is touched.
        if (sceneHolder) {
            scoreDisplay.text = "Final Score: " + sceneHolder.score.ToString();
            highScoreDisplay.text = "High Score:" + PlayerPrefs.GetInt("highScore", 0).ToString();
        }
    }
}
