/*
 * Runs a solo practice session on top of the football match. The Start coroutine waits up to 20
 * real seconds for the match manager, the ball and a spawned local player. It then puts the player
 * on Red in slot 0, unlocks gear, starts practice, loads saved settings and lays out the arena.
 * Update applies the toggle fields to weapons, health and jetpack every frame, tracks ball speed
 * and ends timed drill attempts. OnGoal and FinishAttempt set goalPending and schedule a
 * ResetArena after AttemptResetDelay, and the reset clears that state again. Most public actions
 * do nothing until Ready is set.
 */
using System.Collections;
using UnityEngine;
using Unity.FPS.Game;

namespace Unity.FPS.Gameplay
{
    // Controls for a personal singleplayer instance.
    public sealed class PracticeArena : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the newest instance, and OnDestroy clears it only while it still
        /// points here.
        /// </summary>
        public static PracticeArena Instance { get; private set; }
        public bool UnlimitedAmmo = true;
        public bool UnlimitedJetpack;
        public bool PlayerDamage;
        public bool ShowTrajectory;
        public bool BotTeammates;
        /// <summary>
        /// The value is clamped to 0-2 again when loaded and is passed to BotTuning.Get by
        /// ApplyDifficulty.
        /// </summary>
        [Range(0, 2)] public int BotDifficulty = 1;
        public TrainingPreset Preset;
        /// <summary>
        /// This is the length of one timed drill attempt, restarted by ResetBall and BallToPlayer.
        /// </summary>
        public float AttemptSeconds = 12f;
        public float AttemptResetDelay = 1f;
        public string Status { get; private set; } = "Starting local practice...";
        public int Attempts { get; private set; }
        public int Goals { get; private set; }
        public bool Ready { get; private set; }
        public int Streak { get; private set; }
        public int BestStreak { get; private set; }
        public float TopSpeed { get; private set; }
        public float BestSpeed { get; private set; }
        /// <summary>
        /// Ball speed is in metres per second and reads 0 when any link in the chain is missing, so
        /// HUD reads and TrackSpeed need no guards.
        /// </summary>
        public float BallSpeed => match != null && match.Ball != null && match.Ball.Body != null ? match.Ball.Body.linearVelocity.magnitude : 0f;
        /// <summary>
        /// Outside drills, and while a result is showing, this reads 0. For example, attemptEnd 15
        /// at Time.time 10 gives 5.
        /// </summary>
        public float AttemptSecondsLeft => IsDrill && !goalPending ? Mathf.Max(0f, attemptEnd - Time.time) : 0f;
        /// <summary>
        /// These three presets are timed drills, and the other presets are untimed free play.
        /// </summary>
        public bool IsDrill => Preset == TrainingPreset.Shooting || Preset == TrainingPreset.Goalkeeping || Preset == TrainingPreset.AerialPractice;
        public int BotCount => ArenaBotManager.Instance != null ? ArenaBotManager.Instance.PracticeBotCount : 0;
        public LineRenderer Trajectory;
        /// <summary>
        /// All PlayerPrefs keys read in Start and written in SavePrefs begin with this prefix.
        /// </summary>
        private const string k_Prefs = "PitchFire.Practice.";
        /// <summary>
        /// This holds the previous frame's ball speed, so TrackSpeed can spot a sudden jump as a
        /// kick.
        /// </summary>
        private float lastSpeed;
        private NetworkPlayer player;
        private FootballGameManager match;
        private GoalTrigger red;
        private GoalTrigger blue;
        private float attemptEnd;
        /// <summary>
        /// While an attempt's result is shown, this blocks further goals, timeouts and hit
        /// detection and hides the trajectory.
        /// </summary>
        private bool goalPending;
        /// <summary>
        /// TopSpeed only grows after a kick has been detected.
        /// </summary>
        private bool hit;
        /// <summary>
        /// This is the time of the scheduled ResetArena, and -1 means none is pending.
        /// </summary>
        private float nextAttempt = -1f;
        /// <summary>
        /// The buffer holds the start point plus up to 60 steps of 0.05 s, which is about 3 seconds
        /// of predicted flight.
        /// </summary>
        private readonly Vector3[] points = new Vector3[61];

        void Awake()
        {
            Instance = this;
        }

        IEnumerator Start()
        {
            // Real time keeps the timeout and the polling working even when timeScale is 0.
            float timeout = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < timeout)
            {
                match = FootballGameManager.Instance;
                player = NetworkPlayer.FindLocalHumanPlayer();
                if (player != null && match != null && match.Ball != null && player.IsSpawned)
                    break;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            if (player == null || match == null || match.Ball == null)
            {
                Status = "Practice could not start. Return to menu and retry.";
                yield break;
            }

            GoalTrigger[] lines = FindObjectsByType<GoalTrigger>(FindObjectsSortMode.None);
            foreach (GoalTrigger g in lines)
            {
                // Any goal not defended by Red is taken as blue. If several goals share a side,
                // the last one found wins.
                if (g.DefendingTeam == ArenaTeam.Red) red = g; else blue = g;
            }

            ArenaBotManager bots = ArenaBotManager.EnsureExists();
            // Automatic filling is turned off so that practice bots come only from AddBot.
            bots.SetFillEnabled(false);
            player.ServerAssignTeamAndSlot((int)ArenaTeam.Red, 0);
            player.ForceMatchPresentationFromParty();
            PlayerWeaponsManager wp = player.GetComponent<PlayerWeaponsManager>();
            wp.EnsureInventorySpawned();
            wp.LockWeaponSlot(-1);
            player.GetComponent<Jetpack>()?.TryUnlock();
            match.BeginPractice();
            // Ready must be set before the calls below, because SetPreset and ResetArena return
            // early without it.
            Ready = true;
            ShowTrajectory = PlayerPrefs.GetInt(k_Prefs + "Trajectory", ShowTrajectory ? 1 : 0) == 1;
            BotDifficulty = Mathf.Clamp(PlayerPrefs.GetInt(k_Prefs + "Difficulty", BotDifficulty), 0, 2);
            BestStreak = PlayerPrefs.GetInt(k_Prefs + "BestStreak", 0);
            BestSpeed = PlayerPrefs.GetFloat(k_Prefs + "BestSpeed", 0f);
            // A saved 4, or a saved value equal to the current preset, only resets the arena. For
            // example, a saved 2 while Preset is 0 calls SetPreset(2).
            int savedPreset = Mathf.Clamp(PlayerPrefs.GetInt(k_Prefs + "Preset", (int)Preset), 0, 4);
            if (savedPreset != 4 && savedPreset != (int)Preset) SetPreset(savedPreset); else ResetArena();
        }

        void OnDestroy()
        {
            // Saving only after a successful start keeps a failed start from writing defaults over
            // saved values.
            if (Ready) SavePrefs();
            if (Instance == this) Instance = null;
            MatchUiState.PauseMenuOpen = false;
        }

        void Update()
        {
            // Ready is only set once match was found, so match itself needs no check here.
            if (!Ready || player == null || match.Ball == null) return;

            PlayerWeaponsManager weapons = player.GetComponent<PlayerWeaponsManager>();
            // Slots 0-2 are reapplied every frame, so weapons equipped later also get the current
            // ammo setting.
            for (int i = 0; i < 3; i++)
            {
                WeaponController weapon = weapons.GetWeaponAtSlotIndex(i);
                if (weapon != null) weapon.UnlimitedAmmo = UnlimitedAmmo;
            }
            Health health = player.GetComponent<Health>();
            if (health != null) health.Invincible = !PlayerDamage;
            Jetpack jetpack = player.GetComponent<Jetpack>();
            if (jetpack != null) jetpack.UnlimitedFuel = UnlimitedJetpack;

            // The scheduled reset runs before the timeout checks, so the fresh attemptEnd and
            // cleared goalPending apply in this same frame.
            if (nextAttempt >= 0f && Time.time >= nextAttempt)
            {
                nextAttempt = -1f;
                ResetArena();
            }

            TrackSpeed();
            bool goalkeeping = Preset == TrainingPreset.Goalkeeping;
            // In goalkeeping, outlasting the timer counts as a save and extends the streak.
            if (IsDrill && !goalPending && Time.time >= attemptEnd)
                FinishAttempt(goalkeeping ? "SAVED!" : "TIME UP", goalkeeping);
            // A ball dropping below OutOfPlayHeight + 2 also ends the attempt. This second check
            // cannot count twice, because FinishAttempt has already set goalPending.
            if (IsDrill && !goalPending && match.Ball.transform.position.y < match.OutOfPlayHeight + 2f)
                FinishAttempt(goalkeeping ? "SAVED!" : "BALL OUT", goalkeeping);
            DrawTrajectory();
        }

        public void OnGoal(GoalTrigger goal)
        {
            if (goalPending)
                return;
            // Goals counts every goal, including own goals and goals conceded while keeping.
            Goals++;
            match.Ball.SetHidden(true);
            // The ball stays hidden and frozen until a reset unpauses it.
            match.Ball.SetPhysicsPaused(true, true);
            bool ownGoal = goal != null && goal == DefendGoal;
            // For example, a TopSpeed of 25 m/s shows "GOAL!  90 KM/H".
            string result = ownGoal ? "OWN GOAL" : "GOAL!  " + Kmh(TopSpeed) + " KM/H";
            if (Preset == TrainingPreset.Goalkeeping)
            {
                // In goalkeeping, any goal is a failed attempt and ends the streak.
                FinishAttempt("CONCEDED", false);
                return;
            }
            if (IsDrill)
            {
                // In the other drills, a goal in the attacked net counts as success, and an own
                // goal breaks the streak.
                FinishAttempt(result, !ownGoal);
                return;
            }
            // Free-play goals change neither Attempts nor Streak. They only show the result and
            // schedule a reset.
            goalPending = true;
            Status = result;
            nextAttempt = Time.time + AttemptResetDelay;
        }

        void FinishAttempt(string label, bool success)
        {
            goalPending = true;
            Status = label;
            Attempts++;
            Streak = success ? Streak + 1 : 0;
            // A new record is written to prefs at once.
            if (Streak > BestStreak) { BestStreak = Streak; SavePrefs(); }
            nextAttempt = Time.time + AttemptResetDelay;
        }

        /// <summary>
        /// For example, 25 m/s × 3.6 = 90 km/h.
        /// </summary>
        public static int Kmh(float metersPerSecond) => Mathf.RoundToInt(metersPerSecond * 3.6f);

        void TrackSpeed()
        {
            float speed = BallSpeed;
            // A rise of more than 8 m/s in one frame counts as a kick, for example 2 to 12 m/s,
            // and restarts the TopSpeed measurement.
            if (speed > lastSpeed + 8f && !goalPending)
            {
                hit = true;
                TopSpeed = 0f;
            }
            if (hit && speed > TopSpeed) TopSpeed = speed;
            // Shots in goalkeeping never raise BestSpeed.
            if (hit && TopSpeed > BestSpeed && Preset != TrainingPreset.Goalkeeping) BestSpeed = TopSpeed;
            lastSpeed = speed;
        }

        void SavePrefs()
        {
            PlayerPrefs.SetInt(k_Prefs + "Preset", (int)Preset);
            PlayerPrefs.SetInt(k_Prefs + "Trajectory", ShowTrajectory ? 1 : 0);
            PlayerPrefs.SetInt(k_Prefs + "Difficulty", BotDifficulty);
            PlayerPrefs.SetInt(k_Prefs + "BestStreak", BestStreak);
            PlayerPrefs.SetFloat(k_Prefs + "BestSpeed", BestSpeed);
            PlayerPrefs.Save();
        }
        public void BallToPlayer()
        {
            if (!Ready) return;
            goalPending = false;
            nextAttempt = -1f;
            attemptEnd = Time.time + AttemptSeconds;
            // Facing is flattened to the ground plane, with world forward used when the player
            // looks nearly straight up or down.
            Vector3 look = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            if (look.sqrMagnitude < 0.01f) look = Vector3.forward;
            Vector3 ahead = player.transform.position + look.normalized * 3f;
            // The ball goes 3 m ahead, at least at spawn height and at least half a metre above
            // the player's feet.
            ahead.y = Mathf.Max(match.SpawnY, player.transform.position.y + 0.5f);
            match.Ball.SetHidden(false);
            match.Ball.SetPhysicsPaused(false, true);
            match.Ball.ResetTo(ahead);
            TopSpeed = lastSpeed = 0f;
            hit = false;
            Status = "BALL TO YOU";
        }

        /// <summary>
        /// The preset cycles through 0-4 and wraps, so 4 goes to 0.
        /// </summary>
        public void NextPreset() => SetPreset(((int)Preset + 1) % 5);
        public void SetPreset(int value)
        {
            Preset = (TrainingPreset)Mathf.Clamp(value, 0, 4);
            // Each preset change overwrites these toggles: Aerial turns on unlimited jetpack, and
            // Combat turns on damage.
            UnlimitedJetpack = Preset == TrainingPreset.AerialPractice;
            PlayerDamage = Preset == TrainingPreset.Combat;
            ArenaBotManager.Instance?.SetFillEnabled(false);
            // Combat uses opponent bots and adds one, but AddBot does nothing before Ready.
            if (Preset == TrainingPreset.Combat)
            {
                BotTeammates = false;
                AddBot();
            }
            // Counters belong to one preset and restart with it.
            Attempts = Goals = Streak = 0;
            ResetArena();
            // Saving here also stores a preset loaded during Start.
            if (Ready) SavePrefs();
        }

        Vector3 Center => match.BallSpawn != null ? match.BallSpawn.position : Vector3.zero;
        GoalTrigger DefendGoal => player.Team == ArenaTeam.Red ? red : blue;
        GoalTrigger AttackGoal => player.Team == ArenaTeam.Red ? blue : red;
        /// <summary>
        /// When a goal is missing, the fallback is a point 30 m along +x from the ball spawn.
        /// </summary>
        Vector3 GoalPosition(GoalTrigger goal) => goal != null ? goal.GetComponent<Collider>().bounds.center : Center + Vector3.right * 30f;
        /// <summary>
        /// The point is flattened to the ball spawn height.
        /// </summary>
        Vector3 Ground(Vector3 p) { p.y = match.SpawnY; return p; }
        public void ResetPlayer()
        {
            if (!Ready) return;
            NetworkPlayer.GetTeamSpawnPoint(player.Team, player.SpawnSlot, out Vector3 position, out Quaternion rotation);
            player.ServerPracticeTeleport(position, rotation);
        }
        public void ResetBall()
        {
            if (!Ready) return;
            goalPending = false;
            nextAttempt = -1f;
            attemptEnd = Time.time + AttemptSeconds;
            match.Ball.SetHidden(false);
            match.Ball.SetPhysicsPaused(false, true);
            match.ResetBallImmediate();
            TopSpeed = lastSpeed = 0f;
            hit = false;
            Status = "FREE PLAY";
        }
        public void ResetArena()
        {
            if (!Ready) return;
            ResetBall();
            ResetPlayer();
            foreach (NetworkPlayer bot in NetworkPlayer.ActivePlayers)
                if (bot != null && bot.IsBot) { bot.ReturnToSpawnForKickoff(); bot.SetMatchFrozen(false); }

            GoalTrigger attack = AttackGoal;
            Vector3 target = Ground(GoalPosition(attack));
            // This is the flat direction from the centre to the attacked goal. If the goal sits on
            // the centre, the normalized zero vector fails the check and +x is used.
            Vector3 attackDir = Vector3.ProjectOnPlane(target - Center, Vector3.up).normalized;
            if (attackDir.sqrMagnitude < 0.5f) attackDir = Vector3.right;
            Vector3 ballSpot = Ground(Center);
            Vector3 playerSpot = ballSpot - attackDir * 7f;
            // This is a horizontal vector at right angles to attackDir.
            Vector3 sideways = Vector3.Cross(Vector3.up, attackDir);

            if (Preset == TrainingPreset.Goalkeeping)
            {
                GoalTrigger defend = DefendGoal;
                target = GoalPosition(defend);
                attackDir = Vector3.ProjectOnPlane(target - Center, Vector3.up).normalized;
                sideways = Vector3.Cross(Vector3.up, attackDir);
                // The keeper stands 3 m out from their own goal toward the centre and faces the
                // field.
                playerSpot = Ground(target) - attackDir * 3f;
                // The shot starts 18-28 m from goal, up to 9 m to either side and 0.5-2.5 m high.
                ballSpot = Ground(target) - attackDir * Random.Range(18f, 28f) + sideways * Random.Range(-9f, 9f) + Vector3.up * Random.Range(0.5f, 2.5f);
                // Speed rises from 16 m/s at streak 0 to 27 m/s at streak 8 or more, with ±10%
                // spread. For example, streak 4 gives about 21.5 m/s.
                float speed = Mathf.Lerp(16f, 27f, Mathf.Clamp01(Streak / 8f)) * Random.Range(0.9f, 1.1f);
                match.Ball.ResetTo(ballSpot);
                match.Ball.Body.linearVelocity = Launch(ballSpot, GoalAim(defend, sideways), speed);
                player.ServerPracticeTeleport(playerSpot, Quaternion.LookRotation(-attackDir));
            }
            else if (IsDrill)
            {
                Vector3 drillTarget = Ground(target);
                // The ball lands 12-30 m in front of the attacked goal and up to 10 m to either
                // side. The player stands 6 m behind it, facing the goal.
                ballSpot = drillTarget - attackDir * Random.Range(12f, 30f) + sideways * Random.Range(-10f, 10f);
                Vector3 lookDir = Vector3.ProjectOnPlane(drillTarget - ballSpot, Vector3.up).normalized;
                playerSpot = ballSpot - lookDir * 6f;
                if (Preset == TrainingPreset.AerialPractice)
                {
                    // In aerial practice, the ball is raised 5-9 m, the player 3 m, and the ball
                    // is then tossed up at 7-11 m/s.
                    ballSpot += Vector3.up * Random.Range(5f, 9f);
                    playerSpot += Vector3.up * 3f;
                }
                match.Ball.ResetTo(ballSpot);
                player.ServerPracticeTeleport(playerSpot, Quaternion.LookRotation(lookDir));
                if (Preset == TrainingPreset.AerialPractice)
                    match.Ball.Body.linearVelocity = lookDir * Random.Range(2f, 6f) + sideways * Random.Range(-3f, 3f) + Vector3.up * Random.Range(7f, 11f);
            }
            TopSpeed = 0f;
            hit = false;
            // Taking the current speed as the baseline keeps a scripted launch from registering as
            // a kick.
            lastSpeed = BallSpeed;
            Status = Preset.ToString().ToUpperInvariant();
        }

        Vector3 GoalAim(GoalTrigger goal, Vector3 side)
        {
            if (goal == null) return Center;
            Bounds b = goal.GetComponent<Collider>().bounds;
            // A dot product with the absolute side vector gives the half-width along that axis.
            // For example, side (1,0,0) with extents (3.5,1.2,0.5) gives 3.5.
            float width = Vector3.Dot(b.extents, new Vector3(Mathf.Abs(side.x), Mathf.Abs(side.y), Mathf.Abs(side.z)));
            Vector3 p = b.center + side * Random.Range(-0.8f, 0.8f) * width;
            // The height lies 0.6 m inside the top and bottom. The Max keeps the range valid for
            // goals under 1.3 m tall, so bounds 0-2.4 give 0.6-1.8.
            p.y = Random.Range(b.min.y + 0.6f, Mathf.Max(b.min.y + 0.7f, b.max.y - 0.6f));
            return p;
        }

        /// <summary>
        /// This solves for a launch velocity that reaches the target under gravity and continuous
        /// linear damping. Flight time is estimated as flat distance over speed, with a 0.3 s
        /// floor. With damping k, displacement is v·(1−e^(−kt))/k, so dividing by effectiveTime
        /// gives the start velocity. The damped drop is g(t−effectiveTime)/k. With no damping, 20 m
        /// at 20 m/s gives t = 1 s and a drop of about 4.9 m at g = 9.81.
        /// </summary>
        Vector3 Launch(Vector3 from, Vector3 to, float speed)
        {
            Vector3 flat = Vector3.ProjectOnPlane(to - from, Vector3.up);
            float estimatedTime = Mathf.Max(0.3f, flat.magnitude / speed);
            float damping = match.Ball.Body.linearDamping;
            float effectiveTime = damping > 0.001f ? (1f - Mathf.Exp(-damping * estimatedTime)) / damping : estimatedTime;
            float gravity = -Physics.gravity.y;
            float drop = damping > 0.001f
                ? gravity * (estimatedTime - effectiveTime) / damping
                : 0.5f * gravity * estimatedTime * estimatedTime;
            Vector3 velocity = flat / effectiveTime;
            velocity.y = (to.y - from.y + drop) / effectiveTime;
            return velocity;
        }
        public void ChangeTeam()
        {
            if (!Ready) return;
            // The bot count is recorded first so the same number can be re-added on the new side,
            // each subject to AddBot's cap.
            int bots = BotCount;
            ArenaBotManager.Instance.SetFillEnabled(false);
            player.ServerAssignTeamAndSlot((int)(player.Team == ArenaTeam.Red ? ArenaTeam.Blue : ArenaTeam.Red), 0);
            for (int i = 0; i < bots; i++) AddBot();
            ResetArena();
        }
        public void ChangeWeapon(int slot)
        {
            if (!Ready) return;
            player.GetComponent<PlayerWeaponsManager>().EquipSlotImmediate(slot);
            player.NotifyWeaponIndex(slot);
        }
        public void AddBot()
        {
            if (!Ready) return;
            // The cap is two teammates or three opponents.
            int max = BotTeammates ? 2 : 3;
            if (BotCount >= max) return;
            ArenaTeam enemy = player.Team == ArenaTeam.Red ? ArenaTeam.Blue : ArenaTeam.Red;
            ArenaTeam team = BotTeammates ? player.Team : enemy;
            ArenaBotManager.Instance.AddPracticeBot(team);
            // Difficulty is applied to every active bot, not only the new one.
            ApplyDifficulty();
        }
        public void RemoveBot()
        {
            if (Ready) ArenaBotManager.Instance.RemovePracticeBot();
        }
        public void ToggleBotTeam()
        {
            // Ready is not checked here, but AddBot checks it, so before start only the flag
            // flips.
            BotTeammates = !BotTeammates;
            int bots = BotCount;
            ArenaBotManager.Instance?.SetFillEnabled(false);
            for (int i = 0; i < bots; i++) AddBot();
        }
        public void ApplyDifficulty()
        {
            foreach (NetworkPlayer p in NetworkPlayer.ActivePlayers)
            {
                if (p == null || !p.IsBot) continue;
                ArenaBotBrain brain = p.GetComponent<ArenaBotBrain>();
                if (brain != null) brain.ApplyProfile(BotTuning.Get(BotDifficulty));
            }
        }
        void DrawTrajectory()
        {
            if (Trajectory == null) return;
            // The trajectory line is hidden while a result is shown.
            Trajectory.enabled = ShowTrajectory && !goalPending;
            if (!Trajectory.enabled) return;
            Vector3 p = match.Ball.transform.position;
            Vector3 v = match.Ball.Body.linearVelocity;
            int n = 1;
            points[0] = p;
            for (int i = 1; i < points.Length; i++)
            {
                // Each step uses dt 0.05 s, so 0.0025 is dt²: v·dt + ½g·dt². A sphere of the
                // ball's radius is cast on all layers, ignoring triggers, and the path stops at
                // the first hit.
                Vector3 step = v * 0.05f + Physics.gravity * 0.0025f * 0.5f;
                if (Physics.SphereCast(p, match.Ball.Radius, step.normalized, out RaycastHit hit, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
                {
                    points[n++] = p + step.normalized * hit.distance;
                    break;
                }
                p += step;
                v += Physics.gravity * 0.05f;
                points[n++] = p;
            }
            // The point count n ranges from 2 to 61.
            Trajectory.positionCount = n;
            for (int i = 0; i < n; i++) Trajectory.SetPosition(i, points[i]);
        }
    }
}
