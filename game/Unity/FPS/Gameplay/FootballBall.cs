/*
 * Drives the match ball as a Rigidbody. It applies projectile shots and player body bumps as
 * instant velocity changes, tops up hard bounces, and caps the speed. It also keeps a newest-first
 * list of player touches, which the static ResolveScorer, ResolveAssist and IsOwnGoal read to
 * credit goals. RegisterTouch, on the server, queues a possible save when a touch meets a ball
 * flying into the toucher's own goal. FixedUpdate judges that save 0.12 seconds later by
 * re-running the same trajectory test. ResetTo and SetPhysicsPaused clear cooldowns and contact
 * history and control whether the body is kinematic, which gates every shot and kick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    [RequireComponent(typeof(Rigidbody))]
    public class FootballBall : MonoBehaviour
    {
        [Header("Shooting")]
        [Tooltip("Speed added when a projectile hits the ball")]
        public float ShotSpeed = 14f;

        [Tooltip("Extra shot speed scaled by projectile damage")]
        public float ShotSpeedPerDamage = 0.2f;

        [Tooltip("Minimum upward tilt applied to shot direction")]
        [Range(0f, 1f)]
        public float ShotUpwardBias = 0.05f;

        [Header("Body Hits")]
        [Tooltip("How strongly player movement speed is transferred into the ball")]
        public float BodyKickMultiplier = 1.15f;

        [Tooltip("Extra speed added on top of the player's movement when bumping the ball")]
        public float BodyKickSpeed = 5f;

        [Tooltip("Upward speed added when the player hits the ball")]
        public float BodyKickUpSpeed = 1.2f;

        [Tooltip("How much of a jumping body hit lifts the ball")]
        public float BodyLiftMultiplier = 0.2f;

        [Header("Physics")]
        [Tooltip("Rigidbody mass. Higher values make the ball feel heavier")]
        public float Mass = 0.6f;

        [Tooltip("Air drag. Higher values make the ball slow down sooner")]
        public float LinearDamping = 0.04f;

        [Tooltip("Spin drag")]
        public float AngularDamping = 0.25f;

        [Tooltip("How much the ball bounces off the ground and walls")]
        [Range(0f, 1f)]
        public float Bounciness = 0.6f;

        [Tooltip("Friction against the pitch. Higher values make it stop rolling sooner")]
        [Range(0f, 1f)]
        public float Friction = 0.3f;

        [Tooltip("Maximum travel speed, like Rocket League's ball speed cap")]
        public float MaxSpeed = 28f;

        [Header("Visibility")]
        public bool ShowOutline = true;

        /// <summary>
        /// Filled lazily on the first save check and reused after that, so goals created later are
        /// not seen.
        /// </summary>
        private GoalTrigger[] m_Goals;
        private NetworkPlayer m_SaveCandidate;
        private GoalTrigger m_SaveGoal;
        private float m_SaveCheckAt;
        /// <summary>
        /// Starts at -10 so the 2-second gap between saves is already met at the start of play.
        /// </summary>
        private float m_LastSaveAt = -10f;
        /// <summary>
        /// Keyed by the sourceId passed to ApplyShot and ApplyBodyHit. Calls that leave the default
        /// -1 share one cooldown entry.
        /// </summary>
        private readonly Dictionary<int, float> m_LastShotTimes = new Dictionary<int, float>();
        private readonly Dictionary<int, float> m_LastBodyHitTimes = new Dictionary<int, float>();
        /// <summary>
        /// -1 means no toucher. ClearLastTouch resets it together with the history.
        /// </summary>
        private int m_LastToucherObjectId = -1;
        // Players who have touched the ball, newest first, for assists,
        // goal scorers and own goals.
        public readonly struct BallTouch
        {
            public readonly int ObjectId;
            public readonly ArenaTeam Team;
            public readonly float Time;

            /// <summary>
            /// Stamps the touch with the current Time.time. RegisterTouch uses this overload, so
            /// entries in the instance history are newest first in time as well as in order.
            /// </summary>
            public BallTouch(int objectId, ArenaTeam team) : this(objectId, team, UnityEngine.Time.time) { }

            public BallTouch(int objectId, ArenaTeam team, float time)
            {
                ObjectId = objectId;
                Team = team;
                Time = time;
            }
        }

        private readonly List<BallTouch> m_TouchHistory = new List<BallTouch>(MaxTouchHistory);
        private const int MaxTouchHistory = 12;
        public const float AssistWindowSeconds = 10f;

        public Rigidbody Body => m_Body;

        public int LastToucherObjectId => m_LastToucherObjectId;

        public IReadOnlyList<BallTouch> TouchHistory => m_TouchHistory;

        /// <summary>
        /// Records a touch by a spawned player. The save check runs first, so m_TouchHistory[0] is
        /// still the previous toucher when it is compared against this player's team.
        /// </summary>
        public void RegisterTouch(NetworkPlayer player)
        {
            if (player == null || !player.IsSpawned || player.NetworkObject == null)
            {
                return;
            }

            // Save checks run only on the server, only while the ball is simulated, and at most
            // once every 2 seconds.
            if (player.IsServerStarted && m_Body != null && !m_Body.isKinematic &&
                Time.time - m_LastSaveAt > 2f)
            {
                // The ball came from the other team and is heading into this
                // player's goal, so queue a save to judge shortly after.
                if (m_TouchHistory.Count > 0 && m_TouchHistory[0].Team != player.Team)
                {
                    if (m_Goals == null)
                    {
                        m_Goals = Object.FindObjectsByType<GoalTrigger>(FindObjectsSortMode.None);
                    }

                    GoalTrigger incoming = null;
                    for (int i = 0; i < m_Goals.Length; i++)
                    {
                        GoalTrigger goal = m_Goals[i];
                        if (goal != null && goal.DefendingTeam == player.Team && IsHeadingIntoGoal(goal))
                        {
                            incoming = goal;
                            break;
                        }
                    }

                    if (incoming != null)
                    {
                        m_SaveCandidate = player;
                        m_SaveGoal = incoming;
                        // The save is judged 0.12 seconds later in FixedUpdate. A later touch that
                        // queues a new save replaces this one.
                        m_SaveCheckAt = Time.time + 0.12f;
                    }
                }
            }

            int objectId = player.ObjectId;
            ArenaTeam team = player.Team;
            m_LastToucherObjectId = objectId;

            // Repeated touches by the same player update the newest entry's time instead of adding
            // a new entry. This keeps the history free of back-to-back duplicates.
            if (m_TouchHistory.Count > 0 && m_TouchHistory[0].ObjectId == objectId)
            {
                m_TouchHistory[0] = new BallTouch(objectId, team);
                return;
            }

            m_TouchHistory.Insert(0, new BallTouch(objectId, team));
            // The history is capped at 12 entries, and the oldest are dropped from the end.
            while (m_TouchHistory.Count > MaxTouchHistory)
            {
                m_TouchHistory.RemoveAt(m_TouchHistory.Count - 1);
            }
        }

        /// <summary>
        /// Also drops any pending save, so a reset cancels a save that has not been judged yet.
        /// </summary>
        public void ClearLastTouch()
        {
            m_LastToucherObjectId = -1;
            m_TouchHistory.Clear();
            m_SaveCandidate = null;
        }

        public int ResolveAssistObjectId(ArenaTeam team, int scorer)
        {
            return ResolveAssist(m_TouchHistory, team, scorer, Time.time);
        }

        /// <summary>
        /// Walks from the newest touch and skips entries until it reaches the scorer. It then
        /// returns the first different player who is on the scoring team, and stops at the first
        /// opposing touch. Entries older than 10 seconds stop the walk as well. Example at now=10
        /// with history A(red, 9), B(red, 7): scorer A gives assist B. With A(red, 9), C(blue, 8),
        /// B(red, 7) the result is -1, because C breaks the chain.
        /// </summary>
        public static int ResolveAssist(IReadOnlyList<BallTouch> touches, ArenaTeam team, int scorer, float now)
        {
            if (touches == null || scorer < 0)
            {
                return -1;
            }

            bool foundScorer = false;
            for (int i = 0; i < touches.Count; i++)
            {
                BallTouch touch = touches[i];
                // In a newest-first list, once one entry is older than the window, every entry
                // after it is too, so the loop can stop here.
                if (now - touch.Time > AssistWindowSeconds)
                {
                    break;
                }

                if (!foundScorer)
                {
                    if (touch.ObjectId == scorer)
                    {
                        foundScorer = true;
                    }

                    continue;
                }

                if (touch.Team != team)
                {
                    break;
                }

                if (touch.ObjectId != scorer)
                {
                    return touch.ObjectId;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the newest touch by a player on the scoring team, even when an opponent touched
        /// the ball after that, which is how own-goal deflections still credit the attacker. The
        /// result is -1 when no such touch exists.
        /// </summary>
        public static int ResolveScorer(IReadOnlyList<BallTouch> touches, ArenaTeam scoringTeam)
        {
            if (touches == null)
            {
                return -1;
            }

            for (int i = 0; i < touches.Count; i++)
            {
                BallTouch touch = touches[i];
                if (touch.ObjectId >= 0 && touch.Team == scoringTeam)
                {
                    return touch.ObjectId;
                }
            }

            return -1;
        }

        /// <summary>
        /// A goal counts as an own goal only when the newest touch was by a player on the defending
        /// team.
        /// </summary>
        public static bool IsOwnGoal(IReadOnlyList<BallTouch> touches, ArenaTeam defendingTeam)
        {
            return touches != null && touches.Count > 0
                && touches[0].ObjectId >= 0 && touches[0].Team == defendingTeam;
        }

        private bool IsHeadingIntoGoal(GoalTrigger goal)
        {
            if (m_Body == null || goal == null)
            {
                return false;
            }

            // The trajectory test uses gravity only when the body does, and the goal's collider
            // bounds are the target box.
            return TrajectoryIntersectsGoal(
                m_Body.position,
                m_Body.linearVelocity,
                m_Body.useGravity ? Physics.gravity : Vector3.zero,
                goal.GetComponent<Collider>().bounds);
        }

        /// <summary>
        /// Steps the ballistic path p = origin + v*t + g*t*t/2 in 24 steps of 0.05 seconds, which
        /// looks 1.2 seconds ahead. It reports a hit as soon as one step's segment enters the
        /// bounds.
        /// </summary>
        public static bool TrajectoryIntersectsGoal(Vector3 origin, Vector3 velocity,
            Vector3 gravity, Bounds bounds)
        {
            // Barely moving, like a slow roll up the pitch, is not a shot, and
            // a ball already sitting in the net is not a near miss.
            if (velocity.sqrMagnitude < 4f || bounds.Contains(origin))
            {
                return false;
            }

            Vector3 previous = origin;
            for (int step = 1; step <= 24; step++)
            {
                float time = step * 0.05f;
                Vector3 current = origin + velocity * time + gravity * (0.5f * time * time);
                Vector3 segment = current - previous;
                // IntersectRay gives the distance to where the ray enters the box. Comparing it
                // with the segment length limits the hit to this step. Example: a step from x=0.5
                // to x=1.0 with the box starting at x=0.8 gives entry 0.3, which is within the 0.5
                // segment, so it counts as a hit.
                if (bounds.IntersectRay(new Ray(previous, segment.normalized), out float entry) &&
                    entry <= segment.magnitude)
                {
                    return true;
                }

                previous = current;
            }

            return false;
        }

        // Prefers the newest scoring-team touch in the history, then the last
        // toucher when they are on the scoring team.
        public int ResolveGoalScorerObjectId(ArenaTeam scoringTeam)
        {
            int scorer = ResolveScorer(m_TouchHistory, scoringTeam);
            if (scorer >= 0)
            {
                return scorer;
            }

            // This fallback covers a last toucher who has no scoring-team entry in the history. It
            // checks that player's current team through the active player list.
            if (m_LastToucherObjectId >= 0)
            {
                NetworkPlayer last = FindPlayer(m_LastToucherObjectId);
                if (last != null && last.Team == scoringTeam)
                {
                    return m_LastToucherObjectId;
                }
            }

            return -1;
        }

        /// <summary>
        /// The position of the interpolated visual when a HostBallPresentation is present,
        /// otherwise the transform position.
        /// </summary>
        public Vector3 RenderPosition
        {
            get
            {
                // A missing presentation is looked up once and then retried every 30 frames, so
                // one added later is picked up without calling GetComponent every frame.
                if (m_Presentation == null && (!m_PresentationChecked || Time.frameCount % 30 == 0))
                {
                    m_Presentation = GetComponent<HostBallPresentation>();
                    m_PresentationChecked = true;
                }

                Transform visual = m_Presentation != null ? m_Presentation.Visual : null;
                return visual != null ? visual.position : transform.position;
            }
        }

        /// <summary>
        /// Only spawned players in ActivePlayers are matched. A player who has left gives null.
        /// </summary>
        private static NetworkPlayer FindPlayer(int objectId)
        {
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player != null && player.IsSpawned && player.ObjectId == objectId)
                {
                    return player;
                }
            }

            return null;
        }

        private Rigidbody m_Body;
        private SphereCollider m_Sphere;
        private PhysicsMaterial m_PhysicsMaterial;
        /// <summary>
        /// Positions are recorded only while the body is simulated. ResetTo and pausing clear the
        /// history.
        /// </summary>
        public readonly BallContactHistory ContactHistory = new BallContactHistory();
        private HostBallPresentation m_Presentation;
        private bool m_PresentationChecked;

        private void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
            m_Sphere = GetComponent<SphereCollider>();
            ApplyPhysicsSettings();
            ApplyOutlineVisibility();
        }

        private void ApplyOutlineVisibility()
        {
            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                // Outline renderers are matched by exact object name, so renaming those children
                // stops ShowOutline from affecting them.
                if (r.name == "BallOutline" || r.name == "BallOutlineMask")
                {
                    r.enabled = ShowOutline;
                }
            }
        }

        /// <summary>
        /// The outline toggle applies in edit mode too. Physics settings are re-applied only in
        /// play mode, so inspector edits take effect live.
        /// </summary>
        private void OnValidate()
        {
            ApplyOutlineVisibility();
            if (!Application.isPlaying) return;
            if (m_Body == null) m_Body = GetComponent<Rigidbody>();
            if (m_Sphere == null) m_Sphere = GetComponent<SphereCollider>();
            if (m_Body != null) ApplyPhysicsSettings();
        }

        private void FixedUpdate()
        {
            // Recording is skipped while the body is kinematic, which is its state while paused
            // and on peers without server authority.
            if (m_Body != null && !m_Body.isKinematic)
            {
                ContactHistory.Record(Time.time, m_Body.position);
            }

            ClampSpeed();

            if (m_SaveCandidate != null && Time.time >= m_SaveCheckAt)
            {
                FootballGameManager manager = FootballGameManager.Instance;
                // The save counts only if play is live and the ball is no longer on course for the
                // goal it was heading into. The candidate is cleared either way, so each queued
                // save is judged once.
                if (m_SaveCandidate.IsServerStarted && manager != null && !manager.IsPlayFrozen &&
                    !manager.MatchEnded && !IsHeadingIntoGoal(m_SaveGoal))
                {
                    m_SaveCandidate.ServerAddSave();
                    m_LastSaveAt = Time.time;
                }

                m_SaveCandidate = null;
            }
        }

        private void ApplyPhysicsSettings()
        {
            // Mass is floored at 0.01 and damping at 0. Continuous dynamic collision detection
            // keeps a fast ball from tunnelling through thin walls or goal frames.
            m_Body.mass = Mathf.Max(0.01f, Mass);
            m_Body.linearDamping = Mathf.Max(0f, LinearDamping);
            m_Body.angularDamping = Mathf.Max(0f, AngularDamping);
            m_Body.interpolation = RigidbodyInterpolation.Interpolate;
            m_Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            m_Body.maxAngularVelocity = 80f;

            if (m_PhysicsMaterial == null)
            {
                m_PhysicsMaterial = new PhysicsMaterial("Football");
            }

            m_PhysicsMaterial.bounciness = Mathf.Clamp01(Bounciness);
            m_PhysicsMaterial.dynamicFriction = Mathf.Clamp01(Friction);
            m_PhysicsMaterial.staticFriction = Mathf.Clamp01(Friction);
            // With the Maximum combine, the ball's bounciness is used whenever it is higher than
            // the surface's.
            m_PhysicsMaterial.bounceCombine = PhysicsMaterialCombine.Maximum;
            m_PhysicsMaterial.frictionCombine = PhysicsMaterialCombine.Average;

            if (m_Sphere)
            {
                m_Sphere.material = m_PhysicsMaterial;
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (m_Body == null || collision.contactCount == 0)
            {
                return;
            }

            Vector3 normal = collision.GetContact(0).normal;
            // The closing speed along the contact normal. Contacts slower than 1.25 are left to
            // the physics material.
            float incoming = Vector3.Dot(collision.relativeVelocity, -normal);

            // Only boost on hard impacts; soft contacts are already handled by the material.
            if (incoming < 1.25f)
            {
                return;
            }

            float reboundSpeed = Vector3.Dot(m_Body.linearVelocity, normal);
            // Example with Bounciness 0.6 and incoming 10: the target is 6. A rebound of 3 is
            // below 4.5 (75 percent of the target), so 3 is added along the normal to reach 6. A
            // rebound of 5 is left as it is.
            float target = incoming * Bounciness;

            // Top the bounce up toward the restitution target, but never reduce
            // an existing fast rebound.
            if (reboundSpeed >= target * 0.75f)
            {
                return;
            }

            m_Body.linearVelocity += normal * (target - reboundSpeed);
            ClampSpeed();
        }

        /// <summary>
        /// Clears cooldowns, contact history and touches as well as moving the ball. Velocities are
        /// zeroed only while the body is simulated. Both the Rigidbody and the transform are set so
        /// the ball does not interpolate from its old spot, and the presentation is snapped to
        /// match.
        /// </summary>
        public void ResetTo(Vector3 position)
        {
            ContactHistory.Clear();
            m_LastShotTimes.Clear();
            m_LastBodyHitTimes.Clear();

            if (!m_Body.isKinematic)
            {
                m_Body.linearVelocity = Vector3.zero;
                m_Body.angularVelocity = Vector3.zero;
            }

            m_Body.position = position;
            transform.SetPositionAndRotation(position, Quaternion.identity);
            GetComponent<HostBallPresentation>()?.Snap();
            m_Body.WakeUp();
            ClearLastTouch();
        }

        public void SetHidden(bool hidden)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].enabled = !hidden;
            }

            GetComponent<HostBallPresentation>()?.SetFollowerRenderers(!hidden);
        }

        /// <summary>
        /// Pausing zeroes motion while the body is still simulated and then makes it kinematic.
        /// Unpausing makes it simulated again only when serverAuthority is true, so other peers
        /// stay kinematic.
        /// </summary>
        public void SetPhysicsPaused(bool paused, bool serverAuthority)
        {
            if (m_Body == null)
            {
                m_Body = GetComponent<Rigidbody>();
            }

            if (m_Body == null)
            {
                return;
            }

            if (paused)
            {
                ContactHistory.Clear();
                if (!m_Body.isKinematic)
                {
                    m_Body.linearVelocity = Vector3.zero;
                    m_Body.angularVelocity = Vector3.zero;
                }

                m_Body.isKinematic = true;
                return;
            }

            if (serverAuthority)
            {
                m_Body.isKinematic = false;
                m_Body.WakeUp();
            }
        }

        /// <summary>
        /// Adds the shot as an instant velocity change on top of the current motion. It returns
        /// false while kinematic or within 0.02 seconds of the same source's last shot. Example:
        /// damage 20 gives 14 + 20 * 0.2 = 18, and the result is then capped at MaxSpeed.
        /// </summary>
        public bool ApplyShot(Vector3 velocity, float damage, int sourceId = -1)
        {
            if (m_Body == null)
            {
                return false;
            }

            if (m_Body.isKinematic)
            {
                return false;
            }

            if (m_LastShotTimes.TryGetValue(sourceId, out float lastShotTime) &&
                Time.time - lastShotTime < 0.02f)
            {
                return false;
            }

            m_LastShotTimes[sourceId] = Time.time;
            m_Body.WakeUp();

            Vector3 direction = velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward;
            // Raising y to at least ShotUpwardBias and renormalizing gives a level or downward
            // shot a slight lift. An almost-zero velocity falls back to the ball's own forward
            // direction.
            direction.y = Mathf.Max(direction.y, ShotUpwardBias);
            direction.Normalize();

            float shotSpeed = ShotSpeed + Mathf.Max(0f, damage) * ShotSpeedPerDamage;
            m_Body.AddForce(direction * shotSpeed, ForceMode.VelocityChange);
            // Spin is applied around the horizontal axis at right angles to the shot, scaled to 20
            // percent of the shot speed.
            m_Body.AddTorque(Vector3.Cross(Vector3.up, direction) * shotSpeed * 0.2f,
                ForceMode.VelocityChange);

            ClampSpeed();
            return true;
        }

        /// <summary>
        /// Kicks the ball along the player's horizontal motion. The cooldown is 0.08 seconds per
        /// source and is stamped only when a kick is actually applied.
        /// </summary>
        public void ApplyBodyHit(Vector3 playerVelocity, Vector3 moveDirection, float bodyHitForce, int sourceId = -1)
        {
            if (m_Body == null)
            {
                return;
            }

            if (m_Body.isKinematic)
            {
                return;
            }

            if (m_LastBodyHitTimes.TryGetValue(sourceId, out float lastHitTime) &&
                Time.time - lastHitTime < 0.08f)
            {
                return;
            }

            Vector3 moveVelocity = Vector3.ProjectOnPlane(playerVelocity, Vector3.up);
            // Horizontal speed under 0.5 falls back to the intended move direction. If that is
            // also under 0.1, no kick happens.
            if (moveVelocity.sqrMagnitude < 0.25f)
            {
                moveVelocity = Vector3.ProjectOnPlane(moveDirection, Vector3.up);
            }

            if (moveVelocity.sqrMagnitude < 0.01f)
            {
                return;
            }

            m_LastBodyHitTimes[sourceId] = Time.time;
            m_Body.WakeUp();

            Vector3 direction = moveVelocity.normalized;
            // Example: a horizontal speed of 6 gives 6 * 1.15 + 5 = 11.9. bodyHitForce 18 scales
            // this by 1. Force 9 halves it to 5.95. Forces of 22.5 and above are capped at 1.25
            // times.
            float kickSpeed = (moveVelocity.magnitude * BodyKickMultiplier) + BodyKickSpeed;
            kickSpeed *= Mathf.Clamp(bodyHitForce / 18f, 0.5f, 1.25f);

            Vector3 kick = direction * kickSpeed;
            // The direction is horizontal, so y is set here rather than added. Rising players add
            // 20 percent of their upward speed: jumping at 5 gives 1.2 + 1 = 2.2.
            kick.y = BodyKickUpSpeed + Mathf.Max(playerVelocity.y, 0f) * BodyLiftMultiplier;

            m_Body.AddForce(kick, ForceMode.VelocityChange);
            m_Body.AddTorque(Vector3.Cross(Vector3.up, direction) * kickSpeed * 0.25f,
                ForceMode.VelocityChange);
            ClampSpeed();
        }

        private void ClampSpeed()
        {
            if (m_Body == null || MaxSpeed <= 0f)
            {
                return;
            }

            // Rescales the velocity to exactly MaxSpeed without changing its direction. A MaxSpeed
            // of 0 or less turns the cap off.
            if (m_Body.linearVelocity.sqrMagnitude > MaxSpeed * MaxSpeed)
            {
                m_Body.linearVelocity = m_Body.linearVelocity.normalized * MaxSpeed;
            }
        }

        public float Radius
        {
            get
            {
                if (m_Sphere == null)
                {
                    m_Sphere = GetComponent<SphereCollider>();
                }

                if (m_Sphere == null)
                {
                    return 0.3f;
                }

                // Uses only the x scale, so the ball is assumed to be scaled evenly. Without a
                // SphereCollider the radius falls back to 0.3.
                return m_Sphere.radius * transform.lossyScale.x;
            }
        }
    }
}
