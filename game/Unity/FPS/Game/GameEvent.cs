namespace Unity.FPS.Game
{
    /// <summary>
    /// Base of every message sent through <see cref="EventManager"/>. Listeners subscribe to a
    /// concrete event type.
    /// </summary>
    public class GameEvent
    {
    }
}
