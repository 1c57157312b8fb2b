using System;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Hit points of a player or enemy. Damage is clamped at zero, death is raised once through
    /// <see cref="OnDie"/>, and only <see cref="Revive"/> or a positive network value brings the
    /// owner back.
    /// </summary>
    public class Health : MonoBehaviour
    {
        [Tooltip("Maximum amount of health")]
        public float MaxHealth = 100f;

        /// <summary>While set, TakeDamage does nothing.</summary>
        public bool Invincible;

        public event Action OnDie;

        public float CurrentHealth { get; private set; }
        public bool IsDead { get; private set; }

        private bool m_Initialized;

        private void Start()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Health starts full the first time it is used, whether that is Start or an earlier call
        /// from another component, so a value set before Start is not overwritten.
        /// </summary>
        private void EnsureInitialized()
        {
            if (m_Initialized)
                return;

            m_Initialized = true;
            CurrentHealth = MaxHealth;
        }

        /// <summary>
        /// Ignored while invincible or dead. damageSource is the attacker, or null for the
        /// environment.
        /// </summary>
        public void TakeDamage(float damage, GameObject damageSource)
        {
            EnsureInitialized();
            if (Invincible || IsDead || damage <= 0f)
                return;

            CurrentHealth = Mathf.Clamp(CurrentHealth - damage, 0f, MaxHealth);
            HandleDeath();
        }

        /// <summary>Adds health up to MaxHealth. The dead are not healed; they need Revive.</summary>
        public void Heal(float healAmount)
        {
            EnsureInitialized();
            if (IsDead)
                return;

            CurrentHealth = Mathf.Clamp(CurrentHealth + healAmount, 0f, MaxHealth);
        }

        /// <summary>
        /// Brings the owner back with the given health, capped at MaxHealth. Zero or less (callers
        /// pass -1) means full health.
        /// </summary>
        public void Revive(float health)
        {
            EnsureInitialized();
            IsDead = false;
            CurrentHealth = health > 0f ? Mathf.Min(health, MaxHealth) : MaxHealth;
        }

        /// <summary>
        /// Copies the server's value on a client. Reaching zero dies (raising OnDie once); a
        /// positive value on a dead owner revives it. Invincibility does not apply: the server has
        /// already decided.
        /// </summary>
        public void ApplyNetworkHealth(float health)
        {
            EnsureInitialized();
            CurrentHealth = Mathf.Clamp(health, 0f, MaxHealth);
            if (IsDead && CurrentHealth > 0f)
            {
                IsDead = false;
                return;
            }

            HandleDeath();
        }

        private void HandleDeath()
        {
            if (IsDead || CurrentHealth > 0f)
                return;

            IsDead = true;
            OnDie?.Invoke();
        }
    }
}
