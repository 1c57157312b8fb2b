using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Jetpack of the player: once unlocked (for good or for a while), holding jump in the air
    /// after a fresh press burns fuel and pushes the character up. Fuel refills after a short
    /// delay, faster on the ground.
    /// </summary>
    [DefaultExecutionOrder(10)]
    [RequireComponent(typeof(PlayerCharacterController), typeof(PlayerInputHandler))]
    public class Jetpack : MonoBehaviour
    {
        [Tooltip("Unlocked from the start, without a pickup")]
        public bool IsJetpackUnlockedAtStart;

        [Header("Parameters")]
        public float JetpackAcceleration = 7f;
        [Range(0f, 1f)] public float JetpackDownwardVelocityCancelingFactor = 1f;

        [Header("Durations")]
        [Tooltip("Seconds a full tank lasts")]
        public float ConsumeDuration = 1.5f;
        public float RefillDurationGrounded = 2f;
        public float RefillDurationInTheAir = 5f;
        public float RefillDelay = 1f;

        [Tooltip("Practice: fuel is never used up")]
        public bool UnlimitedFuel;

        public float CurrentFillRatio { get; private set; } = 1f;
        public bool IsJetpackUnlocked => m_Unlocked || TimedUnlockRemaining > 0f;
        /// <summary>Seconds left of a timed unlock (pickup); counts on every machine.</summary>
        public float TimedUnlockRemaining => Mathf.Max(0f, m_TimedUnlockUntil - Time.time);

        PlayerCharacterController m_Character;
        PlayerInputHandler m_Input;
        bool m_Unlocked;
        bool m_CanUseJetpack;
        float m_TimedUnlockUntil = float.NegativeInfinity;
        float m_LastTimeOfUse = float.NegativeInfinity;

        void Awake()
        {
            m_Character = GetComponent<PlayerCharacterController>();
            m_Input = GetComponent<PlayerInputHandler>();
            m_Unlocked = IsJetpackUnlockedAtStart;
        }

        /// <summary>Unlocks for good; false when it already was.</summary>
        public bool TryUnlock()
        {
            if (m_Unlocked)
                return false;
            m_Unlocked = true;
            CurrentFillRatio = 1f;
            return true;
        }

        /// <summary>Unlocks for the given seconds (added to a running timed unlock) with a full tank.</summary>
        public void GrantTimedUnlock(float seconds)
        {
            m_TimedUnlockUntil = Mathf.Max(m_TimedUnlockUntil, Time.time) + seconds;
            CurrentFillRatio = 1f;
        }

        void Update()
        {
            if (m_Character == null || !m_Character.enabled)
                return;

            // The jump that leaves the ground is not a jetpack press; a new press in the air is.
            if (m_Character.IsGrounded)
                m_CanUseJetpack = false;
            else if (!m_Character.HasJumpedThisFrame && m_Input.GetJumpInputDown())
                m_CanUseJetpack = true;

            bool inUse = m_CanUseJetpack && IsJetpackUnlocked && CurrentFillRatio > 0f && m_Input.GetJumpInputHeld();
            if (inUse)
            {
                m_LastTimeOfUse = Time.time;
                float dt = Time.deltaTime;
                // Gravity is cancelled, and so is part of a fall, so the push works at once.
                float acceleration = JetpackAcceleration + m_Character.GravityDownForce;
                if (m_Character.CharacterVelocity.y < 0f && dt > 0f)
                    acceleration += -m_Character.CharacterVelocity.y / dt * JetpackDownwardVelocityCancelingFactor;
                m_Character.CharacterVelocity += Vector3.up * acceleration * dt;
                if (!UnlimitedFuel)
                    CurrentFillRatio = Mathf.Max(0f, CurrentFillRatio - dt / Mathf.Max(0.01f, ConsumeDuration));
            }
            else if (Time.time - m_LastTimeOfUse >= RefillDelay)
            {
                float refillDuration = m_Character.IsGrounded ? RefillDurationGrounded : RefillDurationInTheAir;
                CurrentFillRatio = Mathf.Clamp01(CurrentFillRatio + Time.deltaTime / Mathf.Max(0.01f, refillDuration));
            }

            if (UnlimitedFuel)
                CurrentFillRatio = 1f;
        }
    }
}
