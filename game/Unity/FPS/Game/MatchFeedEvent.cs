namespace Unity.FPS.Game
{
    /// <summary>Join / leave / spawn / respawn / down notice for the match feed.</summary>
    public class MatchFeedEvent : GameEvent
    {
        public MatchFeedKind Kind;
        public string PlayerName;
        public bool IsLocal;
        /// <summary>Team identity; -1 when unknown.</summary>
        public int Team = -1;
    }
}
