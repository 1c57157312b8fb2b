/*
 * Despawns FishNet network objects on the server. It first turns off position, rotation and scale
 * syncing and disables every NetworkTransform beneath the object, including inactive children.
 */
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public static class NetworkDespawnUtil
    {
        /// <summary>
        /// Stop NetworkTransform from writing pose fields while an object tears down.
        /// </summary>
        public static void PrepareForDespawn(NetworkObject nob)
        {
            if (nob == null) return;
            var transforms = nob.GetComponentsInChildren<FishNet.Component.Transforming.NetworkTransform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var nt = transforms[i];
                if (nt == null) continue;
                nt.SetSynchronizePosition(false);
                nt.SetSynchronizeRotation(false);
                nt.SetSynchronizeScale(false);
                nt.enabled = false;
            }
        }

        public static void SafeDespawn(NetworkObject nob)
        {
            // Does nothing unless called on a running server for an object that is still spawned,
            // so repeated calls or calls from a client have no effect.
            if (nob == null || !InstanceFinder.IsServerStarted || !nob.IsSpawned) return;
            PrepareForDespawn(nob);
            InstanceFinder.ServerManager.Despawn(nob);
        }
    }
}
