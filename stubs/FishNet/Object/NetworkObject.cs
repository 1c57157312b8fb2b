// Replacement for FishNet's FishNet.Object.NetworkObject (see README): the component that makes a GameObject
// a network object. Spawning gives it an ObjectId and an owner and runs its NetworkBehaviours' callbacks in
// FishNet's order: server side (OnStartNetwork, OnStartServer, OnOwnershipServer) then, for the host client,
// client side (OnStartClient, OnOwnershipClient); despawning runs OnStopServer, OnStopClient, OnStopNetwork.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        public const ushort UNSET_PREFABID_VALUE = ushort.MaxValue;
        public const int UNSET_OBJECTID_VALUE = -1;

        [SerializeField]
        private ushort _prefabId = UNSET_PREFABID_VALUE;
        [SerializeField]
        private bool _isGlobal;

        [NonSerialized]
        private NetworkManager _networkManager;
        [NonSerialized]
        private int _objectId = UNSET_OBJECTID_VALUE;
        [NonSerialized]
        private NetworkConnection _owner;
        [NonSerialized]
        private bool _serverInitialized;
        [NonSerialized]
        private bool _clientInitialized;
        [NonSerialized]
        private bool _deinitializing;
        [NonSerialized]
        private bool _isSceneObject;
        [NonSerialized]
        private List<NetworkBehaviour> _networkBehaviours = new List<NetworkBehaviour>();

        /// <summary>Index of the prefab this object was made from in its NetworkManager's prefab list.</summary>
        public ushort PrefabId
        {
            get => _prefabId;
            internal set => _prefabId = value;
        }

        public int ObjectId => _objectId;

        public NetworkManager NetworkManager => _networkManager;

        public ServerManager ServerManager => _networkManager != null ? _networkManager.ServerManager : null;

        public ClientManager ClientManager => _networkManager != null ? _networkManager.ClientManager : null;

        public TimeManager TimeManager => _networkManager != null ? _networkManager.TimeManager : null;

        /// <summary>Global objects are kept across scene loads (DontDestroyOnLoad when spawned).</summary>
        public bool IsGlobal => _isGlobal;

        public void SetIsGlobal(bool value)
        {
            if (IsSpawned)
            {
                Debug.LogWarning($"IsGlobal cannot be changed on {name} while it is spawned.");
                return;
            }
            _isGlobal = value;
        }

        /// <summary>True for an object that was placed in a scene rather than instantiated from a prefab.</summary>
        public bool IsSceneObject => _isSceneObject;

        public bool IsDeinitializing => _deinitializing;

        /// <summary>Registered with its server and not being despawned.</summary>
        public bool IsSpawned => IsRegistered && !_deinitializing;

        private bool IsRegistered
        {
            get
            {
                if (_networkManager == null || _objectId < 0)
                    return false;
                return _networkManager.ServerManager.Objects.Spawned.TryGetValue(_objectId, out NetworkObject held) &&
                       ReferenceEquals(held, this);
            }
        }

        public bool IsClientInitialized
        {
            get
            {
                if (!_clientInitialized || _networkManager == null)
                    return false;
                return _networkManager.ClientManager.Objects.Spawned.TryGetValue(_objectId, out NetworkObject held) &&
                       ReferenceEquals(held, this);
            }
        }

        public bool IsServerStarted => _networkManager != null && _networkManager.IsServerStarted;

        public bool IsClientStarted => _networkManager != null && _networkManager.IsClientStarted;

        public NetworkConnection Owner => _owner ?? NetworkManager.EmptyConnection;

        /// <summary>As FishNet: true only once the client side has started and the owner is this process's client.</summary>
        public bool IsOwner => IsClientInitialized && Owner.IsLocalClient;

        public void Despawn()
        {
            if (!IsSpawned)
            {
                Debug.LogWarning($"{name} cannot be despawned because it is not spawned.");
                return;
            }
            _networkManager.ServerManager.Despawn(this);
        }

        internal void InitializeServer(NetworkManager networkManager, int objectId, NetworkConnection owner, bool sceneObject)
        {
            _networkManager = networkManager;
            _objectId = objectId;
            _owner = owner != null && owner.IsValid ? owner : null;
            _owner?.AddObject(this);
            _isSceneObject = sceneObject;
            _deinitializing = false;
            _clientInitialized = false;
            _serverInitialized = true;
            _networkBehaviours = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour nb in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (nb.FindNetworkObject() != this)
                    continue;
                nb.PrepareForSpawn(this);
                _networkBehaviours.Add(nb);
            }
            if (_isGlobal && transform.parent == null)
                DontDestroyOnLoad(gameObject);

            ForEachBehaviour(b => b.InvokeStartNetwork());
            ForEachBehaviour(b => b.InvokeStartServer());
            ForEachBehaviour(b => b.OnOwnershipServer(NetworkManager.EmptyConnection));
            ForEachBehaviour(b => b.FlushSyncTypes(true));
        }

        internal void InitializeClient()
        {
            _clientInitialized = true;
            ForEachBehaviour(b => b.InvokeStartNetwork());
            ForEachBehaviour(b => b.InvokeStartClient());
            ForEachBehaviour(b => b.OnOwnershipClient(NetworkManager.EmptyConnection));
            ForEachBehaviour(b => b.FlushSyncTypes(false));
        }

        /// <summary>Server side stops (first step of a despawn).</summary>
        internal void DeinitializeServer()
        {
            _deinitializing = true;
            ForEachBehaviour(b => b.InvokeStopServer());
        }

        /// <summary>Client side stops: on despawn, or when the host client disconnects.</summary>
        internal void DeinitializeClient()
        {
            if (!_clientInitialized)
                return;
            ForEachBehaviour(b => b.InvokeStopClient());
            _clientInitialized = false;
            ForEachBehaviour(b => b.ResetClientSyncTypes());
            // The network side ends when neither side is left.
            if (_deinitializing || !_serverInitialized)
            {
                ForEachBehaviour(b => b.InvokeStopNetwork());
            }
        }

        /// <summary>Last step of a despawn: OnStopNetwork if not run yet, ownership released.</summary>
        internal void FinishDeinitialize()
        {
            ForEachBehaviour(b => b.InvokeStopNetwork());
            _owner?.RemoveObject(this);
            _serverInitialized = false;
            _clientInitialized = false;
            _deinitializing = false;
        }

        /// <summary>Runs one callback on each behaviour (a snapshot of the list, as callbacks may change it).</summary>
        private void ForEachBehaviour(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour nb in _networkBehaviours.ToArray())
            {
                // A callback's exception is logged and the others still run, so one broken behaviour does not
                // leave an object half spawned.
                if (ReferenceEquals(nb, null))
                    continue;
                try
                {
                    callback(nb);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnDestroy()
        {
            // Destroyed while spawned (a scene unload, a plain Destroy): despawned without destroying again.
            if (IsSpawned)
                _networkManager.ServerManager.Objects.Despawn(this, false);
        }
    }
}
