using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Runs the first GameSettings load before the first scene loads
    /// and applies saved look settings to local players once they spawn.
    /// </summary>
    public static class GameSettingsBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            GameSettingsStore.EnsureLoaded();
            // Subscribed before any scene loads, so players spawned by the first scene still
            // trigger the handler.
            NetworkPlayer.OnNetworkPlayerStarted += OnPlayerStarted;
        }

        static void OnPlayerStarted(NetworkPlayer player)
        {
            // Only the owning human player gets saved settings; remote copies and bots are skipped
            // so their input is never touched.
            if (player == null || !player.IsOwner || player.IsBot)
                return;

            PlayerInputHandler inputHandler = player.GetComponent<PlayerInputHandler>();
            if (inputHandler == null)
                return;

            inputHandler.LookSensitivity = GameSettingsStore.LookSensitivity;
            inputHandler.InvertYAxis = GameSettingsStore.InvertY;
            // Bind after settings are assigned so bound actions see the saved values.
            inputHandler.EnsureActionsBound();

            if (!inputHandler.enabled)
                inputHandler.enabled = true;
        }
    }
}
