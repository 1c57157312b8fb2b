/*
 * Adds missile ammo to the player's weapons manager when picked up, capped at its maximum, then
 * plays feedback and removes itself; a player without that manager leaves the pickup in place.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public class MissilesPickup : Pickup
    {
        [Header("Parameters")]
        [Tooltip("Amount of missile ammo to give on pickup")]
        public float missilesAmount;

        protected override void OnPicked(PlayerCharacterController player)
        {
            PlayerWeaponsManager playerWeaponsManager = player.GetComponent<PlayerWeaponsManager>();
            if (playerWeaponsManager)
            {
                playerWeaponsManager.currentMissiles += missilesAmount;
                // The clamp comes after adding: e.g. 8 held, 5 given, max 10 ends at 10.
                if (playerWeaponsManager.currentMissiles > playerWeaponsManager.maxMissiles)
                {
                    playerWeaponsManager.currentMissiles = playerWeaponsManager.maxMissiles;
                }
                PlayPickupFeedback();
                Destroy(gameObject);
            }
        }
    }
}
