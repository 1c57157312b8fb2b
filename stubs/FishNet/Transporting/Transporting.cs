// Replacement for FishNet's FishNet.Transporting types (see README): channels, connection states and the
// state-change arguments, plus the in-process transport that stands where a socket transport would be.
using System.Collections.Generic;

namespace FishNet.Transporting
{
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1
    }

    /// <summary>State of this process's server or client side.</summary>
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3
    }

    /// <summary>State of a client's connection, as the server sees it.</summary>
    public enum RemoteConnectionState : byte
    {
        Stopped = 0,
        Started = 2
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    /// <summary>Base of a transport; only the members the game calls.</summary>
    public abstract class Transport
    {
        public abstract string GetConnectionAddress(int connectionId);
    }

    /// <summary>
    /// The transport of this replacement: nothing goes over a socket, server and host client share the
    /// process. It only keeps the address each connection was opened with.
    /// </summary>
    public sealed class LocalTransport : Transport
    {
        private readonly Dictionary<int, string> _addresses = new Dictionary<int, string>();

        public override string GetConnectionAddress(int connectionId)
        {
            return _addresses.TryGetValue(connectionId, out string address) ? address : string.Empty;
        }

        internal void SetConnectionAddress(int connectionId, string address)
        {
            if (address == null)
                _addresses.Remove(connectionId);
            else
                _addresses[connectionId] = address;
        }
    }
}
