// Replacement for FishNet's FishNet.InstanceFinder (see README): static access to the first live
// NetworkManager and its parts.
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager
        {
            get
            {
                var instances = NetworkManager.Instances;
                return instances.Count > 0 ? instances[0] : null;
            }
        }

        public static ServerManager ServerManager => NetworkManager?.ServerManager;

        public static ClientManager ClientManager => NetworkManager?.ClientManager;

        public static TimeManager TimeManager => NetworkManager?.TimeManager;

        public static TransportManager TransportManager => NetworkManager?.TransportManager;

        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;

        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
    }
}
