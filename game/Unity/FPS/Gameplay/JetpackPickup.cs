using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Jetpack can placed by JetpackPickupSpawner. The server grants a timed jetpack to the first
    /// living player touching it, then removes it; untouched, it goes after WorldLifetime.
    /// </summary>
    public class JetpackPickup : MonoBehaviour
    {
        [Tooltip("Seconds in the world before it disappears")]
        public float WorldLifetime = 12f;
        [Tooltip("Seconds of jetpack granted (0 or less unlocks it for good)")]
        public float JetpackDuration = 8f;

        NetworkObject m_NetworkObject;
        float m_SpawnTime;
        bool m_Taken;

        void Awake()
        {
            m_NetworkObject = GetComponent<NetworkObject>();
        }

        void OnEnable()
        {
            m_SpawnTime = Time.time;
            m_Taken = false;
        }

        void Update()
        {
            if (IsAuthority() && Time.time - m_SpawnTime >= WorldLifetime)
                Remove();
        }

        void OnTriggerEnter(Collider other)
        {
            if (m_Taken || other == null || !IsAuthority())
                return;
            NetworkPlayer player = other.GetComponentInParent<NetworkPlayer>();
            if (player == null || !player.ServerGrantJetpackPickup(JetpackDuration))
                return;
            m_Taken = true;
            Remove();
        }

        /// <summary>The server decides; a pickup that is not networked decides for itself.</summary>
        bool IsAuthority()
        {
            return FishNet.InstanceFinder.NetworkManager == null || FishNet.InstanceFinder.IsServerStarted;
        }

        void Remove()
        {
            if (m_NetworkObject != null && m_NetworkObject.IsSpawned)
                NetworkDespawnUtil.SafeDespawn(m_NetworkObject);
            else
                Destroy(gameObject);
        }
    }
}
