/*
 * Applies the saved custom-match settings once a match is running in MainScene. When that scene
 * loads, the server turns bot filling on or off, and every peer copies the friendly-fire flag onto
 * each spawned, non-lobby NetworkPlayer. Players that start after the scene load get the same flag
 * through the player-started event. Both paths call CustomMatchSettings.EnsureLoaded before
 * reading, so the values come from stored preferences.
 */
using FishNet;
using FishNet.Object;
using Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    public static class CustomMatchBootstrap
    {
        /// <summary>
        /// Because Unity runs this after the first scene has loaded, only scenes loaded later reach
        /// OnSceneLoaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            NetworkPlayer.OnNetworkPlayerStarted += OnPlayerStarted;
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "MainScene")
            {
                return;
            }

            // Loading MainScene outside a started match leaves bots and friendly fire as they are.
            if (!PartySession.MatchStarted)
            {
                return;
            }

            CustomMatchSettings.EnsureLoaded();
            ApplyToArena();
        }

        private static void OnPlayerStarted(NetworkPlayer player)
        {
            // Late joiners and respawned player objects are handled here, since ApplyToArena only
            // sees the players present when the scene loaded.
            if (player == null || !player.IsSpawned || player.IsPartyLobbyMode)
            {
                return;
            }

            if (SceneManager.GetActiveScene().name != "MainScene")
            {
                return;
            }

            CustomMatchSettings.EnsureLoaded();
            player.FriendlyFire = CustomMatchSettings.FriendlyFireEnabled;
        }

        private static void ApplyToArena()
        {
            // Bot filling is decided only where the FishNet server is running. The friendly-fire
            // loop below runs on every peer.
            if (InstanceFinder.IsServerStarted)
            {
                ArenaBotManager bots = ArenaBotManager.EnsureExists();
                // Matches started from matchmaking never get fill bots, whatever the stored
                // FillBots value is.
                bool fill = CustomMatchSettings.FillBots &&
                            !PartySession.StartedFromMatchmaking;

                if (PartySession.MatchmakingTeamSize > 0 && PartySession.StartedFromMatchmaking)
                {
                    fill = false;
                }

                bots.SetFillEnabled(fill);
            }

            // Inactive objects are skipped, so a player object disabled at this moment keeps its
            // old FriendlyFire value.
            NetworkPlayer[] players = UnityEngine.Object.FindObjectsByType<NetworkPlayer>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);

            for (int i = 0; i < players.Length; i++)
            {
                NetworkPlayer player = players[i];
                if (player == null || !player.IsSpawned || player.IsPartyLobbyMode)
                {
                    continue;
                }

                player.FriendlyFire = CustomMatchSettings.FriendlyFireEnabled;
            }
        }
    }
}
