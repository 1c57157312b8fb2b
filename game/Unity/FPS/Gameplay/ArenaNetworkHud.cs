/*
 * Decides at startup how this process joins a FishNet session, and draws a small panel with
 * buttons to start and stop the server and client. Awake removes this object if a NetworkManager
 * already persists in DontDestroyOnLoad during a party session. Start finds a manager and reads
 * the session flags. In a party session it only disables the spawner and stops. Otherwise it
 * subscribes to connection-state events that drive the button labels, then either connects as a
 * client in a clone project or starts a host. OnGUI reads the cached states each frame.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using System;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Start Host (original editor) / Start Client (ParrelSync clone).
    /// </summary>
    [DefaultExecutionOrder(int.MinValue)]
    public class ArenaNetworkHud : MonoBehaviour
    {
        /// <summary>
        /// Read only on the non-clone, non-party path; a clone connects as client whatever this is
        /// set to.
        /// </summary>
        [Tooltip("Original editor auto-starts as host. ParrelSync clones always auto-start as client only.")]
        public bool AutoStartHost = true;

        /// <summary>
        /// Stays null when no manager is found, and then every button click is ignored.
        /// </summary>
        NetworkManager m_NetworkManager;
        bool m_IsClone;
        bool m_PartyDriven;
        /// <summary>
        /// Both states start as Stopped, so the buttons read "Start ..." until the first event
        /// arrives.
        /// </summary>
        LocalConnectionState m_ClientState = LocalConnectionState.Stopped;
        LocalConnectionState m_ServerState = LocalConnectionState.Stopped;

        void Awake()
        {
            // One persistent network session: when another NetworkManager already
            // lives in DontDestroyOnLoad, this duplicate is destroyed before it
            // initializes.
            if (!PartySession.IsActive) return;
            // If this object has no NetworkManager, self is null and any persistent manager
            // elsewhere counts as a duplicate.
            var self = GetComponent<NetworkManager>();
            foreach (var n in UnityEngine.Object.FindObjectsByType<NetworkManager>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Objects moved with DontDestroyOnLoad report that name as their scene, so only a
                // persistent manager on some other object triggers removal.
                if (n == null || n == self || n.gameObject.scene.name != "DontDestroyOnLoad")
                    continue;
                // Removes the object at once rather than at end of frame.
                UnityEngine.Object.DestroyImmediate(gameObject);
                return;
            }
        }

        // Start runs after Awake on every object: blitzheadsNetwork and FishNet may
        // be DontDestroyOnLoad neighbours whose Awake order Unity leaves unspecified.
        void Start()
        {
            // This may find the persistent manager from an earlier scene rather than one on this
            // object.
            m_NetworkManager = UnityEngine.Object.FindFirstObjectByType<NetworkManager>();
            if (m_NetworkManager == null) return;

            // A practice session is never treated as a clone, even when run from a clone folder.
            m_IsClone = !PracticeSession.IsActive && IsParrelSyncClone();
            m_PartyDriven = PartySession.IsActive;

            if (m_PartyDriven)
            {
                // HUD knows nothing about lobby characters.
                foreach (var component in m_NetworkManager.GetComponents<MonoBehaviour>())
                {
                    // The match is by type name only, and the return after the first match means
                    // at most one such component is disabled.
                    if (component != null && component.GetType().Name == "PlayerSpawner")
                    {
                        component.enabled = false;
                        return;
                    }
                }
                return;
            }

            // These handlers keep the cached states current for OnGUI.
            m_NetworkManager.ServerManager.OnServerConnectionState += args =>
            {
                m_ServerState = args.ConnectionState;
            };
            m_NetworkManager.ClientManager.OnClientConnectionState += args =>
            {
                m_ClientState = args.ConnectionState;
            };

            if (m_IsClone)
            {
                // The clone starts only its client and none of the host path below.
                m_NetworkManager.ClientManager.StartConnection();
                return;
            }

            if (AutoStartHost)
            {
                // Timing is applied before the server starts, so the session begins with it.
                if (PracticeSession.IsActive)
                    PracticeNetworkTiming.ApplyMatchTiming(m_NetworkManager.TimeManager);
                m_NetworkManager.ServerManager.StartConnection();
                // A headless batch run hosts the server only, except in practice, where the same
                // process also plays.
                if (!Application.isBatchMode || PracticeSession.IsActive)
                    m_NetworkManager.ClientManager.StartConnection();
            }
        }

        /// <summary>
        /// With dataPath /proj/Assets this checks for /proj/.clone; it returns false when dataPath
        /// has no parent directory.
        /// </summary>
        static bool IsParrelSyncClone() =>
            // ParrelSync places .clone beside Assets; dataPath is Assets.
            !string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(Application.dataPath))
            && System.IO.File.Exists(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.dataPath), ".clone"));

        /// <summary>
        /// PartySession is checked again because m_PartyDriven is only set in Start, and OnGUI can
        /// run before Start or after a session begins.
        /// </summary>
        void OnGUI()
        {
            // Party builds start networking from MainMenu; no loose dev buttons.
            if (m_PartyDriven || PartySession.IsActive || PracticeSession.IsActive)
                return;
            GUILayout.BeginArea(new Rect(8, 40, 260, 160));
            GUILayout.Label(m_IsClone ? "ParrelSync CLONE (client)" : "ORIGINAL (host)");
            if (!m_IsClone)
            {
                // Any server state other than Started shows the start label, so clicking while
                // starting or stopping calls StartConnection.
                if (GUILayout.Button(
                        m_ServerState == LocalConnectionState.Started ? "Stop Server" : "Start Server",
                        GUILayout.Height(28)) && m_NetworkManager != null)
                {
                    if (m_ServerState == LocalConnectionState.Started)
                        m_NetworkManager.ServerManager.StopConnection(true);
                    else
                        m_NetworkManager.ServerManager.StartConnection();
                }
            }

            // The client button appears for both the original and the clone.
            if (GUILayout.Button(
                    m_ClientState == LocalConnectionState.Started ? "Stop Client" : "Start Client",
                    GUILayout.Height(28)) && m_NetworkManager != null)
            {
                if (m_ClientState == LocalConnectionState.Started)
                    m_NetworkManager.ClientManager.StopConnection();
                else
                    m_NetworkManager.ClientManager.StartConnection();
            }

            GUILayout.Label(m_IsClone
                ? "Connects to localhost host automatically."
                : "Host here, open clone for 2nd player.");
            GUILayout.EndArea();
        }
    }
}
