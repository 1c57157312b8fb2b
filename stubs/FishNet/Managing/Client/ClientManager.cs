// Replacement for FishNet's FishNet.Managing.Client.ClientManager (see README): the host's own client in this
// process. StartConnection begins connecting; the connection completes in the NetworkManager's next Update
// (as a real client connects a moment later), when the server sees it as ClientId 0, the client's side of
// every spawned object starts and the PlayerSpawner spawns its player. Broadcasts go to the server's handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        private readonly BroadcastHandlers _handlers = new BroadcastHandlers();
        private LocalConnectionState _state = LocalConnectionState.Stopped;

        internal ClientManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Objects = new ClientObjects();
        }

        public NetworkManager NetworkManager { get; }

        /// <summary>True while the client is connected.</summary>
        public bool Started { get; private set; }

        public LocalConnectionState ConnectionState => _state;

        /// <summary>This client's connection; the empty connection while not connected.</summary>
        public NetworkConnection Connection { get; private set; } = NetworkManager.EmptyConnection;

        /// <summary>Objects started on this client's side.</summary>
        public ClientObjects Objects { get; }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        /// <summary>Begins connecting to the server in this process; completes in the next frame.</summary>
        public bool StartConnection()
        {
            if (_state != LocalConnectionState.Stopped)
                return false;
            SetState(LocalConnectionState.Starting);
            return true;
        }

        public bool StopConnection()
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
                return false;
            bool wasStarted = Started;
            Started = false;
            SetState(LocalConnectionState.Stopping);
            NetworkConnection conn = Connection;
            if (wasStarted)
            {
                foreach (NetworkObject nob in Objects.Spawned.Values.OrderByDescending(n => n.ObjectId).ToList())
                    nob.DeinitializeClient();
                Objects.Spawned.Clear();
            }
            Connection = NetworkManager.EmptyConnection;
            SetState(LocalConnectionState.Stopped);
            if (wasStarted)
                NetworkManager.ServerManager.StopRemoteConnection(conn);
            return true;
        }

        /// <summary>
        /// Stub-only: this process runs as a client of a server in another process (no server here). The
        /// connection is up at once; that server's broadcasts arrive through ReceiveFromServer.
        /// </summary>
        public bool StartRemoteServerConnection()
        {
            if (_state != LocalConnectionState.Stopped || NetworkManager.ServerManager.Started)
                return false;
            SetState(LocalConnectionState.Starting);
            Connection = new NetworkConnection(NetworkManager, 0, true);
            Started = true;
            SetState(LocalConnectionState.Started);
            return true;
        }

        /// <summary>Stub-only: a broadcast from the remote server (see StartRemoteServerConnection) arrives.</summary>
        public void ReceiveFromServer<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            ReceiveBroadcast(SerializedMessage.Create(message), typeof(T), channel);
        }

        /// <summary>Finishes a pending connection (called from NetworkManager.Update).</summary>
        internal void CompletePendingConnection()
        {
            if (_state != LocalConnectionState.Starting)
                return;
            if (!NetworkManager.ServerManager.Started)
            {
                // Nobody to connect to in this process.
                SetState(LocalConnectionState.Stopped);
                return;
            }
            NetworkConnection conn = new NetworkConnection(NetworkManager, 0, true);
            Connection = conn;
            NetworkManager.TransportManager.Local.SetConnectionAddress(0, "localhost");
            NetworkManager.ServerManager.AddClient(conn);
            Started = true;
            SetState(LocalConnectionState.Started);
            if (!Started)
                return;
            foreach (NetworkObject nob in NetworkManager.ServerManager.Objects.Spawned.Values.OrderBy(n => n.ObjectId).ToList())
                StartObject(nob);
            NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
            if (Started)
                NetworkManager.SceneManager.ClientLoadedStartScenes(conn, false);
        }

        /// <summary>The server stopped under this client.</summary>
        internal void ServerStopped()
        {
            if (_state != LocalConnectionState.Stopped)
                StopConnection();
        }

        /// <summary>The client side of a spawned object starts (the spawn message arrived).</summary>
        internal void StartObject(NetworkObject nob)
        {
            if (!Started || nob == null || Objects.Spawned.ContainsKey(nob.ObjectId))
                return;
            Objects.Spawned[nob.ObjectId] = nob;
            nob.InitializeClient();
        }

        /// <summary>The client side of a despawned object stops.</summary>
        internal void StopObject(NetworkObject nob)
        {
            if (nob == null || !Objects.Spawned.TryGetValue(nob.ObjectId, out NetworkObject held) || held != nob)
                return;
            nob.DeinitializeClient();
            Objects.Spawned.Remove(nob.ObjectId);
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state, 0));
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            _handlers.Register<T>(handler, (_, data, channel) => handler(data.Read<T>(), channel), false);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            _handlers.Unregister<T>(handler);
        }

        /// <summary>Sends a broadcast to the server.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("Cannot send broadcast to server because client is not active.");
                return;
            }
            NetworkManager.ServerManager.ReceiveBroadcast(Connection, SerializedMessage.Create(message), typeof(T), channel);
        }

        /// <summary>A broadcast from the server arrives.</summary>
        internal void ReceiveBroadcast(SerializedMessage data, Type type, Channel channel)
        {
            if (Started)
                _handlers.Deliver(type, null, true, data, channel);
        }

        internal void Abandon()
        {
            Started = false;
            _state = LocalConnectionState.Stopped;
            Connection = NetworkManager.EmptyConnection;
            Objects.Spawned.Clear();
        }
    }

    /// <summary>Objects started on the client's side, by ObjectId.</summary>
    public sealed class ClientObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}
