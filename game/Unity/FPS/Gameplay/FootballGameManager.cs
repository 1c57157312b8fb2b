/*
 * Runs one football match on the authority, which is the server or any peer without a
 * NetworkManager, and mirrors it on clients. The authority counts down the clock on network ticks,
 * scores goals, and drives the phases through a single tracked coroutine: goal fanfare, replay,
 * kickoff, then live. Every phase change goes through ApplyPhase, which freezes or frees players,
 * hides the ball, pauses its physics, plays VFX and starts replay playback. The server calls
 * ApplyPhase locally and then broadcasts the phase, and clients apply the same broadcast through
 * their handlers. Client handlers return early on a started server, so a host is not applied
 * twice. A host-migration snapshot carries the score, clock and ball pose across a scene reload.
 */
using UnityEngine;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System.Collections;
using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    public class FootballGameManager : MonoBehaviour
    {
        /// <summary>
        /// When a non-Live phase overruns its scheduled end by this many unscaled seconds, Update
        /// forces Live. For example, a Kickoff ending at 100 s is forced at 104 s.
        /// </summary>
        const float PhaseStuckWatchdogSeconds = 4f;
        /// <summary>
        /// Minimum unscaled gap between rebroadcasts of an unchanged replay-skip tally; a changed
        /// tally is sent at once.
        /// </summary>
        const float ReplayVoteBroadcastInterval = 0.5f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// the most recent Awake wins.
        /// </summary>
        public static FootballGameManager Instance { get; private set; }

        [Tooltip("Spawn point for the football (BallSpawn)")]
        public Transform BallSpawn;
        [Tooltip("Football instance in the scene")]
        public FootballBall Ball;

        [Tooltip("Networked football prefab spawned by the host if no scene ball exists")]
        public NetworkObject FootballPrefab;

        [Header("Goal VFX")]
        [Tooltip("CFXR GOAL text prefab played at the net on score")]
        public GameObject GoalTextVfxPrefab;
        [Tooltip("CFXR GOALEXPLOSION prefab played with the text")]
        public GameObject GoalExplosionVfxPrefab;
        [Tooltip("GOAL sting length before replay starts")]
        public float GoalFanfareSeconds = 5f;
        /// <summary>
        /// The radius, speed and lift go to each player's ServerApplyGoalExplosion together with
        /// the fanfare length. The visual scale multiplies the explosion prefab's local scale in
        /// PlayGoalVfx.
        /// </summary>
        [Min(0f)] public float GoalExplosionRadius = 120f;
        [Min(0f)] public float GoalExplosionSpeed = 100f;
        [Min(0f)] public float GoalExplosionLift = 38f;
        [Min(0.1f)] public float GoalExplosionVisualScale = 3f;
        /// <summary>
        /// During a goal the recorder keeps ReplaySeconds plus GoalFanfareSeconds, so the clip
        /// covers the build-up and the celebration; back in Live it returns to ReplaySeconds.
        /// </summary>
        [Tooltip("Seconds of recorded play to replay")]
        public float ReplaySeconds = 3.5f;
        [Tooltip("Countdown after players return to spawn")]
        public float KickoffSeconds = 2f;
        [Tooltip("Freeze + countdown when the match first starts (all players loaded)")]
        public float OpeningKickoffSeconds = 5f;
        /// <summary>
        /// Checked on server ticks in the Live phase only.
        /// </summary>
        [Tooltip("If the ball falls below this height it is reset to BallSpawn")]
        public float OutOfPlayHeight = -15f;
        /// <summary>
        /// Replaces the Y of BallSpawn, or of the ball's current position when no spawn is set.
        /// </summary>
        [Tooltip("World Y height used when spawning or resetting the ball")]
        public float SpawnY = 1.2f;

        /// <summary>
        /// Overwritten from CustomMatchSettings in Awake, in Start on a server and in
        /// PrepareDedicatedAllocation. Clients take it from timer broadcasts when the value is
        /// positive.
        /// </summary>
        [Tooltip("Match length in seconds (countdown from this value)")]
        public float MatchDurationSeconds = 300f;
        [Tooltip("Seconds to show final score before returning to menu")]
        public float MatchEndDisplaySeconds = 4f;
        [Tooltip("Lift VFX above the ball / goal mouth")]
        public float GoalVfxHeightOffset = 1.4f;

        int m_RedScore;
        int m_BlueScore;
        /// <summary>
        /// -1 means no known scorer; applying the Live phase resets it to -1.
        /// </summary>
        int m_ScoringPlayerObjectId = -1;
        /// <summary>
        /// Set once the server has adopted or spawned the ball, and it stops EnsureNetworkedBall
        /// from running again. Cleared when the server stops, so a restart spawns the ball again.
        /// </summary>
        bool m_SpawnedBall;
        NetworkManager m_NetworkManager;
        GoalReplayDirector m_Replay;

        MatchPhase m_Phase = MatchPhase.Live;
        ArenaTeam m_ScoringTeam;
        /// <summary>
        /// Unscaled time at which the current phase is due to end. A value of 0 keeps the watchdog
        /// in Update from firing.
        /// </summary>
        float m_PhaseEndsAt;
        float m_ReplayDuration;
        float m_ReplayClipTime;
        /// <summary>
        /// Clip time at which the goal happened. Once playback passes it, Update plays the goal VFX
        /// and hides the ghost ball; it is also handed to the director as BallHideTime.
        /// </summary>
        float m_ReplayGoalTime;
        /// <summary>
        /// Scaled Time.time of the goal, converted to a clip time with ClipTimeAt after the
        /// fanfare.
        /// </summary>
        float m_GoalScoredTime;
        bool m_ReplayExplosionPlayed;
        GameObject m_GoalExplosion;
        GameObject m_GoalText;
        /// <summary>
        /// Unscaled time the Replay phase began on this peer; while positive, clip time is derived
        /// from the wall clock instead of accumulated.
        /// </summary>
        float m_ReplayPhaseStartTime;
        /// <summary>
        /// Only one server coroutine is tracked; every method that starts a sequence stops the
        /// previous one first.
        /// </summary>
        Coroutine m_ServerSequence;
        bool m_ClientClipReady;
        float m_MatchTimeRemaining;
        bool m_MatchEnded;
        bool m_GoldenGoalActive;
        /// <summary>
        /// Next unscaled time the server may send a timer broadcast, giving a 0.25 s cadence.
        /// </summary>
        float m_NextTimerBroadcast;
        Vector3 m_LastGoalWorldPos;
        bool m_HasLastGoalWorldPos;
        bool m_LastGoalWasOwnGoal;
        /// <summary>
        /// 0 is Red, 1 is Blue, and -1 is no winner or a draw.
        /// </summary>
        int m_WinningTeam = -1;
        bool m_ServerTickSubscribed;
        bool m_UnlimitedTime;

        bool m_OpeningKickoffStarted;
        /// <summary>
        /// The server increments it once per goal sequence and clients copy it from sequence
        /// broadcasts. Votes and tallies carrying another number are ignored.
        /// </summary>
        int m_ReplaySequence;
        readonly ReplaySkipVotes m_ReplayVotes = new ReplaySkipVotes();
        readonly List<int> m_ReplayHumans = new List<int>();
        public int ReplayVotesAgreed { get; private set; }
        public int ReplayVotesTotal { get; private set; }
        /// <summary>
        /// True once the local player has voted in the current replay; m_LocalVoteSequence is set
        /// to -1 to clear it.
        /// </summary>
        public bool LocalReplayVoteCast => m_LocalVoteSequence == m_ReplaySequence;
        int m_LocalVoteSequence = -1;
        float m_NextVoteBroadcast;
        bool m_DisconnectPause;
        /// <summary>
        /// Team index 0 or 1 once a forfeit is awarded, otherwise -1. It takes precedence over the
        /// score when the winner is decided.
        /// </summary>
        int m_ForfeitWinner = -1;

        public int RedScore => m_RedScore;
        public int BlueScore => m_BlueScore;
        public MatchPhase Phase => m_Phase;
        public ArenaTeam ScoringTeam => m_ScoringTeam;
        public int ScoringPlayerObjectId => m_ScoringPlayerObjectId;
        /// <summary>
        /// Players may move in Live and in GoalFanfare, where ApplyPhase unfreezes them. They are
        /// frozen in every other phase, after the match ends and during a disconnect pause.
        /// </summary>
        public bool IsMovementFrozen => m_MatchEnded || m_DisconnectPause
            || (m_Phase != MatchPhase.Live && m_Phase != MatchPhase.GoalFanfare);

        /// <summary>
        /// Stricter than IsMovementFrozen because GoalFanfare counts as frozen, so OnGoalScored
        /// ignores a second goal while the celebration runs.
        /// </summary>
        public bool IsPlayFrozen => m_Phase != MatchPhase.Live || m_MatchEnded || m_DisconnectPause;

        public bool IsDisconnectPaused => m_DisconnectPause;
        public MatchPauseBroadcast PauseState { get; private set; }
        public bool WonByForfeit => m_ForfeitWinner >= 0 && m_MatchEnded;
        /// <summary>
        /// Clamped at zero, so an overrun phase reads 0 rather than a negative value.
        /// </summary>
        public float PhaseTimeLeft => Mathf.Max(0f, m_PhaseEndsAt - Time.unscaledTime);
        public float MatchTimeRemaining => m_MatchTimeRemaining;
        public bool MatchEnded => m_MatchEnded;
        public bool GoldenGoalActive => m_GoldenGoalActive;
        public bool UnlimitedTime => m_UnlimitedTime;
        public int WinningTeam => m_WinningTeam;

        /// <summary>
        /// Ties the gameplay-active flag to whether this component is enabled.
        /// </summary>
        void OnEnable()
        {
            GameSettingsStore.SetGameplayActive(true);
        }

        void OnDisable()
        {
            GameSettingsStore.SetGameplayActive(false);
        }

        /// <summary>
        /// Unlimited time, in practice or by custom setting, starts the clock at 0, and
        /// OnServerTick never decrements it. Every replay call in the class checks m_Replay for
        /// null, so a missing director only disables replays.
        /// </summary>
        void Awake()
        {
            Instance = this;
            CustomMatchSettings.EnsureLoaded();
            MatchDurationSeconds = CustomMatchSettings.MatchDurationSeconds;
            m_UnlimitedTime = PracticeSession.IsActive || CustomMatchSettings.UnlimitedTime;
            m_MatchTimeRemaining = m_UnlimitedTime ? 0f : MatchDurationSeconds;
            m_Replay = GetComponent<GoalReplayDirector>();
            if (m_Replay == null)
            {
                Debug.LogError("FootballGameManager: add GoalReplayDirector on this GameObject in the scene.", this);
            }
        }

        /// <summary>
        /// Finds BallSpawn by name and the ball, including inactive objects, when they are not
        /// assigned in the inspector.
        /// </summary>
        void Start()
        {
            if (BallSpawn == null)
            {
                var spawn = GameObject.Find("BallSpawn");
                if (spawn) BallSpawn = spawn.transform;
            }
            if (Ball == null)
            {
                Ball = FindFirstObjectByType<FootballBall>(FindObjectsInactive.Include);
            }

            if (PartySession.IsActive || PartySession.MatchStarted)
            {
                ArenaCameraUtil.DisableLobbyAndSpectatorCameras();
            }

            m_NetworkManager = InstanceFinder.NetworkManager;
            if (m_NetworkManager != null)
            {
                // Client handlers are registered on every networked peer, including a host. The
                // timer, sequence and pause handlers return early on a started server.
                m_NetworkManager.ClientManager.RegisterBroadcast<ArenaScoreBroadcast>(OnScoreBroadcast);
                m_NetworkManager.ClientManager.RegisterBroadcast<MatchSequenceBroadcast>(OnSequenceBroadcast);
                m_NetworkManager.ClientManager.RegisterBroadcast<MatchTimerBroadcast>(OnTimerBroadcast);
                m_NetworkManager.ClientManager.RegisterBroadcast<ReplayVoteBroadcast>(OnReplayVoteBroadcast);
                m_NetworkManager.ClientManager.RegisterBroadcast<MatchPauseBroadcast>(OnPauseBroadcast);
                // Covers a server that starts after Start has already run, so the tick
                // subscription and ball spawn happen then.
                m_NetworkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;

                if (GetComponent<MatchLeaveController>() == null)
                {
                    gameObject.AddComponent<MatchLeaveController>();
                }

                // Settings are read again on the server so the first timer broadcast carries the
                // current values.
                if (m_NetworkManager.IsServerStarted)
                {
                    MatchDurationSeconds = CustomMatchSettings.MatchDurationSeconds;
                    m_UnlimitedTime = PracticeSession.IsActive || CustomMatchSettings.UnlimitedTime;
                    m_MatchTimeRemaining = m_UnlimitedTime ? 0f : MatchDurationSeconds;
                    BroadcastTimer();
                    EnsureNetworkedBall();
                    // A party match, but not practice, freezes everyone and waits for
                    // ServerBeginOpeningKickoff. Recording stays off until the opening countdown
                    // ends.
                    if (PartySession.MatchStarted && !PracticeSession.IsActive)
                    {
                        if (m_Replay != null) m_Replay.SetRecording(false);
                        HoldFrozenForOpeningKickoff();
                    }
                    else if (m_Replay != null)
                    {
                        m_Replay.SetRecording(true);
                    }
                }
                else if (m_Replay != null)
                {
                    m_Replay.SetRecording(false);
                }
            }
            else if (Ball != null)
            {
                Ball.gameObject.SetActive(true);
                ResetBallImmediate();
            }

            // On a party server the ball spawn is retried over the following frames.
            if (PartySession.MatchStarted && m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                StartCoroutine(EnsureBallAfterPartyLoad());
            }

            TrySubscribeServerTick();
        }

        /// <summary>
        /// Tries up to five frames in a row, one EnsureNetworkedBall call per frame. It stops at
        /// the first frame where the ball is spawned and assigned, and resets that ball to the
        /// spawn point.
        /// </summary>
        IEnumerator EnsureBallAfterPartyLoad()
        {
            for (int i = 0; i < 5; i++)
            {
                yield return null;
                EnsureNetworkedBall();
                if (m_SpawnedBall && Ball != null)
                {
                    ResetBallImmediate();
                    if (m_Replay != null && !PartySession.MatchStarted)
                    {
                        m_Replay.SetRecording(true);
                    }
                    yield break;
                }
            }
        }

        /// <summary>
        /// During host migration the captured ball pose is restored instead of resetting the ball.
        /// Clearing m_SpawnedBall on Stopping lets the next start adopt or spawn the ball again.
        /// </summary>
        void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                TrySubscribeServerTick();
                EnsureNetworkedBall();
                if (MatchSessionSnapshot.HostMigrationActive)
                    ApplyCapturedBallState();
                else
                    ResetBallImmediate();
            }
            else if (args.ConnectionState == LocalConnectionState.Stopping)
            {
                UnsubscribeServerTick();
                m_SpawnedBall = false;
            }
        }

        /// <summary>
        /// The flag makes the subscription happen at most once, although it is attempted from
        /// Start, from server start and from promotion.
        /// </summary>
        void TrySubscribeServerTick()
        {
            if (m_ServerTickSubscribed || m_NetworkManager == null || !m_NetworkManager.IsServerStarted)
            {
                return;
            }

            m_NetworkManager.TimeManager.OnTick += OnServerTick;
            m_ServerTickSubscribed = true;
        }

        void UnsubscribeServerTick()
        {
            if (!m_ServerTickSubscribed || m_NetworkManager == null)
            {
                return;
            }

            m_NetworkManager.TimeManager.OnTick -= OnServerTick;
            m_ServerTickSubscribed = false;
        }

        /// <summary>
        /// Runs on each network tick on the authority. After the match ends only the timer is
        /// rebroadcast.
        /// </summary>
        void OnServerTick()
        {
            if (!IsAuthority()) return;

            if (m_MatchEnded)
            {
                if (Time.unscaledTime >= m_NextTimerBroadcast)
                {
                    m_NextTimerBroadcast = Time.unscaledTime + 0.25f;
                    BroadcastTimer();
                }
                return;
            }

            // The clock falls by the tick length only in Live, in a timed match, outside golden
            // goal and without a disconnect pause, so fanfare, replay and kickoff do not use up
            // match time.
            float tickDelta = (float)m_NetworkManager.TimeManager.TickDelta;
            if (m_Phase == MatchPhase.Live && !m_UnlimitedTime && !m_GoldenGoalActive && !m_DisconnectPause)
            {
                m_MatchTimeRemaining -= tickDelta;
                if (m_MatchTimeRemaining <= 0f)
                {
                    m_MatchTimeRemaining = 0f;
                    // At zero a tied score with golden goal enabled keeps the match going at 0.
                    // The next goal then ends it after its replay, through the check in
                    // ServerGoalSequence; any other case ends the match here.
                    if (CustomMatchSettings.GoldenGoalEnabled && m_RedScore == m_BlueScore)
                    {
                        m_GoldenGoalActive = true;
                        BroadcastScore("GOLDEN GOAL — NEXT GOAL WINS!");
                        BroadcastTimer();
                    }
                    else
                    {
                        BeginEndMatch();
                    }
                }
            }

            if (Time.unscaledTime >= m_NextTimerBroadcast)
            {
                m_NextTimerBroadcast = Time.unscaledTime + 0.25f;
                BroadcastTimer();
            }

            // A ball that has fallen below OutOfPlayHeight is put back at the spawn, but only
            // during Live play.
            if (m_Phase == MatchPhase.Live && Ball != null && Ball.transform.position.y < OutOfPlayHeight)
            {
                ResetBallImmediate();
            }
        }

        /// <summary>Host captures score/ball before the scene reloads.</summary>
        public void CaptureSessionSnapshot()
        {
            // The flag stays set until ServerPromoteToAuthority clears it. Until then, server
            // start and EnsureNetworkedBall restore the captured ball pose instead of resetting
            // the ball.
            MatchSessionSnapshot.HostMigrationActive = true;
            MatchSessionSnapshot.CaptureFrom(this);
        }

        /// <summary>Scene reloaded on this peer — apply migration state before clients take over.</summary>
        public void ServerPromoteToAuthority()
        {
            if (!IsAuthority())
            {
                return;
            }

            // Restores score, clock, golden goal and end state from the snapshot taken before the
            // reload.
            if (MatchSessionSnapshot.HostMigrationActive)
            {
                m_RedScore = MatchSessionSnapshot.RedScore;
                m_BlueScore = MatchSessionSnapshot.BlueScore;
                m_MatchTimeRemaining = MatchSessionSnapshot.MatchTimeRemaining;
                m_GoldenGoalActive = MatchSessionSnapshot.GoldenGoalActive;
                m_MatchEnded = MatchSessionSnapshot.MatchEnded;
                m_WinningTeam = MatchSessionSnapshot.WinningTeam;
            }

            MatchRosterState.ReserveMissingPlayers();
            TrySubscribeServerTick();
            EnsureNetworkedBall();
            if (MatchSessionSnapshot.HostMigrationActive)
                ApplyCapturedBallState();

            if (m_Replay != null)
            {
                // Recording resumes only if the restored state is Live play and the match has not
                // ended.
                m_Replay.SetRecording(m_Phase == MatchPhase.Live && !m_MatchEnded);
            }

            BroadcastTimer();
            BroadcastScore($"{m_RedScore} - {m_BlueScore}");
            // Cleared last so EnsureNetworkedBall and ApplyCapturedBallState above still see the
            // migration flag.
            MatchSessionSnapshot.HostMigrationActive = false;
        }

        /// <summary>
        /// Restores position through ResetTo, then the rotation and linear velocity; spin is
        /// zeroed. WakeUp keeps a sleeping rigidbody from ignoring the restored velocity.
        /// </summary>
        void ApplyCapturedBallState()
        {
            if (!MatchSessionSnapshot.HasBallPose || Ball == null)
            {
                return;
            }

            Ball.ResetTo(MatchSessionSnapshot.BallPosition);
            Ball.transform.rotation = MatchSessionSnapshot.BallRotation;

            var body = Ball.Body;
            if (body != null)
            {
                body.linearVelocity = MatchSessionSnapshot.BallVelocity;
                body.angularVelocity = Vector3.zero;
                body.WakeUp();
            }
        }

        /// <summary>
        /// Server-only and runs once until m_SpawnedBall is cleared. It prefers the
        /// NetworkedFootball on the assigned Ball, otherwise the first one found, and removes every
        /// other instance by despawning it if spawned or destroying it if not. With none found it
        /// instantiates FootballPrefab. If the prefab is missing it returns without setting
        /// m_SpawnedBall, so later calls try again.
        /// </summary>
        void EnsureNetworkedBall()
        {
            if (m_NetworkManager == null || !m_NetworkManager.IsServerStarted || m_SpawnedBall)
            {
                return;
            }

            // The height is always replaced: a BallSpawn at (0, 0.3, 5) gives (0, 1.2, 5) with the
            // default SpawnY.
            Vector3 spawnPosition = BallSpawn != null ? BallSpawn.position : Vector3.up * SpawnY;
            spawnPosition.y = SpawnY;

            if (Ball == null)
            {
                Ball = FindFirstObjectByType<FootballBall>(FindObjectsInactive.Include);
            }

            var allNetworked = FindObjectsByType<NetworkedFootball>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            NetworkedFootball existing = Ball != null ? Ball.GetComponent<NetworkedFootball>() : null;
            if (existing == null && allNetworked.Length > 0)
                existing = allNetworked[0];

            for (int i = 0; i < allNetworked.Length; i++)
            {
                var extra = allNetworked[i];
                if (extra == null || extra == existing)
                    continue;
                NetworkObject extraNo = extra.NetworkObject;
                if (extraNo != null && extraNo.IsSpawned)
                    extraNo.Despawn();
                else
                    Destroy(extra.gameObject);
            }

            // The adopted ball is activated, placed at the captured pose or the spawn, and spawned
            // on the network if it is not yet.
            if (existing != null)
            {
                Ball = existing.GetComponent<FootballBall>();
                Ball.gameObject.SetActive(true);
                if (MatchSessionSnapshot.HostMigrationActive && MatchSessionSnapshot.HasBallPose)
                    ApplyCapturedBallState();
                else
                    Ball.ResetTo(spawnPosition);

                NetworkObject existingNetworkObject = existing.NetworkObject;
                if (existingNetworkObject != null && !existingNetworkObject.IsSpawned)
                {
                    m_NetworkManager.ServerManager.Spawn(existingNetworkObject);
                }

                m_SpawnedBall = true;
                return;
            }

            if (FootballPrefab == null)
                return;

            NetworkObject networkBall = Instantiate(FootballPrefab, spawnPosition, Quaternion.identity);
            m_NetworkManager.ServerManager.Spawn(networkBall);
            Ball = networkBall.GetComponent<FootballBall>();
            m_SpawnedBall = true;
        }

        /// <summary>
        /// Runs on every peer. Replay playback happens locally on clients and offline, driven by
        /// the phase the server broadcasts.
        /// </summary>
        void Update()
        {
            // Replay runs on clients (and offline) even though the server simulates the score.
            if (m_Phase == MatchPhase.Replay && m_Replay != null && m_Replay.IsPlaying)
            {
                if (m_ReplayPhaseStartTime > 0f)
                {
                    // Time-based so late-joining clients stay in sync with the server window.
                    m_ReplayClipTime = (Time.unscaledTime - m_ReplayPhaseStartTime) * m_Replay.PlaybackSpeed;
                }
                else
                {
                    m_ReplayClipTime += Time.deltaTime * m_Replay.PlaybackSpeed;
                }

                try
                {
                    m_Replay.TickPlayback(m_ReplayClipTime);
                    // Fires once per replay, because m_ReplayExplosionPlayed is reset when the
                    // Replay phase is applied.
                    if (!m_ReplayExplosionPlayed && m_Replay.CurrentClipTime >= m_ReplayGoalTime)
                    {
                        m_ReplayExplosionPlayed = true;
                        PlayGoalVfx();
                        if (m_Replay.GhostBall != null)
                            m_Replay.GhostBall.SetActive(false);
                    }
                }
                catch (System.Exception ex)
                {
                    // A playback failure ends playback but leaves the phase at Replay until the
                    // server moves on or the watchdog fires.
                    Debug.LogError($"[Replay] TickPlayback failed: {ex.Message}");
                    m_Replay.EndPlayback();
                }
            }

            // Restores a zero time scale to 1 during Live play unless the pause menu is open or
            // the match has ended.
            if (m_Phase == MatchPhase.Live && !m_MatchEnded && !MatchUiState.PauseMenuOpen && Time.timeScale == 0f)
            {
                Time.timeScale = 1f;
            }

            // Skipped when m_PhaseEndsAt is 0, as during the open-ended hold before the opening
            // kickoff.
            if (m_Phase != MatchPhase.Live && !m_MatchEnded && m_PhaseEndsAt > 0f
                && Time.unscaledTime - m_PhaseEndsAt >= PhaseStuckWatchdogSeconds)
            {
                ForceResumeLive("phase watchdog");
            }
        }

        /// <summary>
        /// With no NetworkManager at all the game runs offline and counts as authority; otherwise
        /// only a started server, including a host, does. The manager is looked up again here when
        /// it was not yet found.
        /// </summary>
        bool IsAuthority()
        {
            if (m_NetworkManager == null)
            {
                m_NetworkManager = InstanceFinder.NetworkManager;
            }

            if (m_NetworkManager == null)
            {
                return true;
            }

            return m_NetworkManager.IsServerStarted;
        }

        public void OnGoalScored(GoalTrigger goal, FootballBall ball)
        {
            // Goals are ignored while play is frozen or the match is over, on non-authority peers,
            // and when the ball is not wholly inside the goal.
            if (IsPlayFrozen || m_MatchEnded || ball == null || goal == null) return;
            if (!IsAuthority()) return;
            if (!goal.ContainsWholeBall(ball)) return;

            // Practice goals go to the practice arena and change no score.
            if (PracticeSession.IsActive)
            {
                PracticeArena.Instance?.OnGoal(goal);
                return;
            }

            try
            {
                // The team that did not defend this goal scores. For example, the ball in Red's
                // goal gives Blue one point.
                m_ScoringTeam = goal.DefendingTeam == ArenaTeam.Red ? ArenaTeam.Blue : ArenaTeam.Red;
                if (m_ScoringTeam == ArenaTeam.Red)
                    m_RedScore++;
                else
                    m_BlueScore++;

                // The ball's touch history decides the own goal, the scorer and the assist. The
                // scorer gets the goal, and an assist is credited to each spawned player whose id
                // matches.
                bool ownGoal = FootballBall.IsOwnGoal(ball.TouchHistory, goal.DefendingTeam);
                m_LastGoalWasOwnGoal = ownGoal;
                m_ScoringPlayerObjectId = ball.ResolveGoalScorerObjectId(m_ScoringTeam);
                CreditGoalToPlayer(m_ScoringPlayerObjectId);
                int assisterId = ball.ResolveAssistObjectId(m_ScoringTeam, m_ScoringPlayerObjectId);
                if (assisterId >= 0)
                {
                    foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
                    {
                        if (player != null && player.IsSpawned && player.ObjectId == assisterId)
                            player.ServerAddAssist();
                    }
                }
                m_GoalScoredTime = Time.time;
                // The point on the goal collider nearest the ball anchors the VFX, the player
                // explosion and the clients' goal context.
                m_LastGoalWorldPos = goal.GetComponent<Collider>().ClosestPoint(ball.transform.position);
                m_HasLastGoalWorldPos = true;

                string scoreMessage = ownGoal
                    ? $"OWN GOAL! {m_ScoringTeam}  {m_RedScore} - {m_BlueScore}"
                    : $"GOAL! {m_ScoringTeam}  {m_RedScore} - {m_BlueScore}";
                BroadcastScore(scoreMessage);

                if (m_Replay != null)
                {
                    // Scoring player stays visible in the replay instead of the usual ghost fade.
                    m_Replay.SetHighlightPlayer(m_ScoringPlayerObjectId);
                    // Ball travels toward the defended goal — use its exit line for shot direction.
                    m_Replay.SetGoalContext(goal.transform.position, -goal.transform.forward);
                    // Recording stays on through the fanfare with a longer window, so the clip
                    // captured afterwards holds both the shot and the celebration.
                    m_Replay.RecordSeconds = ReplaySeconds + GoalFanfareSeconds;
                    m_Replay.SetRecording(true);
                }

                if (m_ServerSequence != null)
                    StopCoroutine(m_ServerSequence);
                m_ServerSequence = StartCoroutine(ServerGoalSequence());
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"FootballGameManager.OnGoalScored failed: {ex}");
                m_Phase = MatchPhase.Live;
                FreezePlayers(false);
                SetBallHidden(false);
                PauseBallPhysics(false);
            }
        }

        /// <summary>
        /// Steps through fanfare, replay, kickoff and live on the authority. Each goal opens a new
        /// vote round under a fresh sequence number and clears this peer's vote.
        /// </summary>
        IEnumerator ServerGoalSequence()
        {
            m_ReplaySequence++;
            m_ReplayVotes.Begin(m_ReplaySequence);
            m_LocalVoteSequence = -1;

            BroadcastSequence(MatchPhase.GoalFanfare, GoalFanfareSeconds, ReplaySeconds + GoalFanfareSeconds);

            // Each spawned player is pushed away from the goal point for the length of the
            // fanfare.
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned)
                {
                    player.ServerApplyGoalExplosion(m_LastGoalWorldPos, GoalExplosionRadius, GoalExplosionSpeed, GoalExplosionLift, GoalFanfareSeconds);
                }
            }

            // Waits in real time, so a changed time scale does not stretch the celebration.
            yield return new WaitForSecondsRealtime(GoalFanfareSeconds);

            if (m_Replay != null)
            {
                m_Replay.CaptureClip();
                m_Replay.SetRecording(false);
            }

            // Clip length is at least 1.5 s, and without a director it falls back to ReplaySeconds
            // plus the fanfare. The fallback goal time is that length minus the fanfare, for
            // example 8.5 − 5 = 3.5 s.
            float replayDuration = m_Replay != null ? Mathf.Max(1.5f, m_Replay.ClipDuration) : ReplaySeconds + GoalFanfareSeconds;
            m_ReplayGoalTime = m_Replay != null ? m_Replay.ClipTimeAt(m_GoalScoredTime) : Mathf.Max(0f, replayDuration - GoalFanfareSeconds);
            // The clip is sent before the Replay phase. A client that has no clip when Replay
            // applies starts playback later in OnClientReplayClipImported.
            BroadcastReplayClip();
            FreezePlayers(true);
            // Phase length is wall time: clip length divided by playback speed clamped to at least
            // 0.1. For example, an 8.5 s clip at 0.85 lasts 10 s; 0.85 is also the speed used when
            // no director exists.
            BroadcastSequence(MatchPhase.Replay, replayDuration / Mathf.Max(0.1f, m_Replay != null ? m_Replay.PlaybackSpeed : 0.85f), replayDuration);

            float replayWall = replayDuration / Mathf.Max(0.1f, m_Replay != null ? m_Replay.PlaybackSpeed : 0.85f);
            float replayEnds = Time.unscaledTime + replayWall;
            m_NextVoteBroadcast = 0f;
            // Votes are refreshed each frame, and the replay ends early once IsUnanimous reports
            // agreement from all humans, with the bot count passed as the total minus the humans.
            while (Time.unscaledTime < replayEnds)
            {
                RefreshReplayVotes();
                if (m_ReplayVotes.IsUnanimous(m_ReplayHumans, ReplayVotesTotal - m_ReplayHumans.Count))
                    break;
                yield return null;
            }

            if (m_Replay != null)
            {
                m_Replay.EndPlayback();
            }

            // With golden goal active, any goal ends the match after its replay instead of going
            // to kickoff.
            if (m_GoldenGoalActive)
            {
                m_ServerSequence = null;
                BeginEndMatch();
                yield break;
            }

            // The server resets players and ball here; ApplyPhase for Kickoff repeats the same
            // reset on every peer.
            ReturnEveryoneToSpawn();
            ResetBallImmediate();
            SetBallHidden(false);
            PauseBallPhysics(true);
            BroadcastSequence(MatchPhase.Kickoff, KickoffSeconds, 0f);

            yield return new WaitForSecondsRealtime(KickoffSeconds);

            // The Live broadcast also resets the scorer id and restores the normal recording
            // window.
            PauseBallPhysics(false);
            FreezePlayers(false);
            if (m_Replay != null) m_Replay.SetRecording(true);
            BroadcastSequence(MatchPhase.Live, 0f, 0f);
            m_ServerSequence = null;
        }

        /// <summary>Starts the opening kickoff countdown once players have loaded.</summary>
        public void ServerBeginOpeningKickoff()
        {
            // Runs once per match; the flag is cleared only by a rematch or a dedicated
            // allocation.
            if (!IsAuthority() || m_MatchEnded)
            {
                return;
            }

            if (m_OpeningKickoffStarted)
            {
                return;
            }

            m_OpeningKickoffStarted = true;
            if (m_ServerSequence != null)
            {
                StopCoroutine(m_ServerSequence);
                m_ServerSequence = null;
            }

            m_ServerSequence = StartCoroutine(ServerOpeningKickoffSequence());
        }

        /// <summary>Dedicated allocation-time reset before the first roster occupant arrives.</summary>
        public void PrepareDedicatedAllocation()
        {
            // Dedicated allocation always forces a timed match at the full configured length and
            // freezes everyone until the opening kickoff.
            if (!VerifiedServerPlayers.Required)
                throw new System.InvalidOperationException("A verified dedicated roster is required.");

            MatchDurationSeconds = CustomMatchSettings.MatchDurationSeconds;
            m_UnlimitedTime = false;
            m_MatchTimeRemaining = MatchDurationSeconds;
            m_OpeningKickoffStarted = false;
            HoldFrozenForOpeningKickoff();
        }

        /// <summary>Instant local freeze so nobody can move before ServerBeginOpeningKickoff runs.</summary>
        void HoldFrozenForOpeningKickoff()
        {
            // The phase is set directly rather than through ApplyPhase, so nothing is broadcast
            // and only this peer is held.
            m_Phase = MatchPhase.Kickoff;
            // No end time, so the phase watchdog cannot force Live however long the players take
            // to arrive; the countdown of ServerBeginOpeningKickoff sets one.
            m_PhaseEndsAt = 0f;
            FreezePlayers(true);
            PauseBallPhysics(true);
            SetBallHidden(false);
        }

        IEnumerator ServerOpeningKickoffSequence()
        {
            // The countdown lasts at least one second.
            float duration = Mathf.Max(1f, OpeningKickoffSeconds);

            ReturnEveryoneToSpawn();
            yield return null;
            // Players are sent to spawn again one frame after the first call.
            ReturnEveryoneToSpawn();

            ResetBallImmediate();
            SetBallHidden(false);
            PauseBallPhysics(true);
            FreezePlayers(true);

            if (m_Replay != null)
            {
                m_Replay.SetRecording(false);
            }

            BroadcastSequence(MatchPhase.Kickoff, duration, 0f);

            yield return new WaitForSecondsRealtime(duration);

            // If the match ended during the countdown, for example by forfeit, the sequence stops
            // without returning to Live.
            if (m_MatchEnded)
            {
                m_ServerSequence = null;
                yield break;
            }

            PauseBallPhysics(false);
            FreezePlayers(false);
            if (m_Replay != null)
            {
                m_Replay.SetRecording(true);
            }

            BroadcastSequence(MatchPhase.Live, 0f, 0f);
            BroadcastTimer();
            m_ServerSequence = null;
        }

        public void ServerStartRematch()
        {
            // Only allowed after the match has ended. All match state, the replay director, player
            // stats and the roster are reset before the opening kickoff starts again.
            if (!IsAuthority() || !m_MatchEnded)
            {
                return;
            }

            if (m_ServerSequence != null)
            {
                StopCoroutine(m_ServerSequence);
            }
            m_ServerSequence = null;

            m_RedScore = 0;
            m_BlueScore = 0;
            m_WinningTeam = -1;
            m_ForfeitWinner = -1;
            m_MatchEnded = false;
            m_GoldenGoalActive = false;
            // A timed match restarts at the full duration; an unlimited one restarts at 0.
            m_MatchTimeRemaining = m_UnlimitedTime ? 0f : MatchDurationSeconds;
            m_OpeningKickoffStarted = false;
            m_ClientClipReady = false;
            m_Replay?.ResetForNewMatch();

            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned)
                    player.ServerResetMatchStats();
            }

            MatchRosterState.Clear();
            MatchRosterState.RememberAllActivePlayers();
            PartySession.NotifyRematchStarted();
            BroadcastScore(string.Empty);
            BroadcastTimer();
            ServerBeginOpeningKickoff();
        }

        /// <summary>
        /// StartCoroutine runs ServerEndMatchSequence up to its first yield right away, so
        /// m_MatchEnded is already true when this returns, and repeat calls do nothing.
        /// </summary>
        void BeginEndMatch()
        {
            if (m_MatchEnded)
            {
                return;
            }

            if (m_ServerSequence != null)
            {
                StopCoroutine(m_ServerSequence);
                m_ServerSequence = null;
            }

            m_ServerSequence = StartCoroutine(ServerEndMatchSequence());
        }

        IEnumerator ServerEndMatchSequence()
        {
            m_MatchEnded = true;
            // Phase is set to Live so the phase watchdog and replay logic stay idle while
            // everything is frozen.
            m_Phase = MatchPhase.Live;
            m_WinningTeam = m_ForfeitWinner >= 0 ? m_ForfeitWinner : DetermineWinningTeam();

            // The disconnect pause is lifted and broadcast. With the match already ended,
            // ApplyPause does not unfreeze players, and they are frozen just below.
            if (m_DisconnectPause)
                ServerSetDisconnectPause(false, null, -1, 0f, false);

            FreezePlayers(true);
            SetBallHidden(true);
            PauseBallPhysics(true);

            if (m_Replay != null)
            {
                m_Replay.EndPlayback();
                m_Replay.SetRecording(false);
            }

            BroadcastScore(BuildEndMatchMessage());
            BroadcastTimer();
            PartySession.NotifyMatchFinished();

            // The handle is held for the display time and then cleared.
            yield return new WaitForSecondsRealtime(MatchEndDisplaySeconds);
            m_ServerSequence = null;
        }

        /// <summary>
        /// Example: 3-3 returns -1, which BuildEndMatchMessage reports as a draw.
        /// </summary>
        int DetermineWinningTeam()
        {
            if (m_RedScore > m_BlueScore)
            {
                return 0;
            }

            if (m_BlueScore > m_RedScore)
            {
                return 1;
            }

            return -1;
        }

        string BuildEndMatchMessage()
        {
            string scoreLine = $"{m_RedScore} - {m_BlueScore}";
            // A forfeit outranks the score. Blue winning by forfeit at 2-1 reads "BLUE WINS BY
            // FORFEIT  2 - 1".
            if (m_ForfeitWinner >= 0)
            {
                string forfeitTeam = m_ForfeitWinner == 0 ? "RED" : "BLUE";
                return $"{forfeitTeam} WINS BY FORFEIT  {scoreLine}";
            }
            if (m_WinningTeam == 0)
            {
                return $"FULL TIME — RED WINS!  {scoreLine}";
            }

            if (m_WinningTeam == 1)
            {
                return $"FULL TIME — BLUE WINS!  {scoreLine}";
            }

            return $"FULL TIME — DRAW  {scoreLine}";
        }

        void BroadcastTimer()
        {
            // Only a started server sends; booleans travel as bytes 0 or 1.
            if (m_NetworkManager == null || !m_NetworkManager.IsServerStarted)
            {
                return;
            }

            m_NetworkManager.ServerManager.Broadcast(new MatchTimerBroadcast
            {
                TimeRemaining = m_MatchTimeRemaining,
                MatchEnded = (byte)(m_MatchEnded ? 1 : 0),
                WinningTeam = m_WinningTeam,
                GoldenGoalActive = (byte)(m_GoldenGoalActive ? 1 : 0),
                UnlimitedTime = (byte)(m_UnlimitedTime ? 1 : 0),
                MatchDurationSeconds = MatchDurationSeconds,
            });
        }

        void OnTimerBroadcast(MatchTimerBroadcast msg, Channel channel)
        {
            // A host keeps its own clock and ignores its own broadcast.
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                return;
            }

            bool wasEnded = m_MatchEnded;
            m_MatchTimeRemaining = msg.TimeRemaining;
            m_MatchEnded = msg.MatchEnded != 0;
            m_WinningTeam = msg.WinningTeam;
            m_GoldenGoalActive = msg.GoldenGoalActive != 0;
            m_UnlimitedTime = msg.UnlimitedTime != 0;
            if (msg.MatchDurationSeconds > 0f)
                MatchDurationSeconds = msg.MatchDurationSeconds;
            // Only the change from running to ended notifies the party session and freezes play,
            // so repeated end broadcasts do not repeat it.
            if (!wasEnded && m_MatchEnded)
            {
                PartySession.NotifyMatchFinished();
                FreezePlayers(true);
                PauseBallPhysics(true);
            }

            // Keeps this client's migration snapshot in step with the latest score and clock it
            // has received.
            MatchSessionSnapshot.RedScore = m_RedScore;
            MatchSessionSnapshot.BlueScore = m_BlueScore;
            MatchSessionSnapshot.MatchTimeRemaining = m_MatchTimeRemaining;
            MatchSessionSnapshot.GoldenGoalActive = m_GoldenGoalActive;
        }

        /// <summary>"I'm done watching" — casts the local player's vote to end the replay early.</summary>
        public void RequestReplaySkip()
        {
            // One vote per replay from this peer, cast only while the Replay phase runs.
            if (m_Phase != MatchPhase.Replay || LocalReplayVoteCast || m_MatchEnded)
            {
                return;
            }

            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            if (local == null || !local.IsSpawned)
            {
                return;
            }

            // Marked before sending, so LocalReplayVoteCast turns true immediately.
            m_LocalVoteSequence = m_ReplaySequence;
            local.RequestReplaySkip(m_ReplaySequence);
        }

        public void ServerVoteReplaySkip(NetworkPlayer player, int sequence)
        {
            // Votes from bots, unspawned players, other replay sequences or outside the Replay
            // phase are dropped.
            if (!IsAuthority() || m_Phase != MatchPhase.Replay || sequence != m_ReplaySequence
                || player == null || !player.IsSpawned || player.IsBot)
            {
                return;
            }

            // A vote counted for the first time forces the next refresh to broadcast.
            if (m_ReplayVotes.Vote(player.ObjectId, sequence))
            {
                // Re-broadcast the tally on the regular fast cadence — late joiners pick it up too.
                m_NextVoteBroadcast = 0f;
            }
        }

        // Bots count as agreed the instant someone skips — otherwise "everyone" could never be reached.
        void RefreshReplayVotes()
        {
            // Humans count only while their owner connection is active. For example, three humans
            // plus two bots give a total of 5, and CountAgreed turns the humans' votes and the bot
            // count into the agreed number.
            int botCount = 0;
            m_ReplayHumans.Clear();
            foreach (NetworkPlayer player in NetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned)
                    continue;
                if (!player.IsBot && (player.Owner == null || !player.Owner.IsActive))
                    continue; // stale sync entry
                if (player.IsBot)
                    botCount++;
                else
                    m_ReplayHumans.Add(player.ObjectId);
            }

            int total = m_ReplayHumans.Count + botCount;
            int agreed = m_ReplayVotes.CountAgreed(m_ReplayHumans, botCount);
            bool changed = total != ReplayVotesTotal || agreed != ReplayVotesAgreed;
            ReplayVotesTotal = total;
            ReplayVotesAgreed = agreed;

            // Broadcasts when the tally has changed, or otherwise once per
            // ReplayVoteBroadcastInterval.
            if (!changed && Time.unscaledTime < m_NextVoteBroadcast)
            {
                return;
            }

            m_NextVoteBroadcast = Time.unscaledTime + ReplayVoteBroadcastInterval;
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                m_NetworkManager.ServerManager.Broadcast(new ReplayVoteBroadcast
                {
                    Sequence = m_ReplaySequence,
                    Total = total,
                    Agreed = agreed,
                });
            }
        }

        void OnReplayVoteBroadcast(ReplayVoteBroadcast msg, Channel channel)
        {
            // Tallies for another replay, or arriving outside Replay, are ignored.
            if (msg.Sequence != m_ReplaySequence || m_Phase != MatchPhase.Replay)
            {
                return;
            }

            ReplayVotesTotal = msg.Total;
            ReplayVotesAgreed = msg.Agreed;
        }

        void BroadcastSequence(MatchPhase phase, float duration, float replayDuration)
        {
            // Applied locally before sending, so a host and an offline game change phase at the
            // same moment.
            ApplyPhase(phase, duration, replayDuration);

            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                // PhaseStartUnscaledTime is sent as 0, so each client times the phase from when it
                // receives it. A zero goal position means no goal is known.
                m_NetworkManager.ServerManager.Broadcast(new MatchSequenceBroadcast
                {
                    Phase = (byte)phase,
                    ReplaySequence = m_ReplaySequence,
                    ScoringTeam = (int)m_ScoringTeam,
                    RedScore = m_RedScore,
                    BlueScore = m_BlueScore,
                    Duration = duration,
                    ReplayDuration = replayDuration,
                    ReplayGoalTime = m_ReplayGoalTime,
                    PhaseStartUnscaledTime = 0f,
                    ScoringPlayerObjectId = m_ScoringPlayerObjectId,
                    GoalWorldPosition = m_HasLastGoalWorldPos ? m_LastGoalWorldPos : Vector3.zero
                });
            }
        }

        void BroadcastReplayClip()
        {
            if (m_Replay == null)
            {
                return;
            }

            // With no exported bytes nothing is sent, and clients stay waiting for a clip during
            // this replay.
            byte[] bytes = m_Replay.ExportClipBytes();
            if (bytes == null || bytes.Length == 0)
            {
                Debug.LogWarning("[Replay] Server failed to export replay clip.");
                return;
            }

            Debug.Log($"[Replay] Sending clip to clients ({bytes.Length} bytes).");
            NetworkPlayer.ServerBroadcastReplayClip(bytes);
        }

        /// <summary>
        /// Handles a clip that arrives after Replay has begun.
        /// </summary>
        public void OnClientReplayClipImported()
        {
            m_ClientClipReady = m_Replay != null && m_Replay.HasValidClip;

            if (m_Phase != MatchPhase.Replay || m_Replay == null || !m_ClientClipReady)
            {
                return;
            }

            // Starts at the point the replay has already reached: a phase that began 1.2 s ago at
            // speed 0.85 starts 1.02 s into the clip.
            m_ReplayClipTime = m_ReplayPhaseStartTime > 0f
                ? (Time.unscaledTime - m_ReplayPhaseStartTime) * m_Replay.PlaybackSpeed
                : 0f;
            try
            {
                m_Replay.BallHideTime = m_ReplayGoalTime;
                m_Replay.BeginPlayback();
                m_Replay.TickPlayback(m_ReplayClipTime);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[Replay] Late client playback failed: {ex.Message}");
                m_Replay.EndPlayback();
            }
        }

        void OnSequenceBroadcast(MatchSequenceBroadcast msg, Channel channel)
        {
            // Clients only; the server already applied this phase in BroadcastSequence.
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                return;
            }

            m_RedScore = msg.RedScore;
            // A new replay sequence clears the shown tally and this peer's vote.
            if (m_ReplaySequence != msg.ReplaySequence)
            {
                ReplayVotesAgreed = ReplayVotesTotal = 0;
                m_LocalVoteSequence = -1;
            }
            m_ReplaySequence = msg.ReplaySequence;
            m_BlueScore = msg.BlueScore;
            m_ScoringTeam = (ArenaTeam)msg.ScoringTeam;
            m_ScoringPlayerObjectId = msg.ScoringPlayerObjectId;
            // A near-zero position is the "no goal" value sent by BroadcastSequence.
            if (msg.GoalWorldPosition.sqrMagnitude > 0.0001f)
            {
                m_LastGoalWorldPos = msg.GoalWorldPosition;
                m_HasLastGoalWorldPos = true;
                if (m_Replay != null)
                {
                    // Shot direction is the horizontal line from the goal toward the ball's
                    // current position. If the ball is within about 0.1 units of the goal point
                    // horizontally, world forward is used instead.
                    Vector3 ballDir = Ball != null
                        ? Vector3.ProjectOnPlane(Ball.transform.position - msg.GoalWorldPosition, Vector3.up)
                        : Vector3.forward;
                    if (ballDir.sqrMagnitude < 0.01f)
                        ballDir = Vector3.forward;
                    m_Replay.SetGoalContext(msg.GoalWorldPosition, ballDir.normalized);
                }
            }
            if (m_Replay != null && m_ScoringPlayerObjectId >= 0)
            {
                m_Replay.SetHighlightPlayer(m_ScoringPlayerObjectId);
            }

            // Set before ApplyPhase, which hands it to the director as BallHideTime when playback
            // begins.
            m_ReplayGoalTime = msg.ReplayGoalTime;
            ApplyPhase((MatchPhase)msg.Phase, msg.Duration, msg.ReplayDuration);
        }

        /// <summary>
        /// Shared by server and clients to turn a phase into local effects. The replay start time
        /// is now when entering Replay; otherwise it changes only when a positive start time is
        /// passed.
        /// </summary>
        void ApplyPhase(MatchPhase phase, float duration, float replayDuration, float phaseStartUnscaledTime = 0f)
        {
            MatchPhase oldPhase = m_Phase;
            m_Phase = phase;
            m_ReplayDuration = replayDuration;
            m_PhaseEndsAt = Time.unscaledTime + duration;
            if (phase == MatchPhase.Replay)
            {
                m_ReplayPhaseStartTime = Time.unscaledTime;
            }
            else if (phaseStartUnscaledTime > 0f)
            {
                m_ReplayPhaseStartTime = phaseStartUnscaledTime;
            }

            // The goal feed is raised once per entry into GoalFanfare, not on a repeated fanfare
            // broadcast.
            if (phase == MatchPhase.GoalFanfare && oldPhase != MatchPhase.GoalFanfare)
                RaiseGoalFeed();

            if (phase == MatchPhase.Live)
                m_ScoringPlayerObjectId = -1;

            MatchUiState.PlayerHudHidden = phase == MatchPhase.GoalFanfare || phase == MatchPhase.Replay;

            // During the fanfare players may move, the ball is hidden with physics paused, the
            // goal VFX play, and the authority keeps recording.
            if (phase == MatchPhase.GoalFanfare)
            {
                if (m_Replay != null && IsAuthority())
                {
                    m_Replay.SetRecording(true);
                }
                FreezePlayers(false);
                SetBallHidden(true);
                PauseBallPhysics(true);
                PlayGoalVfx();
                return;
            }

            // Live VFX are cleared and play again at the goal moment inside the replay.
            if (phase == MatchPhase.Replay)
            {
                ClearGoalVfx();
                SetBallHidden(true);
                m_ReplayClipTime = 0f;
                m_ReplayExplosionPlayed = false;

                if (m_Replay != null)
                {
                    if (m_ScoringPlayerObjectId >= 0)
                    {
                        m_Replay.SetHighlightPlayer(m_ScoringPlayerObjectId);
                    }

                    // Playback starts only on entering Replay, not when Replay is applied again.
                    if (oldPhase != MatchPhase.Replay)
                    {
                        // Playback reads manager-owned clip data. Late clients wait for the server
                        // broadcast (OnClientReplayClipImported) instead of reading the host's clip.
                        if (!IsAuthority() && !m_Replay.HasValidClip)
                        {
                            Debug.LogWarning("[Replay] Client has no server clip yet — waiting for replay RPC.");
                            return;
                        }

                        try
                        {
                            m_Replay.BallHideTime = m_ReplayGoalTime;
                            m_Replay.BeginPlayback();
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogError($"[Replay] BeginPlayback failed: {ex.Message}");
                            m_Replay.EndPlayback();
                        }
                    }
                }
            }
            else
            {
                // Kickoff repeats the spawn, freeze and ball reset on every peer, matching the
                // server's own reset.
                if (phase == MatchPhase.Kickoff)
                {
                    ClearGoalVfx();
                    if (m_Replay != null)
                    {
                        m_Replay.EndPlayback();
                    }
                    ReturnEveryoneToSpawn();
                    FreezePlayers(true);
                    SetBallHidden(false);
                    PauseBallPhysics(true);
                    ResetBallImmediate();
                    return;
                }

                // In Live the authority records with the normal window and clients stop recording.
                m_ReplayPhaseStartTime = 0f;
                m_ClientClipReady = false;
                if (m_Replay != null)
                {
                    m_Replay.EndPlayback();
                    if (IsAuthority())
                    {
                        m_Replay.RecordSeconds = ReplaySeconds;
                        m_Replay.SetRecording(true);
                    }
                    else
                    {
                        m_Replay.SetRecording(false);
                    }
                }

                // Follows the disconnect pause, so a Live phase applied while paused stays frozen.
                FreezePlayers(m_DisconnectPause);
                SetBallHidden(false);
                PauseBallPhysics(m_DisconnectPause);
            }
        }

        /// <summary>Server freezes the match while a player reconnects (or resumes with <paramref name="resuming"/>).</summary>
        public void ServerSetDisconnectPause(bool paused, string playerName = null, int team = -1, float secondsLeft = 0f, bool resuming = false)
        {
            // The authority applies the state locally first, then broadcasts it. A null name
            // becomes empty and negative seconds are clamped to zero.
            if (!IsAuthority())
                return;

            MatchPauseBroadcast state = new MatchPauseBroadcast
            {
                Active = (byte)(paused ? 1 : 0),
                Resuming = (byte)(resuming ? 1 : 0),
                SecondsLeft = Mathf.Max(0f, secondsLeft),
                PlayerName = playerName ?? string.Empty,
                Team = team
            };

            ApplyPause(state);
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
                m_NetworkManager.ServerManager.Broadcast(state);
        }

        /// <summary>Host awarded a forfeit — decide the match for <paramref name="winningTeam"/>.</summary>
        public void ServerForfeit(int winningTeam)
        {
            // Only team 0 or 1 is accepted, and only before the match ends.
            if (!IsAuthority() || m_MatchEnded || winningTeam < 0 || winningTeam > 1)
                return;
            m_ForfeitWinner = winningTeam;
            BeginEndMatch();
        }

        void OnPauseBroadcast(MatchPauseBroadcast msg, Channel channel)
        {
            // A host has already applied this state in ServerSetDisconnectPause.
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
                return;
            ApplyPause(msg);
        }

        void ApplyPause(MatchPauseBroadcast state)
        {
            // Pauses are ignored after the match ends.
            bool paused = state.Active != 0 && !m_MatchEnded;
            // Stored every time so the UI sees updated names and seconds, even when the paused
            // flag does not change.
            PauseState = state;

            if (paused == m_DisconnectPause)
                return;

            m_DisconnectPause = paused;
            bool livePhase = m_Phase == MatchPhase.Live && !m_MatchEnded;
            if (paused)
            {
                FreezePlayers(true);
                PauseBallPhysics(true);
            }
            else if (livePhase)
            {
                FreezePlayers(false);
                PauseBallPhysics(false);
            }
        }

        void ClearGoalVfx()
        {
            if (m_GoalExplosion != null) Destroy(m_GoalExplosion);
            if (m_GoalText != null) Destroy(m_GoalText);
        }

        void PlayGoalVfx()
        {
            ClearGoalVfx();
            // Any earlier effects are destroyed first, so at most one pair exists; with neither
            // prefab assigned nothing is spawned.
            if (GoalTextVfxPrefab == null && GoalExplosionVfxPrefab == null) return;

            // Effects sit at the goal point, else at the ball, else at the world origin.
            Vector3 pos = m_HasLastGoalWorldPos
                ? m_LastGoalWorldPos
                : (Ball != null ? Ball.transform.position : Vector3.zero);

            Quaternion vfxRot = Quaternion.identity;
            Camera viewer = ResolveViewerCamera();
            if (viewer != null)
            {
                // The effects' forward axis points horizontally from the viewer toward them. A
                // viewer almost straight above keeps the identity rotation.
                Vector3 flat = viewer.transform.position - pos;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.001f)
                    vfxRot = Quaternion.LookRotation(-flat.normalized, Vector3.up);
            }

            if (GoalExplosionVfxPrefab != null)
            {
                m_GoalExplosion = Instantiate(GoalExplosionVfxPrefab, pos, vfxRot);
                m_GoalExplosion.transform.localScale *= GoalExplosionVisualScale;
            }

            if (GoalTextVfxPrefab != null)
                m_GoalText = Instantiate(GoalTextVfxPrefab, pos + Vector3.up * GoalVfxHeightOffset, vfxRot);
        }

        /// <summary>
        /// Prefers an active replay camera, then the local player's enabled camera, then
        /// Camera.main.
        /// </summary>
        static Camera ResolveViewerCamera()
        {
            Camera replayCamera = GoalReplayDirector.ActiveCamera;
            if (replayCamera != null && replayCamera.isActiveAndEnabled)
            {
                return replayCamera;
            }

            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            if (local != null)
            {
                var character = local.GetComponent<PlayerCharacterController>();
                if (character != null && character.PlayerCamera != null && character.PlayerCamera.enabled)
                {
                    return character.PlayerCamera;
                }
            }

            return Camera.main;
        }

        /// <summary>
        /// Applies to every non-null player in the active list, spawned or not.
        /// </summary>
        void FreezePlayers(bool frozen)
        {
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    players[i].SetMatchFrozen(frozen);
                }
            }
        }

        void ReturnEveryoneToSpawn()
        {
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    players[i].ReturnToSpawnForKickoff();
                }
            }
        }

        /// <summary>
        /// Also reaches every FootballBall in the scene, including inactive ones, so the assigned
        /// ball can be set twice.
        /// </summary>
        void SetBallHidden(bool hidden)
        {
            if (Ball != null)
            {
                Ball.SetHidden(hidden);
            }

            FootballBall[] balls = FindObjectsByType<FootballBall>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < balls.Length; i++)
            {
                if (balls[i] != null)
                {
                    balls[i].SetHidden(hidden);
                }
            }
        }

        void ClientCleanupAfterMatchEnd()
        {
            // Authority peers keep their state; only clients restore HUD, players, ball and replay
            // presentation here.
            if (IsAuthority())
            {
                return;
            }

            m_ClientClipReady = false;
            m_ReplayPhaseStartTime = 0f;
            MatchUiState.PlayerHudHidden = false;
            if (m_Replay != null)
            {
                m_Replay.EndPlayback();
            }

            FreezePlayers(false);
            SetBallHidden(false);
            PauseBallPhysics(false);

            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    players[i].SetReplayPresentation(false);
                }
            }
        }

        void PauseBallPhysics(bool paused)
        {
            if (Ball != null)
            {
                // The ball is told whether this peer is the authority.
                Ball.SetPhysicsPaused(paused, serverAuthority: IsAuthority());
            }
        }

        /// <summary>
        /// Shows the message locally first; a UI failure is logged and does not stop the network
        /// broadcast.
        /// </summary>
        void BroadcastScore(string message)
        {
            try
            {
                var e = Events.DisplayMessageEvent;
                e.Message = message;
                e.DelayBeforeDisplay = 0f;
                EventManager.Broadcast(e);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"BroadcastScore UI failed (score still counts): {ex.Message}");
            }

            // Only a started server sends the score and message to clients.
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                m_NetworkManager.ServerManager.Broadcast(new ArenaScoreBroadcast
                {
                    RedScore = m_RedScore,
                    BlueScore = m_BlueScore,
                    Message = message
                });
            }
        }

        void RaiseGoalFeed()
        {
            if (PracticeSession.IsActive)
                return;
            // If no spawned player matches the scorer id, the feed entry has an empty name.
            NetworkPlayer scorer = null;
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].IsSpawned && players[i].ObjectId == m_ScoringPlayerObjectId)
                    scorer = players[i];
            }

            var feed = Events.MatchFeedEvent;
            feed.Kind = m_LastGoalWasOwnGoal ? MatchFeedKind.OwnGoal : MatchFeedKind.Goal;
            feed.PlayerName = scorer != null ? scorer.DisplayName : string.Empty;
            feed.Team = (int)m_ScoringTeam;
            feed.IsLocal = scorer != null && scorer == NetworkPlayer.FindLocalHumanPlayer();
            EventManager.Broadcast(feed);
            // Cleared after use, so a later goal starts with no own-goal flag.
            m_LastGoalWasOwnGoal = false;
        }

        void OnScoreBroadcast(ArenaScoreBroadcast msg, Channel channel)
        {
            // Scores are applied on every peer, a host included.
            m_RedScore = msg.RedScore;
            m_BlueScore = msg.BlueScore;

            if (m_NetworkManager == null || !m_NetworkManager.IsServerStarted)
            {
                // Clients infer an own goal from the "OWN GOAL" prefix that OnGoalScored puts in
                // its message.
                m_LastGoalWasOwnGoal = msg.Message != null && msg.Message.StartsWith("OWN GOAL");
            }

            // A host returns before the UI because BroadcastScore already showed the message
            // there.
            if (m_NetworkManager != null && m_NetworkManager.IsServerStarted)
            {
                return;
            }

            try
            {
                var e = Events.DisplayMessageEvent;
                e.Message = msg.Message;
                e.DelayBeforeDisplay = 0f;
                EventManager.Broadcast(e);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"OnScoreBroadcast UI failed: {ex.Message}");
            }
        }

        public void BeginPractice()
        {
            // Switches to unlimited practice play with a zero score; replay recording is turned
            // off and the director disabled.
            if (!PracticeSession.IsActive || !IsAuthority()) return;
            if (m_ServerSequence != null) { StopCoroutine(m_ServerSequence); m_ServerSequence = null; }
            m_UnlimitedTime = true;
            m_MatchEnded = false;
            m_MatchTimeRemaining = 0f;
            m_RedScore = m_BlueScore = 0;

            ApplyPhase(MatchPhase.Live, 0f, 0f);
            if (m_Replay != null)
            {
                m_Replay.SetRecording(false);
                m_Replay.enabled = false;
            }
            BroadcastTimer();
        }

        /// <summary>
        /// Keeps the X and Z of BallSpawn, or of the ball itself when no spawn is set, and forces
        /// the height to SpawnY.
        /// </summary>
        public void ResetBallImmediate()
        {
            if (Ball == null) return;
            Vector3 spawn = BallSpawn != null ? BallSpawn.position : Ball.transform.position;
            spawn.y = SpawnY;
            Ball.ResetTo(spawn);
        }

        void ForceResumeLive(string reason)
        {
            // Local only: nothing is broadcast, and any server sequence on this peer is stopped.
            if (m_Phase == MatchPhase.Live || m_MatchEnded) return;

            Debug.LogWarning($"[Match] Forcing Live ({reason}). Was {m_Phase}.");
            if (m_ServerSequence != null)
            {
                StopCoroutine(m_ServerSequence);
                m_ServerSequence = null;
            }

            m_Phase = MatchPhase.Live;
            m_PhaseEndsAt = 0f;
            m_ReplayPhaseStartTime = 0f;
            m_ClientClipReady = false;
            m_ReplayClipTime = 0f;
            if (m_Replay != null)
            {
                m_Replay.EndPlayback();
                if (IsAuthority()) m_Replay.SetRecording(true);
            }
            FreezePlayers(false);
            SetBallHidden(false);
            PauseBallPhysics(false);
        }

        private static void CreditGoalToPlayer(int objectId)
        {
            // Negative ids mean no scorer. Only the first spawned player with a matching id is
            // credited.
            if (objectId < 0) return;

            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player != null && player.IsSpawned && player.ObjectId == objectId)
                {
                    player.ServerAddGoal();
                    return;
                }
            }
        }

        void OnDestroy()
        {
            // Removes the tick subscription and every handler registered in Start.
            UnsubscribeServerTick();

            if (m_NetworkManager != null)
            {
                m_NetworkManager.ClientManager.UnregisterBroadcast<ArenaScoreBroadcast>(OnScoreBroadcast);
                m_NetworkManager.ClientManager.UnregisterBroadcast<MatchSequenceBroadcast>(OnSequenceBroadcast);
                m_NetworkManager.ClientManager.UnregisterBroadcast<MatchTimerBroadcast>(OnTimerBroadcast);
                m_NetworkManager.ClientManager.UnregisterBroadcast<ReplayVoteBroadcast>(OnReplayVoteBroadcast);
                m_NetworkManager.ClientManager.UnregisterBroadcast<MatchPauseBroadcast>(OnPauseBroadcast);
                m_NetworkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
