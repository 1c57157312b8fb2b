using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// Shows every <see cref="DisplayMessageEvent"/> after its delay, for <see cref="VisibleDuration"/>
    /// seconds, in one text: the messages shown at one time stand one under the other, oldest first.
    /// </summary>
    public class HudMessage : MonoBehaviour
    {
        public TextMeshProUGUI MessageText;

        public float VisibleDuration = 3f;

        // Message and the time it shows; the event instance is reused, so its values are copied.
        private readonly List<KeyValuePair<string, float>> m_Messages = new List<KeyValuePair<string, float>>();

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
            m_Messages.Add(new KeyValuePair<string, float>(evt.Message, Time.time + evt.DelayBeforeDisplay));
        }

        private void Update()
        {
            m_Messages.RemoveAll(m => Time.time - m.Value >= VisibleDuration);
            MessageText.text = string.Join("\n", m_Messages.Where(m => Time.time >= m.Value).OrderBy(m => m.Value).Select(m => m.Key));
        }
    }
}
