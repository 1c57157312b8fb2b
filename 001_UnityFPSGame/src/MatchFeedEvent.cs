namespace Unity.FPS.Game
{
    /// <summary>
    /// A new kind can be appended without shifting the existing ones. Reordering changes the values
    /// of anything that stores them as integers.
    /// </summary>
    public enum MatchFeedKind
    {
        PlayerJoined,
        PlayerLeft,
        PlayerSpawned,
        PlayerRespawned,
        PlayerDowned
    }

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
