/*
 * Keeps the custom-match options (fill bots, golden goal, friendly fire, match duration, team
 * size) in static fields backed by PlayerPrefs. EnsureLoaded reads all five keys once, and every
 * setter loads first, then updates the cached field and saves the preference at once. The index
 * helpers translate between stored values and the positions of menu choices.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public static class CustomMatchSettings
    {
        private const string KeyFillBots    = "CustomMatch.FillBots";
        private const string KeyGoldenGoal  = "CustomMatch.GoldenGoal";
        private const string KeyFriendlyFire = "CustomMatch.FriendlyFire";
        private const string KeyMatchDuration = "CustomMatch.MatchDuration";
        private const string KeyTeamSize = "CustomMatch.TeamSize";

        public const int DefaultMatchDurationSeconds = 300;
        public const int DefaultTeamSize = 3;

        /// <summary>
        /// Until EnsureLoaded runs, the getters return the in-code defaults below, not the stored
        /// preferences.
        /// </summary>
        private static bool s_Loaded;
        private static bool s_FillBots = true;
        private static bool s_GoldenGoal = true;
        private static bool s_FriendlyFire;
        private static int s_MatchDurationSeconds = DefaultMatchDurationSeconds;
        private static int s_TeamSize = DefaultTeamSize;

        public static bool FillBots => s_FillBots;
        public static bool GoldenGoalEnabled => s_GoldenGoal;
        public static bool FriendlyFireEnabled => s_FriendlyFire;
        public static int MatchDurationSeconds => s_MatchDurationSeconds;
        public static int TeamSize => s_TeamSize;
        /// <summary>
        /// A duration of 0, or any negative value, means the match has no time limit.
        /// </summary>
        public static bool UnlimitedTime => s_MatchDurationSeconds <= 0;

        public static void EnsureLoaded()
        {
            if (s_Loaded)
            {
                return;
            }

            // Booleans are stored as ints. Any nonzero value reads as true, and a missing key
            // falls back to the default shown.
            s_FillBots = PlayerPrefs.GetInt(KeyFillBots, 1) != 0;
            s_GoldenGoal = PlayerPrefs.GetInt(KeyGoldenGoal, 1) != 0;
            s_FriendlyFire = PlayerPrefs.GetInt(KeyFriendlyFire, 0) != 0;
            // The duration is not clamped. A stored 240 is kept as 240 here, even though
            // MatchDurationIndexFromSeconds would show it as index 1.
            s_MatchDurationSeconds = PlayerPrefs.GetInt(KeyMatchDuration, DefaultMatchDurationSeconds);
            // Team size is clamped to 1 to 3 both on load and in SetTeamSize, so a stored 7 reads
            // back as 3.
            s_TeamSize = Mathf.Clamp(PlayerPrefs.GetInt(KeyTeamSize, DefaultTeamSize), 1, 3);
            s_Loaded = true;
        }

        public static void SetFillBots(bool value)
        {
            EnsureLoaded();
            s_FillBots = value;
            PlayerPrefs.SetInt(KeyFillBots, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void SetGoldenGoal(bool value)
        {
            EnsureLoaded();
            s_GoldenGoal = value;
            PlayerPrefs.SetInt(KeyGoldenGoal, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void SetFriendlyFire(bool value)
        {
            EnsureLoaded();
            s_FriendlyFire = value;
            PlayerPrefs.SetInt(KeyFriendlyFire, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void SetMatchDurationSeconds(int seconds)
        {
            EnsureLoaded();
            s_MatchDurationSeconds = seconds;
            PlayerPrefs.SetInt(KeyMatchDuration, seconds);
            PlayerPrefs.Save();
        }

        public static void SetTeamSize(int size)
        {
            EnsureLoaded();
            s_TeamSize = Mathf.Clamp(size, 1, 3);
            PlayerPrefs.SetInt(KeyTeamSize, s_TeamSize);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Maps a duration to a menu index: 180 to 0, 300 to 1, 600 to 2, and 0 (unlimited) to 3.
        /// This is the inverse of MatchDurationSecondsFromIndex.
        /// </summary>
        public static int MatchDurationIndexFromSeconds(int seconds)
        {
            switch (seconds)
            {
                case 180: return 0;
                case DefaultMatchDurationSeconds: return 1;
                case 600: return 2;
                case 0: return 3;
                // Any other value, such as 240 or -5, shows as the default 300-second choice.
                default: return 1;
            }
        }

        public static int MatchDurationSecondsFromIndex(int index)
        {
            switch (index)
            {
                case 0: return 180;
                case 1: return DefaultMatchDurationSeconds;
                case 2: return 600;
                case 3: return 0;
                // An unknown index gives the default 300 seconds, not the unlimited value 0.
                default: return DefaultMatchDurationSeconds;
            }
        }

        /// <summary>
        /// Index 0 to 2 maps to team size 1 to 3. Out-of-range input is clamped, so index 5 gives 3
        /// and index -2 gives 1.
        /// </summary>
        public static int TeamSizeFromIndex(int index)
        {
            return Mathf.Clamp(index + 1, 1, 3);
        }

        /// <summary>
        /// The inverse of TeamSizeFromIndex, clamped to 0 to 2, so size 0 gives 0 and size 4 gives
        /// 2.
        /// </summary>
        public static int TeamSizeIndexFromSize(int size)
        {
            return Mathf.Clamp(size - 1, 0, 2);
        }
    }
}
