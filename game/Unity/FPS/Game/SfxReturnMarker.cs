/*
 * Returns the source to AudioUtility once the delay has passed on unscaled time, then disables
 * itself until Schedule is called again.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Hands a pooled sound-effect source back to <see cref="AudioUtility"/> after a delay.</summary>
    internal sealed class SfxReturnMarker : MonoBehaviour
    {
        private AudioSource m_Source;
        private float m_ReturnAt;
        private bool m_Pending;

        public void Schedule(AudioSource source, float delay)
        {
            m_Source = source;
            m_ReturnAt = Time.unscaledTime + delay;
            m_Pending = true;
            // Enabling the component restarts Update; rescheduling replaces the source and the
            // deadline.
            enabled = true;
        }

        private void Update()
        {
            if (!m_Pending)
                return;

            if (Time.unscaledTime < m_ReturnAt)
                return;

            m_Pending = false;
            AudioUtility.ReturnSfx(m_Source);
            enabled = false;
        }
    }
}
