namespace Unity.FPS.Game
{
    /// <summary>A message for the HUD, shown after an optional delay.</summary>
    public class DisplayMessageEvent : GameEvent
    {
        public string Message;
        /// <summary>Seconds to wait before the message is shown; 0 shows it at once.</summary>
        public float DelayBeforeDisplay;
    }
}
