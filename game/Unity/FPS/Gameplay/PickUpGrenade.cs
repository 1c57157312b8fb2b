/*
 * Collecting this pickup adds one to the player's having_grenade count, plays the pickup feedback
 * and removes the pickup.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public class PickUpGrenade : Pickup
    {
        protected override void OnPicked(PlayerCharacterController player)
        {
            player.having_grenade += 1;
            PlayPickupFeedback();
            Destroy(gameObject);
        }
    }
}
