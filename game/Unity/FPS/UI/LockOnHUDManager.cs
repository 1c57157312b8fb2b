/*
 * Moves a HUD icon onto the active weapon's homing target each frame and hides it the rest of the
 * time. Start looks up the player's weapons manager and character controller once. Update then
 * asks the weapons manager for the active weapon, and the icon is visible only while that weapon
 * has a homing target.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.FPS.Gameplay;
using Unity.FPS.Game;
namespace Unity.FPS.UI
{
    public class LockOnHUDManager : MonoBehaviour
    {

        public Image targetIcon;
        PlayerWeaponsManager m_WeaponsManager;
        PlayerCharacterController playerCharacterController;
        public WeaponController currentWeapon;
        void Start()
        {

            m_WeaponsManager = FindObjectOfType<PlayerWeaponsManager>();
            DebugUtility.HandleErrorIfNullFindObject<PlayerWeaponsManager, LockOnHUDManager>(m_WeaponsManager, this);

            playerCharacterController = FindObjectOfType<PlayerCharacterController>();
            DebugUtility.HandleErrorIfNullFindObject<PlayerCharacterController, LockOnHUDManager>(playerCharacterController, this);

        }
        void Update()
        {
            currentWeapon = m_WeaponsManager.GetActiveWeapon();
            if (currentWeapon != null && currentWeapon.homingTarget != null)
            {


                // Only alpha changes, so the icon keeps its tint; alpha 1 makes it fully opaque.
                targetIcon.color = new Color(targetIcon.color.r, targetIcon.color.g, 
                    targetIcon.color.b, 1);

                targetIcon.transform.position = currentWeapon.homingTarget.transform.position;
                // Turning the icon toward the player keeps it facing the player as the target
                // moves.
                targetIcon.transform.LookAt(playerCharacterController.transform);
            }
            else
            {

                // Alpha 0 hides the icon without disabling it, so it stays usable for the next
                // target.
                targetIcon.color = new Color(targetIcon.color.r, targetIcon.color.g,
                    targetIcon.color.b, 0);

            }
        }


    }
}
