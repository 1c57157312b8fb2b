/*
 * Keeps one AudioListener enabled and turns off stray lobby and menu cameras.
 * EnforceSingleListener picks a primary listener: the replay listener while a goal replay plays,
 * else the locally owned human player's camera listener, else a scene camera fallback. It then
 * enables only that listener, including among inactive objects. Its first call creates a
 * persistent ArenaAudioListenerGuard that reapplies the rule every quarter second of unscaled
 * time, so listeners turned on later get corrected. In the MainMenu scene the menu camera is
 * reactivated before choosing.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Audio: each play session owns exactly one listener (gameplay, replay, or lobby ambience).
    /// </summary>
    public static class ArenaCameraUtil
    {
        /// <summary>
        /// Never reset in this code, so the guard object is created at most once even if it is
        /// later destroyed.
        /// </summary>
        static bool s_TickerInstalled;

        /// <summary>
        /// Host/client lobby overlay: turn off lobby/menu cameras and orphan root main cameras,
        /// leaving player and replay cameras untouched.
        /// </summary>
        public static void DisableLobbyAndSpectatorCameras(Transform exceptUnder = null)
        {
            // In the menu no cameras are disabled; the enforce pass restores the menu camera
            // instead.
            if (IsMenuScene())
            {
                EnforceSingleListener();
                return;
            }

            // Includes inactive cameras so that hidden lobby cameras are also switched off before
            // they can be reactivated.
            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null)
                    continue;
                if (exceptUnder != null && cam.transform.IsChildOf(exceptUnder))
                    continue;
                if (cam.GetComponentInParent<NetworkPlayer>() != null)
                    continue;

                string n = cam.gameObject.name;
                // Name checks are case-insensitive. Example: "LobbyCam" is disabled,
                // "ReplayMenuCam" is kept because Replay wins, and "Main Camera" is disabled only
                // at the hierarchy root.
                if (n.IndexOf("Replay", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                bool lobbyOrMenu = false;
                if (n.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0)
                    lobbyOrMenu = true;
                bool orphanMainCamera = n == "Main Camera" && cam.transform.parent == null;
                if (!lobbyOrMenu && !orphanMainCamera)
                    continue;

                // Only the Camera and its listener are disabled; the GameObject stays active.
                cam.enabled = false;
                var l = cam.GetComponent<AudioListener>();
                if (l != null)
                    l.enabled = false;
            }

            EnsureTicker();
            EnforceSingleListener();
        }

        /// <summary>Single listener: active replay camera, local player's PlayerCamera, or the match main camera.</summary>
        public static void EnforceSingleListener()
        {
            EnsureTicker();
            if (IsMenuScene())
                RestoreMenuCamera();

            // With no primary found, the listeners are left untouched, so several or none may stay
            // enabled.
            AudioListener primary = ResolveActiveListener();
            if (primary == null)
                return;

            AudioListener[] listeners = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < listeners.Length; i++)
            {
                AudioListener l = listeners[i];
                if (l == null)
                    continue;
                // Disables every other listener, inactive ones included, and re-enables the
                // primary if it was off.
                l.enabled = (l == primary);
            }
        }

        /// <summary>Optionally enables this player's listener, then re-applies the single-listener rule.</summary>
        public static void SetPlayerListenerEnabled(NetworkPlayer player, bool enabled)
        {
            if (player == null)
                return;
            if (enabled)
            {
                // A listener enabled here is switched off again by the enforce pass unless it
                // resolves as the primary. Passing false only runs the enforce pass.
                AudioListener l = FindPrimaryListener(player.transform);
                if (l != null)
                    l.enabled = true;
            }

            EnforceSingleListener();
        }

        static AudioListener ResolveActiveListener()
        {
            if (GoalReplayDirector.IsReplayPlaying && GoalReplayDirector.Instance != null)
            {
                AudioListener replayListener = GoalReplayDirector.Instance.ReplayListener;
                if (replayListener != null)
                    return replayListener;
            }

            var players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // Only the local, spawned, human owner outside party-lobby and replay-presentation
                // modes supplies the listener. The first match in ActivePlayers order wins.
                if (player == null || !player.IsSpawned || !player.IsOwner || player.IsBot ||
                    player.IsPartyLobbyMode || player.IsReplayPresentation)
                    continue;

                AudioListener l = FindPrimaryListener(player.transform);
                if (l != null)
                    return l;
            }

            return FindSceneFallbackListener();
        }

        static AudioListener FindSceneFallbackListener()
        {
            // Only enabled cameras on active objects, outside player hierarchies, are considered.
            // A MainCamera tag or a "Main Camera" name wins at once; otherwise the first listener
            // found is used, in unsorted order. The listener's own enabled state is not checked,
            // so a disabled one can be chosen and re-enabled.
            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            AudioListener firstExclusive = null;

            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || !cam.enabled)
                    continue;
                if (cam.GetComponentInParent<NetworkPlayer>() != null)
                    continue;
                var listener = cam.GetComponent<AudioListener>();
                if (listener == null)
                    continue;

                if (cam.CompareTag("MainCamera") || cam.gameObject.name == "Main Camera")
                    return listener;

                if (firstExclusive == null)
                    firstExclusive = listener;
            }

            return firstExclusive;
        }

        static bool IsMenuScene()
        {
            Scene scene = SceneManager.GetActiveScene();
            return scene.IsValid() && string.Equals(scene.name, "MainMenu", StringComparison.Ordinal);
        }

        /// <summary>
        /// Restores every MainMenu-scene camera tagged or named as main, reactivating its
        /// GameObject and enabling the camera and its listener.
        /// </summary>
        static void RestoreMenuCamera()
        {
            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || cam.GetComponentInParent<NetworkPlayer>() != null)
                    continue;
                if (cam.gameObject.scene.name != "MainMenu")
                    continue;
                if (!cam.CompareTag("MainCamera") && cam.gameObject.name != "Main Camera")
                    continue;

                if (!cam.gameObject.activeSelf)
                    cam.gameObject.SetActive(true);
                cam.enabled = true;
                var listener = cam.GetComponent<AudioListener>();
                if (listener != null)
                    listener.enabled = true;
            }
        }

        static AudioListener FindPrimaryListener(Transform playerRoot)
        {
            if (playerRoot == null)
                return null;

            // Includes inactive children. A listener on a MainCamera-tagged camera is preferred;
            // otherwise the first listener anywhere under the root is returned.
            Camera[] cameras = playerRoot.GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || !cam.CompareTag("MainCamera"))
                    continue;
                var listener = cam.GetComponent<AudioListener>();
                if (listener != null)
                    return listener;
            }

            return playerRoot.GetComponentInChildren<AudioListener>(true);
        }

        static void EnsureTicker()
        {
            if (s_TickerInstalled)
                return;

            var go = new GameObject("ArenaAudioListenerGuard");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ArenaAudioListenerGuard>();
            s_TickerInstalled = true;
        }
    }

    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order in the
    /// same frame, so its pass lands after their listener changes.
    /// </summary>
    [DefaultExecutionOrder(32001)]
    sealed class ArenaAudioListenerGuard : MonoBehaviour
    {
        float m_NextEnforceTime;

        void LateUpdate()
        {
            if (Time.unscaledTime < m_NextEnforceTime)
                return;
            // Unscaled time keeps the guard running while timeScale is zero.
            m_NextEnforceTime = Time.unscaledTime + 0.25f;
            ArenaCameraUtil.EnforceSingleListener();
        }
    }
}
