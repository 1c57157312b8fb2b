using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Base of the level pickups: calls OnPicked when a player's collider enters its trigger.
    /// Subclasses decide what is given and when the pickup goes.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class Pickup : MonoBehaviour
    {
        [Tooltip("Sound played when picked")]
        public AudioClip PickupSfx;
        [Tooltip("Effect spawned when picked")]
        public GameObject PickupVfxPrefab;

        bool m_HasPlayedFeedback;

        void OnTriggerEnter(Collider other)
        {
            if (other == null)
                return;
            PlayerCharacterController player = other.GetComponent<PlayerCharacterController>();
            if (player != null)
                OnPicked(player);
        }

        protected virtual void OnPicked(PlayerCharacterController player)
        {
            PlayPickupFeedback();
        }

        /// <summary>Sound and effect of the pickup, once.</summary>
        public void PlayPickupFeedback()
        {
            if (m_HasPlayedFeedback)
                return;
            m_HasPlayedFeedback = true;

            if (PickupSfx != null)
                AudioUtility.CreateSFX(PickupSfx, transform.position, 0f);

            if (PickupVfxPrefab != null)
                Instantiate(PickupVfxPrefab, transform.position, Quaternion.identity);
        }
    }
}
