using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// A flying projectile: moves each frame (with optional drop and a correction toward the
    /// shooter's crosshair line) and sweeps a sphere along the move. On a hit the server decides:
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

        [Header("Impact")]
        public GameObject ImpactVfx;
        public float ImpactVfxLifetime = 5f;
        public float ImpactVfxSpawnOffset = 0.1f;
        public AudioClip ImpactSfxClip;

        [Header("Movement")]
        public float Speed = 20f;
        [Tooltip("Downward acceleration (0 flies straight)")]
        public float GravityDownAcceleration;
        [Tooltip("Distance over which the shot moves onto the camera's line (negative: never, 0: at once)")]
        public float TrajectoryCorrectionDistance = -1f;
        public bool InheritWeaponVelocity;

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
        bool m_HasTrajectoryOverride;
        Vector3 m_TrajectoryCorrectionVector;
        Vector3 m_ConsumedTrajectoryCorrection;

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
            transform.position += InheritedMuzzleVelocity * Time.deltaTime;
            m_LastRootPosition = RootPoint.position;

            // The shot leaves the muzzle but aims along the camera's line: the sideways gap
            // between the two is closed over TrajectoryCorrectionDistance.
            Vector3 cameraToMuzzle = InitialPosition - CameraPosition;
            m_HasTrajectoryOverride = TrajectoryCorrectionDistance >= 0f && CameraForward.sqrMagnitude > 0.5f;
            m_ConsumedTrajectoryCorrection = Vector3.zero;
            if (m_HasTrajectoryOverride)
            {
                m_TrajectoryCorrectionVector = Vector3.ProjectOnPlane(-cameraToMuzzle, CameraForward);
                if (TrajectoryCorrectionDistance == 0f)
                {
                    transform.position += m_TrajectoryCorrectionVector;
                    m_ConsumedTrajectoryCorrection = m_TrajectoryCorrectionVector;
                    m_HasTrajectoryOverride = false;
                }
            }

            // Something between the camera and the muzzle (a muzzle poking through a wall) is hit
            // at once.
            if (cameraToMuzzle.sqrMagnitude > 0.0001f
                && FindHit(CameraPosition, cameraToMuzzle, out Vector3 point, out Vector3 normal, out Collider hitCollider))
            {
                OnHit(point, normal, hitCollider);
            }
        }

        void Update()
        {
            if (!m_Flying)
                return;

            float dt = Time.deltaTime;
            Vector3 rootBefore = RootPoint.position;
            transform.position += m_Velocity * dt;
            if (InheritWeaponVelocity)
                transform.position += InheritedMuzzleVelocity * dt;

            if (m_HasTrajectoryOverride && TrajectoryCorrectionDistance > 0f)
            {
                float distanceThisFrame = (RootPoint.position - rootBefore).magnitude;
                Vector3 left = m_TrajectoryCorrectionVector - m_ConsumedTrajectoryCorrection;
                Vector3 step = Vector3.ClampMagnitude(m_TrajectoryCorrectionVector * (distanceThisFrame / TrajectoryCorrectionDistance), left.magnitude);
                m_ConsumedTrajectoryCorrection += step;
                transform.position += step;
                if (left.magnitude - step.magnitude <= 0.0001f)
                    m_HasTrajectoryOverride = false;
            }

            if (m_Velocity.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(m_Velocity.normalized);
            if (GravityDownAcceleration > 0f)
                m_Velocity += Vector3.down * GravityDownAcceleration * dt;
            // A homing weapon's shot heads for the weapon's target.
            if (Weapon != null && Weapon.homingTarget != null)
                m_Velocity = (Weapon.homingTarget.transform.position - transform.position).normalized * m_Velocity.magnitude;

            Vector3 start = m_LastRootPosition;
            Vector3 end = TipPoint.position;
            if (FindHit(start, end - start, out Vector3 point, out Vector3 normal, out Collider hitCollider))
            {
                OnHit(point, normal, hitCollider);
                return;
            }
            if (BallRewind > 0f && HitRewoundBall(start, end, dt))
                return;

            m_LastRootPosition = RootPoint.position;
            if (Time.time - m_ShootTime >= MaxLifeTime)
                Finish();
        }

        bool FindHit(Vector3 origin, Vector3 displacement, out Vector3 point, out Vector3 normal, out Collider hitCollider)
        {
            point = Vector3.zero;
            normal = Vector3.zero;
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
                // Already touching at the start: the hit is where the projectile is.
                point = hit.distance <= 0f ? RootPoint.position : hit.point;
                normal = hit.distance <= 0f ? -transform.forward : hit.normal;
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
            if (!BallContactHistory.Sweep(start, end, ballStart, ballEnd, ball.Radius + Radius, out float fraction))
                return false;

            Vector3 point = Vector3.Lerp(start, end, fraction);
            Vector3 normal = (point - Vector3.Lerp(ballStart, ballEnd, fraction)).normalized;
            Collider ballCollider = ball.GetComponent<Collider>();
            if (ballCollider == null)
                return false;
            OnHit(point, normal, ballCollider);
            return true;
        }

        void OnHit(Vector3 point, Vector3 normal, Collider hitCollider)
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

            if (ImpactVfx != null)
            {
                Quaternion rotation = normal.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(normal) : Quaternion.identity;
                GameObject impact = CombatFxPool.Spawn(ImpactVfx, point + normal * ImpactVfxSpawnOffset, rotation);
                CombatFxPool.Release(impact, ImpactVfxLifetime);
            }
            if (ImpactSfxClip != null)
                AudioUtility.CreateSFX(ImpactSfxClip, point, 1f, 3f);

            Finish();
        }

        void Finish()
        {
            m_Flying = false;
            CombatFxPool.Release(gameObject);
        }
    }
}
