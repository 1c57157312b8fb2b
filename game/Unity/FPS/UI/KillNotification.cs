/*
 * Shows one kill-feed row with killer and victim names, then removes its own GameObject once its
 * time runs out. Awake fills any unassigned text or CanvasGroup reference by searching the Player1
 * and Player2 children and this object. Initialize then writes the names and starts the clock.
 * Update does nothing before that call; after it, it fades the row in, holds it, fades it out and
 * destroys it. All timing uses unscaled time, so the row keeps counting while the game's time
 * scale is zero.
 */
using TMPro;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// A single kill row ("killer killed victim") that self-destructs after a few seconds.
    /// Wire <see cref="KillerName"/> / <see cref="VictimName"/> to TMP texts under Player1 / Player2.
    /// Optional <see cref="CanvasGroup"/> for fade in/out.
    /// </summary>
    public class KillNotification : MonoBehaviour
    {
        [Tooltip("TMP under Player1 (killer)")]
        public TextMeshProUGUI KillerName;

        [Tooltip("TMP under Player2 (victim)")]
        public TextMeshProUGUI VictimName;

        /// <summary>
        /// Seconds at full opacity. With a CanvasGroup the whole life is FadeInDuration +
        /// VisibleDuration + FadeOutDuration; without one it is just this value.
        /// </summary>
        public float VisibleDuration = 4f;

        public float FadeInDuration = 0.2f;

        public float FadeOutDuration = 0.6f;

        [Tooltip("Optional fade group on this row")]
        public CanvasGroup CanvasGroup;

        private float m_InitTime;
        private bool m_Initialized;

        private void Awake()
        {
            if (KillerName == null)
            {
                Transform player1 = transform.Find("Player1");
                if (player1 != null)
                {
                    KillerName = player1.GetComponentInChildren<TextMeshProUGUI>(true);
                }
            }

            if (VictimName == null)
            {
                Transform player2 = transform.Find("Player2");
                if (player2 != null)
                {
                    VictimName = player2.GetComponentInChildren<TextMeshProUGUI>(true);
                }
            }

            if (CanvasGroup == null)
            {
                CanvasGroup = GetComponent<CanvasGroup>();
            }
        }

        /// <summary>
        /// Can be called again on the same row, which rewrites the names and restarts the timer and
        /// fade from zero.
        /// </summary>
        public void Initialize(string killerName, string victimName)
        {
            if (KillerName != null)
            {
                KillerName.text = killerName;
            }

            if (VictimName != null)
            {
                VictimName.text = victimName;
            }

            m_InitTime = Time.unscaledTime;
            m_Initialized = true;

            if (CanvasGroup != null)
            {
                // Starts transparent so the first frame does not flash at full opacity before
                // Update's fade-in takes over.
                CanvasGroup.alpha = 0f;
            }
        }

        private void Update()
        {
            if (!m_Initialized)
            {
                return;
            }

            float elapsed = Time.unscaledTime - m_InitTime;

            // No canvas group: just live for the visible window, then go.
            if (CanvasGroup == null)
            {
                if (elapsed >= VisibleDuration)
                {
                    Destroy(gameObject);
                }
                return;
            }

            if (elapsed < FadeInDuration)
            {
                CanvasGroup.alpha = FadeInDuration > 0f ? elapsed / FadeInDuration : 1f;
                return;
            }

            if (elapsed < FadeInDuration + VisibleDuration)
            {
                CanvasGroup.alpha = 1f;
                return;
            }

            // With the defaults 0.2, 4 and 0.6, elapsed 4.5 gives outElapsed 0.3 and alpha 0.5; at
            // 4.8 the row falls through to Destroy.
            if (elapsed < FadeInDuration + VisibleDuration + FadeOutDuration)
            {
                float outElapsed = elapsed - FadeInDuration - VisibleDuration;
                CanvasGroup.alpha = 1f - (FadeOutDuration > 0f ? outElapsed / FadeOutDuration : 1f);
                return;
            }

            Destroy(gameObject);
        }
    }
}
