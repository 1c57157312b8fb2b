// Replacement for FishNet's FishNet.Managing.Transporting.TransportManager (see README): holds the transport.
using FishNet.Transporting;

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        internal TransportManager()
        {
            Transport = new LocalTransport();
        }

        public Transport Transport { get; }

        internal LocalTransport Local => (LocalTransport)Transport;
    }
}
