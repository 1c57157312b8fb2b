using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Base of the level pickups: bobs and spins in place, and calls OnPicked when a player's
    /// collider enters its trigger. Subclasses decide what is given and when the pickup goes.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class Pickup : MonoBehaviour
    {
        [Tooltip("Bobbing cycles per second")]
        public float VerticalBobFrequency = 1f;
        [Tooltip("Bobbing distance")]
        public float BobbingAmount = 1f;
        [Tooltip("Degrees per second around the vertical axis")]
        public float RotatingSpeed = 360f;

        [Tooltip("Sound played when picked")]
        public AudioClip PickupSfx;
        [Tooltip("Effect spawned when picked")]
        public GameObject PickupVfxPrefab;

        Vector3 m_StartPosition;
        bool m_HasPlayedFeedback;

        protected virtual void Start()
        {
            Collider trigger = GetComponent<Collider>();
            if (trigger != null)
                trigger.isTrigger = true;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
                body.isKinematic = true;
            m_StartPosition = transform.position;
        }

        void Update()
        {
            float bob = (Mathf.Sin(Time.time * VerticalBobFrequency) * 0.5f + 0.5f) * BobbingAmount;
            transform.position = m_StartPosition + Vector3.up * bob;
            transform.Rotate(Vector3.up, RotatingSpeed * Time.deltaTime, Space.Self);
        }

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
