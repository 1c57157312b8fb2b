using UnityEngine;
using Unity.FPS.Game;

namespace Unity.FPS.Gameplay
{
    public class PortalTeleport : MonoBehaviour
    {

        /// <summary>
        /// Found in Awake to report a scene with no player, then set to the player that enters.
        /// </summary>
        private PlayerCharacterController m_PlayerCharacterController;

        //transform where we teleport the player to

        public Transform desination;

        void Awake()
        {
            //search for our player character controller object
            m_PlayerCharacterController = FindObjectOfType<PlayerCharacterController>();

            // Reports when no player exists in the scene, which would make the teleport fail.
            DebugUtility.HandleErrorIfNullFindObject<PlayerCharacterController, PortalTeleport>(m_PlayerCharacterController, this);

        }

        // Update is called once per frame
        void Update()
        {
            
        }

        public void OnTriggerEnter(Collider other)
        {
            //if we find a player character controller, set new player pos to our destination
            m_PlayerCharacterController = other.GetComponent<PlayerCharacterController>();
            if(m_PlayerCharacterController != null)
            {
                // Strictly below zero, so a cooldown at exactly 0 still blocks; the controller is
                // expected to count it down.
                if(m_PlayerCharacterController.teleportCooldown < 0)
                {
                    //if the teleport cooldown has run out we can teleport again -> teleport player to other portal
                    //but we don't want something like an infinite loop, so we set a cooldown
                    m_PlayerCharacterController.teleportCooldown = 1f;
                    // Clearing velocity stops carried momentum from moving the player off the
                    // destination.
                    m_PlayerCharacterController.CharacterVelocity = new Vector3(0f, 0f, 0f);

                    // Takes the destination rotation too, so the player faces the way the
                    // destination transform points.
                    m_PlayerCharacterController.transform.SetPositionAndRotation(desination.position, desination.rotation);
                }
            }
        }
    }
}
