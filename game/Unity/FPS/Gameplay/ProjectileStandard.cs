using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// A flying projectile: moves each frame (with optional drop) and sweeps a sphere along the
    /// move. On a hit the server decides:
    /// only a projectile simulated where the server runs asks NetworkPlayer for damage, knockback
    /// or a ball shot. A pure client's own projectile only predicts the ball's flight for its view.
    /// </summary>
    public class ProjectileStandard : ProjectileBase
    {
        [Header("General")]
        [Tooltip("Radius of the collision sweep")]
        public float Radius = 0.01f;
        [Tooltip("Back of the projectile (sweep start); this transform when empty")]
        public Transform Root;
        [Tooltip("Front of the projectile (sweep end); this transform when empty")]
        public Transform Tip;
        public float MaxLifeTime = 5f;
        public LayerMask HittableLayers = -1;

        [Header("Movement")]
        public float Speed = 20f;
        [Tooltip("Downward acceleration (0 flies straight)")]
        public float GravityDownAcceleration;

        [Header("Damage")]
        public float Damage = 40f;
        [Tooltip("Horizontal speed a hit player is knocked back with")]
        public float PlayerKnockback = 4f;
        public float PlayerKnockbackLift = 1.5f;

        Vector3 m_Velocity;
        Vector3 m_LastRootPosition;
        float m_ShootTime;
        bool m_Flying;
        NetworkPlayer m_Shooter;

        Transform RootPoint => Root != null ? Root : transform;
        Transform TipPoint => Tip != null ? Tip : transform;

        void Awake()
        {
            OnShoot += HandleShoot;
        }

        void HandleShoot()
        {
            m_Flying = true;
            m_ShootTime = Time.time;
            m_Velocity = transform.forward * Speed;
            m_Shooter = Owner != null ? Owner.GetComponent<NetworkPlayer>() : null;
            m_LastRootPosition = RootPoint.position;

            Vector3 cameraToMuzzle = InitialPosition - CameraPosition;
            // Something between the camera and the muzzle (a muzzle poking through a wall) is hit
            // at once.
            if (cameraToMuzzle.sqrMagnitude > 0.0001f
                && FindHit(CameraPosition, cameraToMuzzle, out Collider hitCollider))
            {
                OnHit(hitCollider);
            }
        }

        void Update()
        {
            if (!m_Flying)
                return;

            float dt = Time.deltaTime;
            transform.position += m_Velocity * dt;

            if (m_Velocity.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(m_Velocity.normalized);
            if (GravityDownAcceleration > 0f)
                m_Velocity += Vector3.down * GravityDownAcceleration * dt;
            // A homing weapon's shot heads for the weapon's target.
            if (Weapon != null && Weapon.homingTarget != null)
                m_Velocity = (Weapon.homingTarget.transform.position - transform.position).normalized * m_Velocity.magnitude;

            Vector3 start = m_LastRootPosition;
            Vector3 end = TipPoint.position;
            if (FindHit(start, end - start, out Collider hitCollider))
            {
                OnHit(hitCollider);
                return;
            }
            if (BallRewind > 0f && HitRewoundBall(start, end, dt))
                return;

            m_LastRootPosition = RootPoint.position;
            if (Time.time - m_ShootTime >= MaxLifeTime)
                Finish();
        }

        bool FindHit(Vector3 origin, Vector3 displacement, out Collider hitCollider)
        {
            hitCollider = null;
            float distance = displacement.magnitude;
            if (distance < 0.00001f)
                return false;

            float closest = float.MaxValue;
            RaycastHit[] hits = Physics.SphereCastAll(origin, Radius, displacement / distance, distance, HittableLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.distance >= closest || !IsHitValid(hit.collider))
                    continue;
                closest = hit.distance;
                hitCollider = hit.collider;
            }
            return hitCollider != null;
        }

        bool IsHitValid(Collider hitCollider)
        {
            if (hitCollider == null)
                return false;
            // Triggers count only when they are hit volumes (player hitboxes).
            if (hitCollider.isTrigger && hitCollider.GetComponent<Damageable>() == null)
                return false;
            return Owner == null || !hitCollider.transform.IsChildOf(Owner.transform);
        }

        /// <summary>
        /// A shot the server re-simulates for a remote client is also tested against where the
        /// ball was BallRewind seconds ago, which is what that client saw when firing.
        /// </summary>
        bool HitRewoundBall(Vector3 start, Vector3 end, float dt)
        {
            FootballBall ball = FootballGameManager.Instance != null ? FootballGameManager.Instance.Ball : null;
            if (ball == null)
                return false;
            float now = Time.time - BallRewind;
            if (!ball.ContactHistory.TryPosition(now - dt, out Vector3 ballStart) || !ball.ContactHistory.TryPosition(now, out Vector3 ballEnd))
                return false;
            if (!BallContactHistory.Sweep(start, end, ballStart, ballEnd, ball.Radius + Radius, out _))
                return false;

            Collider ballCollider = ball.GetComponent<Collider>();
            if (ballCollider == null)
                return false;
            OnHit(ballCollider);
            return true;
        }

        void OnHit(Collider hitCollider)
        {
            float damage = Damage * (Weapon != null ? Weapon.damageMulti : 1f);
            NetworkPlayer victim = hitCollider.GetComponentInParent<NetworkPlayer>();
            FootballBall ball = victim == null ? hitCollider.GetComponentInParent<FootballBall>() : null;

            if (m_Shooter != null)
            {
                if (m_Shooter.IsServerStarted)
                {
                    if (victim != null && victim != m_Shooter)
                    {
                        m_Shooter.RequestDamage(victim, damage);
                        Vector3 push = Vector3.ProjectOnPlane(m_Velocity, Vector3.up);
                        if (PlayerKnockback > 0f && push.sqrMagnitude > 0.0001f)
                            m_Shooter.RequestPlayerKnockback(victim, push.normalized * PlayerKnockback + Vector3.up * PlayerKnockbackLift);
                    }
                    else if (ball != null)
                    {
                        m_Shooter.RequestBallShot(m_Velocity, damage);
                    }
                }
                else if (ball != null && IsLocalShot)
                {
                    // The server's copy of this shot moves the ball; this view moves ahead of it.
                    BallHitPrediction prediction = ball.GetComponent<BallHitPrediction>();
                    if (prediction != null)
                        prediction.PredictShot(m_Velocity, damage);
                }
            }
            else
            {
                // No network (the single-player level): damage what was hit directly.
                Health health = hitCollider.GetComponentInParent<Health>();
                if (health != null)
                    health.TakeDamage(damage, Owner);
            }

            Finish();
        }

        void Finish()
        {
            m_Flying = false;
            CombatFxPool.Release(gameObject);
        }
    }
}
