// Replacement for FishNet's FishNet.Connection.NetworkConnection (see README): a client's connection as the
// server holds it. The host's own client is ClientId 0; further connections, standing for remote players,
// are opened by ServerManager.OpenRemoteConnection (stub-only). A remote connection has no game world in this
// process: what the server sends it is queued in Received.
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Connection
{
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        public const int UNSET_CLIENTID_VALUE = -1;

        private bool _disconnecting;
        private bool _stopped;

        /// <summary>Empty connection: the owner of objects no client owns.</summary>
        public NetworkConnection()
        {
            ClientId = UNSET_CLIENTID_VALUE;
        }

        internal NetworkConnection(NetworkManager networkManager, int clientId, bool isLocal)
        {
            NetworkManager = networkManager;
            ClientId = clientId;
            IsLocal = isLocal;
        }

        public NetworkManager NetworkManager { get; }

        public int ClientId { get; }

        internal bool IsLocal { get; }

        /// <summary>True for a connection to a client (even one gone since); false for the empty one.</summary>
        public bool IsValid => ClientId >= 0;

        /// <summary>Connected and not being disconnected.</summary>
        public bool IsActive => ClientId >= 0 && !_disconnecting && !_stopped;

        public bool IsAuthenticated { get; internal set; }

        /// <summary>True when this is the connection of the client running in this process.</summary>
        public bool IsLocalClient => IsLocal && IsActive && NetworkManager != null &&
                                     NetworkManager.ClientManager.Connection == this;

        /// <summary>Objects this connection owns.</summary>
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();

        /// <summary>The first object given to this connection that it still owns (usually its player).</summary>
        public NetworkObject FirstObject { get; private set; }

        /// <summary>Stub-only: what the server sent this remote connection (broadcast messages), in order.</summary>
        public List<object> Received { get; } = new List<object>();

        /// <summary>Stub-only: the received messages of one type.</summary>
        public List<T> ReceivedOf<T>()
        {
            List<T> result = new List<T>();
            for (int i = 0; i < Received.Count; i++)
            {
                if (Received[i] is T message)
                    result.Add(message);
            }
            return result;
        }

        /// <summary>
        /// Stub-only: the client at the other end sends a broadcast to the server, as its ClientManager.Broadcast
        /// would. Delivered to the server's handlers with this connection as sender.
        /// </summary>
        public void SendToServer<T>(T message, Channel channel = Channel.Reliable) where T : struct, Broadcast.IBroadcast
        {
            if (!IsActive || NetworkManager == null)
                return;
            NetworkManager.ServerManager.ReceiveBroadcast(this, SerializedMessage.Create(message), typeof(T), channel);
        }

        public string GetAddress()
        {
            if (!IsValid || NetworkManager == null)
                return string.Empty;
            return NetworkManager.TransportManager.Transport.GetConnectionAddress(ClientId);
        }

        /// <summary>Server side: disconnects this client; its objects are despawned.</summary>
        public void Disconnect(bool immediately)
        {
            if (!IsActive || NetworkManager == null)
                return;
            if (IsLocal)
                NetworkManager.ClientManager.StopConnection();
            else
                NetworkManager.ServerManager.StopRemoteConnection(this);
        }

        /// <summary>Sends a broadcast from the server to this client.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, Broadcast.IBroadcast
        {
            if (NetworkManager != null)
                NetworkManager.ServerManager.Broadcast(this, message, requireAuthenticated, channel);
        }

        internal void SetDisconnecting()
        {
            _disconnecting = true;
        }

        internal void SetStopped()
        {
            _stopped = true;
            IsAuthenticated = false;
        }

        internal void AddObject(NetworkObject nob)
        {
            if (!IsValid)
                return;
            Objects.Add(nob);
            if (FirstObject == null)
                FirstObject = nob;
        }

        internal void RemoveObject(NetworkObject nob)
        {
            if (!Objects.Remove(nob))
                return;
            if (FirstObject == nob)
            {
                FirstObject = null;
                foreach (NetworkObject other in Objects)
                {
                    FirstObject = other;
                    break;
                }
            }
        }

        public bool Equals(NetworkConnection other)
        {
            if (ReferenceEquals(other, null))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // As FishNet: connections are equal by client id; the empty connection equals none.
            return ClientId >= 0 && ClientId == other.ClientId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NetworkConnection);
        }

        public override int GetHashCode()
        {
            return ClientId;
        }

        public override string ToString()
        {
            return IsValid ? $"Id [{ClientId}] Address [{GetAddress()}]" : "Unset";
        }
    }
}
