/*
 * Drives a server-side bot each frame by writing to its input handler's bot fields and to the
 * active weapon's aim override, the same paths a player's input takes. Update first checks that
 * the bot should act at all, then CacheField refreshes the ball and goal references, and Think
 * picks a role, a move target, a look point and a shot. Roles come from comparing every living
 * teammate's distance to the ball's predicted position, and each bot computes its own. Decisions
 * are spaced out by Time.time deadlines held in fields, so per-frame results depend on earlier
 * frames. The execution order of -200 makes this Update run before scripts left at the default
 * order.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Server-authoritative footballer AI.
    /// Role assignment: only one bot on a team chases the ball; others support or defend.
    /// Weapons, including charged ones, aim and fire through the same server pipeline as players.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class ArenaBotBrain : MonoBehaviour
    {
        public float TouchRange = 2.6f;
        /// <summary>
        /// Farthest muzzle-to-aim distance at which the ball is shot, and, scaled by 1.3, the range
        /// inside which any role goes for a ball that threatens our goal.
        /// </summary>
        public float ShootBallRange = 22f;
        /// <summary>
        /// Degrees per second the body may yaw toward a look point; LookAt scales it by deltaTime.
        /// </summary>
        public float TurnSpeed = 260f;
        /// <summary>
        /// Degrees per second the camera pitch may move toward the wanted angle.
        /// </summary>
        public float PitchSpeed = 220f;
        /// <summary>
        /// Base cooldown between shots: automatic weapons use the smaller of this and the weapon
        /// delay, others the larger; it is also the pause after a charged release.
        /// </summary>
        public float ShotInterval = 0.55f;
        /// <summary>
        /// Seconds the ball's flat velocity is projected ahead for team positioning: at 10 m/s and
        /// 0.22 s, the team works from a point 2.2 m ahead.
        /// </summary>
        public float PredictSeconds = 0.22f;
        /// <summary>
        /// Bound on each Euler component of the random aim offset, which is rolled again every 0.35
        /// s in TryFire.
        /// </summary>
        public float AimErrorDegrees = 3f;
        /// <summary>
        /// How long the aim must stay within FireToleranceDegrees before a shot fires or a charge
        /// starts.
        /// </summary>
        public float ReactionSeconds = 0.22f;
        /// <summary>
        /// Straight-line distance beyond which opponents are ignored as targets.
        /// </summary>
        public float EngageRange = 20f;
        public float ChargeHoldSeconds = 0.8f;
        public float FireToleranceDegrees = 6f;
        /// <summary>
        /// When false, ball and player aim points ignore target motion; gravity compensation still
        /// applies.
        /// </summary>
        public bool LeadTargets = true;

        /// <summary>
        /// Fallback eye height above the pivot, also the height the ball must exceed before a jump
        /// is tried.
        /// </summary>
        const float k_EyeHeight = 1.6f;

        NetworkPlayer m_Net;
        PlayerInputHandler m_Input;
        PlayerCharacterController m_Character;
        PlayerWeaponsManager m_Weapons;

        /// <summary>
        /// Position at the end of the last UpdateStuck, compared with the current one to measure
        /// movement.
        /// </summary>
        Vector3 m_LastPos;
        /// <summary>
        /// Signed sideways offset in metres used by Support, Defender and the chaser; its sign
        /// flips each time the bot is judged stuck.
        /// </summary>
        float m_Lane;
        float m_StuckTimer;
        /// <summary>
        /// The m_Next* fields are Time.time deadlines; an action is allowed again only once
        /// Time.time reaches them.
        /// </summary>
        float m_NextJump;
        float m_NextShot;
        float m_NextRole;
        float m_NextFieldScan;
        /// <summary>
        /// Current random aim rotation in Euler degrees, held until m_NextAimNoise.
        /// </summary>
        Vector3 m_AimNoise;
        float m_NextAimNoise;
        /// <summary>
        /// Reference point on the pitch: the escape target when no goal is known, and the direction
        /// goals face outward toward.
        /// </summary>
        Vector3 m_PitchCenter = new Vector3(0f, 1f, -40f);

        GoalTrigger m_AttackGoal;
        GoalTrigger m_DefendGoal;
        Collider m_AttackGoalCol;
        Collider m_DefendGoalCol;
        Rigidbody m_BallBody;
        FootballBall m_Ball;
        /// <summary>
        /// Time.time when the aim first came within tolerance, or -1 while off target.
        /// </summary>
        float m_ShotReadySince = -1f;
        /// <summary>
        /// Time.time at which a held charge should be let go, or -1 while no charge is held.
        /// </summary>
        float m_ChargeReleaseAt = -1f;

        enum Role
        {
            /// <summary>Chases the ball — the teammate closest to where it is going.</summary>
            First,
            /// <summary>Trails behind the ball on the scoring line.</summary>
            Support,
            /// <summary>Stays between the ball and our own goal.</summary>
            Defender
        }

        /// <summary>
        /// Support is the role until the first AssignRole runs.
        /// </summary>
        Role m_Role = Role.Support;

        /// <summary>
        /// One hit buffer shared by every bot for line checks; the raycast fills at most 12
        /// entries, so further hits are not seen.
        /// </summary>
        static readonly RaycastHit[] s_Hits = new RaycastHit[12];

        void Awake()
        {
            m_Net = GetComponent<NetworkPlayer>();
            m_Input = GetComponent<PlayerInputHandler>();
            m_Character = GetComponent<PlayerCharacterController>();
            m_Weapons = GetComponent<PlayerWeaponsManager>();
            // Sign comes from bit 1 of the instance ID and the size from the ID modulo 3, giving
            // 1.4, 2.3 or 3.2 m; for ID 5, the bit is clear and 5 % 3 = 2, so the lane is -(1.4 +
            // 1.8) = -3.2.
            m_Lane = ((GetInstanceID() & 2) == 0 ? -1f : 1f) * (1.4f + Mathf.Abs(GetInstanceID()) % 3 * 0.9f);
            m_LastPos = transform.position;
            // A null profile returns early in ApplyProfile, leaving the inspector values in place.
            ApplyProfile(BotTuning.MatchProfile);
        }

        /// <summary>Re-apply tuning from a profile.</summary>
        public void ApplyProfile(BotTuning.Profile p)
        {
            if (p == null) return;
            TurnSpeed = p.TurnSpeed; PitchSpeed = p.PitchSpeed; ShootBallRange = p.ShootBallRange;
            ShotInterval = p.ShotInterval; PredictSeconds = p.PredictSeconds; AimErrorDegrees = p.AimErrorDegrees;
            ReactionSeconds = p.ReactionSeconds; EngageRange = p.EngageRange; ChargeHoldSeconds = p.ChargeHoldSeconds;
            FireToleranceDegrees = p.FireToleranceDegrees; LeadTargets = p.LeadTargets;
        }

        void OnEnable()
        {
            // Awake runs before OnEnable, so m_Input is already filled here if the component
            // exists.
            if (m_Input != null) m_Input.BotDriven = true;
        }

        void OnDisable()
        {
            // Handing input back to the player path clears any bot move or fire left over from the
            // last frame.
            if (m_Input != null)
            {
                m_Input.BotDriven = false;
                m_Input.ClearBotInput();
            }
            var active = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
            // Without clearing it, the weapon would keep the bot's last aim direction.
            if (active != null) active.AimDirectionOverride = null;
        }

        void Update()
        {
            // The handler is fetched again in case it was not present when Awake ran.
            if (m_Input == null) m_Input = GetComponent<PlayerInputHandler>();
            if (m_Net == null || m_Input == null || m_Character == null)
                return;

            // While movement is frozen, inputs are cleared and a pending charge is dropped, so no
            // charged shot carries over past the freeze.
            if (FootballGameManager.Instance != null && FootballGameManager.Instance.IsMovementFrozen)
            {
                m_Input.ClearBotInput();
                m_ChargeReleaseAt = -1f;
                return;
            }

            // Only the server drives, and only a spawned, living bot whose character controller is
            // enabled.
            bool drive = m_Net.IsSpawned && m_Net.IsBot && m_Net.IsServerStarted
                         && !m_Net.IsDead && m_Character.enabled;
            if (!drive)
            {
                m_Input.ClearBotInput();
                m_ChargeReleaseAt = -1f;
                return;
            }

            // One-frame inputs are reset every frame; Think sets them again when needed, so a
            // charge is released on the first frame fire is not re-asserted. Drive and UpdateStuck
            // overwrite move and sprint.
            m_Input.BotDriven = true;
            m_Input.BotLookX = 0f;
            m_Input.BotLookY = 0f;
            m_Input.BotJump = false;
            m_Input.BotFire = false;

            // Think reads the ball and goal fields, so they must be refreshed first.
            CacheField();
            Think();
        }

        void CacheField()
        {
            // The pitch centre follows the ball spawn every frame at a height of 1 m while the
            // manager provides one.
            if (FootballGameManager.Instance != null && FootballGameManager.Instance.BallSpawn != null)
                m_PitchCenter = FlatY(FootballGameManager.Instance.BallSpawn.position, 1f);

            // Track the live ball instance and cache its rigidbody once per ball
            // instead of every Update.
            var liveBall = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : m_Ball;
            // With no manager, liveBall equals m_Ball, so nothing changes here and the search
            // below finds the ball instead.
            if (liveBall != m_Ball)
            {
                m_Ball = liveBall;
                m_BallBody = liveBall != null ? liveBall.GetComponent<Rigidbody>() : null;
            }

            // Once both goals and the ball are known, the scene searches stop; until then they run
            // at most once per second.
            if (m_AttackGoal != null && m_DefendGoal != null && m_Ball != null)
                return;
            if (Time.time < m_NextFieldScan)
                return;
            m_NextFieldScan = Time.time + 1f;

            if (FootballGameManager.Instance == null || FootballGameManager.Instance.BallSpawn == null)
            {
                // Without a ball spawn, the midpoint of the two team spawns stands in as the pitch
                // centre.
                var red = GameObject.Find("RedSpawn");
                var blue = GameObject.Find("BlueSpawn");
                if (red != null && blue != null)
                    m_PitchCenter = FlatY(0.5f * (red.transform.position + blue.transform.position), 1f);
            }

            if (m_Ball == null)
            {
                m_Ball = Object.FindFirstObjectByType<FootballBall>();
                m_BallBody = m_Ball != null ? m_Ball.GetComponent<Rigidbody>() : null;
            }

            // Each goal whose DefendingTeam matches ours becomes the defended goal and every other
            // becomes the attacked one; with more than two goals, the last one found in each group
            // is kept.
            var goals = Object.FindObjectsByType<GoalTrigger>(FindObjectsSortMode.None);
            for (int i = 0; i < goals.Length; i++)
            {
                if (goals[i].DefendingTeam == m_Net.Team)
                {
                    // Our goal is the one we DEFEND.
                    m_DefendGoal = goals[i];
                    m_DefendGoalCol = goals[i].GetComponent<Collider>();
                }
                else
                {
                    m_AttackGoal = goals[i];
                    m_AttackGoalCol = goals[i].GetComponent<Collider>();
                }
            }
        }

        void Think()
        {
            // A missing goal resolves to the pitch centre in GoalMouth.
            Vector3 attackMouth = GoalMouth(m_AttackGoal, m_AttackGoalCol);
            Vector3 defendMouth = GoalMouth(m_DefendGoal, m_DefendGoalCol);

            // Inside the goal volume: get to the mouth immediately.
            if (IsInGoalVolume(out Vector3 escape))
            {
                LookAt(escape);
                Drive(escape, sprint: true);
                UpdateStuck();
                return;
            }

            if (m_Ball == null)
            {
                // Without a ball, the bot holds a home spot facing the attacked goal and fires
                // nothing.
                Vector3 homeNoBall = HomeSpot(defendMouth, attackMouth);
                LookAt(attackMouth);
                Drive(homeNoBall, sprint: false);
                UpdateStuck();
                return;
            }

            Vector3 ballPos = m_Ball.transform.position;
            // A kinematic ball is treated as stationary for prediction and threat checks.
            Vector3 ballVel = m_BallBody != null && !m_BallBody.isKinematic
                ? m_BallBody.linearVelocity
                : Vector3.zero;
            // The radius is floored at 0.1 m so spacing and height floors never collapse to zero.
            float radius = Mathf.Max(0.1f, m_Ball.Radius);

            // Predict where the ball is going; the team works from that position.
            Vector3 predicted = ballPos + Flat(ballVel) * PredictSeconds;
            predicted.y = ballPos.y;

            Vector3 scoreDir = Flat(attackMouth - predicted);
            // When the predicted point sits within 0.1 m of the mouth, the bot's own facing stands
            // in as the scoring direction.
            if (scoreDir.sqrMagnitude < 0.01f) scoreDir = Flat(transform.forward);
            scoreDir.Normalize();

            // AssignRole runs only every 0.35 s, so m_Role may come from an earlier frame.
            AssignRole(predicted, defendMouth);

            float myDistToBall = Vector3.Distance(Flat(transform.position), Flat(predicted));
            // The ball counts as in our half when it is nearer our goal mouth than theirs; danger
            // means within 16 m of our mouth.
            bool ballInOurHalf = Vector3.Distance(Flat(predicted), Flat(defendMouth))
                                 < Vector3.Distance(Flat(predicted), Flat(attackMouth));
            bool ballDangerNow = Vector3.Distance(Flat(predicted), Flat(defendMouth)) < 16f;

            // A moving ball whose trajectory reaches our goal is a threat for every role.
            bool ballThreatensOwnGoal = m_DefendGoalCol != null
                && ballVel.sqrMagnitude > 4f
                && FootballBall.TrajectoryIntersectsGoal(
                        ballPos, ballVel,
                        m_BallBody != null && m_BallBody.useGravity ? Physics.gravity : Vector3.zero,
                        m_DefendGoalCol.bounds);

            Vector3 moveTarget;
            bool sprint = false;
            bool seekBall = false;

            switch (m_Role)
            {
                case Role.First:
                    // The chaser always goes for the ball and sprints while more than 3 m from its
                    // chosen spot.
                    seekBall = true;
                    Vector3 shootSpot = ShootingSpot(predicted, scoreDir, radius, defendMouth);
                    moveTarget = shootSpot;
                    sprint = Vector3.Distance(Flat(transform.position), Flat(shootSpot)) > 3f;
                    break;

                case Role.Support:
                    // Trail behind the ball on the scoring line, offset by our lane;
                    // drop to the goal side when the ball threatens our goal.
                    moveTarget = predicted - scoreDir * 11f
                               + Vector3.Cross(Vector3.up, scoreDir) * m_Lane;
                    sprint = myDistToBall > 18f;
                    seekBall = myDistToBall < 9f || ballThreatensOwnGoal;
                    if (ballThreatensOwnGoal || (ballDangerNow && myDistToBall < 6f))
                        moveTarget = GoalSide(predicted, defendMouth, 3f);
                    break;

                default: // Defender
                    // The defender stands between ball and goal at 35% of its distance to the
                    // ball, kept within 3 to 8 m: at 20 m away it stands 7 m off the ball, at 5 m
                    // away 3 m.
                    moveTarget = GoalSide(predicted, defendMouth, Mathf.Clamp(myDistToBall * 0.35f, 3f, 8f))
                               + Vector3.Cross(Vector3.up, scoreDir) * (m_Lane * 0.35f);
                    sprint = ballDangerNow || ballThreatensOwnGoal;
                    seekBall = ballInOurHalf || ballThreatensOwnGoal || myDistToBall < 10f;
                    break;
            }

            // Any role within 1.3 times the shot range joins in against a threatening ball.
            if (ballThreatensOwnGoal && myDistToBall < ShootBallRange * 1.3f)
                seekBall = true;

            // Jump for a ball above head height close by.
            if (seekBall && ballPos.y > transform.position.y + k_EyeHeight && myDistToBall < 5f
                && m_Character.IsGrounded && Time.time >= m_NextJump)
            {
                m_Input.BotJump = true;
                m_NextJump = Time.time + 1.8f;
            }

            Drive(moveTarget, sprint);

            // ---- Weapons: shoot the ball when the shot sends it somewhere useful ----
            var weapon = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
            bool shooting = false;

            // A ball shot needs the aim point in range, a direction that IsGoodBallShot accepts,
            // and the ball as the first thing the ray hits.
            if (weapon != null && seekBall)
            {
                Vector3 muzzle = MuzzlePos(weapon);
                Vector3 aimAt = LeadBall(weapon, ballPos, ballVel, radius);
                Vector3 shotDir = (aimAt - muzzle).normalized;

                if (Vector3.Distance(muzzle, aimAt) <= ShootBallRange
                    && IsGoodBallShot(ballPos, shotDir, ballInOurHalf, ballThreatensOwnGoal)
                    && ClearLine(weapon, aimAt, targetIsBall: true))
                {
                    shooting = true;
                    TryFire(weapon, aimAt);
                }
            }

            // Only when the ball is not being shot does the bot look for an opponent to fire at.
            if (!shooting && weapon != null)
            {
                // Otherwise shoot at a visible opponent close to us and the ball.
                var enemy = PickEnemy(ballPos);
                if (enemy != null)
                {
                    shooting = true;
                    TryFire(weapon, LeadPlayer(weapon, enemy));
                }
            }

            if (!shooting)
            {
                // Not shooting resets the reaction timer, so the next shot waits the full
                // ReactionSeconds again.
                m_ShotReadySince = -1f;
                // Watch the ball when going for it, otherwise its predicted position.
                LookAt(seekBall || m_Role == Role.First ? ballPos : predicted);
                if (weapon != null)
                    weapon.AimDirectionOverride = LookDirection();
                ReleaseChargeIfHeld(weapon);
            }

            // Reload runs after firing so it knows whether the bot was busy this frame.
            TryReload(weapon, shooting);
            UpdateStuck();
        }

        /// <summary>Where the chaser takes the ball from: behind it on the scoring line
        /// if already lined up, otherwise off to the side to swing around.</summary>
        Vector3 ShootingSpot(Vector3 ball, Vector3 scoreDir, float ballRadius, Vector3 defendMouth)
        {
            // The approach point lies at least 3.2 m behind the ball, or 2.4 m past its radius if
            // that is more.
            float behind = Mathf.Max(3.2f, ballRadius + 2.4f);
            Vector3 behindBall = ball - scoreDir * behind;

            Vector3 toMe = Flat(transform.position - ball);

            // Already behind the ball: commit the approach, slightly offset by our lane.
            float alignment = -Vector3.Dot(toMe, scoreDir);

            if (alignment > 0.5f)
            {
                return behindBall + Vector3.Cross(Vector3.up, scoreDir) * (m_Lane * 0.15f);
            }

            // Swing around toward the nearer side so we arrive naturally behind it.
            Vector3 side = Vector3.Cross(Vector3.up, scoreDir);
            // The side is flipped to match the side the bot is already on, so the swing never
            // crosses in front of the ball.
            if (Vector3.Dot(toMe, side) < 0f) side = -side;

            float swing = ballRadius + 2.6f;
            // For radius 0.5, swing is 3.1 m; a bot closer than 4.1 m to the ball is pulled back
            // only 0.5 m along the line, otherwise 1.5 m.
            Vector3 swingSpot = ball + side * swing - scoreDir * (toMe.magnitude < swing + 1f ? 0.5f : 1.5f);

            // If we are defending (ball is near our goal) just stay on the line instead.
            if (Vector3.Distance(Flat(ball), Flat(defendMouth)) < 9f)
                return GoalSide(ball, defendMouth, 2.5f);

            return swingSpot;
        }

        /// <summary>The point on the defended-goal side of the ball: between it and the
        /// mouth.</summary>
        static Vector3 GoalSide(Vector3 ball, Vector3 defendMouth, float distanceFromBall)
        {
            Vector3 toGoal = Flat(defendMouth - ball);
            float goalDist = toGoal.magnitude;
            if (goalDist < 0.1f) return defendMouth;
            // The distance is capped at 80% of the ball-to-mouth distance, so the point never
            // passes the mouth: with the ball 5 m out and 8 m asked for, it lands 4 m from the
            // ball.
            return ball + (toGoal / goalDist) * Mathf.Min(distanceFromBall, goalDist * 0.8f);
        }

        /// <summary>
        /// The one teammate who should be chasing the ball is the one predicted to reach it
        /// first. Everyone else supports or defends. Re-evaluated a few times a second with
        /// hysteresis so two bots never flip between chaser and support.
        /// </summary>
        void AssignRole(Vector3 predicted, Vector3 defendMouth)
        {
            if (Time.time < m_NextRole) return;
            m_NextRole = Time.time + 0.35f;

            // Living, spawned teammates, this bot included, are ranked by flat distance to the
            // predicted ball; the two nearest are kept.
            NetworkPlayer firstToArrive = null;
            NetworkPlayer secondToArrive = null;
            float firstDist = float.MaxValue;
            float secondDist = float.MaxValue;
            float myDist = Vector3.Distance(Flat(transform.position), Flat(predicted));
            int teammates = 0;

            var players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || !p.IsSpawned || p.IsDead || p.Team != m_Net.Team) continue;
                teammates++;

                float d = Vector3.Distance(Flat(p.transform.position), Flat(predicted));
                // A little stickiness on the current chaser stops needless role swaps.
                if (p == m_Net && m_Role == Role.First) d -= 2f;

                // A new nearest pushes the old nearest down to second place.
                if (d < firstDist) { secondToArrive = firstToArrive; secondDist = firstDist; firstToArrive = p; firstDist = d; }
                else if (d < secondDist) { secondToArrive = p; secondDist = d; }
            }

            // Only one chaser: the one predicted to arrive first.
            if (firstToArrive == m_Net)
            {
                m_Role = Role.First;
                return;
            }

            // Someone else gets there first. With three or more teammates, the one nearest home defends.
            float myDistToHome = Vector3.Distance(Flat(transform.position), Flat(defendMouth));
            bool nobodyCloserHome = true;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p == m_Net || !p.IsSpawned || p.IsDead || p.Team != m_Net.Team) continue;
                if (Vector3.Distance(Flat(p.transform.position), Flat(defendMouth)) + 1.5f < myDistToHome)
                    nobodyCloserHome = false;
            }
            // With three or more teammates, counting this bot, a non-chaser that nobody beats
            // toward home becomes the defender.
            if (teammates >= 3 && nobodyCloserHome)
            {
                m_Role = Role.Defender;
                return;
            }

            // Second to arrive, or nearly so: support the chaser.
            if (secondToArrive == m_Net || myDist <= secondDist + 0.5f)
            {
                m_Role = Role.Support;
                return;
            }

            // Further back: defend if nobody is closer to home.
            m_Role = nobodyCloserHome ? Role.Defender : Role.Support;
        }

        Vector3 HomeSpot(Vector3 defendMouth, Vector3 attackMouth)
        {
            // The offsets use world X, not a direction relative to the goals; the defender sits at
            // our mouth and the others 45% of the way from our mouth to theirs.
            if (m_Role == Role.Defender)
                return defendMouth + Vector3.right * (m_Lane * 0.4f);
            return Vector3.Lerp(defendMouth, attackMouth, 0.45f) + Vector3.right * m_Lane;
        }

        /// <summary>Only knock the ball if it goes somewhere useful, not toward our own goal.</summary>
        bool IsGoodBallShot(Vector3 ballPos, Vector3 shotDir, bool inOurHalf, bool danger)
        {
            Vector3 flat = Flat(shotDir);
            // A near-vertical shot has no usable flat heading and is rejected.
            if (flat.sqrMagnitude < 0.0001f) return false;
            flat.Normalize();

            // Our goal is tested first, padded 2.5 m on each side, so a shot near our goal is
            // rejected even if it would also hit theirs.
            if (FlatRayHitsGoal(ballPos, flat, m_DefendGoalCol, 2.5f))
                return false;

            if (FlatRayHitsGoal(ballPos, flat, m_AttackGoalCol, 0.5f))
                return true;

            // A missing goal collider makes the fallback equal the ball position, so the direction
            // is zero and its dot products are 0.
            Vector3 attack = Flat(GoalCenter(m_AttackGoalCol, ballPos) - ballPos).normalized;
            Vector3 defend = Flat(ballPos - GoalCenter(m_DefendGoalCol, ballPos)).normalized;

            // Dot above 0.6 accepts shots within about 53 degrees of the attacked goal.
            if (Vector3.Dot(flat, attack) > 0.6f)
                return true;
            // In our half, or under threat, clearances away from our goal also count: within about
            // 72 degrees, or about 96 degrees when threatened.
            if ((inOurHalf || danger) && Vector3.Dot(flat, defend) > (danger ? -0.1f : 0.3f))
                return true;

            return false;
        }

        /// <summary>Would this flat heading put the ball into the goal mouth?</summary>
        static bool FlatRayHitsGoal(Vector3 origin, Vector3 flatDir, Collider goal, float widthPadding)
        {
            if (goal == null) return false;
            var b = goal.bounds;
            // Expand grows the size, so each horizontal side moves out by widthPadding.
            b.Expand(new Vector3(widthPadding * 2f, 0f, widthPadding * 2f));
            var c = b.center;
            b.center = new Vector3(c.x, 0f, c.z);
            // The box is recentred at y = 0 and made 100 m tall, so only the horizontal footprint
            // decides the test.
            b.extents = new Vector3(b.extents.x, 50f, b.extents.z);
            // Hits further than 120 m along the ray are not counted.
            return b.IntersectRay(new Ray(Flat(origin), flatDir), out float t) && t < 120f;
        }

        static Vector3 GoalCenter(Collider goal, Vector3 fallback)
        {
            return goal != null ? goal.bounds.center : fallback;
        }

        NetworkPlayer PickEnemy(Vector3 ballPos)
        {
            NetworkPlayer best = null;
            float bestScore = float.MaxValue;

            var players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p == m_Net || p.IsDead || !p.IsSpawned || p.Team == m_Net.Team) continue;

                float dMe = Vector3.Distance(transform.position, p.transform.position);
                if (dMe > EngageRange) continue;

                // Lower is better: an opponent 10 m from us and 5 m from the ball scores 10 + 3 =
                // 13.
                float score = dMe + Vector3.Distance(p.transform.position, ballPos) * 0.6f;
                if (score >= bestScore) continue;
                // Line of sight is cast only for candidates that would beat the current best,
                // which saves raycasts.
                if (!HasLineOfSight(p)) continue;

                best = p;
                bestScore = score;
            }
            return best;
        }

        void TryFire(WeaponController weapon, Vector3 aimPoint)
        {
            // The bot turns toward the aim point this frame, and the error that remains decides
            // whether it may fire.
            float aimError = LookAt(aimPoint);

            Vector3 muzzle = MuzzlePos(weapon);
            Vector3 shotDir = (aimPoint - muzzle).normalized;

            // Rotate the muzzle direction by the gap between the eye-to-target ray and
            // the current look direction.
            Vector3 eye = EyePos();
            Vector3 lookDir = LookDirection();
            // The rotation from the true eye-to-target ray to the current view is applied to the
            // muzzle direction, so the shot leaves along where the bot actually looks; once aim is
            // on target, this rotation is identity.
            Quaternion align = Quaternion.FromToRotation((aimPoint - eye).normalized, lookDir);

            if (Time.time >= m_NextAimNoise)
            {
                m_NextAimNoise = Time.time + 0.35f;
                // insideUnitSphere has length at most 1, so each Euler component stays within plus
                // or minus AimErrorDegrees.
                m_AimNoise = Random.insideUnitSphere * AimErrorDegrees;
            }

            weapon.AimDirectionOverride = Quaternion.Euler(m_AimNoise) * (align * shotDir);

            if (aimError > FireToleranceDegrees)
            {
                // Start the fire timer afresh once we actually have the target lined up.
                m_ShotReadySince = -1f;

                // Keep a charge going until it actually fires, even if nose-to-target wobbles.
                if (m_ChargeReleaseAt > 0f && Time.time < m_ChargeReleaseAt + 1.5f)
                {
                    m_Input.BotFire = true;
                    return;
                }

                ReleaseChargeIfHeld(weapon);
                return;
            }

            if (m_ShotReadySince < 0f)
                m_ShotReadySince = Time.time;

            // ---- Charged shots: wind up, hold, release ----
            if (weapon.ShootType == WeaponShootType.Charge)
            {
                // While the release time is ahead, fire is held; the first frame after it, fire is
                // left false from Update, which lets the weapon release, and the cooldown starts.
                if (m_ChargeReleaseAt > 0f)
                {
                    if (Time.time < m_ChargeReleaseAt)
                    {
                        m_Input.BotFire = true; // holding charge
                        return;
                    }

                    m_ChargeReleaseAt = -1f;
                    m_NextShot = Time.time + ShotInterval;
                    return; // released
                }

                // A charge starts only after the reaction delay and the shot cooldown have both
                // passed.
                if (Time.time - m_ShotReadySince >= ReactionSeconds && Time.time >= m_NextShot)
                {
                    m_ChargeReleaseAt = Time.time + ChargeHoldSeconds;
                    m_Input.BotFire = true;
                }
                return;
            }

            if (Time.time - m_ShotReadySince < ReactionSeconds || Time.time < m_NextShot)
                return;

            m_Input.BotFire = true;
            // For an automatic weapon with a 0.1 s delay and ShotInterval 0.55, the next shot
            // comes 0.1 s later; a semi weapon with a 0.8 s delay waits 0.8 s.
            m_NextShot = Time.time + (weapon.ShootType == WeaponShootType.Automatic
                ? Mathf.Min(ShotInterval, weapon.DelayBetweenShots)
                : Mathf.Max(ShotInterval, weapon.DelayBetweenShots));
        }

        void ReleaseChargeIfHeld(WeaponController weapon)
        {
            // Clearing the field is enough to release, because BotFire was reset to false at the
            // top of Update.
            if (m_ChargeReleaseAt < 0f) return;
            m_ChargeReleaseAt = -1f;
            m_NextShot = Time.time + ShotInterval;
        }

        /// <summary>Predict where the ball will be so the projectile arrives on it.</summary>
        Vector3 LeadBall(WeaponController weapon, Vector3 ballPos, Vector3 ballVel, float radius)
        {
            Vector3 muzzle = MuzzlePos(weapon);
            GetProjectile(weapon, out float speed, out float gravity);

            Vector3 aim = ballPos;
            // Without lead, or with no projectile speed, the ball's current position is used.
            if (LeadTargets && speed > 0.1f)
            {
                // A ball in the air also falls under gravity during the flight time.
                bool airborne = m_BallBody != null && m_BallBody.useGravity
                                && ballPos.y > radius * 1.5f;
                // Two passes refine the flight time: distance 20 m at speed 40 gives t = 0.5, so a
                // ball moving at (4, 0, 0) is aimed 2 m ahead, and the second pass measures the
                // distance to that new point.
                for (int iter = 0; iter < 2; iter++)
                {
                    float t = Vector3.Distance(muzzle, aim) / speed;
                    aim = ballPos + ballVel * t;
                    if (airborne)
                        aim += Physics.gravity * (0.5f * t * t);
                    // The aim is kept at least 0.6 radii above the ground, so a predicted fall
                    // never aims below the floor.
                    aim.y = Mathf.Max(aim.y, radius * 0.6f);
                }
            }

            // The drop compensation uses the led point, not the ball's current position.
            return GravityComp(muzzle, aim, speed, gravity);
        }

        Vector3 LeadPlayer(WeaponController weapon, NetworkPlayer enemy)
        {
            Vector3 target = AimPoint(enemy);
            Vector3 muzzle = MuzzlePos(weapon);
            GetProjectile(weapon, out float speed, out float gravity);

            if (LeadTargets && speed > 0.1f)
            {
                var cc = enemy.GetComponent<CharacterController>();
                Vector3 vel = cc != null ? cc.velocity : Vector3.zero;
                float t = Vector3.Distance(muzzle, target) / speed;
                // Only horizontal velocity is led, in one pass, since jumps would throw the
                // prediction off.
                target += Flat(vel) * t;
            }

            return GravityComp(muzzle, target, speed, gravity);
        }

        /// <summary>Aiming straight at a point sags the shot below it; lift the aim by the
        /// projected drop so the bullet arrives where we are looking.</summary>
        static Vector3 GravityComp(Vector3 muzzle, Vector3 target, float speed, float gravity)
        {
            if (gravity <= 0f || speed <= 0.1f) return target;
            float t = Vector3.Distance(muzzle, target) / speed;
            // At 30 m with speed 60, t is 0.5 s; with gravity 20, the aim rises 0.5 × 20 × 0.25 =
            // 2.5 m.
            return target + Vector3.up * (0.5f * gravity * t * t);
        }

        static void GetProjectile(WeaponController weapon, out float speed, out float gravity)
        {
            speed = 0f;
            gravity = 0f;
            // Speed and gravity stay at 0 when no standard projectile is found, which turns off
            // both lead and drop compensation.
            if (weapon == null || weapon.ProjectilePrefab == null) return;
            var proj = weapon.ProjectilePrefab.GetComponent<ProjectileStandard>();
            if (proj == null) return;
            speed = proj.Speed;
            gravity = proj.GravityDownAcceleration;
        }

        /// <summary>Muzzle → aim clear of anything but our own body (the ball counts as clear).</summary>
        bool ClearLine(WeaponController weapon, Vector3 target, bool targetIsBall)
        {
            Vector3 muzzle = MuzzlePos(weapon);
            Vector3 to = target - muzzle;
            float dist = to.magnitude;
            if (dist < 0.3f) return true;

            // The ray runs 0.5 m past the target over all layers, ignoring triggers, so the ball
            // itself is reached.
            int count = Physics.RaycastNonAlloc(muzzle, to / dist, s_Hits, dist + 0.5f, ~0,
                QueryTriggerInteraction.Ignore);

            float closestDist = float.MaxValue;
            Collider closest = null;
            for (int i = 0; i < count; i++)
            {
                var col = s_Hits[i].collider;
                if (col == null || s_Hits[i].distance >= closestDist) continue;
                // Colliders on our own body are skipped.
                if (col.GetComponentInParent<NetworkPlayer>() == m_Net) continue; // own body
                closestDist = s_Hits[i].distance;
                closest = col;
            }

            if (closest == null) return true;
            // For the ball, the nearest hit must belong to the ball; anything else in front blocks
            // it.
            if (targetIsBall) return closest.GetComponentInParent<FootballBall>() != null;

            // Anything hit well before the target blocks the shot.
            return closestDist >= dist - 0.4f;
        }

        bool HasLineOfSight(NetworkPlayer enemy)
        {
            Vector3 from = EyePos();
            Vector3 to = AimPoint(enemy) - from;
            float dist = to.magnitude;
            if (dist < 0.2f) return true;

            // The ray runs from the eye to the enemy's aim point, skipping our own colliders.
            int count = Physics.RaycastNonAlloc(from, to / dist, s_Hits, dist, ~0,
                QueryTriggerInteraction.Ignore);

            float closestDist = float.MaxValue;
            Collider closest = null;
            for (int i = 0; i < count; i++)
            {
                var col = s_Hits[i].collider;
                if (col == null || s_Hits[i].distance >= closestDist) continue;
                if (col.GetComponentInParent<NetworkPlayer>() == m_Net) continue;
                closestDist = s_Hits[i].distance;
                closest = col;
            }

            // Sight is clear if nothing is hit or the nearest hit belongs to that enemy.
            return closest == null || closest.GetComponentInParent<NetworkPlayer>() == enemy;
        }

        /// <summary>Yaw + pitch toward a world point. Returns the aim error in degrees.</summary>
        float LookAt(Vector3 worldPoint)
        {
            Vector3 toTarget = worldPoint - EyePos();

            Vector3 flat = Flat(toTarget);
            if (flat.sqrMagnitude > 0.0001f)
            {
                Quaternion yaw = Quaternion.LookRotation(flat.normalized, Vector3.up);
                // Yaw turns by at most TurnSpeed × deltaTime degrees this frame.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, yaw, TurnSpeed * Time.deltaTime);
            }

            if (m_Character != null && toTarget.sqrMagnitude > 0.01f)
            {
                // Pitch is negated because a positive X rotation tilts the view down: a target 10
                // m ahead and 2 m up gives about -11.3 degrees.
                float wantedPitch = -Mathf.Asin(Mathf.Clamp(toTarget.y / toTarget.magnitude, -1f, 1f)) * Mathf.Rad2Deg;
                float currentPitch = m_Character.CameraVerticalAngle;
                // The wanted pitch is clamped to plus or minus 80 degrees before the rate limit is
                // applied.
                float newPitch = Mathf.MoveTowardsAngle(currentPitch, Mathf.Clamp(wantedPitch, -80f, 80f), PitchSpeed * Time.deltaTime);
                m_Character.SetCameraPitch(newPitch);
            }

            // The angle is measured after this frame's turn, so it is the error that remains.
            return toTarget.sqrMagnitude > 0.0001f ? Vector3.Angle(LookDirection(), toTarget) : 0f;
        }

        /// <summary>The direction the aim currently follows (yaw + pitch).</summary>
        Vector3 LookDirection()
        {
            float pitch = m_Character != null ? m_Character.CameraVerticalAngle : 0f;
            // Built from body yaw and camera pitch, matching how LookAt steers both.
            return transform.rotation * Quaternion.Euler(pitch, 0f, 0f) * Vector3.forward;
        }

        Vector3 EyePos()
        {
            if (m_Character != null && m_Character.PlayerCamera != null)
                return m_Character.PlayerCamera.transform.position;
            return transform.position + Vector3.up * k_EyeHeight;
        }

        Vector3 MuzzlePos(WeaponController weapon)
        {
            if (weapon != null && weapon.WeaponMuzzle != null)
                return weapon.WeaponMuzzle.position;
            // Without a muzzle, shots are measured from the eye.
            return EyePos();
        }

        void Drive(Vector3 worldMoveTarget, bool sprint)
        {
            Vector3 toTarget = Flat(worldMoveTarget - transform.position);

            // In local space the length equals the distance up to 1 m, so the bot slows inside the
            // last metre and stops within 0.2 m.
            Vector3 localDir = transform.InverseTransformDirection(toTarget);
            if (localDir.sqrMagnitude > 1f) localDir.Normalize();
            else if (localDir.sqrMagnitude < 0.04f) localDir = Vector3.zero;

            float facing = Vector3.Dot(Flat(transform.forward), toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : transform.forward);
            // When the target lies within about 69 degrees of facing, the forward input is raised
            // to at least 0.75, so the bot runs forward instead of strafing.
            if (facing > 0.35f && localDir.sqrMagnitude > 0.04f)
            {
                localDir.z = Mathf.Max(localDir.z, 0.75f);
                localDir = Vector3.ClampMagnitude(localDir, 1f);
            }

            m_Input.BotMove = localDir;
            // Sprint also needs movement and a target within about 78 degrees of facing.
            m_Input.BotSprint = sprint && localDir.sqrMagnitude > 0.05f && facing > 0.2f;
        }

        void UpdateStuck()
        {
            float moved = Vector3.Distance(Flat(transform.position), Flat(m_LastPos));
            // The threshold is 0.06 m per 60 fps frame, scaled by frame time: at 30 fps it is 0.12
            // m.
            if (m_Input.BotMove.sqrMagnitude > 0.05f && moved < 0.06f * Mathf.Max(1f, Time.deltaTime * 60f))
                m_StuckTimer += Time.deltaTime;
            else
                m_StuckTimer = 0f;

            // After 0.65 s stuck, the lane flips and the bot moves diagonally forward toward the
            // new side, sprinting, with a jump if grounded and 2 s have passed.
            if (m_StuckTimer > 0.65f)
            {
                m_Lane = -m_Lane;
                Vector3 unstuck = transform.right * Mathf.Sign(m_Lane) + transform.forward;
                m_Input.BotMove = transform.InverseTransformDirection(Flat(unstuck).normalized);
                m_Input.BotSprint = true;

                if (m_Character.IsGrounded && Time.time >= m_NextJump)
                {
                    m_Input.BotJump = true;
                    m_NextJump = Time.time + 2f;
                }
                m_StuckTimer = 0f;
            }

            m_LastPos = transform.position;
        }

        void TryReload(WeaponController weapon, bool busy)
        {
            if (weapon == null || weapon.IsReloading || weapon.IsCharging)
                return;

            // Below 20% ammo it always reloads; below 60% only when not firing and the weapon
            // lacks automatic reload.
            if (weapon.CurrentAmmoRatio < 0.2f || (!busy && !weapon.AutomaticReload && weapon.CurrentAmmoRatio < 0.6f))
                weapon.StartReloadAnimation();
        }

        /// <summary>True while this bot is inside one of the two goal volumes.</summary>
        bool IsInGoalVolume(out Vector3 escape)
        {
            escape = m_PitchCenter;
            // The attacked goal is checked first, so its mouth wins if both volumes contain the
            // bot.
            if (Contains(m_AttackGoalCol))
            {
                escape = GoalMouth(m_AttackGoal, m_AttackGoalCol);
                return true;
            }
            if (Contains(m_DefendGoalCol))
            {
                escape = GoalMouth(m_DefendGoal, m_DefendGoalCol);
                return true;
            }
            return false;
        }

        /// <summary>Tests a point just above the feet.</summary>
        bool Contains(Collider col)
        {
            // Uses the axis-aligned bounds, 0.5 m above the pivot, so a bot standing on the goal
            // edge is not counted.
            return col != null && col.bounds.Contains(transform.position + Vector3.up * 0.5f);
        }

        /// <summary>The floor point just in front of a goal, in the open.</summary>
        Vector3 GoalMouth(GoalTrigger goal, Collider col)
        {
            if (goal == null)
                return m_PitchCenter;

            var center = col != null ? col.bounds.center : goal.transform.position;
            // The mouth faces the pitch centre, falling back to the goal's back side and then to
            // world forward when the centre sits on the goal.
            Vector3 outward = Flat(m_PitchCenter - center);
            if (outward.sqrMagnitude < 0.01f)
                outward = Flat(-goal.transform.forward);
            if (outward.sqrMagnitude < 0.01f)
                outward = Vector3.forward;

            // The offset clears the larger horizontal extent by 3.5 m: extents (3, 2, 1.5) put the
            // mouth 6.5 m from the centre, at a height of 1 m.
            float clearance = col != null
                ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) + 3.5f
                : 4f;
            return FlatY(center + outward.normalized * clearance, 1f);
        }

        static Vector3 AimPoint(NetworkPlayer player)
        {
            var actor = player.GetComponent<Actor>();
            if (actor != null && actor.AimPoint != null)
                return actor.AimPoint.position;
            // Without an actor aim point, the bot aims 1.15 m above the player's pivot.
            return player.transform.position + Vector3.up * 1.15f;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        static Vector3 FlatY(Vector3 v, float y) { v.y = y; return v; }
    }
}
