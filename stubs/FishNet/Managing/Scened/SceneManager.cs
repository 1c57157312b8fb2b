// Replacement for FishNet's FishNet.Managing.Scened.SceneManager (see README): only the event that says a
// client has loaded the start scenes (raised once its connection is authenticated), which PlayerSpawner uses.
using System;
using FishNet.Connection;

namespace FishNet.Managing.Scened
{
    public sealed class SceneManager
    {
        internal SceneManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager { get; }

        /// <summary>A client has loaded the start scenes: asServer true on the server, false on that client.</summary>
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        internal void ClientLoadedStartScenes(NetworkConnection conn, bool asServer)
        {
            OnClientLoadedStartScenes?.Invoke(conn, asServer);
        }
    }
}
