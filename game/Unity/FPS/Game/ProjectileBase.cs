using System;
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// A fired projectile. Shoot records where, by whom and how it was fired, then raises OnShoot
    /// for the component that flies it.
    /// </summary>
    public class ProjectileBase : MonoBehaviour
    {
        /// <summary>The shooter (the player object holding the weapon).</summary>
        public GameObject Owner { get; private set; }
        public WeaponController Weapon { get; private set; }
        public Vector3 InitialPosition { get; private set; }
        /// <summary>
        /// True when the shooter's own machine fired it through its weapon; false when the server
        /// re-simulates a shot sent by a remote client.
        /// </summary>
        public bool IsLocalShot { get; private set; }
        /// <summary>Shooter's camera when firing; what lies between it and the muzzle is hit at once.</summary>
        public Vector3 CameraPosition { get; private set; }
        /// <summary>Seconds of ball-contact history to accept for the shooter's latency.</summary>
        public float BallRewind { get; private set; }

        /// <summary>Raised at the end of Shoot, once the fields above are set.</summary>
        public event Action OnShoot;

        /// <summary>
        /// Called right after the projectile is placed at the muzzle, facing the shot direction.
        /// </summary>
        public void Shoot(WeaponController controller, bool localShot, float charge, Vector3 cameraPosition, Vector3 cameraForward, float ballRewind)
        {
            Weapon = controller;
            Owner = controller != null ? controller.Owner : null;
            InitialPosition = transform.position;
            IsLocalShot = localShot;
            CameraPosition = cameraPosition;
            BallRewind = Mathf.Max(0f, ballRewind);

            OnShoot?.Invoke();
        }
    }
}
