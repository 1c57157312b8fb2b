using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Unity.FPS.UI
{
public class ScoreDisplay : MonoBehaviour
{
    public TextMeshProUGUI moneyDispaly;
    public TextMeshProUGUI scoreDisplay;
    public MoneyAndScoreManager scoreManager;
    

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // scoreManager must be assigned in the inspector, because this reads it every frame with
        // no null check.
        moneyDispaly.text = "Money: $" + scoreManager.money.ToString();
        scoreDisplay.text = "Score: " + scoreManager.score.ToString();
    }
}
}
