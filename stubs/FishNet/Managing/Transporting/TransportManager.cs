// Replacement for FishNet's FishNet.Managing.Transporting.TransportManager (see README): holds the transport.
using FishNet.Transporting;

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        internal TransportManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Transport = new LocalTransport();
        }

        public NetworkManager NetworkManager { get; }

        public Transport Transport { get; }

        public T GetTransport<T>() where T : Transport
        {
            return Transport as T;
        }

        internal LocalTransport Local => (LocalTransport)Transport;
    }
}
