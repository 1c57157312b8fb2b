/*
 * Holds one player's postmatch stats and connection flags, and derives an MVP score from goals,
 * saves, assists and kills.
 */
namespace Unity.FPS.Gameplay
{
    /// <summary>Per-player postmatch record.</summary>
    public struct MatchResultPlayer
    {
        public ulong SteamId;
        public int ObjectId;
        public int Team, Goals, Assists, Kills, Deaths, Saves, PingMilliseconds;
        public string Name;
        public bool Bot, Connected, Ready, Abandoned;
        /// <summary>
        /// Example: 1 goal, 2 assists, 1 save and 3 kills give 100 + 100 + 75 + 30 = 305; deaths
        /// and ping add nothing.
        /// </summary>
        public int MvpScore => Goals * 100 + Assists * 50 + Saves * 75 + Kills * 10;
    }
}
