// Replacement for FishNet's FishNet.Component.Spawning.PlayerSpawner (see README): when a client has loaded the
// start scenes, the server spawns the player prefab owned by that client, at the next of Spawns (or where the
// prefab stands). Subscribes in Start, so a spawner disabled before its Start spawns nothing, as in FishNet.
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Spawning
{
    public class PlayerSpawner : MonoBehaviour
    {
        [SerializeField]
        private NetworkObject _playerPrefab;

        /// <summary>Where players appear, used in turn; empty: the prefab's own position.</summary>
        public Transform[] Spawns = new Transform[0];

        private NetworkManager _networkManager;
        private int _nextSpawn;

        private void Start()
        {
            _networkManager = GetComponentInParent<NetworkManager>();
            if (_networkManager == null)
                _networkManager = InstanceFinder.NetworkManager;
            if (_networkManager == null)
            {
                Debug.LogWarning($"PlayerSpawner on {gameObject.name} cannot work as NetworkManager wasn't found.");
                return;
            }
            _networkManager.SceneManager.OnClientLoadedStartScenes += OnClientLoadedStartScenes;
        }

        private void OnDestroy()
        {
            if (_networkManager != null)
                _networkManager.SceneManager.OnClientLoadedStartScenes -= OnClientLoadedStartScenes;
        }

        private void OnClientLoadedStartScenes(NetworkConnection conn, bool asServer)
        {
            if (!asServer)
                return;
            if (_playerPrefab == null)
            {
                Debug.LogWarning("Player prefab is empty and cannot be spawned for connection " + conn.ClientId + ".");
                return;
            }
            SetSpawn(_playerPrefab.transform, out Vector3 position, out Quaternion rotation);
            NetworkObject nob = _networkManager.GetPooledInstantiated(_playerPrefab, position, rotation, true);
            _networkManager.ServerManager.Spawn(nob, conn);
        }

        private void SetSpawn(Transform prefab, out Vector3 position, out Quaternion rotation)
        {
            if (Spawns == null || Spawns.Length == 0)
            {
                position = prefab.position;
                rotation = prefab.rotation;
                return;
            }
            Transform result = Spawns[_nextSpawn];
            _nextSpawn = (_nextSpawn + 1) % Spawns.Length;
            if (result == null)
            {
                position = prefab.position;
                rotation = prefab.rotation;
                return;
            }
            position = result.position;
            rotation = result.rotation;
        }
    }
}
