using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Gives its weapon to the player who touches it, in the first empty slot, then goes.</summary>
    public class WeaponPickup : Pickup
    {
        [Tooltip("Weapon prefab given on pickup")]
        public WeaponController WeaponPrefab;

        protected override void OnPicked(PlayerCharacterController player)
        {
            PlayerWeaponsManager playerWeaponsManager = player.GetComponent<PlayerWeaponsManager>();
            if (playerWeaponsManager)
            {
                playerWeaponsManager.AddWeapon(WeaponPrefab);
                PlayPickupFeedback();
                Destroy(gameObject);
            }
        }
    }
}
