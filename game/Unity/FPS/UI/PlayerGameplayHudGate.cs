/*
 * Hides the local player's gameplay HUD during goal fanfare, replays and after the match ends, and
 * publishes that choice through MatchUiState.PlayerHudHidden. Static hooks run EnsureExists after
 * the first scene and on every scene load, adding a gate to the object named GameHUD when no gate
 * is found. Each LateUpdate recomputes the hidden state from FootballGameManager and
 * GoalReplayDirector, and reapplies it only when it differs from the last applied value. The kill
 * feed follows the HUD only when m_HideKillFeed is set. DefaultExecutionOrder(100) puts its
 * updates after scripts left at the default order.
 */
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// Hides only the local player's gameplay HUD while scoring/replay banners own
    /// the screen. GameManager/crosscene/menu UI stays active.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class PlayerGameplayHudGate : MonoBehaviour
    {
        /// <summary>
        /// When left empty, ResolveRefs looks for a child named HUD, first as a direct child and
        /// then anywhere below.
        /// </summary>
        [Tooltip("Player gameplay HUD root. Defaults to child named HUD.")]
        [SerializeField] private GameObject m_HudRoot;

        [Tooltip("Optional kill feed to hide with player HUD.")]
        [SerializeField] private GameObject m_KillFeedRoot;

        // Off: the kill feed stays up through goals and replays (it shows the
        // scorer). Set true to hide it too.
        [Tooltip("Off: the kill feed stays up through goals and replays (it shows the scorer).")]
        [SerializeField] private bool m_HideKillFeed = false;

        /// <summary>
        /// Last state passed to ForceApply, so LateUpdate touches the HUD only when the hidden
        /// state changes.
        /// </summary>
        private bool m_AppliedHidden;
        private bool m_HasHudRoot;

        /// <summary>
        /// Removing before adding keeps a single sceneLoaded subscription if this runs more than
        /// once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Boot()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(
            UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            EnsureExists();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AfterFirstScene()
        {
            EnsureExists();
        }

        /// <summary>
        /// Does nothing when a gate already exists or when no GameHUD object can be found.
        /// </summary>
        private static void EnsureExists()
        {
            if (UnityEngine.Object.FindFirstObjectByType<PlayerGameplayHudGate>() != null)
            {
                return;
            }

            GameObject hudRoot = FindGameHud();
            if (hudRoot == null)
            {
                return;
            }

            if (hudRoot.GetComponent<PlayerGameplayHudGate>() == null)
            {
                hudRoot.AddComponent<PlayerGameplayHudGate>();
            }
        }

        /// <summary>
        /// Tries three lookups in order: GameObject.Find for an active GameHUD, then the object of
        /// any existing gate including inactive ones, then any Transform named GameHUD including
        /// inactive ones.
        /// </summary>
        private static GameObject FindGameHud()
        {
            GameObject named = GameObject.Find("GameHUD");
            if (named != null)
            {
                return named;
            }

            PlayerGameplayHudGate[] gates = UnityEngine.Object.FindObjectsByType<PlayerGameplayHudGate>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            if (gates != null && gates.Length > 0)
            {
                return gates[0].gameObject;
            }

            Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == "GameHUD")
                {
                    return all[i].gameObject;
                }
            }

            return null;
        }

        private void Awake()
        {
            ResolveRefs();
            ForceApply(ShouldHide());
        }

        private void OnEnable()
        {
            ResolveRefs();
            ForceApply(ShouldHide());
        }

        private void LateUpdate()
        {
            // Without a HUD root, references are retried each frame and
            // MatchUiState.PlayerHudHidden is not written.
            if (!m_HasHudRoot)
            {
                ResolveRefs();
                if (!m_HasHudRoot)
                {
                    EnsureExists();
                    return;
                }
                ForceApply(ShouldHide());
                return;
            }

            bool hide = ShouldHide();
            // Written every frame while a HUD root exists, even when nothing changes;
            // ShiftCombatHud reads this flag to hide its canvas.
            MatchUiState.PlayerHudHidden = hide;
            if (hide != m_AppliedHidden)
            {
                ForceApply(hide);
            }
        }

        private static bool ShouldHide()
        {
            FootballGameManager match = FootballGameManager.Instance;
            if (match == null)
            {
                // With no match manager the last published value stands, so the HUD keeps whatever
                // state it had.
                return MatchUiState.PlayerHudHidden;
            }

            // Replay keeps the team visible (see TopDownCameraManager) but hides
            // the gameplay HUD so players can't interact mid-replay.
            return match.Phase == MatchPhase.GoalFanfare
                || match.Phase == MatchPhase.Replay
                || match.MatchEnded
                || GoalReplayDirector.IsReplayPlaying;
        }

        private void ResolveRefs()
        {
            if (m_HudRoot == null)
            {
                Transform hud = transform.Find("HUD");
                if (hud == null)
                {
                    // May sit anywhere under the gate (e.g. Canvas/HUD).
                    Transform[] children = GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < children.Length; i++)
                    {
                        if (children[i] != null && children[i].name == "HUD" && children[i] != transform)
                        {
                            hud = children[i];
                            break;
                        }
                    }
                }

                if (hud != null)
                {
                    m_HudRoot = hud.gameObject;
                }
            }

            // Cached so LateUpdate can skip resolving once the root is known.
            m_HasHudRoot = m_HudRoot != null;

            if (m_KillFeedRoot == null)
            {
                // Uses a scene-wide name lookup, so the kill feed need not sit under the gate.
                GameObject feed = GameObject.Find("KillFeed");
                if (feed != null)
                {
                    m_KillFeedRoot = feed;
                }
            }
        }

        private void ForceApply(bool hide)
        {
            m_AppliedHidden = hide;

            if (m_HudRoot != null)
            {
                // Deactivate whole HUD tree — not just the CanvasGroup (KillFeed can stay visible).
                if (m_HudRoot.activeSelf == hide)
                {
                    m_HudRoot.SetActive(!hide);
                }

                // A Canvas and CanvasGroup on the root are set to match as well, and the group
                // stops blocking raycasts while hidden.
                Canvas hudCanvas = m_HudRoot.GetComponent<Canvas>();
                if (hudCanvas != null)
                {
                    hudCanvas.enabled = !hide;
                }

                CanvasGroup group = m_HudRoot.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    group.alpha = hide ? 0f : 1f;
                    group.blocksRaycasts = !hide;
                }
            }

            if (m_KillFeedRoot != null)
            {
                // With hide true and m_HideKillFeed false, shouldShow stays true and the feed
                // remains visible; both must be true to hide it.
                bool shouldShow = !hide || !m_HideKillFeed;
                if (m_KillFeedRoot.activeSelf != shouldShow)
                {
                    m_KillFeedRoot.SetActive(shouldShow);
                }
            }
        }
    }
}
