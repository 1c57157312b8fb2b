// Replacement for FishNet's FishNet.Managing.Server.ServerObjects (see README): the spawned objects, by
// ObjectId, and the spawn/despawn sequence. Network objects placed in a scene are spawned when the server
// starts and when a scene loads while it runs; despawned, they are disabled instead of destroyed.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    public sealed class ServerObjects
    {
        private readonly NetworkManager _networkManager;
        private readonly List<NetworkObject> _sceneObjects = new List<NetworkObject>();
        private int _nextObjectId;

        internal ServerObjects(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>Spawned objects by ObjectId.</summary>
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        internal void Spawn(NetworkObject nob, NetworkConnection owner, bool sceneObject)
        {
            if (nob.gameObject.IsPrefabAsset)
            {
                Debug.LogError($"{nob.name} is a prefab asset: instantiate it before spawning.");
                return;
            }
            if (nob.IsSpawned)
            {
                Debug.LogWarning($"{nob.name} is already spawned.");
                return;
            }
            if (!nob.gameObject.activeSelf)
                nob.gameObject.SetActive(true);
            int id = _nextObjectId++;
            Spawned[id] = nob;
            nob.InitializeServer(_networkManager, id, owner, sceneObject);
            // The host's client gets the spawn too.
            if (nob != null && nob.IsSpawned)
                _networkManager.ClientManager.StartObject(nob);
        }

        internal void Despawn(NetworkObject nob, bool destroy)
        {
            if (ReferenceEquals(nob, null) || !Spawned.TryGetValue(nob.ObjectId, out NetworkObject held) ||
                !ReferenceEquals(held, nob) || nob.IsDeinitializing)
                return;
            nob.DeinitializeServer();
            _networkManager.ClientManager.StopObject(nob);
            nob.FinishDeinitialize();
            Spawned.Remove(nob.ObjectId);
            if (!destroy || nob == null)
                return;
            if (nob.IsSceneObject)
                nob.gameObject.SetActive(false);
            else
                UnityEngine.Object.Destroy(nob.gameObject);
        }

        /// <summary>Spawns the network objects placed in the loaded scenes (or in one scene).</summary>
        internal void SpawnSceneObjects(Scene? scene)
        {
            List<NetworkObject> found = UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None).ToList();
            // Scene objects despawned earlier were disabled; a restarted server spawns them again.
            _sceneObjects.RemoveAll(n => n == null);
            if (scene == null)
                found.AddRange(_sceneObjects.Where(n => !found.Contains(n)));
            foreach (NetworkObject nob in found)
            {
                if (nob == null || nob.IsSpawned || nob.gameObject.IsPrefabAsset)
                    continue;
                if (scene.HasValue && nob.gameObject.scene != scene.Value)
                    continue;
                if (!_sceneObjects.Contains(nob))
                    _sceneObjects.Add(nob);
                Spawn(nob, null, true);
            }
        }

        /// <summary>Despawns every object, newest first; destroy false leaves the GameObjects as they are.</summary>
        internal void DespawnAll(bool destroy)
        {
            foreach (NetworkObject nob in Spawned.Values.OrderByDescending(n => n.ObjectId).ToList())
                Despawn(nob, destroy);
        }

        internal void Abandon()
        {
            // The manager is torn down with the world: its objects still get their stop callbacks.
            DespawnAll(false);
            Spawned.Clear();
        }
    }
}
