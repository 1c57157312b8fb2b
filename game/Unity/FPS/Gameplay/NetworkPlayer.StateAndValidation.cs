/*
 * Holds a networked player's replicated state and the server-side checks on what its client sends.
 * SyncVars carry team, health, animation, scoreboard, lobby pose and identity, and the change
 * handlers at the end turn updates into refresh calls and events. Shot requests go through
 * ValidateAndSimulateShot: it checks state, input and muzzle position, charges a per-weapon ammo
 * and fire-rate budget, and only then spawns projectiles. ValidateBodyTouch and SampleMovement
 * check ball contact and travel distance in the same way, and correct the player when samples
 * fail. Every rejection path reports through RejectShot or diagnostics, and suspicious ones also
 * go through RecordSuspicion, which counts them and raises ServerSuspicion.
 */
using Unity.FPS.Game;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.FPS.Gameplay
{
    // Server-authoritative player body: networking and team identity around the
    // movement, health and weapon components.
    public partial class NetworkPlayer : NetworkBehaviour
    {
        // ---------------------------------------------------------- synced state
        public readonly SyncVar<int> _team = new SyncVar<int>();
        public readonly SyncVar<float> _health = new SyncVar<float>();
        public readonly SyncVar<bool> _isDead = new SyncVar<bool>();
        /// <summary>
        /// Pitch is sent at most every 0.033 seconds, so rapid look changes are batched rather than
        /// sent each frame.
        /// </summary>
        public readonly SyncVar<float> _lookPitch = new SyncVar<float>(new SyncTypeSettings(0.033f));
        /// <summary>
        /// Starts at -1, below any valid slot index.
        /// </summary>
        public readonly SyncVar<int> _weaponIndex = new SyncVar<int>(-1);
        public readonly SyncVar<int> _spawnSlot = new SyncVar<int>(0);
        /// <summary>
        /// Three '|' separated entries, all starting with the same default value.
        /// </summary>
        public string WeaponSkinLoadout { get; private set; } = "factory|factory|factory";

        [Header("Combat")]
        public float RespawnDelay = 3f;

        // Animation state, replicated to everyone.
        public readonly SyncVar<float> _animSpeed = new SyncVar<float>(new SyncTypeSettings(0.05f, Channel.Unreliable));
        public readonly SyncVar<bool> _animGrounded = new SyncVar<bool>(true);
        public readonly SyncVar<bool> _crouched = new SyncVar<bool>();

        /// <summary>
        /// OnIsBotChanged reapplies ownership whenever this flips.
        /// </summary>
        public readonly SyncVar<bool> _isBot = new SyncVar<bool>();

        // Player identity for the scoreboard.
        public readonly SyncVar<string> _displayName = new SyncVar<string>(string.Empty);
        public readonly SyncVar<ulong> _steamId = new SyncVar<ulong>(0UL);

        // ------------------------------------------------ match scoreboard
        public readonly SyncVar<int> _kills = new SyncVar<int>();
        public readonly SyncVar<int> _goals = new SyncVar<int>();
        public readonly SyncVar<int> _deaths = new SyncVar<int>();
        public readonly SyncVar<int> _assists = new SyncVar<int>();
        public readonly SyncVar<int> _saves = new SyncVar<int>();
        // ------------------------------------------------ party lobby
        public readonly SyncVar<bool> _isReady = new SyncVar<bool>();
        public readonly SyncVar<bool> _partyLobby = new SyncVar<bool>();

        /// <summary>
        /// A send interval of zero on the reliable channel, so lobby position and rotation go out
        /// without batching and are not dropped.
        /// </summary>
        public readonly SyncVar<Vector3> _lobbyPos = new SyncVar<Vector3>(new SyncTypeSettings(0f, Channel.Reliable));
        public readonly SyncVar<Quaternion> _lobbyRot = new SyncVar<Quaternion>(new SyncTypeSettings(0f, Channel.Reliable));

        public readonly SyncVar<ulong> _matchPartyId = new SyncVar<ulong>();

        // ---------------------------------------------------------- replay
        private Vector3 m_ReplayEyeOffset = new Vector3(0f, 1.6f, 0f);
        private float m_ReplayEyeFov = 75f;
        private int m_LastNotifiedWeapon = -999;

        private string m_CharacterSetupJson = string.Empty;
        private float m_ClientStartedAt = -1f;

        /// <summary>
        /// The Min attributes keep inspector values at or above these floors. The sample count
        /// cannot go below 2, so a single bad sample never causes a snap back.
        /// </summary>
        [Header("Server validation")]
        [Min(0.1f)] public float MovementSampleSeconds = 0.25f;
        [Min(1f)] public float MovementLatencyAllowance = 6f;
        [Min(2f)] public int InvalidMovementSamplesBeforeCorrection = 4;
        [Min(0.1f)] public float ShotOriginAllowance = 4f;
        /// <summary>
        /// Keyed by weapon slot index. An entry is created lazily on the first validated shot with
        /// that slot and then kept for the player's lifetime.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ShotBudget> m_ShotBudgets = new System.Collections.Generic.Dictionary<int, ShotBudget>();
        private float m_LastValidatedJump = -10f, m_LastValidatedWall = -10f;
        /// <summary>
        /// Token bucket state for RpcAllowed, one slot per RpcKind. Tokens are the remaining
        /// allowance, Stamp is the last refill time, and Primed marks a bucket already filled to
        /// its burst.
        /// </summary>
        private readonly float[] m_RpcTokens = new float[(int)RpcKind.Count];
        private readonly float[] m_RpcStamp = new float[(int)RpcKind.Count];
        private readonly bool[] m_RpcPrimed = new bool[(int)RpcKind.Count];


        // -------------------------------------------------- body ball hit
        void ApplyBallShot(Vector3 velocity, float damage)
        {
            // Takes the ball from the game manager when there is one, and otherwise searches the
            // scene.
            FootballBall ball = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : FindFirstObjectByType<FootballBall>();
            if (ball == null)
            {
                return;
            }
            // The touch is registered before the impulse, whether or not ApplyShot accepts it.
            // Diagnostics record the accepted flag.
            ball.RegisterTouch(this);
            bool accepted = ball.ApplyShot(velocity, damage, ObjectId);
            MatchNetworkDiagnostics.Instance?.BallImpulse(Owner, accepted);
        }

        /// <summary>
        /// Same lookup and touch registration as ApplyBallShot, but applies a body hit and reports
        /// nothing to diagnostics.
        /// </summary>
        void ApplyBallBodyHit(Vector3 playerVelocity, Vector3 moveDirection, float bodyHitForce)
        {
            FootballBall ball = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : FindFirstObjectByType<FootballBall>();
            if (ball == null)
            {
                return;
            }
            ball.RegisterTouch(this);
            ball.ApplyBodyHit(playerVelocity, moveDirection, bodyHitForce, ObjectId);
        }

        public void NotifyChargeStarted()
        {
            // Only a spawned, locally simulated player forwards the active weapon index. For
            // remote charge shots, ValidateAndSimulateShot rejects the shot while
            // budget.ChargeStarted is negative.
            if (IsSpawned && IsLocallySimulated && m_Weapons != null)
            {
                ServerBeginCharge(m_Weapons.ActiveWeaponIndex);
            }
        }

        public void NotifyMovementJump(int kind, Vector3 normal)
        {
            if (IsSpawned && IsLocallySimulated)
            {
                ServerMovementJump(kind, normal);
            }
        }
        /// <summary>
        /// Sweeps a 0.2-radius sphere from 0.5 above the feet down 0.65, so it reaches 0.35 below
        /// them. Only surfaces with normal.y above 0.5 (under 60 degrees of slope) count, and the
        /// player's own colliders and other players are ignored.
        /// </summary>
        bool NearGround()
        {
            foreach (RaycastHit h in Physics.SphereCastAll(transform.position + Vector3.up * 0.5f, 0.2f, Vector3.down, 0.65f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!h.transform.IsChildOf(transform) && h.collider.GetComponentInParent<NetworkPlayer>() == null && h.normal.y > 0.5f) return true;
            return false;
        }

        public void ServerHealPickup(float amount)
        {
            // Rejects calls off the server, dead players, NaN or infinity, and zero or negative
            // amounts.
            if (!IsServerStarted || _isDead.Value || m_Health == null || !float.IsFinite(amount) || amount <= 0f) return;
            m_Health.Heal(amount);
            // Copies CurrentHealth after Heal instead of adding the amount, so the synced value
            // matches whatever Heal actually applied.
            _health.Value = m_Health.CurrentHealth;
        }

        public bool ServerGrantJetpackPickup(float duration)
        {
            if (!IsServerStarted || _isDead.Value)
            {
                return false;
            }
            Jetpack jetpack = GetComponent<Jetpack>();
            if (jetpack == null)
            {
                return false;
            }
            // A positive duration grants a timed unlock. Zero or less asks for a permanent unlock,
            // and the method returns false if that fails.
            if (duration > 0f) jetpack.GrantTimedUnlock(duration);
            else if (!jetpack.TryUnlock()) return false;
            // The owner's client is told only when it is not the one simulating here. A locally
            // simulated player already holds the jetpack state.
            if (!IsLocallySimulated && Owner != null && Owner.IsActive)
            {
                TargetGrantJetpack(Owner, duration);
            }
            return true;
        }

        /// <summary>
        /// Shared by every vector check below to reject NaN and infinity before any distance math.
        /// </summary>
        public static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        bool RpcAllowed(RpcKind kind)
        {
            // The index addresses the token arrays, which hold one slot per RpcKind below Count.
            int index = (int)kind;
            // Rate is tokens refilled per second and burst is the cap. Kinds not listed get 3 per
            // second with a burst of 6. For example, Weapon allows 8 instant calls, then one every
            // 0.1 seconds.
            float rate = kind == RpcKind.Presentation ? 60f : kind == RpcKind.Crouch ? 12f : kind == RpcKind.Weapon ? 10f : kind == RpcKind.Identity ? 1f : kind == RpcKind.Cosmetic ? 4f : 3f;
            float burst = kind == RpcKind.Presentation ? 30f : kind == RpcKind.Crouch ? 10f : kind == RpcKind.Weapon ? 8f : kind == RpcKind.Identity ? 8f : kind == RpcKind.Cosmetic ? 20f : 6f;
            float now = Time.unscaledTime;
            // On first use the bucket starts full, so the first burst passes at once.
            if (!m_RpcPrimed[index])
            {
                m_RpcPrimed[index] = true; m_RpcTokens[index] = burst; m_RpcStamp[index] = now;
            }
            // Refill is based on unscaled time, so pausing or slowing the game does not change the
            // allowance. After 0.05 seconds, a Weapon bucket at 7 tokens rises to 7.5.
            m_RpcTokens[index] = Mathf.Min(burst, m_RpcTokens[index] + (now - m_RpcStamp[index]) * rate);
            m_RpcStamp[index] = now;
            if (m_RpcTokens[index] < 1f)
            {
                // Every rejection counts as suspicion. The caller is expected to drop the RPC when
                // this returns false.
                RecordSuspicion(kind + " RPC flood");
                return false;
            }
            m_RpcTokens[index] -= 1f;
            return true;
        }

        /// <summary>
        /// Null, empty or whitespace input returns an empty string.
        /// </summary>
        public static string SanitizeDisplayName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var builder = new System.Text.StringBuilder(Mathf.Min(name.Length, k_MaxDisplayNameLength));
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Drops control characters and angle brackets, and stops at k_MaxDisplayNameLength
                // kept characters. For example, "  <b>Al</b>  " becomes "bAl/b".
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                builder.Append(c);
                if (builder.Length >= k_MaxDisplayNameLength) break;
            }
            // Trims again because removed characters can leave spaces at either end.
            return builder.ToString().Trim();
        }
        void RecordSuspicion(string reason)
        {
            // The counter grows for the life of the object, and listeners receive the reason text.
            m_SuspiciousEvents++;
            ServerSuspicion?.Invoke(this, reason);
        }

        /// <summary>
        /// Always returns false, so callers can write return RejectShot(...).
        /// </summary>
        bool RejectShot(ShotRejection reason)
        {
            MatchNetworkDiagnostics.Instance?.ShotResult(Owner, reason);
            return false;
        }

        bool ValidateAndSimulateShot(int index, Vector3 origin, Vector3 direction, float charge, Vector3 cameraPosition, Vector3 cameraForward, uint sequence)
        {
            // A frozen or inactive state is rejected without suspicion, because shots can
            // legitimately arrive at that moment.
            if (_isDead.Value || m_MatchFrozen || m_PartyLobbyMode || FootballGameManager.Instance == null || FootballGameManager.Instance.IsPlayFrozen) { return RejectShot(ShotRejection.Frozen); }
            // Direction must be roughly unit length: a squared magnitude between 0.5 and 1.5 means
            // a length of about 0.71 to 1.22.
            if (m_Weapons == null || index < 0 || index >= m_Weapons.StartingWeapons.Count || !Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.5f || direction.sqrMagnitude > 1.5f) { RecordSuspicion("invalid shot"); return RejectShot(ShotRejection.InvalidInput); }
            if (!float.IsFinite(charge) || charge < 0f || charge > 1f) { RecordSuspicion("invalid charge"); return RejectShot(ShotRejection.Charge); }
            WeaponController weapon = m_Weapons.StartingWeapons[index];
            if (weapon == null || weapon.ProjectilePrefab == null) { return RejectShot(ShotRejection.Definition); }
            // The torso sits at 0.8 of the current capsule height, so a 1.8 standing capsule gives
            // 1.44 above the feet. Without a character it falls back to 1.6.
            Vector3 torso = transform.position + Vector3.up * (m_Character ? (IsCrouched ? m_Character.CapsuleHeightCrouching : m_Character.CapsuleHeightStanding) * 0.8f : 1.6f);
            // Three distance limits apply: camera to torso and muzzle to torso within
            // ShotOriginAllowance, and camera to muzzle within 3 units.
            if (!Finite(cameraPosition) || !Finite(cameraForward) || cameraForward.sqrMagnitude < 0.5f || cameraForward.sqrMagnitude > 1.5f || Vector3.Distance(cameraPosition, torso) > ShotOriginAllowance || Vector3.Distance(cameraPosition, origin) > 3f || Vector3.Distance(origin, torso) > ShotOriginAllowance) { RecordSuspicion("shot origin"); return RejectShot(ShotRejection.Origin); }
            // Casts from torso to muzzle. The shooter's own colliders, other players and the ball
            // do not count as blockers, so any other hit means the muzzle was pushed through level
            // geometry. The default raycast layers leave out layer 2.
            foreach (RaycastHit hit in Physics.RaycastAll(torso, (origin - torso).normalized, Vector3.Distance(torso, origin), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(transform) && hit.collider.GetComponentInParent<NetworkPlayer>() == null && hit.collider.GetComponentInParent<FootballBall>() == null) { RecordSuspicion("muzzle through wall"); return RejectShot(ShotRejection.Wall); }

            // Uses scaled time, unlike the unscaled clock in RpcAllowed, so ammo and fire credit
            // follow game time.
            float now = Time.time;
            if (!m_ShotBudgets.TryGetValue(index, out ShotBudget budget))
            {
                // The first shot from a slot starts with a full magazine.
                budget = new ShotBudget { Ammo = weapon.MaxAmmo, Updated = now };
                m_ShotBudgets[index] = budget;
            }
            // Only remote clients are checked. The unsigned subtraction makes an older sequence
            // wrap to a huge delta: stored 10 and incoming 9 give 4294967295, which is rejected.
            // Zero means a repeat, and more than 32 means too large a jump.
            if (!IsLocallySimulated) { uint delta = sequence - budget.Sequence; if (delta == 0 || delta > 32) { RecordSuspicion("shot sequence"); return RejectShot(ShotRejection.Sequence); } }
            budget.Sequence = sequence;
            // Auto-reload counts from the later of the last update and the last shot plus the
            // reload delay. With ammo 3, a last shot at 10, delay 1, rate 2 and now at 12, refill
            // starts at 11 and adds 2, giving 5.
            if (weapon.AutomaticReload) budget.Ammo = Mathf.Min(weapon.MaxAmmo, budget.Ammo + Mathf.Max(0f, now - Mathf.Max(budget.Updated, budget.Last + weapon.AmmoReloadDelay)) * weapon.AmmoReloadRate);
            budget.Updated = now;
            if (weapon.ShootType == WeaponShootType.Charge && !IsLocallySimulated)
            {
                // The elapsed wall-clock span is the upper bound: a claimed charge is
                // accepted only after the server-timed charge has actually lasted that long.
                if (budget.ChargeStarted < 0f || charge * Mathf.Max(0f, weapon.MaxChargeDuration) > now - budget.ChargeStarted + 0.15f)
                {
                    RecordSuspicion("impossible charge duration"); return RejectShot(ShotRejection.ChargeTime);
                }
            }
            // Charge weapons cost the start cost plus a share of the charging rate. Every other
            // shot type costs exactly 1.
            float cost = weapon.ShootType == WeaponShootType.Charge ? weapon.AmmoUsedOnStartCharge + charge * weapon.AmmoUsageRateWhileCharging : 1f;
            bool unlimited = PracticeSession.IsActive && PracticeArena.Instance != null && PracticeArena.Instance.UnlimitedAmmo;
            // Rate limiting is an accumulated token budget, not a dead interval measured from
            // the previous validation. One RPC delayed or briefly delivered in a burst is
            // allowed to catch up within a bounded amount, repeated rapid submissions cannot.
            budget.FireCredit = Mathf.Min(2f, budget.FireCredit + Mathf.Max(0f, now - budget.CreditUpdated) / Mathf.Max(0.01f, weapon.DelayBetweenShots));
            budget.CreditUpdated = now;
            // The 0.99 and 0.001 margins absorb float rounding. The reason reported is fire rate
            // when both checks fail.
            if (budget.FireCredit < 0.99f || !unlimited && budget.Ammo < cost - 0.001f) { RecordSuspicion("fire rate/ammo"); return RejectShot(budget.FireCredit < 0.99f ? ShotRejection.FireRate : ShotRejection.Ammo); }
            // Resetting ChargeStarted means each charge shot needs a fresh charge start.
            budget.FireCredit = Mathf.Max(0f, budget.FireCredit - 1f); budget.Last = now; budget.ChargeStarted = -1f; if (!unlimited) budget.Ammo -= cost;
            // A locally simulated shooter gets only the budget bookkeeping. No projectile is
            // spawned here for it.
            if (IsLocallySimulated) return true;

            m_Weapons.EnsureInventorySpawned();
            WeaponController owned = m_Weapons.GetWeaponAtSlotIndex(index);
            if (owned == null)
            {
                // A valid ammo budget with no server-owned weapon is an inventory
                // desync, not a cheating signal, so it is rejected without suspicion.
                return RejectShot(ShotRejection.Inventory);
            }

            // Charge shots scale pellets up: charge 0.3 with 10 bullets per shot gives 3. The loop
            // caps the count at 32.
            int pellets = weapon.ShootType == WeaponShootType.Charge ? Mathf.CeilToInt(charge * weapon.BulletsPerShot) : weapon.BulletsPerShot;
            for (int i = 0; i < Mathf.Clamp(pellets, 0, 32); i++)
            {
                // The sequence and pellet index are passed in, so each pellet of a shot gets its
                // own spread input.
                Vector3 dir = ShotSpread.Direction(direction, weapon.BulletSpreadAngle, sequence, i);
                ProjectileBase p = CombatFxPool.Spawn(weapon.ProjectilePrefab, origin, Quaternion.LookRotation(dir));
                if (p != null)
                {
                    p.Shoot(owned, false, charge, cameraPosition, cameraForward.normalized, BallRewindWindow());
                }
            }
            return true;
        }

        // Ball-contact rewind window for this shooter: the interpolation delay
        // (3 ticks) plus the one-way latency, clamped to 0.15 seconds.
        float BallRewindWindow()
        {
            // With no diagnostics instance the ping is -1, which the max below turns into zero
            // latency.
            int ping = MatchNetworkDiagnostics.Instance != null ? MatchNetworkDiagnostics.Instance.PingFor(Owner) : -1;
            // ping * 0.0005 is half the ping in milliseconds, converted to seconds. A ping of 40
            // at 60 ticks gives 0.02 + 0.05 = 0.07. A ping of 100 at 30 ticks gives 0.15 after
            // clamping.
            return Mathf.Clamp(Mathf.Max(0, ping) * 0.0005f + 3f / Mathf.Max(1, (int)TimeManager.TickRate), 0f, 0.15f);
        }

        void ValidateBodyTouch()
        {
            FootballGameManager game = FootballGameManager.Instance;
            FootballBall ball = game != null ? game.Ball : null;
            // Code 2 covers no ball, frozen play, death, lobby mode and a 0.12-second cooldown
            // between accepted touches.
            if (ball == null || game.IsPlayFrozen || _isDead.Value || m_PartyLobbyMode || Time.time - m_LastBodyTouch < 0.12f)
            {
                MatchNetworkDiagnostics.Instance?.BodyResult(Owner, 2);
                return;
            }
            Vector3 center = transform.position + Vector3.up * 0.6f;
            // A touch passes if the ball is within 2.5 units of the body center now, or if contact
            // history shows contact within the rewind window. Only a failure of both counts as
            // suspicious (code 1).
            if (Vector3.Distance(center, ball.transform.position) > 2.5f && !ball.ContactHistory.HadContact(center, 2.5f, Time.time, BallRewindWindow()))
            {
                MatchNetworkDiagnostics.Instance?.BodyResult(Owner, 1);
                RecordSuspicion("remote ball body contact");
                return;
            }
            MatchNetworkDiagnostics.Instance?.BodyResult(Owner, 0);
            m_LastBodyTouch = Time.time;
            // Uses the velocity derived in SampleMovement, capped at 60. Below a speed of 0.5
            // (squared 0.25) the push falls back to the facing direction.
            Vector3 playerVelocity = Vector3.ClampMagnitude(m_ObservedVelocity, 60f);
            ApplyBallBodyHit(playerVelocity, playerVelocity.sqrMagnitude > 0.25f ? playerVelocity.normalized : transform.forward, m_Character ? m_Character.BodyHitForce : 18f);
        }

        void SampleMovement()
        {
            float now = Time.unscaledTime;
            // A NaN or infinite position is corrected at once to the last valid sample, or to the
            // origin before any sample exists.
            if (!Finite(transform.position))
            {
                RecordSuspicion("non-finite player position");
                Vector3 safePosition = m_HasMovementSample ? m_LastValidPosition : Vector3.zero;
                ApplyTeleportLocal(safePosition, Quaternion.identity);
                if (Owner != null && Owner.IsActive) TargetCorrectMovement(Owner, safePosition);
                return;
            }
            // While sampling is exempt, the baseline resets every call, so time spent in the
            // lobby, frozen, dead or exempt is never measured.
            if (!m_HasMovementSample || m_PartyLobbyMode || m_MatchFrozen || _isDead.Value || now < m_MovementExemptUntil)
            {
                m_HasMovementSample = true; m_LastValidPosition = transform.position; m_LastMovementSample = now; m_LastValidMovementTime = now; m_InvalidMovementSamples = 0; return;
            }
            // Samples are spaced at least MovementSampleSeconds apart.
            if (now - m_LastMovementSample < MovementSampleSeconds) return;
            Vector3 delta = transform.position - m_LastValidPosition;
            // Horizontal limit is the fastest of sprinting on the ground, dashing and sprinting in
            // the air, or 30 without a character.
            float maxSpeed = m_Character ? Mathf.Max(m_Character.MaxSpeedOnGround * m_Character.SprintSpeedModifier, m_Character.DashSpeed, m_Character.MaxSpeedInAir * m_Character.SprintSpeedModifier) : 30f;
            Jetpack jetpack = GetComponent<Jetpack>();
            bool unlimitedJetpack = PracticeSession.IsActive && PracticeArena.Instance != null && PracticeArena.Instance.UnlimitedJetpack;
            float maxVertical = m_Character ? Mathf.Max(m_Character.JumpForce, m_Character.ExtraJumpForce, m_Character.WallJumpUpForce) : 15f;
            // An unlocked or timed jetpack raises the vertical limit by twice its acceleration
            // times its consume duration.
            if (jetpack != null && (jetpack.IsJetpackUnlockedAtStart || jetpack.TimedUnlockRemaining > 0f)) maxVertical += Mathf.Max(0f, jetpack.JetpackAcceleration) * Mathf.Max(0.05f, jetpack.ConsumeDuration) * 2f;
            // Elapsed time runs from the last valid sample. At speed 20 over 0.25 seconds with
            // allowance 6, horizontal travel up to 11 units passes.
            bool bad = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z) > maxSpeed * (now - m_LastValidMovementTime) + MovementLatencyAllowance || (!unlimitedJetpack && delta.y > maxVertical * (now - m_LastValidMovementTime) + MovementLatencyAllowance);
            if (bad)
            {
                RecordSuspicion("movement envelope");
                // A bad sample does not move the last valid position, so the next window is
                // measured from that same point and time. Only InvalidMovementSamplesBeforeCorrection
                // bad samples in a row trigger a snap back.
                m_InvalidMovementSamples++;
                if (!Finite(transform.position) || m_InvalidMovementSamples >= InvalidMovementSamplesBeforeCorrection)
                {
                    Vector3 correction = m_LastValidPosition;
                    ApplyTeleportLocal(correction, Quaternion.identity);
                    if (Owner != null && Owner.IsActive) TargetCorrectMovement(Owner, correction);
                    m_InvalidMovementSamples = 0;
                }
            }
            else { m_ObservedVelocity = delta / (now - m_LastValidMovementTime); m_LastValidPosition = transform.position; m_LastValidMovementTime = now; m_InvalidMovementSamples = 0; }
            m_LastMovementSample = now;
        }
        /// <summary>
        /// Static, so it is shared by every player instance. The initial capacity is 8.
        /// </summary>
        static readonly System.Collections.Generic.List<NetworkPlayer> s_ActivePlayers = new System.Collections.Generic.List<NetworkPlayer>(8);

        static readonly string[] BotNames = { "Bot Peter", "Bot Bob", "Bot Jaeger" };

        /// <summary>
        /// Static counter shared by all instances, starting at 1.
        /// </summary>
        static int s_NextHumanPlayerNumber = 1;

        void OnTeamChanged(int prev, int next, bool asServer)
        {
            if (m_AnimDriver != null) m_AnimDriver.RefreshTeamOutline();
        }
        void OnIsBotChanged(bool prev, bool next, bool asServer)
        {
            ApplyOwnership();
        }
        void OnDisplayNameChanged(string prev, string next, bool asServer)
        {
            PlayerNameTag tag = GetComponent<PlayerNameTag>();
            if (tag != null) tag.Refresh();
            OnPartyIdentityChanged?.Invoke(this);
        }
        void OnSteamIdChanged(ulong prev, ulong next, bool asServer)
        {
            OnPartyIdentityChanged?.Invoke(this);
        }
        void OnKillsChanged(int prev, int next, bool asServer)
        {
            OnMatchStatsChanged?.Invoke(this);
        }
        void OnGoalsChanged(int prev, int next, bool asServer)
        {
            OnMatchStatsChanged?.Invoke(this);
            // Goals and saves also hand prev, next and asServer to RaiseStatFeed.
            RaiseStatFeed(MatchFeedKind.Goal, prev, next, asServer);
        }
        void OnSavesChanged(int prev, int next, bool asServer)
        {
            OnMatchStatsChanged?.Invoke(this);
            RaiseStatFeed(MatchFeedKind.Save, prev, next, asServer);
        }
        void OnDeathsChanged(int prev, int next, bool asServer)
        {
            OnMatchStatsChanged?.Invoke(this);
        }
        void OnAssistsChanged(int prev, int next, bool asServer)
        {
            OnMatchStatsChanged?.Invoke(this);
        }
    }
}
