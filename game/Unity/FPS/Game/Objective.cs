using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Base of a level's goal. Subclasses keep the description and counter up to date through
    /// UpdateObjective; its notification text is shown as a HUD message.
    /// </summary>
    public class Objective : MonoBehaviour
    {
        [Tooltip("Short text telling the player what to do")]
        public string Description;

        public bool IsCompleted { get; protected set; }

        protected virtual void Start()
        {
        }

        /// <summary>
        /// Empty strings leave that part unchanged, so a call can carry only a notification.
        /// counterText is the progress, e.g. "3/5"; no screen of this project draws it.
        /// </summary>
        public void UpdateObjective(string descriptionText, string counterText, string notificationText)
        {
            if (!string.IsNullOrEmpty(descriptionText))
                Description = descriptionText;
            if (!string.IsNullOrEmpty(notificationText))
                ShowMessage(notificationText);
        }

        private static void ShowMessage(string text)
        {
            DisplayMessageEvent message = Events.DisplayMessageEvent;
            message.Message = text;
            message.DelayBeforeDisplay = 0f;
            EventManager.Broadcast(message);
        }
    }
}
