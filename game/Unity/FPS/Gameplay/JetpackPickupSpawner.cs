/*
 * Runs a coroutine that spawns one jetpack pickup at a random spawn point, waits until it is gone,
 * then waits RespawnDelay before spawning the next. The loop starts when a server is running or
 * when no NetworkManager exists, and it starts and stops with changes in server connection state.
 * On a client that is not also the server it spawns nothing. With no spawn points set, this
 * object's own transform is the only point.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System.Collections;
using UnityEngine;
using FishNetInstanceFinder = FishNet.InstanceFinder;

namespace Unity.FPS.Gameplay
{
    /// <summary>Periodically places jetpack cans on the map (server only).</summary>
    public class JetpackPickupSpawner : MonoBehaviour
    {
        [Tooltip("Usually Assets/FPS/Prefabs/Pickups/Pickup_Jetpack")]
        public JetpackPickup PickupPrefab;

        public Transform[] SpawnPoints;

        public float PickupLifetime = 12f;              // Seconds in the world before despawn
        public float JetpackDuration = 8f;
        public float RespawnDelay = 8f;                 // Seconds between pickups

        private NetworkManager m_NetworkManager;
        private Coroutine m_Loop;

        void Start()
        {
            if (SpawnPoints == null || SpawnPoints.Length == 0)
                SpawnPoints = new[] { transform };

            m_NetworkManager = FishNetInstanceFinder.NetworkManager;
            if (m_NetworkManager != null)
            {
                m_NetworkManager.ServerManager.OnServerConnectionState +=
                    OnServerConnectionState;
                if (m_NetworkManager.IsServerStarted)
                    m_Loop = StartCoroutine(SpawnLoop());
            }
            else
            {
                m_Loop = StartCoroutine(SpawnLoop());
            }
        }

        private void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                // The null check keeps a second loop from starting when Start has already begun
                // one.
                if (m_Loop == null)
                    m_Loop = StartCoroutine(SpawnLoop());
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped && m_Loop != null)
            {
                StopCoroutine(m_Loop);
                m_Loop = null;
            }
        }

        private IEnumerator SpawnLoop()
        {
            while (true)
            {
                // On a client that is not also the server, the loop polls once a second instead of
                // spawning.
                if (m_NetworkManager != null && m_NetworkManager.IsClientStarted &&
                    !m_NetworkManager.IsServerStarted)
                {
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                // Random.Range with int arguments excludes the maximum, so every index in the
                // array can be picked.
                Transform point = SpawnPoints[Random.Range(0, SpawnPoints.Length)];
                if (point != null && PickupPrefab != null)
                {
                    JetpackPickup pickup = Instantiate(PickupPrefab, point.position, Quaternion.identity);
                    // Lifetime and duration are set on the instance before it is spawned on the
                    // network.
                    pickup.WorldLifetime = PickupLifetime;
                    pickup.JetpackDuration = JetpackDuration;

                    NetworkObject nob = pickup.GetComponent<NetworkObject>();
                    if (nob != null && m_NetworkManager != null && m_NetworkManager.IsServerStarted)
                    {
                        m_NetworkManager.ServerManager.Spawn(nob);
                        // Holds the loop while the pickup stays spawned, so RespawnDelay counts
                        // from its despawn and the spawner has at most one pickup out at a time.
                        while (nob != null && nob.IsSpawned)
                            yield return null;
                    }
                    else
                    {
                        // Without networking, waits until the local instance is destroyed.
                        while (pickup != null)
                            yield return null;
                    }
                }

                // A null spawn point or a missing prefab still waits RespawnDelay, so the loop
                // always yields.
                yield return new WaitForSeconds(RespawnDelay);
            }
        }

        void OnDestroy()
        {
            if (m_NetworkManager != null)
            {
                m_NetworkManager.ServerManager.OnServerConnectionState -=
                    OnServerConnectionState;
            }
        }
    }
}
