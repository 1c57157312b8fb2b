// Replacement for FishNet's FishNet.Object.NetworkBehaviour (see README): base of networked scripts. Belongs
// to the NetworkObject on its GameObject or the nearest parent; forwards that object's state (IsSpawned,
// Owner, IsOwner, IsServerStarted, ObjectId, ...) and receives its start/stop/ownership callbacks. Its SyncVar
// fields are bound when the object spawns.
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_SyncFields = new Dictionary<Type, FieldInfo[]>();

        [NonSerialized]
        private NetworkObject _networkObjectCache;
        [NonSerialized]
        private bool _onStartNetworkCalled;
        [NonSerialized]
        private List<SyncBase> _syncTypes = new List<SyncBase>();

        /// <summary>The NetworkObject on this GameObject or the nearest parent.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (!CacheValid())
                    _networkObjectCache = FindNetworkObject();
                return _networkObjectCache;
            }
        }

        public bool OnStartServerCalled { get; private set; }

        public bool OnStartClientCalled { get; private set; }

        public NetworkManager NetworkManager => Nob != null ? Nob.NetworkManager : null;

        public ServerManager ServerManager => Nob != null ? Nob.ServerManager : null;

        public ClientManager ClientManager => Nob != null ? Nob.ClientManager : null;

        public TimeManager TimeManager => Nob != null ? Nob.TimeManager : null;

        public int ObjectId => Nob != null ? Nob.ObjectId : NetworkObject.UNSET_OBJECTID_VALUE;

        public bool IsSpawned => Nob != null && Nob.IsSpawned;

        public bool IsDeinitializing => Nob != null && Nob.IsDeinitializing;

        public bool IsServerStarted => Nob != null && Nob.IsServerStarted;

        public bool IsClientStarted => Nob != null && Nob.IsClientStarted;

        public NetworkConnection Owner => Nob != null ? Nob.Owner : NetworkManager.EmptyConnection;

        public bool IsOwner => Nob != null && Nob.IsOwner;

        private NetworkObject Nob => NetworkObject;

        public virtual void OnStartNetwork()
        {
        }

        public virtual void OnStopNetwork()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnOwnershipServer(NetworkConnection prevOwner)
        {
        }

        public virtual void OnOwnershipClient(NetworkConnection prevOwner)
        {
        }

        public void Despawn()
        {
            if (Nob != null)
                Nob.Despawn();
        }

        internal NetworkObject FindNetworkObject()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                NetworkObject nob = t.GetComponent<NetworkObject>();
                if (nob != null)
                    return nob;
            }
            return null;
        }

        private bool CacheValid()
        {
            if (_networkObjectCache == null)
                return false;
            // A copied reference (e.g. from the prefab this was instantiated from) is not ours.
            Transform target = _networkObjectCache.transform;
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t == target)
                    return true;
            }
            return false;
        }

        /// <summary>Before the spawn callbacks: binds the SyncVar fields and clears the start flags.</summary>
        internal void PrepareForSpawn(NetworkObject nob)
        {
            _networkObjectCache = nob;
            _onStartNetworkCalled = false;
            OnStartServerCalled = false;
            OnStartClientCalled = false;
            _syncTypes = new List<SyncBase>();
            foreach (FieldInfo field in SyncFields(GetType()))
            {
                SyncBase sync = field.GetValue(this) as SyncBase;
                if (sync == null)
                    continue;
                // An instance shared with another behaviour (a field copied by instantiation) is replaced
                // by a fresh one holding the initial value.
                if (sync.Owner != null && !ReferenceEquals(sync.Owner, this))
                {
                    sync = sync.CreateFresh();
                    field.SetValue(this, sync);
                }
                sync.Bind(this);
                _syncTypes.Add(sync);
            }
        }

        internal void InvokeStartNetwork()
        {
            if (_onStartNetworkCalled)
                return;
            _onStartNetworkCalled = true;
            OnStartNetwork();
        }

        internal void InvokeStopNetwork()
        {
            if (!_onStartNetworkCalled)
                return;
            _onStartNetworkCalled = false;
            OnStopNetwork();
        }

        internal void InvokeStartServer()
        {
            OnStartServerCalled = true;
            OnStartServer();
        }

        internal void InvokeStopServer()
        {
            if (!OnStartServerCalled)
                return;
            OnStopServer();
            OnStartServerCalled = false;
        }

        internal void InvokeStartClient()
        {
            OnStartClientCalled = true;
            OnStartClient();
        }

        internal void InvokeStopClient()
        {
            if (!OnStartClientCalled)
                return;
            OnStopClient();
            OnStartClientCalled = false;
        }

        internal void FlushSyncTypes(bool asServer)
        {
            foreach (SyncBase sync in _syncTypes.ToArray())
                sync.OnStartCallback(asServer);
        }

        internal void ResetClientSyncTypes()
        {
            foreach (SyncBase sync in _syncTypes)
                sync.OnStopClient();
        }

        /// <summary>
        /// FishNet sets up SyncTypes with code generated at build time. This stub instead finds
        /// every SyncBase-typed instance field declared below NetworkBehaviour by reflection,
        /// caches that list per concrete type, and binds the values in PrepareForSpawn.
        /// </summary>
        private static FieldInfo[] SyncFields(Type type)
        {
            lock (s_SyncFields)
            {
                if (s_SyncFields.TryGetValue(type, out FieldInfo[] fields))
                    return fields;
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(SyncBase).IsAssignableFrom(field.FieldType))
                            list.Add(field);
                    }
                }
                fields = list.ToArray();
                s_SyncFields[type] = fields;
                return fields;
            }
        }
    }
}
