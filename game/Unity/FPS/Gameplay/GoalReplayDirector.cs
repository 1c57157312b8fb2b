/*
 * Records a rolling window of ball, player and shot samples, plus gameplay moments derived from
 * them, and freezes it into a clip that a dedicated replay camera plays back. While recording,
 * LateUpdate calls SampleLive at a fixed unscaled rate and OnWeaponShot appends shots. CaptureClip
 * then copies the trimmed buffers into m_Clip with clip-local shot and moment times, and
 * BeginPlayback, repeated TickPlayback calls and EndPlayback pose rigs, the ghost ball and the
 * camera for each clip time. An optional cinematic layer remaps time through a slow-motion table,
 * raises timed moments and lets a camera director choose angles. ExportClipBytes and
 * ImportClipFromBytes turn m_Clip into a length-prefixed binary payload and back, checking bounds
 * on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Frame buffer and deterministic playback renderer. Captures the ball, every
    /// networked rig and combat events. The clip is portable data so it can be
    /// stored or sent as bytes.
    /// Optional cinematic presentation (profile-driven) layers on top of the
    /// deterministic frame buffer — same Ball/Players/Shots everywhere.
    /// </summary>
    public class GoalReplayDirector : MonoBehaviour
    {
        // ------------------------------------------------ cinematic presentation
        [Header("Optional cinematic presentation — disable to restore legacy replay")]
        public bool EnableCinematicPresentation = true;
        /// <summary>
        /// Supplies the arena bounds used to tag wall hits while recording, and the slow-motion
        /// switches, windows and speeds read by BeginCinematic. The wall check reads it whenever it
        /// is assigned, even with cinematic presentation off.
        /// </summary>
        public ReplayVisualProfile VisualProfile;
        public ReplayCameraDirector CameraDirector;
        public ReplayScorerPresentation ScorerPresentation;
        /// <summary>
        /// Ratio of presented clip time to input clip time, scaled by PlaybackSpeed and clamped to
        /// 0..3. It starts at PlaybackSpeed in BeginCinematic and returns to 1 in EndCinematic.
        /// </summary>
        public float PresentationRate { get; private set; } = 1f;
        /// <summary>
        /// Filled in BeginCinematic from the captured appearance name, falling back to the live
        /// rig's display name; EndCinematic resets it to empty.
        /// </summary>
        public string ScorerName { get; private set; } = "";
        /// <summary>
        /// Updated every frame by PresentScorer from the weapon the highlighted player holds in the
        /// current sample; empty when the index does not match the live rig's StartingWeapons.
        /// </summary>
        public string ScorerWeapon { get; private set; } = "";
        /// <summary>
        /// Evaluated on every use, so toggling the flag or the profile during playback takes effect
        /// on the next frame through ChooseCinematicAngle and the other cinematic steps.
        /// </summary>
        public bool CinematicEnabled =>
            EnableCinematicPresentation && VisualProfile != null && VisualProfile.Enabled;
        /// <summary>
        /// Live moments stamped with absolute Time.time; CapturePresentationData converts them to
        /// clip-local times when a clip is captured.
        /// </summary>
        readonly List<ReplayMoment> recordedMoments = new List<ReplayMoment>();
        /// <summary>
        /// Last seen save, kill and assist counters per player object id; SampleMoments emits a
        /// moment only when a counter rises above this baseline.
        /// </summary>
        readonly Dictionary<int, (int saves, int kills, int assists)> recordedStats = new Dictionary<int, (int, int, int)>();
        /// <summary>
        /// lastPresentationInput is the last input clip time and also drives
        /// RemainingPlaybackSeconds. lastImpact starts at -10 so the first impact after a reset is
        /// never debounced.
        /// </summary>
        float lastPresentationInput, lastImpact = -10f;
        /// <summary>
        /// Cursor into m_Clip.Events for PlayCinematicEvents; every event before it has already
        /// been raised this playback.
        /// </summary>
        int nextMoment;
        /// <summary>
        /// Remembers whether cinematic mode was on at the last check, so turning it off restores
        /// first-person renderers once instead of every frame.
        /// </summary>
        bool presentationWasEnabled;
        /// <summary>
        /// Ball state from the previous sample; SampleMoments estimates velocity and velocity
        /// change from these by finite difference.
        /// </summary>
        Vector3 previousBallVelocity, previousBallPosition;
        /// <summary>
        /// Zero after ResetForNewMatch, which makes the next SampleMoments skip velocity estimation
        /// until a second sample exists.
        /// </summary>
        float previousBallTime;
        /// <summary>
        /// finalShot is clip-local, with -1 meaning the highlighted player has no qualifying shot.
        /// warpLength is the total cost of the warp table, 96 at uniform 1x speed.
        /// </summary>
        float finalShot = -1f, warpLength;
        /// <summary>
        /// Cumulative warp table: entry 0 is zero and each of the 96 later entries adds the cost of
        /// one equal slice of the clip.
        /// </summary>
        readonly float[] warpedTimes = new float[97];
        /// <summary>
        /// Clip-local time at which the ghost ball disappears and the goal marker is placed;
        /// positive infinity keeps the ball visible and puts the goal at the clip's end.
        /// </summary>
        [NonSerialized] public float BallHideTime = float.PositiveInfinity;

        /// <summary>
        /// Raised by PlayCinematicEvents as playback passes each event, in time order.
        /// </summary>
        public event Action<ReplayMoment> ReplayMomentPlayed;
        /// <summary>
        /// Empty rather than null when there is no clip or the clip has no events, so callers can
        /// enumerate it directly.
        /// </summary>
        public IReadOnlyList<ReplayMoment> ReplayEvents => m_Clip?.Events ?? Array.Empty<ReplayMoment>();

        /// <summary>
        /// Called at the end of SampleLive with the same timestamp. It detects ball impacts from
        /// velocity changes and emits save, elimination and assist moments from counter changes,
        /// all stamped with Time.time.
        /// </summary>
        void SampleMoments(FootballBall ball, float time) {
            if (ball != null && previousBallTime > 0f && time > previousBallTime) {
                // Example: the ball moving 0.5 units between samples 1/24 s apart gives a speed of
                // 12 units/s.
                Vector3 velocity = (ball.transform.position - previousBallPosition) / (time - previousBallTime);
                // An impact is a velocity change over 6 units/s, debounced to one per 0.18 s so a
                // single bounce across several samples records once.
                if ((velocity - previousBallVelocity).magnitude > 6f && time - lastImpact > 0.18f) {
                    // Only the time of a recorded impact advances the debounce, so a long bounce
                    // records once at its first sample.
                    lastImpact = time;
                    // Looks up the live rig of the last toucher; null when that player is no
                    // longer active, which rules out the aerial classification.
                    NetworkPlayer touched = FindPlayer(ball.LastToucherObjectId);
                    // Airborne toucher wins over speed; otherwise over 18 units/s counts as a hard
                    // hit.
                    ReplayEventKind kind = touched != null && !touched.AnimGrounded ? ReplayEventKind.AerialHit : velocity.magnitude > 18f ? ReplayEventKind.PowerfulHit : ReplayEventKind.BallHit;
                    // Example: with centre x 0 and half extent 40, a ball at x = 30 is past 27 and
                    // counts as near the wall. Without a profile, nothing is near a wall.
                    bool nearWall = VisualProfile != null && (Mathf.Abs(ball.transform.position.x - VisualProfile.ArenaCenter.x) > VisualProfile.ArenaHalfExtents.x - 13f || Mathf.Abs(ball.transform.position.z - VisualProfile.ArenaCenter.z) > VisualProfile.ArenaHalfExtents.z - 13f);
                    // A reversal (negative dot) within 13 units of an arena edge reclassifies the
                    // hit as a wall interaction.
                    if (Vector3.Dot(previousBallVelocity, velocity) < 0f && nearWall) kind = ReplayEventKind.WallInteraction;
                    // Records the ball's position and the last toucher for every impact kind,
                    // including wall interactions.
                    recordedMoments.Add(new ReplayMoment { Time = time, Kind = kind, PlayerId = ball.LastToucherObjectId, Position = ball.transform.position });
                }
                // Stored after every sample, not only after impacts, so each comparison is against
                // the immediately preceding velocity.
                previousBallVelocity = velocity;
            }
            // Position and time update even on samples where no velocity could be computed, so the
            // next sample has a baseline.
            if (ball != null) previousBallPosition = ball.transform.position;
            previousBallTime = time;
            // Only spawned players are tracked; a player missing from ActivePlayers keeps its
            // stored counters until ResetForNewMatch.
            foreach (var player in NetworkPlayer.ActivePlayers) {
                if (player == null || !player.IsSpawned) continue;
                // The first sight of a player only seeds the stats; moments are added only on
                // increases after that, so joining never emits spurious saves or kills.
                if (recordedStats.TryGetValue(player.ObjectId, out var old)) {
                    // Local helper capturing the current player and time; each moment is placed at
                    // the player's position, not the ball's.
                    void Add(ReplayEventKind kind) => recordedMoments.Add(new ReplayMoment { Time = time, Kind = kind, PlayerId = player.ObjectId, Position = player.transform.position });
                    // One sample can raise several kinds at once, for example a save and an assist
                    // in the same interval.
                    if (player.Saves > old.saves) Add(ReplayEventKind.Save);
                    if (player.Kills > old.kills) Add(ReplayEventKind.Elimination);
                    if (player.Assists > old.assists) Add(ReplayEventKind.Assist);
                }
                // The baseline is overwritten even when a counter drops, so a reset to lower
                // values emits nothing and later increases count from the new value.
                recordedStats[player.ObjectId] = (player.Saves, player.Kills, player.Assists);
            }
            // Moments share the recording window and are capped at 256, dropping the oldest first.
            recordedMoments.RemoveAll(e => e.Time < time - RecordSeconds);
            if (recordedMoments.Count > 256) recordedMoments.RemoveRange(0, recordedMoments.Count - 256);
        }
        /// <summary>
        /// Runs at the end of CaptureClip. It snapshots the appearance of every spawned player at
        /// capture time and merges recorded moments with weapon-fire markers built from the clip's
        /// shots.
        /// </summary>
        void CapturePresentationData() {
            // Needs at least one sample, because moment times are rebased on the clip's first
            // sample time.
            if (m_Clip == null || m_Clip.Times.Count == 0) return;
            // Appearances come from the players present at capture, not from the players in the
            // recorded samples.
            m_Clip.Appearances = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned)
                .Select(p => new ReplayAppearance { PlayerId = p.ObjectId, Name = p.DisplayName, CharacterJson = p.CharacterSetupJson, WeaponSkins = p.WeaponSkinLoadout }).ToArray();
            float start = m_Clip.Times[0];
            // Moment times become clip-local by subtracting the first sample time; shot times are
            // already clip-local from CaptureClip.
            var markers = recordedMoments.Where(e => e.Time >= start).Select(e => { e.Time -= start; return e; }).ToList();
            // Every clip shot becomes a WeaponFire moment at the muzzle position, whoever fired
            // it.
            markers.AddRange(m_Clip.Shots.Select(s => new ReplayMoment { Time = s.Time, Kind = ReplayEventKind.WeaponFire, PlayerId = s.PlayerId, WeaponIndex = s.WeaponIndex, Position = s.MuzzlePos }));
            // Sorted by time because PlayCinematicEvents walks the array with a single forward
            // cursor.
            m_Clip.Events = markers.OrderBy(e => e.Time).ToArray();
        }
        /// <summary>
        /// Called from BeginPlayback before the first frame. It resets the event cursor and rate,
        /// and with cinematic enabled prepares the scorer presentation and camera director, places
        /// the FinalShot and Goal markers and builds the slow-motion warp table.
        /// </summary>
        void BeginCinematic() {
            nextMoment = 0; lastPresentationInput = 0f; PresentationRate = PlaybackSpeed;
            presentationWasEnabled = CinematicEnabled;
            // With cinematic off it returns after resetting the cursor and rate, and the rest of
            // the playback runs the plain chase camera.
            if (!CinematicEnabled) return;
            // Uses both the live rig and the captured appearance, since the scorer may have
            // changed or left after the clip was captured.
            var participant = FindPlayer(m_HighlightPlayerId);
            var snapshot = m_Clip.Appearances?.FirstOrDefault(p => p.PlayerId == m_HighlightPlayerId) ?? default;
            // Name priority: captured appearance, then live display name, then empty.
            ScorerName = snapshot.Name ?? participant?.DisplayName ?? "";
            ScorerPresentation?.Prepare(snapshot, participant, ReplayCamera);
            // The profile is handed over and the director's direction state reset on each
            // playback, so a previous replay's camera choice does not carry over.
            if (CameraDirector != null) { CameraDirector.Profile = VisualProfile; CameraDirector.ResetDirection(); }
            finalShot = -1f;
            // Keeps the last shot by the highlighted player at or before the ball hides, because
            // shots are in recorded order.
            foreach (var shot in m_Clip.Shots) if (shot.PlayerId == m_HighlightPlayerId && shot.Time <= BallHideTime) finalShot = shot.Time;
            // Bounded by ClipDuration because BallHideTime defaults to positive infinity.
            float goalTime = Mathf.Min(BallHideTime, ClipDuration);
            // Goal and FinalShot markers are rebuilt on each playback so repeated playbacks never
            // duplicate them.
            var events = (m_Clip.Events ?? Array.Empty<ReplayMoment>()).Where(e => e.Kind != ReplayEventKind.Goal && e.Kind != ReplayEventKind.FinalShot).ToList();
            if (finalShot >= 0f) events.Add(new ReplayMoment { Time = finalShot, Kind = ReplayEventKind.FinalShot, PlayerId = m_HighlightPlayerId });
            // The Goal marker is always added, at the clip end when no hide time was set.
            events.Add(new ReplayMoment { Time = goalTime, Kind = ReplayEventKind.Goal, PlayerId = m_HighlightPlayerId, Position = m_GoalPos });
            m_Clip.Events = events.OrderBy(e => e.Time).ToArray();
            // The table is rebuilt on each cinematic playback, so changes to the profile or
            // BallHideTime take effect on the next replay.
            warpLength = 0f;
            warpedTimes[0] = 0f;
            // Builds a cumulative table of 96 buckets; each bucket costs 1/speed, so a bucket at
            // 0.5x speed costs 2 units. Sampling at the bucket middle (i - 0.5) decides its speed.
            for (int i = 1; i < warpedTimes.Length; i++) {
                // Example: with ClipDuration 3.5, bucket i = 1 is sampled at 0.5 / 96 * 3.5, about
                // 0.018 s.
                float t = (i - 0.5f) / (warpedTimes.Length - 1) * ClipDuration;
                float speed = 1f;
                // CinematicEnabled has already checked VisualProfile for null, so this dereference
                // only runs with a profile.
                if (VisualProfile.SlowMotion) {
                    // Buckets within ImpactWindow of the final shot play at ImpactSpeed; buckets
                    // with no final shot stay at 1x.
                    if (finalShot >= 0f && Mathf.Abs(t - finalShot) < VisualProfile.ImpactWindow) speed = VisualProfile.ImpactSpeed;
                    // Where the goal window overlaps the shot window, Min keeps the slower of the
                    // two speeds.
                    if (Mathf.Abs(t - goalTime) < VisualProfile.ImpactWindow) speed = Mathf.Min(speed, VisualProfile.FinishSpeed);
                }
                // Speed is clamped to 0.2..2, so a single bucket costs between 0.5 and 5 units and
                // warpLength stays positive.
                warpLength += 1f / Mathf.Clamp(speed, .2f, 2f);
                // Example: 12 buckets at 0.5x and 84 at 1x give 12 * 2 + 84 = 108 as the final
                // warpLength.
                warpedTimes[i] = warpLength;
            }
        }
        /// <summary>
        /// Reverses the scorer presentation state set by BeginCinematic; the camera director keeps
        /// its state until the next BeginCinematic resets it.
        /// </summary>
        void EndCinematic() {
            ScorerPresentation?.Clear();
            ScorerName = ""; ScorerWeapon = ""; PresentationRate = 1f;
        }
        /// <summary>
        /// Estimates how fast presented clip time is moving relative to input time. The rate only
        /// updates when input moved forward by more than a tiny amount, which avoids division by
        /// zero on repeated or backward input.
        /// </summary>
        void UpdatePresentationRate(float input, float presented) {
            float delta = input - lastPresentationInput;
            // The rate needs an earlier presented time. On the first tick m_LastClipTime is still
            // -0.001 from BeginPlayback, so PresentationRate keeps the PlaybackSpeed value set in
            // BeginCinematic.
            if (delta > 0.00001f && m_LastClipTime >= 0f)
                PresentationRate = Mathf.Clamp((presented - m_LastClipTime) / delta * PlaybackSpeed, 0f, 3f);
            lastPresentationInput = input;
        }
        /// <summary>
        /// Raises every event whose time is at or before the presented time. Scrubbing backwards
        /// does not re-raise events already passed, because the cursor only moves forward.
        /// </summary>
        void PlayCinematicEvents(float time) {
            if (!CinematicEnabled || m_Clip?.Events == null) return;
            // Events are sorted by time, so one cursor fires each exactly once per playback;
            // nextMoment resets in BeginCinematic.
            while (nextMoment < m_Clip.Events.Length && m_Clip.Events[nextMoment].Time <= time)
                ReplayMomentPlayed?.Invoke(m_Clip.Events[nextMoment++]);
        }
        /// <summary>
        /// Maps input clip time to presented clip time. With slow motion, slowed buckets take up
        /// more of the input range, so the presented time moves more slowly through them.
        /// </summary>
        float PresentationTime(float input) {
            // Without slow motion the clip plays linearly; otherwise input time is mapped through
            // the warp table so slowed stretches take longer in real time.
            if (!CinematicEnabled || !VisualProfile.SlowMotion || warpLength <= 0f) return Mathf.Clamp(input, 0f, ClipDuration);
            // Input is scaled onto the warped length, then inverted by finding the bucket that
            // contains it. Example: 96 buckets all at 1x give warpLength 96, so input equal to
            // half the clip lands at bucket 48, i.e. half the clip.
            float warped = Mathf.Clamp01(input / Mathf.Max(.001f, ClipDuration)) * warpLength;
            // Finds the first cumulative entry at or above the warped value; its bucket contains
            // the answer. Example: warpLength 108 with only the last 12 buckets at 0.5x. Input at
            // half the clip gives warped 54, which lands at entry 54, so presented time is 54/96
            // of the clip, ahead of the input until the slowed stretch.
            for (int i = 1; i < warpedTimes.Length; i++)
                if (warped <= warpedTimes[i]) return (i - 1 + Mathf.InverseLerp(warpedTimes[i-1], warpedTimes[i], warped)) / (warpedTimes.Length - 1) * ClipDuration;
            // Reached only if the warped value exceeds the last entry through float rounding; it
            // holds the final frame.
            return ClipDuration;
        }
        /// <summary>
        /// Runs every ApplyFrame before camera placement. It asks the director for an angle and
        /// switches between the chase view and the scorer's first-person view only when the choice
        /// changes.
        /// </summary>
        void ChooseCinematicAngle(float time) {
            if (!CinematicEnabled || CameraDirector == null) {
                // Turning cinematic off mid-playback restores hidden rig renderers once, guarded
                // by presentationWasEnabled.
                if (presentationWasEnabled) { RestorePovRenderers(); ScorerPov = false; presentationWasEnabled = false; }
                // Informs the scorer presentation every frame that first person is inactive.
                if (ScorerPresentation != null) ScorerPresentation.Present(false, 0, 0f, false, time);
                return;
            }
            // The director gets the final shot and goal times and whether the scorer presentation
            // is ready; only the first-person result matters here.
            bool wantsPov = CameraDirector.Choose(time, finalShot, Mathf.Min(BallHideTime, ClipDuration), ScorerPresentation != null && ScorerPresentation.Ready) == ReplayAngle.ScorerFirstPerson;
            // Renderers are only touched on a change of view, so their saved forceRenderingOff
            // values are not overwritten with the hidden state.
            if (wantsPov == ScorerPov) return;
            // The previous view's hidden renderers are restored before switching, so no rig stays
            // hidden after leaving first person.
            RestorePovRenderers();
            ScorerPov = wantsPov;
            // The scorer's own body is hidden in first person; original flags are saved so
            // RestorePovRenderers can put them back exactly.
            if (wantsPov) { var rig = FindPlayer(m_HighlightPlayerId); if (rig != null) foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true)) { m_PovRenderers[renderer] = renderer.forceRenderingOff; renderer.forceRenderingOff = true; } }
        }
        /// <summary>
        /// Forwards the highlighted player's current sample to the scorer presentation and resolves
        /// the held weapon's name. a and b are the sample indices from GetKeys and ratio is their
        /// blend factor.
        /// </summary>
        void PresentScorer(float time, int a, int b, float ratio) {
            if (!CinematicEnabled || ScorerPresentation == null || !m_Clip.Players.TryGetValue(m_HighlightPlayerId, out var samples) || samples.Count == 0) return;
            // Takes the nearer of the two samples: the earlier one below a ratio of 0.5, the later
            // one otherwise. The index is clamped for shorter tracks.
            var sample = samples[Mathf.Min(ratio < .5f ? a : b, samples.Count - 1)];
            ScorerPresentation.Present(ScorerPov, sample.WeaponIndex, sample.Speed, sample.Grounded, time);
            var weapons = FindPlayer(m_HighlightPlayerId)?.GetComponent<PlayerWeaponsManager>();
            // The weapon name comes from the live rig's StartingWeapons list; a missing rig or an
            // out-of-range index gives an empty name.
            ScorerWeapon = weapons != null && sample.WeaponIndex >= 0 && sample.WeaponIndex < weapons.StartingWeapons.Count ? weapons.StartingWeapons[sample.WeaponIndex].WeaponName : "";
        }

        /// <summary>
        /// Shared by the cinematic angle choice and the manual toggle; when true, ApplyFrame drives
        /// the camera from the scorer's eye samples.
        /// </summary>
        public bool ScorerPov { get; private set; }
        /// <summary>
        /// Set the first time BeginPlayback sees the camera, so later playbacks do not capture the
        /// already widened FOV as the default.
        /// </summary>
        bool m_HasDefaultFov;

        public bool IsPlaying => m_Playing;

        // ------------------------------------------------ replay camera control
        void Update() {
            // The C key toggles the view only during playback and while neither chat nor the pause
            // menu is open. Keyboard.current is null when no keyboard is present.
            if (m_Playing && !MatchUiState.ChatOpen && !MatchUiState.PauseMenuOpen && Keyboard.current != null && Keyboard.current.cKey.wasPressedThisFrame) ToggleReplayCamera();
        }
        /// <summary>
        /// Has two modes. With the cinematic director it steps the manual angle; otherwise it flips
        /// between the chase camera and the scorer's first-person eye.
        /// </summary>
        public void ToggleReplayCamera() {
            if (!m_Playing || m_Clip == null) return;
            if (CinematicEnabled && CameraDirector != null) {
                // Cycles through the nine angle values and wraps back to the first.
                CameraDirector.ManualAngle = (ReplayAngle)(((int)CameraDirector.CurrentAngle + 1) % 9);
                // Re-applies the current frame with a camera snap, so the new angle shows
                // immediately instead of easing in.
                ApplyFrame(CurrentClipTime, true);
                return;
            }
            RestorePovRenderers();
            // First person turns on only if the highlighted player has samples to drive the eye
            // camera.
            ScorerPov = !ScorerPov && m_Clip.Players.TryGetValue(m_HighlightPlayerId, out var samples) && samples.Count > 0;
            if (ScorerPov) {
                var rig = FindPlayer(m_HighlightPlayerId);
                if (rig != null)
                    foreach (var r in rig.GetComponentsInChildren<Renderer>(true)) {
                        // Each renderer's original flag is saved before it is hidden; a renderer
                        // already in the map is overwritten only after the restore above has
                        // cleared it.
                        m_PovRenderers[r] = r.forceRenderingOff; r.forceRenderingOff = true;
                    }
            }
            // Clearing the smoothing velocities keeps the chase camera from carrying momentum from
            // before the toggle.
            m_CamVelocity = m_LookVelocity = Vector3.zero;
            // m_LastClipTime can be -0.001 before the first tick, hence the clamp to zero.
            ApplyFrame(Mathf.Max(0f, m_LastClipTime), snapCamera: true);
        }
        /// <summary>
        /// Puts back each renderer's saved forceRenderingOff value, skipping renderers destroyed
        /// since then, and clears the map so the next first-person switch saves fresh values.
        /// </summary>
        void RestorePovRenderers() {
            foreach (var kv in m_PovRenderers) if (kv.Key != null) kv.Key.forceRenderingOff = kv.Value;
            m_PovRenderers.Clear();
        }
        [Header("Scene refs (do not spawn at runtime)")]
        public Camera ReplayCamera;
        /// <summary>
        /// Taken from the replay camera when unassigned; Awake disables it.
        /// </summary>
        public AudioListener ReplayListener;
        /// <summary>
        /// Scene object posed from ball samples during playback; found as a child named ReplayBall
        /// when unassigned.
        /// </summary>
        public GameObject GhostBall;

        /// <summary>
        /// Hides the -0.001 start value set in BeginPlayback and reports the last presented clip
        /// time.
        /// </summary>
        public float CurrentClipTime => Mathf.Max(0f, m_LastClipTime);
        /// <summary>
        /// Example: ClipDuration 3.5, last input time 1.5 and PlaybackSpeed 0.5 give 2 / 0.5 = 4 s.
        /// The 0.1 floor keeps a zero speed from dividing by zero.
        /// </summary>
        public float RemainingPlaybackSeconds => Mathf.Max(0f, ClipDuration - lastPresentationInput) / Mathf.Max(.1f, PlaybackSpeed);
        /// <summary>
        /// Receives a weapon's ShootSfx for each replayed shot, only with cinematic presentation
        /// enabled.
        /// </summary>
        public event Action<AudioClip> ReplayShot;
        /// <summary>
        /// Zero without a clip; otherwise the duration captured or imported with the clip.
        /// </summary>
        public float ClipDuration {
            get {
                if (m_Clip == null)
                    return 0f;
                return m_Clip.Duration;
            }
        }

        /// <summary>
        /// Same requirement as BeginPlayback and ExportClipData: at least two samples, so there is
        /// an interval to interpolate.
        /// </summary>
        public bool HasValidClip => m_Clip != null && m_Clip.Times.Count >= 2;
        /// <summary>True while the goal replay is playing back.</summary>
        public static bool IsReplayPlaying { get; private set; }

        /// <summary>Replay camera while playback is active, otherwise null.</summary>
        public static Camera ActiveCamera { get; private set; }

        /// <summary>
        /// The most recent Awake wins; OnDestroy clears it only if it still refers to this
        /// director.
        /// </summary>
        public static GoalReplayDirector Instance { get; private set; }

        /// <summary>
        /// Resolves missing scene references by child name and puts every replay object into its
        /// idle, disabled state.
        /// </summary>
        void Awake() {
            Instance = this;
            if (ReplayCamera == null) {
                var rigCamera = transform.Find("GoalReplayCamera");
                if (rigCamera != null)
                    ReplayCamera = rigCamera.GetComponent<Camera>();
            }

            if (ReplayListener == null && ReplayCamera != null) {
                ReplayListener = ReplayCamera.GetComponent<AudioListener>();
            }
            if (GhostBall == null) {
                var rigBall = transform.Find("ReplayBall");
                if (rigBall != null)
                    GhostBall = rigBall.gameObject;
            }
            if (ReplayCamera != null) {
                ReplayCamera.enabled = false;
                // Depth 20 makes the replay camera render after cameras with a lower depth while
                // it is enabled.
                ReplayCamera.depth = 20f;
            }
            if (ReplayListener != null)
                ReplayListener.enabled = false;
            if (GhostBall != null)
                GhostBall.SetActive(false);
        }

        /// <summary>
        /// Clears the static singleton and replay flags this director set, so they do not point at
        /// a destroyed object.
        /// </summary>
        void OnDestroy() {
            if (Instance == this)
                Instance = null;
            // Static state outlives this object, so it is cleared here to keep other code from
            // seeing a stale replay camera.
            if (IsReplayPlaying) {
                IsReplayPlaying = false;
                if (ActiveCamera == ReplayCamera)
                    ActiveCamera = null;
            }
        }

        /// <summary>
        /// Shot events are captured only while enabled; OnDisable removes the listener.
        /// </summary>
        void OnEnable() {
            EventManager.AddListener<WeaponShotEvent>(OnWeaponShot);
        }

        void OnDisable() {
            EventManager.RemoveListener<WeaponShotEvent>(OnWeaponShot);
            // Disabling during playback ends it, so static flags, hidden renderers and frozen
            // players are restored.
            if (m_Playing)
                EndPlayback();
        }

        /// <summary>
        /// Schedules live sampling while recording and not playing; playback stops recording so
        /// replayed motion is not captured back into the buffer.
        /// </summary>
        void LateUpdate() {
            if (!m_Recording || m_Playing) {
                return;
            }
            if (Time.unscaledTime < m_NextSample)
                return;
            // Sampling runs on unscaled time with at least 8 Hz, so pausing or slowing game time
            // does not stop recording.
            m_NextSample = Time.unscaledTime + 1f / Mathf.Max(8f, SampleHz);
            SampleLive();
        }

        /// <summary>
        /// The id is compared against sample keys and live rigs; -1, the initial value, means no
        /// highlighted player.
        /// </summary>
        public void SetHighlightPlayer(int networkObjectId) { m_HighlightPlayerId = networkObjectId; }

        /// <summary>
        /// Stores the goal position and the inward direction used by the chase camera's goal zoom,
        /// focus blend and fallback shot direction.
        /// </summary>
        public void SetGoalContext(Vector3 goalWorldPos, Vector3 goalInwardForward) {
            m_GoalPos = goalWorldPos;
            // Flattened onto the ground plane; a vertical or zero direction falls back to world
            // forward.
            m_GoalForward = goalInwardForward.sqrMagnitude > 0.01f
                ? Vector3.ProjectOnPlane(goalInwardForward, Vector3.up).normalized
                : Vector3.forward;
            if (m_GoalForward.sqrMagnitude < 0.01f)
                m_GoalForward = Vector3.forward;
            // Stays set until EndPlayback; BeginPlayback keeps it across its own internal
            // EndPlayback call.
            m_HasGoalContext = true;
        }
        
        /// <summary>
        /// Stops any playback, then clears all live buffers, the clip and moment state. The
        /// highlight player and the sampling schedule are left as they are.
        /// </summary>
        public void ResetForNewMatch() {
            EndPlayback();
            m_Times.Clear();
            m_Ball.Clear();
            m_Players.Clear();
            m_Shots.Clear();
            m_Clip = null;
            recordedMoments.Clear(); recordedStats.Clear();
            // previousBallTime 0 makes the next SampleMoments skip velocity estimation, so the
            // first sample of a match cannot register a false impact.
            previousBallTime = 0f; previousBallVelocity = Vector3.zero; lastImpact = -10f;
        }
        
        /// <summary>
        /// False stops both periodic sampling and shot recording; buffered data is kept.
        /// </summary>
        public void SetRecording(bool enabled) { m_Recording = enabled; }

        /// <summary>Clip-local seconds matching CurrentClipTime / timeline scrub.</summary>
        public float ClipTimeAt(float recordedTime) {
            if (m_Clip == null || m_Clip.Times.Count <= 0)
                return 0f;
            return Mathf.Clamp(recordedTime - m_Clip.Times[0], 0f, m_Clip.Duration);
        }

        /// <summary>
        /// Freezes the live buffers into a new Clip. The lists are copied, so later recording does
        /// not change the clip. Shots are rebased to clip time and presentation data is added last.
        /// </summary>
        public void CaptureClip() {
            // Trimming first measures the window against the current time, so the clip holds at
            // most RecordSeconds of data.
            TrimWindow();
            var clip = new Clip();
            clip.Times.AddRange(m_Times);
            clip.Ball.AddRange(m_Ball);
            foreach (var kv in m_Players)
                clip.Players[kv.Key] = new List<PlayerSample>(kv.Value);
            if (clip.Times.Count >= 2)
                clip.Duration = clip.Times[clip.Times.Count - 1] - clip.Times[0];
            else
                clip.Duration = 0f;
            // Shot times use the same Time.time clock as m_Times; without samples the current time
            // is the base.
            float t0 = clip.Times.Count > 0 ? clip.Times[0] : Time.time;
            float t1 = t0 + clip.Duration;
            for (int i = 0; i < m_Shots.Count; i++) {
                var shot = m_Shots[i];
                // Shots within 0.05 s after the last sample are kept so a shot fired between the
                // final samples is not lost.
                if (shot.Time < t0 || shot.Time > t1 + 0.05f)
                    continue;
                // Example: with t0 100.0, a shot at 103.53 is kept and becomes 3.53, just past the
                // 3.5 duration.
                shot.Time -= t0;
                clip.Shots.Add(shot);
            }
            // The clip is assigned before CapturePresentationData runs, because that method reads
            // m_Clip.
            m_Clip = clip;
            CapturePresentationData();
        }

        /// <summary>
        /// Starts playback of the current clip. It enables the replay camera and ghost ball,
        /// freezes players and draws the first frame at time 0. It returns after cleanup when the
        /// clip has fewer than two samples.
        /// </summary>
        public void BeginPlayback() {
            // EndPlayback clears the goal context, so it is saved and restored to survive the
            // reset at the start of playback.
            bool keepGoalContext = m_HasGoalContext;
            EndPlayback();
            m_HasGoalContext = keepGoalContext;
            if (m_Clip == null || m_Clip.Times.Count < 2)
                return;

            CombatFxPool.RecycleAllActive();
            // m_Playing stops LateUpdate sampling and OnWeaponShot recording for the whole
            // playback.
            m_Playing = true;
            // m_LastClipTime starts just below zero so the first presentation rate update and shot
            // firing treat time 0 as new.
            IsReplayPlaying = true; WeaponController.SuppressReplayShotAudio = true; m_LastClipTime = -0.001f;
            // Shot cursor; FireShotsUpTo advances it and it never moves backwards within a
            // playback.
            m_NextShot = 0;
            m_CamVelocity = Vector3.zero;
            m_LookVelocity = Vector3.zero;

            EnsureReplayCamera();
            SetReplayCameraActive(true);
            if (ReplayCamera != null) {
                if (!m_HasDefaultFov) {
                    m_DefaultFov = ReplayCamera.fieldOfView;
                    m_HasDefaultFov = true;
                }
                // Example: default FOV 60 becomes 68, and default 75 becomes 80 because of the
                // clamp.
                ReplayCamera.fieldOfView = Mathf.Clamp(m_DefaultFov + 8f, 55f, 80f);
            }

            // The ghost ball starts at the live ball's pose and scale; players are switched into
            // replay presentation so the clip can pose them.
            ShowGhostBall();
            FreezePlayersForReplay(true);
            // Cinematic setup must run before the first frame, since ApplyFrame reads the warp
            // table, finalShot and camera director state.
            BeginCinematic();
            // Snapping places the camera directly at its target on the first frame.
            ApplyFrame(0f, snapCamera: true);
            // Fires every shot stamped at time 0, within the 0.001 tolerance, up to the per-frame
            // limit.
            FireShotsUpTo(0f);
        }

        /// <summary>
        /// Advances playback to the caller's input clip time. The order matters: the rate
        /// calculation reads m_LastClipTime before it is overwritten at the end, and shots and
        /// events fire up to the presented, possibly slowed, time.
        /// </summary>
        public void TickPlayback(float clipTime) {
            if (!m_Playing || m_Clip == null)
                return;
            float presentationTime = PresentationTime(clipTime);
            UpdatePresentationRate(clipTime, presentationTime);
            ApplyFrame(presentationTime);
            FireShotsUpTo(presentationTime);
            PlayCinematicEvents(presentationTime);
            m_LastClipTime = presentationTime;
        }

        /// <summary>
        /// Returns the director to its idle state. It also runs at the start of every BeginPlayback
        /// and in ResetForNewMatch, not only when a replay finishes.
        /// </summary>
        public void EndPlayback() {
            // Cinematic state is cleared first; first-person renderers are then restored and
            // ScorerPov reset for both cinematic and manual views.
            EndCinematic();
            RestorePovRenderers();
            ScorerPov = false;
            m_Playing = false;
            // Both shot flags are cleared here as well, in case a replay shot left
            // SuppressShotRecord set.
            IsReplayPlaying = false; WeaponController.SuppressReplayShotAudio = false; WeaponController.SuppressShotRecord = false;
            HideGhostBall();
            SetReplayCameraActive(false);
            if (ReplayCamera != null && m_HasDefaultFov)
                ReplayCamera.fieldOfView = m_DefaultFov;
            if (ActiveCamera == ReplayCamera)
                ActiveCamera = null;
            // The goal context has to be supplied again before the next playback.
            m_HasGoalContext = false;
            FreezePlayersForReplay(false);
        }

        /// <summary>
        /// Records a live shot with its absolute Time.time and muzzle pose. Shots from unspawned or
        /// unnetworked owners are ignored, as are all shots during playback.
        /// </summary>
        void OnWeaponShot(WeaponShotEvent evt) {
            if (!m_Recording || m_Playing || evt == null || evt.Owner == null)
                return;
            var rig = evt.Owner.GetComponent<NetworkPlayer>();
            if (rig == null || !rig.IsSpawned || rig.NetworkObject == null)
                return;

            var weapons = evt.Owner.GetComponent<PlayerWeaponsManager>();
            m_Shots.Add(new ShotSample {
                Time = Time.time,
                PlayerId = rig.ObjectId,
                WeaponIndex = weapons != null ? weapons.ActiveWeaponIndex : rig.WeaponIndex,
                MuzzlePos = evt.MuzzlePosition,
                MuzzleRot = evt.MuzzleRotation
            });
            // Caps the live shot buffer at 256 entries, dropping the oldest, on top of the time
            // trimming in TrimWindow.
            if (m_Shots.Count > 256)
                m_Shots.RemoveRange(0, m_Shots.Count - 256);
        }

        /// <summary>
        /// Appends one time entry plus one ball and one player entry per tracked player. All lists
        /// stay index-aligned with m_Times, which lets GetKeys indices address every list.
        /// </summary>
        void SampleLive() {
            var ball = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : null;
            float t = Time.time;
            m_Times.Add(t);
            if (ball != null) {
                m_Ball.Add(new BallSample { Position = ball.transform.position, Rotation = ball.transform.rotation });
            } else if (m_Ball.Count > 0) {
                // A missing ball repeats its last sample so ball data stays index-aligned with
                // m_Times.
                m_Ball.Add(m_Ball[m_Ball.Count - 1]);
            } else {
                // Before the ball has ever been seen, a default sample is stored so the index
                // alignment still holds.
                m_Ball.Add(default);
            }

            var replayPlayers = NetworkPlayer.ActivePlayers;
            // Records which tracked players got a real sample this frame; the rest are padded
            // below.
            var seenThisFrame = new HashSet<int>();
            for (int i = 0; i < replayPlayers.Count; i++) {
                var rig = replayPlayers[i];
                if (rig == null || !rig.IsSpawned || rig.NetworkObject == null)
                    continue;
                var id = rig.ObjectId;
                seenThisFrame.Add(id);
                if (!m_Players.TryGetValue(id, out var list)) {
                    list = new List<PlayerSample>(m_Times.Count);
                    m_Players[id] = list;
                    // A late-joining player is back-filled with its current pose so its list index
                    // matches m_Times.
                    PadPlayerList(list, m_Times.Count - 1, rig);
                }
                list.Add(SamplePlayer(rig));
            }

            foreach (var kv in m_Players) {
                if (seenThisFrame.Contains(kv.Key))
                    continue;
                var list = kv.Value;
                if (list.Count < m_Times.Count)
                    list.Add(list.Count > 0 ? list[list.Count - 1] : default);
            }

            // Trimming after appending measures the window against the newest sample's time.
            TrimWindow();
            // Uses the same timestamp as the sample, so moment times line up with sample times.
            SampleMoments(ball, t);
        }

        /// <summary>
        /// Fills a new track up to count entries with one copy of the player's current pose.
        /// </summary>
        static void PadPlayerList(List<PlayerSample> list, int count, NetworkPlayer player) {
            var sample = SamplePlayer(player);
            while (list.Count < count)
                list.Add(sample);
        }

        /// <summary>
        /// Builds one pose sample for a rig. The eye comes from the local camera when the rig is
        /// simulated locally, otherwise from the rig's replay eye values.
        /// </summary>
        static PlayerSample SamplePlayer(NetworkPlayer player) {
            var cc = player.GetComponent<PlayerCharacterController>();
            // The owner reads pitch from its local controller; remote rigs use their networked
            // look pitch.
            var pitch = player.IsOwner && cc != null
                ? cc.CameraVerticalAngle
                : player.LookPitch;
            var weapons = player.GetComponent<PlayerWeaponsManager>();
            var eye = cc != null ? cc.PlayerCamera : null;
            return new PlayerSample {
                Position = player.transform.position,
                Rotation = player.transform.rotation,
                Pitch = pitch,
                EyePosition = player.IsLocallySimulated && eye != null ? eye.transform.position : player.ReplayEyePosition,
                EyeRotation = player.transform.rotation * Quaternion.Euler(pitch, 0f, 0f),
                EyeFov = player.IsLocallySimulated && eye != null ? eye.fieldOfView : player.ReplayEyeFov,
                Speed = player.AnimSpeed,
                Grounded = player.AnimGrounded,
                WeaponIndex = weapons != null && weapons.ActiveWeaponIndex >= 0
                    ? weapons.ActiveWeaponIndex
                    : player.WeaponIndex
            };
        }

        /// <summary>
        /// Drops samples and shots older than RecordSeconds and removes tracks of players no longer
        /// active. Called from SampleLive and CaptureClip.
        /// </summary>
        void TrimWindow() {
            // Example: Time.time 50 and RecordSeconds 3.5 put the cutoff at 46.5; earlier samples
            // and shots are removed.
            float cutoff = Time.time - RecordSeconds;
            int drop = 0;
            // Times are appended in increasing order, so counting from the front finds every
            // expired sample.
            while (drop < m_Times.Count && m_Times[drop] < cutoff)
                drop++;
            if (drop > 0) {
                m_Times.RemoveRange(0, drop);
                // Lists are trimmed only when long enough, so a shorter list keeps its head rather
                // than throwing.
                if (m_Ball.Count >= drop)
                    m_Ball.RemoveRange(0, drop);
                foreach (var list in m_Players.Values) {
                    if (list.Count >= drop)
                        list.RemoveRange(0, drop);
                }
            }

            int shotDrop = 0;
            // Shots are appended in time order too, so a front count is enough here as well.
            while (shotDrop < m_Shots.Count && m_Shots[shotDrop].Time < cutoff)
                shotDrop++;
            if (shotDrop > 0)
                m_Shots.RemoveRange(0, shotDrop);

            // Created lazily so a frame with no active players allocates no set.
            HashSet<int> activeIds = null;
            var trimPlayers = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < trimPlayers.Count; i++) {
                var rig = trimPlayers[i];
                if (rig == null || !rig.IsSpawned || rig.NetworkObject == null)
                    continue;
                if (activeIds == null)
                    activeIds = new HashSet<int>();
                activeIds.Add(rig.ObjectId);
            }

            // With no active players all player tracks are dropped.
            if (activeIds == null) {
                m_Players.Clear();
                return;
            }

            // Stale ids are collected first because removing entries while enumerating the
            // dictionary would throw.
            List<int> stale = null;
            foreach (var kv in m_Players) {
                if (activeIds.Contains(kv.Key))
                    continue;
                if (stale == null)
                    stale = new List<int>();
                stale.Add(kv.Key);
            }

            if (stale == null)
                return;
            for (int i = 0; i < stale.Count; i++)
                m_Players.Remove(stale[i]);
        }

        /// <summary>
        /// Poses the scene for one clip time. It interpolates the ball, chooses and places the
        /// camera, poses every rig that has samples, and updates the scorer presentation.
        /// </summary>
        void ApplyFrame(float clipTime, bool snapCamera = false) {
            if (m_Clip == null || m_Clip.Times.Count == 0 || m_Clip.Ball.Count == 0)
                return;

            // One lookup serves the ball and every player track, because all of them are
            // index-aligned with Times.
            GetKeys(clipTime, out int a, out int b, out float t);
            // Indices are clamped to the last ball sample in case an imported clip has fewer ball
            // samples than times.
            var ballA = m_Clip.Ball[Mathf.Min(a, m_Clip.Ball.Count - 1)];
            var ballB = m_Clip.Ball[Mathf.Min(b, m_Clip.Ball.Count - 1)];
            var ballPos = Vector3.Lerp(ballA.Position, ballB.Position, t);
            var ballRot = Quaternion.Slerp(ballA.Rotation, ballB.Rotation, t);

            // A point 0.35 s ahead gives the camera the ball's direction of travel.
            float preview = Mathf.Min(m_Clip.Duration, clipTime + 0.35f);
            GetKeys(preview, out int pa, out int pb, out float pt);
            var futurePos = Vector3.Lerp(
                m_Clip.Ball[Mathf.Min(pa, m_Clip.Ball.Count - 1)].Position,
                m_Clip.Ball[Mathf.Min(pb, m_Clip.Ball.Count - 1)].Position,
                pt);

            if (GhostBall != null) {
                GhostBall.transform.SetPositionAndRotation(ballPos, ballRot);
                // The ghost ball is hidden from BallHideTime onward and reappears if playback
                // moves back before it.
                GhostBall.SetActive(clipTime < BallHideTime);
            }

            Vector3 scorerPos;
            // scorerPos stays at its default value when the highlighted player has no samples.
            TrySampleHighlightPlayer(clipTime, out scorerPos);
            // A default position means no sample, so the live rig position is used instead.
            if (scorerPos == default && m_HighlightPlayerId >= 0) {
                var p = FindPlayer(m_HighlightPlayerId);
                if (p != null)
                    scorerPos = p.transform.position;
            }
            // The angle is chosen before camera placement so ScorerPov reflects this frame's view.
            ChooseCinematicAngle(clipTime);
            if (ScorerPov && ReplayCamera != null && m_Clip.Players.TryGetValue(m_HighlightPlayerId, out var eyeSamples) && eyeSamples.Count > 0) {
                var eyeA = eyeSamples[Mathf.Min(a, eyeSamples.Count - 1)];
                var eyeB = eyeSamples[Mathf.Min(b, eyeSamples.Count - 1)];
                // Eye position and rotation are interpolated with the same key pair and blend
                // factor as the ball.
                ReplayCamera.transform.SetPositionAndRotation(Vector3.Lerp(eyeA.EyePosition, eyeB.EyePosition, t), Quaternion.Slerp(eyeA.EyeRotation, eyeB.EyeRotation, t));
                ReplayCamera.fieldOfView = Mathf.Lerp(eyeA.EyeFov, eyeB.EyeFov, t);
            } else {
                // Leaving first person resets the FOV to the same widened value set in
                // BeginPlayback.
                if (ReplayCamera != null) ReplayCamera.fieldOfView = Mathf.Clamp(m_DefaultFov + 8f, 55f, 80f);
                // The chase camera is always computed; with the cinematic director active, its
                // placement is then replaced by the director's chosen angle.
                UpdateReplayCamera(ballPos, futurePos, scorerPos, clipTime, snapCamera);
                if (CinematicEnabled && CameraDirector != null)
                    CameraDirector.Apply(ReplayCamera, CameraDirector.CurrentAngle, ballPos, scorerPos, futurePos - ballPos, m_GoalPos, m_GoalForward, snapCamera);
            }

            // Every live rig with samples in the clip is posed; rigs without samples keep their
            // frozen pose.
            var replayPlayers = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < replayPlayers.Count; i++) {
                var rig = replayPlayers[i];
                if (rig == null || rig.NetworkObject == null)
                    continue;
                if (!m_Clip.Players.TryGetValue(rig.ObjectId, out var samples) || samples.Count == 0)
                    continue;
                var sa = samples[Mathf.Min(a, samples.Count - 1)];
                var sb = samples[Mathf.Min(b, samples.Count - 1)];
                var pos = Vector3.Lerp(sa.Position, sb.Position, t);
                var rot = Quaternion.Slerp(sa.Rotation, sb.Rotation, t);
                var pitch = Mathf.Lerp(sa.Pitch, sb.Pitch, t);
                var speed = Mathf.Lerp(sa.Speed, sb.Speed, t);
                // Discrete fields switch at the midpoint instead of blending.
                bool grounded = t < 0.5f ? sa.Grounded : sb.Grounded;
                int weapon = t < 0.5f ? sa.WeaponIndex : sb.WeaponIndex;
                rig.ApplyReplayPose(pos, rot, pitch, speed, grounded, weapon);
            }
            // Kept for the next frame's fallback shot direction in UpdateReplayCamera and reseeded
            // by ShowGhostBall.
            m_LastBallPos = ballPos;
            // Runs last, after the rigs are posed, with the same key indices and blend factor.
            PresentScorer(clipTime, a, b, t);
        }

        /// <summary>
        /// Interpolates the highlighted player's recorded position at a clip time; returns false
        /// and a default position when there is no such track.
        /// </summary>
        bool TrySampleHighlightPlayer(float clipTime, out Vector3 position) {
            position = default;
            if (m_HighlightPlayerId < 0 || m_Clip == null ||
                !m_Clip.Players.TryGetValue(m_HighlightPlayerId, out var samples) || samples.Count == 0)
                return false;
            GetKeys(clipTime, out int a, out int b, out float t);
            var sa = samples[Mathf.Min(a, samples.Count - 1)];
            var sb = samples[Mathf.Min(b, samples.Count - 1)];
            position = Vector3.Lerp(sa.Position, sb.Position, t);
            return true;
        }

        /// <summary>
        /// Fires replay shots in order up to the given clip time through each shooter's live rig,
        /// at most MaxReplayShotsPerFrame per call.
        /// </summary>
        void FireShotsUpTo(float clipTime) {
            if (m_Clip == null)
                return;
            // Shots replayed here must not be recorded back into the live buffer.
            WeaponController.SuppressShotRecord = true;
            int firedThisFrame = 0;
            // At most two shots fire per frame; the rest wait for later frames so a burst cannot
            // flood effects in one update.
            while (m_NextShot < m_Clip.Shots.Count && firedThisFrame < MaxReplayShotsPerFrame) {
                var shot = m_Clip.Shots[m_NextShot];
                // The 0.001 tolerance lets a shot stamped exactly at the frame time fire despite
                // float rounding.
                if (shot.Time > clipTime + 0.001f)
                    break;
                var rig = FindPlayer(shot.PlayerId);
                // Shots from players who have left still advance the cursor, so they are skipped
                // instead of blocking later shots.
                if (rig != null) {
                    rig.PlayReplayShot(shot.WeaponIndex, shot.MuzzlePos, shot.MuzzleRot);
                    var weapons = rig.GetComponent<PlayerWeaponsManager>();
                    if (CinematicEnabled && weapons != null && shot.WeaponIndex >= 0 && shot.WeaponIndex < weapons.StartingWeapons.Count)
                        ReplayShot?.Invoke(weapons.StartingWeapons[shot.WeaponIndex].ShootSfx);
                }
                // The first-person weapon view fires only for the scorer's own shots and only
                // while in first person.
                if (ScorerPov && shot.PlayerId == m_HighlightPlayerId)
                    ScorerPresentation?.Fire(shot.WeaponIndex);
                m_NextShot++;
                firedThisFrame++;
            }
            // Cleared right after the batch, so live shots outside replay firing are recorded
            // again.
            WeaponController.SuppressShotRecord = false;
        }

        /// <summary>
        /// Linear search of the active players by object id; returns null for -1 or any id not
        /// currently present.
        /// </summary>
        static NetworkPlayer FindPlayer(int objectId) {
            var players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++) {
                if (players[i] != null && players[i].NetworkObject != null && players[i].ObjectId == objectId)
                    return players[i];
            }
            return null;
        }

        /// <summary>
        /// Linear scan picks the last sample at or before the time; times past the end give a == b
        /// and t = 0, holding the final frame.
        /// </summary>
        void GetKeys(float clipTime, out int a, out int b, out float t) {
            // Converts clip-local time back to the absolute clock that the sample times use.
            float absolute = m_Clip.Times[0] + clipTime;
            a = 0;
            b = 0;
            t = 0f;
            // Keeps the last index at or before the target; times before the first sample leave a
            // at 0.
            for (int i = 0; i < m_Clip.Times.Count; i++) {
                if (m_Clip.Times[i] <= absolute)
                    a = i;
            }

            b = Mathf.Min(a + 1, m_Clip.Times.Count - 1);
            if (b == a) {
                t = 0f;
                return;
            }
            // Example: times 10.00, 10.04 and 10.08 with clipTime 0.06 give absolute 10.06, a = 1,
            // b = 2 and t = 0.5. Before the first sample, InverseLerp clamps t to 0.
            t = Mathf.InverseLerp(m_Clip.Times[a], m_Clip.Times[b], absolute);
        }

        /// <summary>
        /// Switches every non-null active player into or out of replay presentation, spawned or
        /// not.
        /// </summary>
        void FreezePlayersForReplay(bool freeze) {
            var replayPlayers = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < replayPlayers.Count; i++) {
                if (replayPlayers[i] == null)
                    continue;
                replayPlayers[i].SetReplayPresentation(freeze);
            }
        }

        /// <summary>
        /// Only reports a missing camera; playback continues and the camera steps skip themselves.
        /// </summary>
        void EnsureReplayCamera() {
            if (ReplayCamera == null) {
                Debug.LogError(
                    "GoalReplayDirector: assign GoalReplayCamera in the scene hierarchy.",
                    this);
            }
        }

        void SetReplayCameraActive(bool active) {
            if (ReplayCamera != null)
                ReplayCamera.enabled = active;
            // ActiveCamera follows the request even when the camera is null, so it reads null in
            // that case.
            ActiveCamera = active ? ReplayCamera : null;
            // Runs after the camera switch so the listener check sees the new enabled state.
            ArenaCameraUtil.EnforceSingleListener();
        }

        /// <summary>
        /// Places the chase camera behind the ball along its travel direction, offset to one side
        /// and raised, and zooms in as the clip ends or the ball nears the goal. Movement is
        /// smoothed unless snapped.
        /// </summary>
        void UpdateReplayCamera(Vector3 ballPos, Vector3 futureBallPos, Vector3 scorerPos, float clipTime, bool snap) {
            if (ReplayCamera == null) return;
            // The direction falls back in turn to the previous frame's motion, the goal's inward
            // direction and world forward whenever the candidate is shorter than 0.1.
            Vector3 shotDir = Vector3.ProjectOnPlane(futureBallPos - ballPos, Vector3.up);
            if (shotDir.sqrMagnitude < 0.01f)
                shotDir = Vector3.ProjectOnPlane(ballPos - m_LastBallPos, Vector3.up);
            if (shotDir.sqrMagnitude < 0.01f && m_HasGoalContext)
                shotDir = m_GoalForward;
            if (shotDir.sqrMagnitude < 0.01f)
                shotDir = Vector3.forward;
            shotDir.Normalize();

            // The finish zoom starts at 45% of the clip and reaches full at the end, eased with
            // SmoothStep.
            float clipFinish = m_Clip != null && m_Clip.Duration > 0.01f
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(m_Clip.Duration * 0.45f, m_Clip.Duration, clipTime))
                : 0f;
            float goalZoom = 0f;
            if (m_HasGoalContext) {
                float distToGoal = Vector3.Distance(ballPos, m_GoalPos);
                // Zoom rises as the ball moves from 22 units to 4 units from the goal.
                goalZoom = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(4f, 22f, distToGoal));
            }
            // The stronger of the time-based and distance-based zoom wins.
            float finishZoom = Mathf.Max(clipFinish, goalZoom);

            // A horizontal perpendicular to the travel direction; the camera is offset along it.
            Vector3 side = Vector3.Cross(shotDir, Vector3.up);
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.right;
            side.Normalize();
            if (scorerPos != default) {
                Vector3 scorerOffset = Vector3.ProjectOnPlane(scorerPos - ballPos, Vector3.up);
                // The side offset flips toward the scorer so both ball and scorer stay in frame.
                if (Vector3.Dot(side, scorerOffset) < 0f)
                    side = -side;
            }

            float distance = Mathf.Lerp(CameraDistance, CameraDistance * 0.72f, finishZoom);
            float height = Mathf.Lerp(CameraHeight, CameraHeight * 0.85f, finishZoom);
            // Example with defaults: at zoom 0 distance is 11, height 3.8 and lateral 2.31; at
            // full zoom they become 7.92, 3.23 and 5.67.
            float lateral = Mathf.Lerp(CameraSideBias * 0.55f, CameraSideBias * 1.35f, finishZoom);

            // Behind the ball against its travel, out to the side and up.
            Vector3 camTarget = ballPos - shotDir * distance + side * lateral + Vector3.up * height;
            // Looks ahead of the ball along its travel, slightly above its centre.
            Vector3 focus = ballPos + shotDir * LookAhead + Vector3.up * 0.45f;
            if (m_HasGoalContext)
                focus = Vector3.Lerp(focus, m_GoalPos + Vector3.up * 1.1f, finishZoom * 0.55f);
            if (scorerPos != default) {
                float ballToScorer = Vector3.Distance(ballPos, scorerPos);
                // Focus is pulled toward the ball and scorer midpoint by up to 0.14 when they are
                // within 4 units, fading to zero at 18.
                float pullScorer = Mathf.SmoothStep(0.35f, 0f, Mathf.InverseLerp(4f, 18f, ballToScorer));
                focus = Vector3.Lerp(focus, (ballPos + scorerPos) * 0.5f + Vector3.up * 0.8f, pullScorer * 0.4f);
            }

            // Snapping also applies while the camera is disabled, so the first enabled frame does
            // not sweep in from an old position.
            if (snap || !ReplayCamera.enabled) {
                ReplayCamera.transform.position = camTarget;
                m_SmoothedLook = focus;
                m_CamVelocity = Vector3.zero;
                m_LookVelocity = Vector3.zero;
            } else {
                // Smoothing uses unscaled delta so the chase camera keeps moving at the same pace
                // regardless of game time scale.
                ReplayCamera.transform.position = Vector3.SmoothDamp(ReplayCamera.transform.position, camTarget, ref m_CamVelocity, CameraSmoothTime, Mathf.Infinity, Time.unscaledDeltaTime);
                m_SmoothedLook = Vector3.SmoothDamp(m_SmoothedLook, focus, ref m_LookVelocity, CameraSmoothTime * 0.85f, Mathf.Infinity, Time.unscaledDeltaTime);
            }

            // The rotation is only set when the aim vector is long enough to normalise.
            Vector3 aim = m_SmoothedLook - ReplayCamera.transform.position;
            if (aim.sqrMagnitude > 0.001f)
                ReplayCamera.transform.rotation = Quaternion.LookRotation(aim.normalized, Vector3.up);
        }

        /// <summary>
        /// Shows the ghost ball at the live ball's pose, taking its world scale so the replay ball
        /// matches its size.
        /// </summary>
        void ShowGhostBall() {
            if (GhostBall == null) {
                Debug.LogError("GoalReplayDirector: assign ReplayBall in the scene hierarchy.", this);
                return;
            }

            var live = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : null;
            if (live != null) {
                GhostBall.transform.localScale = live.transform.lossyScale;
                // Seeds the previous ball position so the first frame's fallback direction is not
                // measured from an old value.
                m_LastBallPos = live.transform.position;
                GhostBall.transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            }
            GhostBall.SetActive(true);
        }

        void HideGhostBall() {
            if (GhostBall != null)
                GhostBall.SetActive(false);
        }

        /// <summary>
        /// Flattens the clip into parallel arrays. Player samples are concatenated in dictionary
        /// order, and PlayerSampleCounts marks where each player's run ends. Example: two players
        /// with 80 and 84 samples give 164 positions and counts 80 and 84.
        /// </summary>
        public GoalReplayClipData ExportClipData() {
            if (m_Clip == null || m_Clip.Times.Count < 2)
                return default;

            var data = new GoalReplayClipData {
                Duration = m_Clip.Duration,
                Times = m_Clip.Times.ToArray(),
                BallPositions = new Vector3[m_Clip.Ball.Count],
                BallRotations = new Quaternion[m_Clip.Ball.Count]
            };
            for (int i = 0; i < m_Clip.Ball.Count; i++) {
                data.BallPositions[i] = m_Clip.Ball[i].Position;
                data.BallRotations[i] = m_Clip.Ball[i].Rotation;
            }

            int playerCount = m_Clip.Players.Count;
            data.PlayerIds = new int[playerCount];
            data.PlayerSampleCounts = new int[playerCount];
            // The capacity is only a starting size; the lists grow as needed.
            var positions = new List<Vector3>(playerCount * 128);
            var rotations = new List<Quaternion>(playerCount * 128);
            var pitches = new List<float>();
            var speeds = new List<float>();
            var grounded = new List<bool>();
            var weaponIdx = new List<int>();
            var eyes = new List<Vector3>();
            var eyeRotations = new List<Quaternion>();
            var fovs = new List<float>();
            int pi = 0;
            foreach (var kv in m_Clip.Players) {
                data.PlayerIds[pi] = kv.Key;
                data.PlayerSampleCounts[pi] = kv.Value.Count;
                for (int i = 0; i < kv.Value.Count; i++) {
                    var s = kv.Value[i];
                    positions.Add(s.Position);
                    rotations.Add(s.Rotation);
                    pitches.Add(s.Pitch);
                    speeds.Add(s.Speed);
                    grounded.Add(s.Grounded);
                    weaponIdx.Add(s.WeaponIndex);
                    eyes.Add(s.EyePosition);
                    eyeRotations.Add(s.EyeRotation);
                    fovs.Add(s.EyeFov);
                }
                pi++;
            }

            data.PlayerPositions = positions.ToArray();
            data.PlayerRotations = rotations.ToArray();
            data.PlayerPitches = pitches.ToArray();
            data.PlayerSpeeds = speeds.ToArray();
            data.PlayerGrounded = grounded.ToArray();
            data.PlayerWeaponIndices = weaponIdx.ToArray();
            // Eye data, appearances and events go into the extension block, in the same order as
            // the player arrays.
            data.Extension = new ReplayClipExtension { EyePositions = eyes.ToArray(), EyeRotations = eyeRotations.ToArray(), EyeFovs = fovs.ToArray(), Appearances = m_Clip.Appearances, Events = m_Clip.Events };

            // Shot arrays are parallel, with one index per shot, and times stay clip-local.
            int shotCount = m_Clip.Shots.Count;
            data.ShotTimes = new float[shotCount];
            data.ShotPlayerIds = new int[shotCount];
            data.ShotWeaponIndices = new int[shotCount];
            data.ShotMuzzlePos = new Vector3[shotCount];
            data.ShotMuzzleRot = new Quaternion[shotCount];
            for (int i = 0; i < shotCount; i++) {
                var s = m_Clip.Shots[i];
                data.ShotTimes[i] = s.Time;
                data.ShotPlayerIds[i] = s.PlayerId;
                data.ShotWeaponIndices[i] = s.WeaponIndex;
                data.ShotMuzzlePos[i] = s.MuzzlePos;
                data.ShotMuzzleRot[i] = s.MuzzleRot;
            }
            return data;
        }

        /// <summary>
        /// Rebuilds a Clip from flat arrays, substituting defaults wherever an array is missing or
        /// shorter than needed. Data with fewer than two times clears the clip instead.
        /// </summary>
        public void ImportClipData(GoalReplayClipData data) {
            if (data.Times == null || data.Times.Length < 2) {
                m_Clip = null;
                return;
            }

            // Duration is taken as given and not recomputed from the times.
            var clip = new Clip { Duration = data.Duration };
            clip.Times.AddRange(data.Times);
            clip.Appearances = data.Extension?.Appearances; clip.Events = data.Extension?.Events;

            // Ball samples follow the positions array; a missing rotation becomes identity.
            int count = data.BallPositions != null ? data.BallPositions.Length : 0;
            for (int i = 0; i < count; i++) {
                var rot = data.BallRotations != null && i < data.BallRotations.Length
                    ? data.BallRotations[i]
                    : Quaternion.identity;
                clip.Ball.Add(new BallSample { Position = data.BallPositions[i], Rotation = rot });
            }
            // Ball samples are padded to the time count so frame indices always resolve.
            while (clip.Ball.Count < clip.Times.Count)
                clip.Ball.Add(clip.Ball.Count > 0 ? clip.Ball[clip.Ball.Count - 1] : default);

            if (data.PlayerIds != null && data.PlayerSampleCounts != null) {
                int pos = 0;
                // Walks the shorter of the id and count arrays; pos is the running offset into the
                // flat player arrays.
                for (int pi = 0; pi < data.PlayerIds.Length && pi < data.PlayerSampleCounts.Length; pi++) {
                    // Player sample counts are clamped to the positions actually present, so a
                    // wrong count cannot read past the shared arrays.
                    int available = data.PlayerPositions != null ? data.PlayerPositions.Length - pos : 0;
                    // Example: counts 80 and 84 with only 100 positions give the first player 80
                    // samples and the second 20.
                    int n = Mathf.Clamp(data.PlayerSampleCounts[pi], 0, Mathf.Max(0, available));
                    var samples = new List<PlayerSample>(n);
                    for (int i = 0; i < n; i++) {
                        int idx = pos + i;
                        samples.Add(new PlayerSample {
                            Position = data.PlayerPositions != null && idx < data.PlayerPositions.Length
                                ? data.PlayerPositions[idx]
                                : default,
                            Rotation = data.PlayerRotations != null && idx < data.PlayerRotations.Length
                                ? data.PlayerRotations[idx]
                                : Quaternion.identity,
                            Pitch = data.PlayerPitches != null && idx < data.PlayerPitches.Length
                                ? data.PlayerPitches[idx]
                                : 0f,
                            Speed = data.PlayerSpeeds != null && idx < data.PlayerSpeeds.Length
                                ? data.PlayerSpeeds[idx]
                                : 0f,
                            Grounded = data.PlayerGrounded != null && idx < data.PlayerGrounded.Length && data.PlayerGrounded[idx],
                            WeaponIndex = data.PlayerWeaponIndices != null && idx < data.PlayerWeaponIndices.Length
                                ? data.PlayerWeaponIndices[idx]
                                : 0
                        });
                    }
                    // A repeated id replaces the earlier track, while pos still advances past both
                    // runs.
                    clip.Players[data.PlayerIds[pi]] = samples;
                    pos += n;
                }
            }

            // Eye data is flat across players in PlayerIds order, matching how ExportClipData
            // appended it.
            int sampleIndex = 0;
            if (data.PlayerIds != null) foreach (var id in data.PlayerIds) {
                if (!clip.Players.TryGetValue(id, out var samples)) continue;
                // sampleIndex advances in step with every sample walked, so it indexes the flat
                // eye arrays in the same order as pos did.
                for (int i = 0; i < samples.Count; ++i, ++sampleIndex) {
                    var sample = samples[i];
                    var extension = data.Extension;
                    // Without eye data the eye is placed 1.6 units above the rig with rig rotation
                    // plus pitch, and FOV defaults to 75 within 30..110.
                    sample.EyePosition = extension?.EyePositions != null && sampleIndex < extension.EyePositions.Length ? extension.EyePositions[sampleIndex] : sample.Position + Vector3.up * 1.6f;
                    sample.EyeRotation = extension?.EyeRotations != null && sampleIndex < extension.EyeRotations.Length ? extension.EyeRotations[sampleIndex] : sample.Rotation * Quaternion.Euler(sample.Pitch, 0f, 0f);
                    // Imported FOVs are clamped to 30..110.
                    sample.EyeFov = extension?.EyeFovs != null && sampleIndex < extension.EyeFovs.Length ? Mathf.Clamp(extension.EyeFovs[sampleIndex], 30f, 110f) : 75f;
                    samples[i] = sample;
                }
            }

            if (data.ShotTimes != null) {
                // Shot count follows the times array; the other shot fields default when their
                // arrays are shorter.
                for (int i = 0; i < data.ShotTimes.Length; i++) {
                    clip.Shots.Add(new ShotSample {
                        Time = data.ShotTimes[i],
                        PlayerId = data.ShotPlayerIds != null && i < data.ShotPlayerIds.Length
                            ? data.ShotPlayerIds[i]
                            : 0,
                        WeaponIndex = data.ShotWeaponIndices != null && i < data.ShotWeaponIndices.Length
                            ? data.ShotWeaponIndices[i]
                            : 0,
                        MuzzlePos = data.ShotMuzzlePos != null && i < data.ShotMuzzlePos.Length
                            ? data.ShotMuzzlePos[i]
                            : default,
                        MuzzleRot = data.ShotMuzzleRot != null && i < data.ShotMuzzleRot.Length
                            ? data.ShotMuzzleRot[i]
                            : Quaternion.identity
                    });
                }
            }

            // Assigned only after the clip is fully built, so a failure above leaves the previous
            // value.
            m_Clip = clip;
        }

        /// <summary>
        /// Serialises the clip as a float duration, then length-prefixed arrays in a fixed order,
        /// then a marker and the JSON extension. Returns null for an invalid clip or one over the
        /// byte limit.
        /// </summary>
        public byte[] ExportClipBytes() {
            var data = ExportClipData();
            if (data.Times == null || data.Times.Length < 2)
                return null;
            // Initial capacity only; the stream still grows past 4096 bytes if needed, and the
            // size cap is checked after writing.
            using (var ms = new MemoryStream(MaxArrayLength)) // Reserve to avoid reallocations
            using (var writer = new BinaryWriter(ms)) {
                // Each value is written little-endian by BinaryWriter: 4 bytes per float or int
                // and 1 per bool.
                writer.Write(data.Duration);
                WriteFloatArray(writer, data.Times);
                WriteVector3Array(writer, data.BallPositions);
                WriteQuaternionArray(writer, data.BallRotations);
                WriteIntArray(writer, data.PlayerIds);
                WriteIntArray(writer, data.PlayerSampleCounts);
                WriteVector3Array(writer, data.PlayerPositions);
                WriteQuaternionArray(writer, data.PlayerRotations);
                WriteFloatArray(writer, data.PlayerPitches);
                WriteFloatArray(writer, data.PlayerSpeeds);
                WriteBoolArray(writer, data.PlayerGrounded);
                WriteIntArray(writer, data.PlayerWeaponIndices);
                WriteFloatArray(writer, data.ShotTimes);
                WriteIntArray(writer, data.ShotPlayerIds);
                WriteIntArray(writer, data.ShotWeaponIndices);
                WriteVector3Array(writer, data.ShotMuzzlePos);
                WriteQuaternionArray(writer, data.ShotMuzzleRot);
                // The marker lets the importer tell an appended presentation block from end of
                // stream; payloads without it end here and import with default eye data and no
                // events.
                writer.Write(0x50465232); // presentation extension marker
                // BinaryWriter writes the string with a length prefix, which
                // BinaryReader.ReadString reads back.
                writer.Write(JsonUtility.ToJson(data.Extension));
                writer.Flush();
                // A clip over 512 KiB is refused for transport, but m_Clip stays set so local
                // playback still works.
                if (ms.Length > MaxClipBytes) {
                    Debug.LogWarning("[Replay] Clip exceeds transport limit; retaining local replay only.");
                    return null;
                }
                // Returns a copy of the written bytes, trimmed to the actual length.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parses a payload produced by ExportClipBytes into m_Clip. Any failure is logged and
        /// leaves no clip.
        /// </summary>
        public void ImportClipFromBytes(byte[] payload) {
            m_Clip = null;
            // Oversized input is rejected before parsing, matching the limit on export; m_Clip is
            // already cleared so a failed import never leaves an older clip playing.
            if (payload == null || payload.Length == 0 || payload.Length > MaxClipBytes) {
                if (payload != null && payload.Length > MaxClipBytes)
                    Debug.LogWarning($"[Replay] Clip payload too large ({payload.Length} bytes) — ignored.");
                return;
            }
            try {
                // The reader works over the payload array; every array read checks the remaining
                // length before allocating.
                using (var ms = new MemoryStream(payload))
                using (var reader = new BinaryReader(ms)) {
                    // The read order must mirror ExportClipBytes field for field; any reordering
                    // on one side misparses every later array.
                    var data = new GoalReplayClipData {
                        Duration = reader.ReadSingle(),
                        Times = ReadFloatArray(reader),
                        BallPositions = ReadVector3Array(reader),
                        BallRotations = ReadQuaternionArray(reader),
                        PlayerIds = ReadIntArray(reader),
                        PlayerSampleCounts = ReadIntArray(reader),
                        PlayerPositions = ReadVector3Array(reader),
                        PlayerRotations = ReadQuaternionArray(reader),
                        PlayerPitches = ReadFloatArray(reader),
                        PlayerSpeeds = ReadFloatArray(reader),
                        PlayerGrounded = ReadBoolArray(reader),
                        PlayerWeaponIndices = ReadIntArray(reader),
                        ShotTimes = ReadFloatArray(reader),
                        ShotPlayerIds = ReadIntArray(reader),
                        ShotWeaponIndices = ReadIntArray(reader),
                        ShotMuzzlePos = ReadVector3Array(reader),
                        ShotMuzzleRot = ReadQuaternionArray(reader)
                    };
                    // Bytes after the shot arrays are optional; when present they must start with
                    // the marker or the whole clip is rejected.
                    if (ms.Position < ms.Length) {
                        if (reader.ReadInt32() != 0x50465232) throw new InvalidDataException("Unknown replay extension");
                        // The extension JSON is parsed only after the marker matches.
                        data.Extension = JsonUtility.FromJson<ReplayClipExtension>(reader.ReadString());
                        // Eye arrays are checked against the flat player position count, which
                        // spans all players.
                        var extension = data.Extension; int sampleCount = data.PlayerPositions?.Length ?? 0;
                        // Eye arrays must match the player sample count one to one, because
                        // ImportClipData indexes them with the same running sample index.
                        if (extension == null || extension.EyePositions?.Length != sampleCount || extension.EyeRotations?.Length != sampleCount || extension.EyeFovs?.Length != sampleCount || (extension.Appearances?.Length ?? 0) > 32 || (extension.Events?.Length ?? 0) > 1024) throw new InvalidDataException("Invalid replay presentation data");
                    }
                    // Validated data still passes through ImportClipData's own defaults and
                    // clamps.
                    ImportClipData(data);
                }
            }
            catch (Exception e) {
                Debug.LogWarning($"[Replay] Failed to import clip bytes: {e.Message}");
                m_Clip = null;
            }
        }

        /// <summary>
        /// Every array length is bounded by MaxArrayLength before allocation, so a corrupt count
        /// cannot request a huge buffer; a negative count is rejected too.
        /// </summary>
        static int ReadSafeCount(BinaryReader reader) {
            if (reader.BaseStream.Length - reader.BaseStream.Position < sizeof(int))
                throw new InvalidDataException("Unexpected end of replay clip.");
            var count = reader.ReadInt32();
            if (count < 0 || count > MaxArrayLength)
                throw new InvalidDataException($"Replay clip array length out of range ({count}).");
            return count;
        }

        /// <summary>
        /// A null array is written as length zero and reads back as an empty array, not null.
        /// </summary>
        static void WriteFloatArray(BinaryWriter writer, float[] values) {
            int n = values != null ? values.Length : 0;
            writer.Write(n);
            for (int i = 0; i < n; i++)
                writer.Write(values[i]);
        }

        static float[] ReadFloatArray(BinaryReader reader) {
            int n = ReadSafeCount(reader);
            if (n == 0) return Array.Empty<float>();
            // Checking remaining bytes up front turns a truncated payload into one clear exception
            // instead of a partial array. The long cast keeps n * 4 from overflowing.
            if (reader.BaseStream.Length - reader.BaseStream.Position < (long)n * sizeof(float))
                throw new InvalidDataException("Replay clip float array truncated.");
            var arr = new float[n];
            for (int i = 0; i < n; i++)
                arr[i] = reader.ReadSingle();
            return arr;
        }

        static void WriteIntArray(BinaryWriter writer, int[] values) {
            int n = values != null ? values.Length : 0;
            writer.Write(n);
            for (int i = 0; i < n; i++)
                writer.Write(values[i]);
        }

        static int[] ReadIntArray(BinaryReader reader) {
            int n = ReadSafeCount(reader);
            if (n == 0) return Array.Empty<int>();
            if (reader.BaseStream.Length - reader.BaseStream.Position < (long)n * sizeof(int))
                throw new InvalidDataException("Replay clip int array truncated.");
            var arr = new int[n];
            for (int i = 0; i < n; i++)
                arr[i] = reader.ReadInt32();
            return arr;
        }

        static void WriteBoolArray(BinaryWriter writer, bool[] values) {
            int n = values != null ? values.Length : 0;
            writer.Write(n);
            for (int i = 0; i < n; i++)
                writer.Write(values[i]);
        }

        static bool[] ReadBoolArray(BinaryReader reader) {
            int n = ReadSafeCount(reader);
            if (n == 0) return Array.Empty<bool>();
            // Bools take one byte each, so the remaining-bytes check uses n directly.
            if (reader.BaseStream.Length - reader.BaseStream.Position < n)
                throw new InvalidDataException("Replay clip bool array truncated.");
            var arr = new bool[n];
            for (int i = 0; i < n; i++)
                arr[i] = reader.ReadBoolean();
            return arr;
        }

        static void WriteVector3Array(BinaryWriter writer, Vector3[] values) {
            int n = values != null ? values.Length : 0;
            writer.Write(n);
            for (int i = 0; i < n; i++) {
                writer.Write(values[i].x);
                writer.Write(values[i].y);
                writer.Write(values[i].z);
            }
        }

        static Vector3[] ReadVector3Array(BinaryReader reader) {
            int n = ReadSafeCount(reader);
            if (n == 0) return Array.Empty<Vector3>();
            // Each vector is three 4-byte floats, 12 bytes, matching WriteVector3Array.
            if (reader.BaseStream.Length - reader.BaseStream.Position < (long)n * 12L)
                throw new InvalidDataException("Replay clip vector array truncated.");
            var arr = new Vector3[n];
            for (int i = 0; i < n; i++)
                arr[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            return arr;
        }

        static void WriteQuaternionArray(BinaryWriter writer, Quaternion[] values) {
            int n = values != null ? values.Length : 0;
            writer.Write(n);
            // Components are written in x, y, z, w order, and ReadQuaternionArray reads them back
            // in the same order.
            for (int i = 0; i < n; i++) {
                writer.Write(values[i].x);
                writer.Write(values[i].y);
                writer.Write(values[i].z);
                writer.Write(values[i].w);
            }
        }

        static Quaternion[] ReadQuaternionArray(BinaryReader reader) {
            int n = ReadSafeCount(reader);
            if (n == 0) return Array.Empty<Quaternion>();
            // Each quaternion is four 4-byte floats, 16 bytes.
            if (reader.BaseStream.Length - reader.BaseStream.Position < (long)n * 16L)
                throw new InvalidDataException("Replay clip quaternion array truncated.");
            var arr = new Quaternion[n];
            for (int i = 0; i < n; i++)
                arr[i] = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            return arr;
        }

        /// <summary>
        /// Limits how many replay shots FireShotsUpTo fires in one call.
        /// </summary>
        const int MaxReplayShotsPerFrame = 2;
        /// <summary>
        /// 512 KiB, checked after export and before import.
        /// </summary>
        const int MaxClipBytes = 512 * 1024;
        /// <summary>
        /// Caps every serialised array, including the flat player arrays that hold all players'
        /// samples together, and also sets the export stream's initial capacity.
        /// </summary>
        const int MaxArrayLength = 4096;

        /// <summary>
        /// Live sample times in Time.time seconds; every ball and player list is index-aligned with
        /// it.
        /// </summary>
        readonly List<float> m_Times = new List<float>(160);
        /// <summary>
        /// Live ball samples, one per entry in m_Times.
        /// </summary>
        readonly List<BallSample> m_Ball = new List<BallSample>(160);
        /// <summary>
        /// Live per-player tracks keyed by object id, each padded to the length of m_Times.
        /// </summary>
        readonly Dictionary<int, List<PlayerSample>> m_Players = new Dictionary<int, List<PlayerSample>>();
        /// <summary>
        /// Live shots with absolute times, trimmed by age and capped at 256.
        /// </summary>
        readonly List<ShotSample> m_Shots = new List<ShotSample>(96);
        /// <summary>
        /// Renderers hidden for first person, mapped to their original forceRenderingOff values.
        /// </summary>
        readonly Dictionary<Renderer, bool> m_PovRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Starts true, so sampling begins without a SetRecording call.
        /// </summary>
        bool m_Recording = true;
        int m_HighlightPlayerId = -1;
        Vector3 m_GoalForward = Vector3.forward;
        /// <summary>
        /// Next unscaled time at which LateUpdate takes a sample.
        /// </summary>
        float m_NextSample;
        /// <summary>
        /// The clip used for playback and export; replaced by CaptureClip and the import methods.
        /// </summary>
        Clip m_Clip;
        Vector3 m_LastBallPos;
        bool m_Playing;
        /// <summary>
        /// Last presented clip time; -0.001 at the start of playback and before the first tick.
        /// </summary>
        float m_LastClipTime;
        int m_NextShot;
        Vector3 m_GoalPos;
        bool m_HasGoalContext;
        /// <summary>
        /// SmoothDamp velocity state for the camera position and look point; reset on snaps and
        /// toggles.
        /// </summary>
        Vector3 m_CamVelocity;
        Vector3 m_LookVelocity;
        Vector3 m_SmoothedLook;
        /// <summary>
        /// Length of the rolling window in seconds; samples, shots and moments older than this are
        /// dropped.
        /// </summary>
        public float RecordSeconds = 3.5f;
        /// <summary>
        /// Target sampling rate; values below 8 are raised to 8.
        /// </summary>
        public float SampleHz = 24f;
        [Tooltip("Clip playback rate. Lower = more slow-mo (Rocket League style).")]
        public float PlaybackSpeed = 1.0f;
        public float CameraDistance = 11f;
        public float CameraHeight = 3.8f;
        [Tooltip("Side offset so the shot has depth instead of a flat chase.")]
        public float CameraSideBias = 4.2f;
        [Tooltip("How far ahead of the ball the camera looks along its travel.")]
        public float LookAhead = 3.5f;
        public float CameraSmoothTime = 0.18f;
        /// <summary>
        /// Fallback until BeginPlayback captures the camera's real FOV.
        /// </summary>
        float m_DefaultFov = 60f;

        /// <summary>
        /// A frozen replay. Ball samples and each player track are index-aligned with Times. Shot
        /// and event times are clip-local, and events are sorted by time.
        /// </summary>
        class Clip {
            public float Duration;
            public readonly List<float> Times = new List<float>(128);
            public readonly List<BallSample> Ball = new List<BallSample>(128);
            public readonly Dictionary<int, List<PlayerSample>> Players = new Dictionary<int, List<PlayerSample>>();
            public readonly List<ShotSample> Shots = new List<ShotSample>(64);
            public ReplayAppearance[] Appearances;
            public ReplayMoment[] Events;
        }

        /// <summary>
        /// Ball pose at one sample time.
        /// </summary>
        struct BallSample {
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Full rig state at one sample time, including the first-person eye used for scorer
        /// playback.
        /// </summary>
        struct PlayerSample {
            public Vector3 Position;
            public Quaternion Rotation;
            public float Pitch;
            public Vector3 EyePosition;
            public Quaternion EyeRotation;
            public float EyeFov;
            public float Speed;
            public bool Grounded;
            public int WeaponIndex;
        }

        /// <summary>
        /// One shot; Time is absolute in the live buffer and clip-local once copied into a clip.
        /// </summary>
        struct ShotSample {
            public float Time;
            public int PlayerId;
            public int WeaponIndex;
            public Vector3 MuzzlePos;
            public Quaternion MuzzleRot;
        }
    }
}
