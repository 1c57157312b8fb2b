namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Stable key for one ranked match, built from the session ID and round
    /// number. Empty when there is no session ID or no round yet.
    /// </summary>
    public static class MatchIdentity
    {
        /// <summary>
        /// With no session the state falls back to default, which has no session ID, so the key is
        /// empty.
        /// </summary>
        public static string Current =>
            Format(MatchSocialSession.Instance?.State ?? default);

        public static string Format(
            MatchFlowBroadcast state)
        {
            // Round 0 counts as not started; session "abc" in round 2 gives "abc:2".
            return !string.IsNullOrEmpty(state.SessionId) && state.Round >= 1
                ? $"{state.SessionId}:{state.Round}" : "";
        }
    }
}
