// Replacement for FishNet's FishNet.Managing.NetworkManager (see README): the component on a scene GameObject
// that holds the server, the host client, the TimeManager (added beside it) and the transport. As FishNet's
// default it moves to DontDestroyOnLoad and a newer second NetworkManager destroys itself.
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNetSceneManager = FishNet.Managing.Scened.SceneManager;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Managing
{
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> s_Instances = new List<NetworkManager>();

        /// <summary>Owner of objects that no client owns (ClientId -1).</summary>
        public static readonly NetworkConnection EmptyConnection = new NetworkConnection();

        [SerializeField]
        private bool _dontDestroyOnLoad = true;

        private ServerManager _serverManager;
        private ClientManager _clientManager;
        private TransportManager _transportManager;
        private FishNetSceneManager _sceneManager;
        private TimeManager _timeManager;
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();
        private bool _registered;

        /// <summary>Live NetworkManagers, first registered first.</summary>
        public static IReadOnlyList<NetworkManager> Instances
        {
            get
            {
                s_Instances.RemoveAll(n => n == null);
                return s_Instances;
            }
        }

        public ServerManager ServerManager => _serverManager ??= new ServerManager(this);

        public ClientManager ClientManager => _clientManager ??= new ClientManager(this);

        public TransportManager TransportManager => _transportManager ??= new TransportManager();

        public FishNetSceneManager SceneManager => _sceneManager ??= new FishNetSceneManager(this);

        public TimeManager TimeManager
        {
            get
            {
                if (_timeManager == null)
                {
                    _timeManager = GetComponent<TimeManager>();
                    if (_timeManager == null)
                        _timeManager = gameObject.AddComponent<TimeManager>();
                }
                return _timeManager;
            }
        }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        private void Awake()
        {
            // FishNet's default persistence: a NetworkManager that finds another one already running destroys
            // itself (DestroyNewest).
            foreach (NetworkManager other in Instances)
            {
                if (other != this)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            s_Instances.Add(this);
            _registered = true;
            if (_dontDestroyOnLoad && transform.parent == null)
                DontDestroyOnLoad(gameObject);
            _ = TimeManager;
            UnitySceneManager.sceneLoaded += OnUnitySceneLoaded;
        }

        private void Update()
        {
            ClientManager.CompletePendingConnection();
        }

        private void OnDestroy()
        {
            if (!_registered)
                return;
            _registered = false;
            s_Instances.Remove(this);
            UnitySceneManager.sceneLoaded -= OnUnitySceneLoaded;
            // Torn down without connection events (the objects around are being destroyed too), but the spawned
            // objects get their stop callbacks: the server side first, so each object's client side stops while
            // the client still holds it.
            _serverManager?.Abandon();
            _clientManager?.Abandon();
        }

        private void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsServerStarted)
                ServerManager.Objects.SpawnSceneObjects(scene);
        }

        /// <summary>Adds a prefab to the spawnable list (if not there) and returns its PrefabId.</summary>
        public ushort RegisterPrefab(NetworkObject prefab)
        {
            if (prefab == null)
                return NetworkObject.UNSET_PREFABID_VALUE;
            int index = _prefabs.IndexOf(prefab);
            if (index < 0)
            {
                _prefabs.Add(prefab);
                index = _prefabs.Count - 1;
            }
            prefab.PrefabId = (ushort)index;
            return (ushort)index;
        }

        public NetworkObject GetPrefab(int prefabId, bool asServer)
        {
            if (prefabId < 0 || prefabId >= _prefabs.Count)
                return null;
            return _prefabs[prefabId];
        }

        /// <summary>An instance of a prefab (no pooling here: a new one), registered as spawnable.</summary>
        public NetworkObject GetPooledInstantiated(NetworkObject prefab, Vector3 position, Quaternion rotation, bool asServer)
        {
            if (prefab == null)
                return null;
            ushort prefabId = RegisterPrefab(prefab);
            NetworkObject instance = Instantiate(prefab, position, rotation);
            if (instance != null)
                instance.PrefabId = prefabId;
            return instance;
        }
    }
}
