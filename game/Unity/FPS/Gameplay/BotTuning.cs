/*
 * Holds one shared set of AI tuning values per difficulty, reached through the static Instance.
 * Instance loads the asset from Resources on first use and, if there is none, builds a default one
 * in memory. Get and MatchProfile pick a Profile from the Profiles array by index, and refill that
 * array with the built-in Easy, Normal and Hard set when it is null or empty.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    // Shared AI tuning used by both practice-arena bots and match bots.
    [CreateAssetMenu(menuName = "PitchFire/Bot Tuning", fileName = "PitchFireBotTuning")]
    public class BotTuning : ScriptableObject
    {
        /// <summary>
        /// Cached after the first Instance access, so the Resources lookup runs only while this is
        /// still null.
        /// </summary>
        private static BotTuning s_Instance;

        public static BotTuning Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    // The path must match the fileName in CreateAssetMenu, so that an asset
                    // created from the menu is found when it sits in a Resources folder.
                    s_Instance = Resources.Load<BotTuning>("PitchFireBotTuning");

                    if (s_Instance == null)
                    {
                        // With no asset found, an in-memory instance is built. Its Profiles come
                        // from the DefaultProfiles field initializer, and DontSave keeps it from
                        // being saved into a scene or asset.
                        s_Instance = CreateInstance<BotTuning>();
                        s_Instance.hideFlags = HideFlags.DontSave;
                    }
                }

                return s_Instance;
            }
        }

        /// <summary>
        /// The field initializers match the Normal entry of DefaultProfiles, so a profile added in
        /// the inspector starts out as Normal.
        /// </summary>
        [System.Serializable]
        public class Profile
        {
            public string Name = "Normal";

            [Tooltip("Yaw turn speed in degrees per second.")]
            public float TurnSpeed = 260f;

            [Tooltip("Pitch turn speed in degrees per second.")]
            public float PitchSpeed = 220f;

            [Tooltip("Max distance at which the bot shoots the ball.")]
            public float ShootBallRange = 22f;

            [Tooltip("Minimum seconds between trigger pulls.")]
            public float ShotInterval = 0.55f;

            [Tooltip("Seconds of ball movement the bot anticipates when positioning.")]
            public float PredictSeconds = 0.22f;

            [Tooltip("Random aim error cone in degrees.")]
            public float AimErrorDegrees = 3f;

            [Tooltip("A good shot must stay lined up this long before the bot fires.")]
            public float ReactionSeconds = 0.22f;

            [Tooltip("Max distance at which the bot fights enemy players.")]
            public float EngageRange = 20f;

            [Tooltip("Seconds the bot holds a charge weapon before releasing.")]
            public float ChargeHoldSeconds = 0.8f;

            [Tooltip("Allowed angle between where the bot looks and its target before it fires.")]
            public float FireToleranceDegrees = 6f;

            [Tooltip("Lead moving targets (ball / players) using projectile speed.")]
            public bool LeadTargets = true;
        }

        /// <summary>
        /// Used as an index into Profiles through Get, so it means Easy, Normal or Hard only while
        /// Profiles keeps that order.
        /// </summary>
        [Tooltip("0 = Easy, 1 = Normal, 2 = Hard. Used for match fill bots.")]
        [Range(0, 2)]
        public int MatchDifficulty = 1;

        [Tooltip("Easy, Normal, Hard. Practice arena cycles through these.")]
        public Profile[] Profiles = DefaultProfiles();

        /// <summary>
        /// Returns the profile for a difficulty index and clamps out-of-range input instead of
        /// throwing. With three profiles, Get(5) returns Hard and Get(-1) returns Easy.
        /// </summary>
        public static Profile Get(int difficulty)
        {
            Profile[] profiles = Instance.Profiles;
            if (profiles == null || profiles.Length == 0)
            {
                // A null or empty array is replaced with the defaults and written back to the
                // instance, so later calls skip this branch.
                profiles = Instance.Profiles = DefaultProfiles();
            }

            return profiles[Mathf.Clamp(difficulty, 0, profiles.Length - 1)];
        }

        public static Profile MatchProfile => Get(Instance.MatchDifficulty);

        /// <summary>
        /// Builds fresh Profile objects on every call, so changing a returned array does not affect
        /// other callers. The order Easy, Normal, Hard is the index order that Get and
        /// MatchDifficulty rely on.
        /// </summary>
        public static Profile[] DefaultProfiles()
        {
            return new[]
            {
                new Profile
                {
                    Name = "Easy",
                    TurnSpeed = 140f,
                    PitchSpeed = 120f,
                    ShootBallRange = 12f,
                    ShotInterval = 1.2f,
                    PredictSeconds = 0.05f,
                    AimErrorDegrees = 7f,
                    ReactionSeconds = 0.50f,
                    EngageRange = 12f,
                    ChargeHoldSeconds = 0.5f,
                    FireToleranceDegrees = 10f,
                    LeadTargets = false
                },
                new Profile
                {
                    Name = "Normal",
                    TurnSpeed = 260f,
                    PitchSpeed = 220f,
                    ShootBallRange = 22f,
                    ShotInterval = 0.55f,
                    PredictSeconds = 0.22f,
                    AimErrorDegrees = 3f,
                    ReactionSeconds = 0.22f,
                    EngageRange = 20f,
                    ChargeHoldSeconds = 0.8f,
                    FireToleranceDegrees = 6f,
                    LeadTargets = true
                },
                new Profile
                {
                    Name = "Hard",
                    TurnSpeed = 420f,
                    PitchSpeed = 360f,
                    ShootBallRange = 30f,
                    ShotInterval = 0.25f,
                    PredictSeconds = 0.40f,
                    AimErrorDegrees = 1.2f,
                    ReactionSeconds = 0.08f,
                    EngageRange = 30f,
                    ChargeHoldSeconds = 1.0f,
                    FireToleranceDegrees = 4f,
                    LeadTargets = true
                }
            };
        }
    }
}
