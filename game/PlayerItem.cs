/*
 * Shows the player's grenade and healing item counts in two UI text labels, filling them at start
 * and refreshing them every frame.
 */
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.UI;

public class PlayerItem : MonoBehaviour
{
    /// <summary>
    /// All three references must be set before Start, which reads them without null checks.
    /// </summary>
    public PlayerCharacterController player;
    public Text grenadeText;
    public Text healItemText;

    void Start()
    {
        grenadeText.text = player.having_grenade.ToString();
        healItemText.text = player.having_heal_item.ToString();
    }

    private void Update()
    {
        grenadeText.text = player.having_grenade.ToString();
        healItemText.text = player.having_heal_item.ToString();
    }
}
