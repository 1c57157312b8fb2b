/*
 * Tallies money, score and kills from each enemy kill event and saves any new best score to
 * PlayerPrefs at once. Each frame it also copies the score onto the SceneNameHolder of an object
 * named "Scene Holder", if that object existed at Start.
 */
using Unity.FPS.Game;
using UnityEngine;

public class MoneyAndScoreManager : MonoBehaviour
{
    public int money;
    public int score;

    public int kills;

    public GameObject sceneObject;
    public SceneNameHolder sceneHolder;
 
    private void Start()
    {
        EventManager.AddListener<EnemyKillEvent>(OnEnemyKilled);
        if (GameObject.Find("Scene Holder"))
        {
            sceneObject = GameObject.Find("Scene Holder");
            sceneHolder = sceneObject.GetComponent<SceneNameHolder>();
        }
    }

    private void Update()
    {
        if(sceneObject != null) sceneHolder.score = score;
    }

    private void OnDestroy()
    {
        EventManager.RemoveListener<EnemyKillEvent>(OnEnemyKilled);
    }

    public void OnEnemyKilled(EnemyKillEvent evt)
    {
        money += evt.money;
        score += evt.money;
        kills++;
        CheckHighScore();
    }

    public void CheckHighScore()
    {
        // A missing key reads as 0, so the first positive score is always saved.
        if(score > PlayerPrefs.GetInt("highScore", 0))
        {
            PlayerPrefs.SetInt("highScore", score);
        }
    }
}
