using System;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// One weapon: ammo with reload, fire rate, charging, and firing its projectile pellets from
    /// the muzzle. The player's weapons manager feeds it trigger input each frame through
    /// HandleShootInputs; a true result means a shot left, described by the LastShot… values for
    /// the network to send.
    /// </summary>
    public class WeaponController : MonoBehaviour
    {
        /// <summary>Set while a goal replay plays; its director plays the shot sounds itself.</summary>
        public static bool SuppressReplayShotAudio;
        /// <summary>Set while replayed shots fire, so they are not recorded as new shots.</summary>
        public static bool SuppressShotRecord;

        /// <summary>Most pellets one shot may fire; the server applies the same cap.</summary>
        private const int k_MaxPellets = 32;
        /// <summary>A homing weapon locks on within this distance and this angle of its aim.</summary>
        private const float k_HomingRange = 60f;
        private const float k_HomingAngle = 20f;

        [Header("Information")]
        public string WeaponName;
        public Sprite WeaponIcon;

        [Header("Internal References")]
        [Tooltip("Where projectiles leave the weapon; its forward is the aim when nothing overrides it")]
        public Transform WeaponMuzzle;

        [Header("Shoot Parameters")]
        public WeaponShootType ShootType;
        public ProjectileBase ProjectilePrefab;
        [Tooltip("Minimum seconds between two shots")]
        public float DelayBetweenShots = 0.5f;
        [Tooltip("Spread of the pellets in degrees, 0 for none")]
        public float BulletSpreadAngle;
        [Tooltip("Pellets per shot; a charge shot fires this many times its charge, rounded up")]
        public int BulletsPerShot = 1;
        [Tooltip("Damage factor bought in the shop, read by the projectiles")]
        public float damageMulti = 1f;
        [Tooltip("While active, locks on to the \"enemy\" nearest its aim (homingTarget), and its shots steer to it")]
        public bool Homing;

        [Header("Ammo Parameters")]
        [Tooltip("Ammo refills on its own, AmmoReloadDelay seconds after the last shot")]
        public bool AutomaticReload = true;
        [Tooltip("Ammo refilled per second")]
        public float AmmoReloadRate = 1f;
        [Tooltip("Seconds after a shot before refilling starts; also the length of a manual reload")]
        public float AmmoReloadDelay = 2f;
        public int MaxAmmo = 8;
        [Tooltip("Shots spend no ammo")]
        public bool UnlimitedAmmo;

        [Header("Charging parameters (charging weapons only)")]
        [Tooltip("Seconds of holding to reach full charge")]
        public float MaxChargeDuration = 2f;
        [Tooltip("Ammo spent when a charge begins")]
        public float AmmoUsedOnStartCharge = 1f;
        [Tooltip("Ammo spent for a full charge, spent gradually while charging")]
        public float AmmoUsageRateWhileCharging = 1f;

        [Header("Audio & Visual")]
        [Tooltip("Effect spawned at the muzzle on every shot")]
        public GameObject MuzzleFlashPrefab;
        public AudioClip ShootSfx;

        /// <summary>Target a homing projectile steers to; null when nothing is locked on.</summary>
        public GameObject homingTarget;
        /// <summary>Aim direction used instead of the muzzle's forward (bots set it).</summary>
        public Vector3? AimDirectionOverride;

        /// <summary>Raised once per shot, after its projectiles are out.</summary>
        public event Action OnShootProcessed;

        /// <summary>
        /// The shooter. Unless set by whoever spawned the weapon, it is the root of the hierarchy
        /// holding the weapon (the player object).
        /// </summary>
        public GameObject Owner
        {
            get { return m_Owner != null ? m_Owner : transform.root.gameObject; }
            set { m_Owner = value; }
        }

        public bool IsReloading { get; private set; }
        public bool IsCharging { get; private set; }
        public float CurrentAmmoRatio => MaxAmmo > 0 ? Mathf.Clamp01(CurrentAmmo() / MaxAmmo) : 0f;

        public Vector3 LastShotOrigin { get; private set; }
        /// <summary>Unit aim direction of the last shot, before pellet spread.</summary>
        public Vector3 LastShotDirection { get; private set; }
        public float LastShotCharge { get; private set; }
        /// <summary>Counts this weapon's shots from 1; seeds the pellet spread.</summary>
        public uint LastShotSequence { get; private set; }

        private GameObject m_Owner;
        private bool m_Initialized;
        private float m_CurrentAmmo;
        private float m_AmmoUpdatedAt;
        private float m_LastTimeShot = float.NegativeInfinity;
        private float m_ReloadEndsAt;
        private float m_CurrentCharge;
        private uint m_ShotSequence;

        private Vector3 MuzzlePosition => WeaponMuzzle != null ? WeaponMuzzle.position : transform.position;
        private Quaternion MuzzleRotation => WeaponMuzzle != null ? WeaponMuzzle.rotation : transform.rotation;

        private void Awake()
        {
            EnsureInitialized();
        }

        private void Update()
        {
            EnsureInitialized();
            if (Homing)
                homingTarget = FindHomingTarget();
            RefreshAmmo();
            UpdateCharge();
            UpdateReload();
        }

        private void OnDisable()
        {
            // A weapon put away mid-charge drops the charge; the ammo it took stays spent.
            IsCharging = false;
            m_CurrentCharge = 0f;
            homingTarget = null;
        }

        /// <summary>Whole rounds left.</summary>
        public int GetCurrentAmmo()
        {
            return Mathf.FloorToInt(CurrentAmmo());
        }

        /// <summary>
        /// Feeds one frame of trigger input. Manual weapons fire on the press, automatic ones while
        /// held, charge weapons charge while held and fire on release. Returns true when a shot was
        /// fired this call.
        /// </summary>
        public bool HandleShootInputs(bool inputDown, bool inputHeld, bool inputUp)
        {
            EnsureInitialized();
            switch (ShootType)
            {
                case WeaponShootType.Manual:
                    return inputDown && TryShoot();

                case WeaponShootType.Automatic:
                    return inputHeld && TryShoot();

                case WeaponShootType.Charge:
                    if (inputHeld)
                    {
                        TryBeginCharge();
                        return false;
                    }

                    // Any frame without the trigger held releases a charge, so a lost release
                    // event cannot leave the weapon charging.
                    return IsCharging && ReleaseCharge();
            }

            return false;
        }

        /// <summary>
        /// Starts a reload unless one is running, a charge is held or the ammo is full. Weapons
        /// with automatic reload stay reloading until the refill has topped them up; the others
        /// fill at once after AmmoReloadDelay seconds. No shot fires while reloading.
        /// </summary>
        public void StartReloadAnimation()
        {
            EnsureInitialized();
            if (IsReloading || IsCharging || CurrentAmmo() >= MaxAmmo)
                return;

            IsReloading = true;
            m_ReloadEndsAt = Time.time + Mathf.Max(0f, AmmoReloadDelay);
        }

        /// <summary>Shows or hides the whole weapon object.</summary>
        public void ShowWeapon(bool show)
        {
            if (gameObject.activeSelf != show)
                gameObject.SetActive(show);
        }

        /// <summary>Turns the weapon's renderers on or off while leaving the weapon active.</summary>
        public void SetWeaponRenderersEnabled(bool enabled)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].enabled = enabled;
        }

        /// <summary>
        /// Replays a recorded pellet: the flash and sound at the recorded muzzle pose, and the
        /// shot event unless SuppressShotRecord is set. No projectile and no ammo.
        /// </summary>
        public void PlayReplayShotEffects(Vector3 muzzlePosition, Quaternion muzzleRotation)
        {
            RaiseShotEvent(muzzlePosition, muzzleRotation);
            PlayShotEffects(muzzlePosition, muzzleRotation);
        }

        /// <summary>Flash and sound at the muzzle for another player's shot.</summary>
        public void PlayRemoteShotEffects()
        {
            PlayShotEffects(MuzzlePosition, MuzzleRotation);
        }

        /// <summary>The "enemy" within range and cone whose direction is nearest the aim, else null.</summary>
        private GameObject FindHomingTarget()
        {
            Vector3 aim = WeaponMuzzle != null ? WeaponMuzzle.forward : transform.forward;
            GameObject nearest = null;
            float nearestAngle = k_HomingAngle;
            foreach (GameObject enemy in GameObject.FindGameObjectsWithTag("enemy"))
            {
                Vector3 toEnemy = enemy.transform.position - MuzzlePosition;
                float angle = Vector3.Angle(aim, toEnemy);
                if (angle <= nearestAngle && toEnemy.magnitude <= k_HomingRange)
                {
                    nearest = enemy;
                    nearestAngle = angle;
                }
            }
            return nearest;
        }

        private void EnsureInitialized()
        {
            if (m_Initialized)
                return;

            m_Initialized = true;
            m_CurrentAmmo = MaxAmmo;
            m_AmmoUpdatedAt = Time.time;
        }

        private float CurrentAmmo()
        {
            EnsureInitialized();
            RefreshAmmo();
            return m_CurrentAmmo;
        }

        /// <summary>
        /// Automatic refill, counted from the later of the last refresh and the last shot plus
        /// AmmoReloadDelay, so time spent hidden or between calls is caught up. The server keeps
        /// its ammo budget the same way. A held charge pauses the refill.
        /// </summary>
        private void RefreshAmmo()
        {
            float now = Time.time;
            if (AutomaticReload && !IsCharging && m_CurrentAmmo < MaxAmmo)
            {
                float from = Mathf.Max(m_AmmoUpdatedAt, m_LastTimeShot + AmmoReloadDelay);
                m_CurrentAmmo = Mathf.Min(MaxAmmo, m_CurrentAmmo + Mathf.Max(0f, now - from) * AmmoReloadRate);
            }
            m_AmmoUpdatedAt = now;
        }

        private void UpdateReload()
        {
            if (!IsReloading)
                return;

            if (AutomaticReload && AmmoReloadRate > 0f)
            {
                if (m_CurrentAmmo >= MaxAmmo)
                    IsReloading = false;
                return;
            }

            if (Time.time >= m_ReloadEndsAt)
            {
                m_CurrentAmmo = MaxAmmo;
                IsReloading = false;
            }
        }

        private bool CanFireNow()
        {
            return !IsReloading && Time.time >= m_LastTimeShot + DelayBetweenShots;
        }

        private bool TryShoot()
        {
            if (IsCharging || !CanFireNow())
                return false;

            if (!UnlimitedAmmo)
            {
                if (CurrentAmmo() < 1f)
                    return false;
                m_CurrentAmmo -= 1f;
            }

            HandleShoot(0f);
            return true;
        }

        private bool TryBeginCharge()
        {
            if (IsCharging || !CanFireNow())
                return false;

            if (!UnlimitedAmmo)
            {
                if (CurrentAmmo() < AmmoUsedOnStartCharge)
                    return false;
                m_CurrentAmmo -= AmmoUsedOnStartCharge;
            }

            IsCharging = true;
            m_CurrentCharge = 0f;
            return true;
        }

        /// <summary>
        /// Charge grows by 1/MaxChargeDuration per second and costs AmmoUsageRateWhileCharging
        /// per full charge; it stops growing when the ammo for the next step is missing.
        /// </summary>
        private void UpdateCharge()
        {
            if (!IsCharging || m_CurrentCharge >= 1f)
                return;

            float chargeLeft = 1f - m_CurrentCharge;
            float added = MaxChargeDuration <= 0f ? chargeLeft : Mathf.Min(chargeLeft, Time.deltaTime / MaxChargeDuration);
            float cost = added * AmmoUsageRateWhileCharging;
            if (!UnlimitedAmmo)
            {
                if (cost > m_CurrentAmmo)
                    return;
                m_CurrentAmmo -= cost;
            }

            m_CurrentCharge = Mathf.Clamp01(m_CurrentCharge + added);
        }

        private bool ReleaseCharge()
        {
            float charge = m_CurrentCharge;
            IsCharging = false;
            m_CurrentCharge = 0f;
            HandleShoot(charge);
            return true;
        }

        private void HandleShoot(float charge)
        {
            m_LastTimeShot = Time.time;
            m_ShotSequence++;

            Vector3 origin = MuzzlePosition;
            Vector3 direction = AimDirectionOverride.HasValue && AimDirectionOverride.Value.sqrMagnitude > 1e-6f
                ? AimDirectionOverride.Value.normalized
                : (WeaponMuzzle != null ? WeaponMuzzle.forward : transform.forward);

            LastShotOrigin = origin;
            LastShotDirection = direction;
            LastShotCharge = charge;
            LastShotSequence = m_ShotSequence;

            // The camera the weapon hangs under (first person) lets the projectile hit what lies
            // between it and the muzzle; a weapon held in a hand shoots from the muzzle alone.
            Camera view = GetComponentInParent<Camera>();
            Vector3 cameraPosition = view != null ? view.transform.position : origin;

            // Pellet count and spread match what the server computes for the same shot.
            int pellets = ShootType == WeaponShootType.Charge ? Mathf.CeilToInt(charge * BulletsPerShot) : BulletsPerShot;
            pellets = Mathf.Clamp(pellets, 0, k_MaxPellets);
            for (int i = 0; i < pellets; i++)
            {
                Vector3 pelletDirection = ShotSpread.Direction(direction, BulletSpreadAngle, m_ShotSequence, i);
                Quaternion rotation = Quaternion.LookRotation(pelletDirection);
                if (ProjectilePrefab != null)
                {
                    ProjectileBase projectile = CombatFxPool.Spawn(ProjectilePrefab, origin, rotation);
                    if (projectile != null)
                        projectile.Shoot(this, true, charge, cameraPosition, direction, 0f);
                }

                RaiseShotEvent(origin, rotation);
            }

            PlayShotEffects(origin, MuzzleRotation);
            OnShootProcessed?.Invoke();
        }

        private void RaiseShotEvent(Vector3 position, Quaternion rotation)
        {
            if (SuppressShotRecord)
                return;

            WeaponShotEvent shot = Events.WeaponShotEvent;
            shot.Owner = Owner;
            shot.MuzzlePosition = position;
            shot.MuzzleRotation = rotation;
            EventManager.Broadcast(shot);
        }

        private void PlayShotEffects(Vector3 position, Quaternion rotation)
        {
            if (MuzzleFlashPrefab != null)
            {
                GameObject flash = CombatFxPool.Spawn(MuzzleFlashPrefab, position, rotation);
                CombatFxPool.Release(flash, 2f);
            }

            if (ShootSfx != null && !SuppressReplayShotAudio)
                AudioUtility.CreateSFX(ShootSfx, position, 1f);
        }
    }
}
