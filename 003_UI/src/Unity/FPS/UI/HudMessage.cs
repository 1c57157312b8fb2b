using TMPro;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// Shows the last <see cref="DisplayMessageEvent"/> in one text after its delay, for
    /// <see cref="VisibleDuration"/> seconds, then clears it.
    /// </summary>
    public class HudMessage : MonoBehaviour
    {
        public TextMeshProUGUI MessageText;

        public float VisibleDuration = 3f;

        private string m_Message;
        private float m_ShowTime;

        private void OnEnable()
        {
            EventManager.AddListener<DisplayMessageEvent>(OnDisplayMessage);
        }

        private void OnDisable()
        {
            EventManager.RemoveListener<DisplayMessageEvent>(OnDisplayMessage);
        }

        private void OnDisplayMessage(DisplayMessageEvent evt)
        {
            m_Message = evt.Message;
            m_ShowTime = Time.time + evt.DelayBeforeDisplay;
        }

        private void Update()
        {
            float shown = Time.time - m_ShowTime;
            MessageText.text = shown >= 0f && shown < VisibleDuration ? m_Message : "";
        }
    }
}
