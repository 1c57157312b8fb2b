namespace Unity.FPS.Game
{
    /// <summary>An enemy of the wave level was killed; carries the money it is worth.</summary>
    public class EnemyKillEvent : GameEvent
    {
        public int money;
    }
}
