namespace Unity.FPS.Game
{
    /// <summary>
    /// Shared event instances. Senders fill the fields and broadcast the same object each time, so
    /// listeners must copy what they need instead of keeping the event.
    /// </summary>
    public static class Events
    {
        public static DisplayMessageEvent DisplayMessageEvent = new DisplayMessageEvent();
        public static MatchFeedEvent MatchFeedEvent = new MatchFeedEvent();
        public static PlayerKillEvent PlayerKillEvent = new PlayerKillEvent();
        public static WeaponShotEvent WeaponShotEvent = new WeaponShotEvent();
    }
}
