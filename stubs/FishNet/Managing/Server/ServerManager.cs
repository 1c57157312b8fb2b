// Replacement for FishNet's FishNet.Managing.Server.ServerManager (see README): the server side of this
// process. Starts and stops, keeps the client connections (the host's own client and stub-only remote ones),
// spawns and despawns network objects, and delivers broadcasts: to the server's handlers from clients, and
// from the server to the host client's handlers and to the Received queue of each remote connection.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        private readonly BroadcastHandlers _handlers = new BroadcastHandlers();
        private LocalConnectionState _state = LocalConnectionState.Stopped;
        private int _nextRemoteId = 1;

        internal ServerManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Objects = new ServerObjects(networkManager);
        }

        public NetworkManager NetworkManager { get; }

        /// <summary>True while the server is started.</summary>
        public bool Started { get; private set; }

        public LocalConnectionState ConnectionState => _state;

        /// <summary>Client connections by ClientId.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public ServerObjects Objects { get; }

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>Starts the server. Scene network objects already loaded are spawned.</summary>
        public bool StartConnection()
        {
            if (_state != LocalConnectionState.Stopped)
                return false;
            SetState(LocalConnectionState.Starting);
            if (NetworkManager.IsOffline)
                NetworkManager.TimeManager.ResetTicks();
            Started = true;
            Objects.SpawnSceneObjects(null);
            SetState(LocalConnectionState.Started);
            return true;
        }

        /// <summary>Stops the server: clients are disconnected and every object is despawned.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
                return false;
            Started = false;
            SetState(LocalConnectionState.Stopping);
            // The host's client loses its server too.
            NetworkManager.ClientManager.ServerStopped();
            foreach (NetworkConnection conn in Clients.Values.ToList())
                StopRemoteConnection(conn);
            Objects.DespawnAll(true);
            SetState(LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>
        /// Stub-only: a remote client connects (a player on another machine). It is authenticated at once and
        /// gets its player from the PlayerSpawner like any client. Returns null when the server is not started.
        /// </summary>
        public NetworkConnection OpenRemoteConnection(string address = null)
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot open a remote connection: the server is not started.");
                return null;
            }
            int id = _nextRemoteId++;
            NetworkConnection conn = new NetworkConnection(NetworkManager, id, false);
            NetworkManager.TransportManager.Local.SetConnectionAddress(id, address ?? ("203.0.113." + (id % 250 + 1)));
            AddClient(conn);
            if (conn.IsActive)
                NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
            return conn;
        }

        /// <summary>Server side of a client leaving: its objects are despawned.</summary>
        internal void StopRemoteConnection(NetworkConnection conn)
        {
            if (conn == null || !Clients.TryGetValue(conn.ClientId, out NetworkConnection held) ||
                !ReferenceEquals(held, conn))
                return;
            if (conn.IsLocal && NetworkManager.ClientManager.Connection == conn && NetworkManager.ClientManager.Started)
            {
                // The host client's side stops first; it calls back here.
                NetworkManager.ClientManager.StopConnection();
                return;
            }
            conn.SetDisconnecting();
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
            Clients.Remove(conn.ClientId);
            foreach (NetworkObject nob in conn.Objects.ToList())
                Objects.Despawn(nob, true);
            conn.SetStopped();
            if (!conn.IsLocal)
                NetworkManager.TransportManager.Local.SetConnectionAddress(conn.ClientId, null);
        }

        internal void AddClient(NetworkConnection conn)
        {
            Clients[conn.ClientId] = conn;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
            if (!conn.IsActive)
                return;
            conn.IsAuthenticated = true;
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(state, 0));
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (go == null)
            {
                Debug.LogWarning("GameObject cannot be spawned because it is null.");
                return;
            }
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogError($"GameObject {go.name} cannot be spawned because it does not have a NetworkObject.");
                return;
            }
            Spawn(nob, ownerConnection);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot spawn object because server is not active.");
                return;
            }
            if (nob == null)
            {
                Debug.LogWarning("NetworkObject cannot be spawned because it is null.");
                return;
            }
            Objects.Spawn(nob, ownerConnection, false);
        }

        public void Despawn(GameObject go)
        {
            if (go == null)
                return;
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogWarning($"GameObject {go.name} cannot be despawned because it does not have a NetworkObject.");
                return;
            }
            Despawn(nob);
        }

        public void Despawn(NetworkObject nob)
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot despawn object because server is not active.");
                return;
            }
            if (nob == null || !nob.IsSpawned)
            {
                Debug.LogWarning("Cannot despawn an object that is not spawned.");
                return;
            }
            Objects.Despawn(nob, true);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            _handlers.Register<T>(handler, (conn, data, channel) => handler(conn, data.Read<T>(), channel),
                requireAuthentication);
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            _handlers.Unregister<T>(handler);
        }

        /// <summary>Sends to every client.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            if (!CanSend())
                return;
            SendTo(Clients.Values.ToList(), message, requireAuthenticated, channel);
        }

        /// <summary>Sends to one client.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true,
            Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!CanSend() || connection == null)
                return;
            SendTo(new List<NetworkConnection> { connection }, message, requireAuthenticated, channel);
        }

        /// <summary>Sends to a set of clients.</summary>
        public void Broadcast<T>(HashSet<NetworkConnection> connections, T message, bool requireAuthenticated = true,
            Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!CanSend() || connections == null)
                return;
            SendTo(connections.ToList(), message, requireAuthenticated, channel);
        }

        /// <summary>Sends to the observers of an object: every client in this replacement.</summary>
        public void Broadcast<T>(NetworkObject networkObject, T message, bool requireAuthenticated = true,
            Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!CanSend() || networkObject == null)
                return;
            SendTo(Clients.Values.ToList(), message, requireAuthenticated, channel);
        }

        private bool CanSend()
        {
            if (Started)
                return true;
            Debug.LogWarning("Cannot send broadcast to client because server is not active.");
            return false;
        }

        private void SendTo<T>(List<NetworkConnection> targets, T message, bool requireAuthenticated, Channel channel)
        {
            SerializedMessage data = SerializedMessage.Create(message);
            foreach (NetworkConnection conn in targets)
            {
                if (conn == null || !conn.IsActive || (requireAuthenticated && !conn.IsAuthenticated))
                    continue;
                if (!Clients.TryGetValue(conn.ClientId, out NetworkConnection held) || !ReferenceEquals(held, conn))
                    continue;
                if (conn.IsLocal)
                    NetworkManager.ClientManager.ReceiveBroadcast(data, typeof(T), channel);
                else
                    conn.Received.Add(data.ReadObject());
            }
        }

        /// <summary>A broadcast from a client arrives: the handlers of its type run with the sender.</summary>
        internal void ReceiveBroadcast(NetworkConnection sender, SerializedMessage data, Type type, Channel channel)
        {
            if (Started && sender != null && sender.IsActive)
                _handlers.Deliver(type, sender, sender.IsAuthenticated, data, channel);
        }

        /// <summary>
        /// Leaves without connection events; used when the NetworkManager is destroyed. The spawned objects still
        /// get their stop callbacks (see ServerObjects.Abandon).
        /// </summary>
        internal void Abandon()
        {
            Started = false;
            _state = LocalConnectionState.Stopped;
            Clients.Clear();
            Objects.Abandon();
        }
    }
}
