/*
 * Each simulated frame runs in a fixed order: ground check (which refills air jumps), crouch
 * toggle, capsule height easing, look and movement, then the ball-touch test. Movement builds
 * CharacterVelocity from input, easing toward a target on the ground and accelerating with a speed
 * cap in the air. While a dash or knockback window is open, those steps are skipped. The
 * controller then moves, and velocity into any surface reported by OnControllerColliderHit during
 * the move is removed. Each jump starts a short window in which the ground is ignored.
 * MarkDeadFromArena stops all of this until ReviveFromArena.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// First-person movement: turns and pitches from the look input, walks, sprints, crouches,
    /// jumps (ground, extra air jumps, wall jumps) and dashes, moving the CharacterController.
    /// Runs only where the character is simulated (the owner, or the server for a bot); the
    /// NetworkPlayer enables it there and is told of every jump and ball touch.
    /// </summary>
    [RequireComponent(typeof(CharacterController), typeof(PlayerInputHandler))]
    public class PlayerCharacterController : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Camera of the first-person view; pitched by the look input")]
        public Camera PlayerCamera;

        [Header("General")]
        public float GravityDownForce = 20f;
        /// <summary>
        /// A mask of -1 includes every layer.
        /// </summary>
        public LayerMask GroundCheckLayers = -1;
        /// <summary>
        /// While grounded, this is added to the controller's skin width as the ground check reach.
        /// </summary>
        public float GroundCheckDistance = 0.05f;
        [Tooltip("Steepest walkable ground, in degrees")]
        public float MaxSlopeAngle = 50f;

        [Header("Movement")]
        public float MaxSpeedOnGround = 10f;
        public float MovementSharpnessOnGround = 15f;
        [Range(0, 1)] public float MaxSpeedCrouchedRatio = 0.5f;
        public float MaxSpeedInAir = 10f;
        public float AccelerationSpeedInAir = 25f;
        public float SprintSpeedModifier = 2f;
        [Tooltip("Horizontal speed of a dash")]
        public float DashSpeed = 24f;
        public float DashDuration = 0.2f;
        public float DashCooldown = 1f;

        [Header("Rotation")]
        public float RotationSpeed = 200f;
        /// <summary>
        /// This multiplies the look speed while the weapons manager reports aiming.
        /// </summary>
        [Range(0.1f, 1f)] public float AimingRotationMultiplier = 0.4f;

        [Header("Jump")]
        public float JumpForce = 9f;
        [Tooltip("Jumps allowed in the air before landing again")]
        public int ExtraJumps = 1;
        public float ExtraJumpForce = 8f;

        [Header("Wall jump")]
        public bool CanWallJump = true;
        public float WallJumpUpForce = 8f;
        public float WallJumpPushForce = 6f;
        public float MinWallJumpInterval = 0.3f;
        public LayerMask WallCheckLayers = -1;
        [Tooltip("A wall's normal may point at most this much up or down (absolute y)")]
        public float MaxWallSlopeDot = 0.3f;
        public float WallCheckDistance = 0.4f;

        [Header("Stance")]
        [Range(0.1f, 1f)] public float CameraHeightRatio = 0.9f;
        public float CapsuleHeightStanding = 1.8f;
        public float CapsuleHeightCrouching = 0.9f;
        public float CrouchingSharpness = 10f;

        [Header("Ball")]
        [Tooltip("Strength of a body touch on the ball (18 is full strength)")]
        public float BodyHitForce = 18f;
        /// <summary>
        /// This is added to the capsule radius and the ball's radius to give the touch reach.
        /// </summary>
        public float BallTouchMargin = 0.15f;

        [Header("Legacy level")]
        public int having_grenade;
        public int having_heal_item;
        [Tooltip("Counts down every frame; portals teleport only once it is below zero")]
        public float teleportCooldown;

        public Vector3 CharacterVelocity { get; set; }
        public bool IsGrounded { get; private set; }
        public bool IsCrouching { get; private set; }
        public bool HasJumpedThisFrame { get; private set; }
        /// <summary>Camera pitch in degrees; positive looks down.</summary>
        public float CameraVerticalAngle => m_CameraVerticalAngle;

        /// <summary>
        /// For this long after a jump the ground check reports airborne.
        /// </summary>
        const float k_JumpGroundingPreventionTime = 0.2f;
        /// <summary>
        /// In the air the check reaches only this far below the feet, shorter than the grounded
        /// reach, so landing needs real contact.
        /// </summary>
        const float k_GroundCheckDistanceInAir = 0.07f;
        /// <summary>
        /// The ground sweep starts this far above the sphere's resting height.
        /// </summary>
        const float k_CastLift = 0.1f;

        CharacterController m_Controller;
        PlayerInputHandler m_Input;
        PlayerWeaponsManager m_Weapons;
        NetworkPlayer m_NetworkPlayer;
        Vector3 m_GroundNormal = Vector3.up;
        Vector3 m_CameraBaseLocalPosition;
        float m_CameraVerticalAngle;
        float m_TargetCharacterHeight;
        /// <summary>
        /// Starting at -10 means the first frames are not treated as just after a jump, and a wall
        /// jump is allowed at once.
        /// </summary>
        float m_LastTimeJumped = -10f;
        float m_LastWallJump = -10f;
        /// <summary>
        /// Dashes and knockbacks share this deadline. Until it passes, ground easing and the air
        /// speed cap leave the velocity alone.
        /// </summary>
        float m_ImpulseUntil;
        float m_NextDash;
        float m_NextBallTouch;
        int m_AirJumpsUsed;
        bool m_Dead;
        /// <summary>
        /// This list is filled during each Move by OnControllerColliderHit and cleared before the
        /// next Move.
        /// </summary>
        readonly List<Vector3> m_HitNormals = new List<Vector3>(4);

        void Awake()
        {
            m_Controller = GetComponent<CharacterController>();
            m_Input = GetComponent<PlayerInputHandler>();
            m_Weapons = GetComponent<PlayerWeaponsManager>();
            m_NetworkPlayer = GetComponent<NetworkPlayer>();
            // PlayerCamera must be set, because its starting local position is the base for crouch
            // camera offsets.
            m_CameraBaseLocalPosition = PlayerCamera.transform.localPosition;

            SetCrouchingState(false, true);
            UpdateCharacterHeight(true);
        }

        void Update()
        {
            // These two steps run even on dead or remote copies, before the early returns.
            teleportCooldown -= Time.deltaTime;
            HasJumpedThisFrame = false;

            // Remote copies follow the network; only the simulating machine moves the body.
            if (m_Dead || m_Controller == null || !m_Controller.enabled)
                return;
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned && !m_NetworkPlayer.IsLocallySimulated)
                return;

            GroundCheck();
            if (IsGrounded)
                m_AirJumpsUsed = 0;

            if (m_Input.GetCrouchInputDown())
                SetCrouchingState(!IsCrouching, false);

            UpdateCharacterHeight(false);
            HandleCharacterMovement();
            CheckBallTouch();
        }

        /// <summary>Sets the camera pitch (clamped to ±89 degrees) and applies it at once.</summary>
        public void SetCameraPitch(float pitch)
        {
            m_CameraVerticalAngle = Mathf.Clamp(pitch, -89f, 89f);
            PlayerCamera.transform.localRotation = Quaternion.Euler(m_CameraVerticalAngle, 0f, 0f);
        }

        /// <summary>
        /// Replaces the velocity with a knockback; for momentumSeconds ground friction and the air
        /// speed limit leave it alone, so it carries the body.
        /// </summary>
        public void AddExplosionImpulse(Vector3 velocity, float momentumSeconds)
        {
            if (m_Dead || !NetworkPlayer.Finite(velocity))
                return;
            CharacterVelocity = velocity;
            // A negative duration counts as zero, so the window ends at once.
            m_ImpulseUntil = Time.time + Mathf.Max(0f, momentumSeconds);
            if (velocity.y > 0f)
            {
                // Lifting off: skip the ground snap that would pull the body back down.
                IsGrounded = false;
                m_LastTimeJumped = Time.time;
            }
        }

        public void MarkDeadFromArena()
        {
            m_Dead = true;
            CharacterVelocity = Vector3.zero;
            m_ImpulseUntil = 0f;
        }

        public void ReviveFromArena()
        {
            m_Dead = false;
            CharacterVelocity = Vector3.zero;
            m_ImpulseUntil = 0f;
            m_AirJumpsUsed = 0;
            // Revive stands the player up without an overhead check and sets the full height
            // immediately.
            SetCrouchingState(false, true);
            UpdateCharacterHeight(true);
        }

        void HandleCharacterMovement()
        {
            float dt = Time.deltaTime;

            // Look: yaw turns the body, pitch tilts the camera.
            float rotationMultiplier = m_Weapons != null && m_Weapons.IsAiming ? AimingRotationMultiplier : 1f;
            // Input is multiplied by RotationSpeed and the aiming factor. Example: while aiming,
            // 200 × 0.4 gives 80 degrees per input unit.
            float yaw = m_Input.GetLookInputsHorizontal() * RotationSpeed * rotationMultiplier;
            if (yaw != 0f)
                transform.rotation = transform.rotation * Quaternion.Euler(0f, yaw, 0f);
            float pitch = m_Input.GetLookInputsVertical() * RotationSpeed * rotationMultiplier;
            if (pitch != 0f)
                SetCameraPitch(m_CameraVerticalAngle + pitch);

            // Sprinting stands the player up, when there is room.
            bool isSprinting = m_Input.GetSprintInputHeld();
            if (isSprinting)
                isSprinting = SetCrouchingState(false, false);
            float speedModifier = isSprinting ? SprintSpeedModifier : 1f;

            Vector3 worldMove = transform.TransformVector(m_Input.GetMoveInput());
            worldMove.y = 0f;
            // Clamping the flattened move to length 1 keeps diagonal input from being faster than
            // straight input.
            worldMove = Vector3.ClampMagnitude(worldMove, 1f);

            if (m_Input.GetDashInputDown() && DashSpeed > 0f && Time.time >= m_NextDash)
            {
                // The dash goes along the move input, or straight ahead when the input is below
                // 0.1 in length. Only upward speed is kept: falling at -5 becomes 0, rising at 3
                // stays 3.
                Vector3 dir = worldMove.sqrMagnitude > 0.01f ? worldMove.normalized : transform.forward;
                CharacterVelocity = dir * DashSpeed + Vector3.up * Mathf.Max(0f, CharacterVelocity.y);
                m_ImpulseUntil = Time.time + DashDuration;
                m_NextDash = Time.time + DashCooldown;
            }

            bool impulse = Time.time < m_ImpulseUntil;
            if (IsGrounded)
            {
                if (!impulse)
                {
                    // Example: walking forward gives 10; sprinting gives 20; crouched gives 5.
                    // Sprinting and crouching never combine, because sprinting stands the player
                    // up.
                    Vector3 target = worldMove * MaxSpeedOnGround * speedModifier;
                    if (IsCrouching)
                        target *= MaxSpeedCrouchedRatio;
                    // Walking follows the slope so speed does not change on ramps.
                    target = GetDirectionReorientedOnSlope(target.normalized, m_GroundNormal) * target.magnitude;
                    // At 60 frames a second, 15 × dt is 0.25, so each frame closes a quarter of
                    // the gap to the target.
                    CharacterVelocity = Vector3.Lerp(CharacterVelocity, target, MovementSharpnessOnGround * dt);
                }

                // A ground jump only happens if the player can stand. It replaces the vertical
                // speed instead of adding to it.
                if (m_Input.GetJumpInputDown() && SetCrouchingState(false, false))
                {
                    CharacterVelocity = new Vector3(CharacterVelocity.x, 0f, CharacterVelocity.z) + Vector3.up * JumpForce;
                    OnJumped(0, m_GroundNormal);
                }
            }
            else
            {
                if (m_Input.GetJumpInputDown())
                    TryAirJump();

                CharacterVelocity += worldMove * AccelerationSpeedInAir * dt;
                if (!impulse)
                {
                    float vertical = CharacterVelocity.y;
                    // Outside an impulse, horizontal speed is capped and vertical speed is
                    // untouched. Gravity below applies even during an impulse.
                    Vector3 horizontal = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(CharacterVelocity, Vector3.up), MaxSpeedInAir * speedModifier);
                    CharacterVelocity = horizontal + Vector3.up * vertical;
                }
                CharacterVelocity += Vector3.down * GravityDownForce * dt;
            }

            // Whatever the controller ran into this move takes the velocity along it away.
            m_HitNormals.Clear();
            m_Controller.Move(CharacterVelocity * dt);
            for (int i = 0; i < m_HitNormals.Count; i++)
            {
                // Only velocity heading into a surface is removed; sliding along it or moving away
                // is kept. Example: (5,0,0) against a wall with normal (-1,0,0) gives a dot of -5,
                // so the velocity becomes (0,0,0).
                if (Vector3.Dot(CharacterVelocity, m_HitNormals[i]) < 0f)
                    CharacterVelocity = Vector3.ProjectOnPlane(CharacterVelocity, m_HitNormals[i]);
            }
        }

        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // At most 8 normals are kept for one move.
            if (hit != null && m_HitNormals.Count < 8)
                m_HitNormals.Add(hit.normal);
        }

        void TryAirJump()
        {
            // A wall jump is tried before an air jump and is limited to one per
            // MinWallJumpInterval. Speed into the wall is removed, then the push away and the lift
            // are added.
            if (CanWallJump && Time.time - m_LastWallJump >= MinWallJumpInterval && FindWall(out Vector3 wallNormal))
            {
                Vector3 horizontal = Vector3.ProjectOnPlane(CharacterVelocity, Vector3.up);
                if (Vector3.Dot(horizontal, wallNormal) < 0f)
                    horizontal = Vector3.ProjectOnPlane(horizontal, wallNormal);
                CharacterVelocity = horizontal + wallNormal * WallJumpPushForce + Vector3.up * WallJumpUpForce;
                m_LastWallJump = Time.time;
                // A wall jump gives the air jumps back, as the server's check does.
                m_AirJumpsUsed = 0;
                OnJumped(2, wallNormal);
                return;
            }

            if (m_AirJumpsUsed < ExtraJumps)
            {
                m_AirJumpsUsed++;
                // The vertical speed is reset before the extra jump, so falling fast does not
                // weaken it.
                CharacterVelocity = new Vector3(CharacterVelocity.x, 0f, CharacterVelocity.z) + Vector3.up * ExtraJumpForce;
                OnJumped(1, Vector3.up);
            }
        }

        /// <summary>kind: 0 ground jump, 1 air jump, 2 wall jump (the server validates each).</summary>
        void OnJumped(int kind, Vector3 normal)
        {
            // Setting these makes the rest of this frame treat the body as airborne. The time
            // stamp also starts the window in which GroundCheck ignores the ground.
            m_LastTimeJumped = Time.time;
            HasJumpedThisFrame = true;
            IsGrounded = false;
            m_GroundNormal = Vector3.up;
            if (m_NetworkPlayer != null)
                m_NetworkPlayer.NotifyMovementJump(kind, normal);
        }

        /// <summary>Looks for a steep wall next to the body, in eight directions around it.</summary>
        bool FindWall(out Vector3 normal)
        {
            normal = Vector3.zero;
            float best = float.MaxValue;
            Vector3 origin = transform.position + Vector3.up;
            // Rays start 1 above the transform and reach past the capsule by WallCheckDistance.
            // The nearest hit from the body's own colliders is skipped. Example: a normal with y
            // 0.5 exceeds 0.3 and is treated as a slope, not a wall.
            float reach = m_Controller.radius + WallCheckDistance;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * transform.forward;
                RaycastHit[] hits = Physics.RaycastAll(origin, dir, reach, WallCheckLayers, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++)
                {
                    RaycastHit hit = hits[h];
                    if (hit.collider == null || hit.transform.IsChildOf(transform) || hit.distance >= best)
                        continue;
                    if (Mathf.Abs(hit.normal.y) > MaxWallSlopeDot)
                        continue;
                    best = hit.distance;
                    // The normal is flattened so the push is purely horizontal.
                    normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                }
            }
            return best < float.MaxValue;
        }

        void GroundCheck()
        {
            // The reach is longer while grounded, so the body stays attached on small drops.
            float checkDistance = IsGrounded ? m_Controller.skinWidth + GroundCheckDistance : k_GroundCheckDistanceInAir;
            bool wasGrounded = IsGrounded;
            IsGrounded = false;
            m_GroundNormal = Vector3.up;

            // Right after a jump the ground is ignored, so the jump is not cancelled by a snap.
            if (Time.time < m_LastTimeJumped + k_JumpGroundingPreventionTime)
                return;

            // A sphere slightly smaller than the capsule's is swept down from a little above the
            // feet; its distance minus that lift is the gap under the feet.
            float radius = m_Controller.radius * 0.9f;
            // Example with radius 0.5: the cast radius is 0.45 and lift is 0.1 + 0.05 = 0.15. The
            // origin is 0.6 above the feet, so the sphere's bottom starts 0.15 above them, and the
            // hit distance minus lift is the gap under the feet.
            float lift = k_CastLift + (m_Controller.radius - radius);
            Vector3 origin = transform.position + Vector3.up * (m_Controller.radius + k_CastLift);
            RaycastHit[] hits = Physics.SphereCastAll(origin, radius, Vector3.down, lift + checkDistance, GroundCheckLayers, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.transform.IsChildOf(transform) || hit.distance >= bestDistance)
                    continue;
                // Surfaces that face down, or are steeper than MaxSlopeAngle, do not count as
                // ground.
                if (Vector3.Dot(hit.normal, Vector3.up) <= 0f || Vector3.Angle(Vector3.up, hit.normal) > MaxSlopeAngle)
                    continue;
                bestDistance = hit.distance;
                m_GroundNormal = hit.normal;
            }

            if (bestDistance < float.MaxValue)
            {
                IsGrounded = true;
                float gap = bestDistance - lift;
                // Snap to the ground only when already walking on it, so a landing stays smooth.
                if (wasGrounded && gap > m_Controller.skinWidth)
                    m_Controller.Move(Vector3.down * gap);
            }
            else if (m_Controller.isGrounded && CharacterVelocity.y <= 0f)
            {
                IsGrounded = true;
            }
        }

        Vector3 GetDirectionReorientedOnSlope(Vector3 direction, Vector3 slopeNormal)
        {
            // Crossing with the body's up axis and then with the slope normal gives a direction
            // lying on the slope. It is normalized, so the caller restores the magnitude.
            Vector3 right = Vector3.Cross(direction, transform.up);
            return Vector3.Cross(slopeNormal, right).normalized;
        }

        /// <summary>Returns false when standing up is blocked by something overhead.</summary>
        bool SetCrouchingState(bool crouched, bool ignoreObstructions)
        {
            if (crouched)
            {
                m_TargetCharacterHeight = CapsuleHeightCrouching;
            }
            else
            {
                // The check runs only when getting up from a crouch without the ignore flag. It
                // sweeps up from the head by the height to be gained, on all layers, skipping the
                // body's own colliders. Example: height 0.9, standing 1.8, radius 0.5 gives a cast
                // radius of 0.45 and a reach of 0.95. When blocked, IsCrouching stays true.
                if (!ignoreObstructions && m_Controller != null && IsCrouching)
                {
                    float radius = m_Controller.radius * 0.9f;
                    Vector3 origin = transform.position + Vector3.up * Mathf.Max(radius, m_Controller.height - m_Controller.radius);
                    float needed = CapsuleHeightStanding - m_Controller.height + (m_Controller.radius - radius);
                    if (needed > 0.01f)
                    {
                        RaycastHit[] hits = Physics.SphereCastAll(origin, radius, Vector3.up, needed, -1, QueryTriggerInteraction.Ignore);
                        for (int i = 0; i < hits.Length; i++)
                        {
                            if (hits[i].collider != null && !hits[i].transform.IsChildOf(transform))
                                return false;
                        }
                    }
                }
                m_TargetCharacterHeight = CapsuleHeightStanding;
            }

            IsCrouching = crouched;
            return true;
        }

        void UpdateCharacterHeight(bool force)
        {
            if (m_Controller == null)
                return;
            // Height eases by CrouchingSharpness × dt each frame, snaps once within 0.001, and is
            // not rewritten when unchanged unless forced.
            float height = force
                ? m_TargetCharacterHeight
                : Mathf.Lerp(m_Controller.height, m_TargetCharacterHeight, CrouchingSharpness * Time.deltaTime);
            if (Mathf.Abs(height - m_TargetCharacterHeight) < 0.001f)
                height = m_TargetCharacterHeight;
            if (!force && Mathf.Approximately(height, m_Controller.height))
                return;

            m_Controller.height = height;
            // The center sits at half height, so the feet stay at the transform origin.
            m_Controller.center = Vector3.up * height * 0.5f;
            // The camera drops by the height loss times the ratio. Example: crouched at 0.9 gives
            // (0.9 - 1.8) × 0.9 = -0.81.
            PlayerCamera.transform.localPosition = m_CameraBaseLocalPosition + Vector3.up * (height - CapsuleHeightStanding) * CameraHeightRatio;
        }

        /// <summary>
        /// Touching the ball with the capsule asks the server for a body hit (it checks the touch
        /// against the ball's recent positions before kicking it).
        /// </summary>
        void CheckBallTouch()
        {
            if (m_NetworkPlayer == null || !m_NetworkPlayer.IsSpawned || Time.time < m_NextBallTouch)
                return;
            FootballBall ball = NetworkedFootball.Current != null ? NetworkedFootball.Current.GetComponent<FootballBall>() : null;
            if (ball == null)
                return;

            float radius = m_Controller.radius;
            Vector3 bottom = transform.position + Vector3.up * radius;
            Vector3 top = transform.position + Vector3.up * Mathf.Max(radius, m_Controller.height - radius);
            Vector3 ballPosition = ball.transform.position;
            Vector3 segment = top - bottom;
            // The ball's center is projected onto the capsule's inner segment, clamped to its
            // ends, to find the nearest point of the body.
            float t = segment.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(ballPosition - bottom, segment) / segment.sqrMagnitude) : 0f;
            // Example: a capsule radius of 0.5, a ball radius of 0.3 and the 0.15 margin give a
            // reach of 0.95.
            float reach = radius + ball.Radius + BallTouchMargin;
            if ((ballPosition - (bottom + segment * t)).sqrMagnitude > reach * reach)
                return;

            // Touch requests are limited to one every 0.1 seconds.
            m_NextBallTouch = Time.time + 0.1f;
            Vector3 moveDirection = transform.TransformVector(m_Input.GetMoveInput());
            moveDirection.y = 0f;
            // Without move input, the player's facing is sent as the push direction.
            if (moveDirection.sqrMagnitude < 0.01f)
                moveDirection = transform.forward;
            m_NetworkPlayer.RequestBallBodyHit(CharacterVelocity, moveDirection.normalized, BodyHitForce);
        }
    }
}
