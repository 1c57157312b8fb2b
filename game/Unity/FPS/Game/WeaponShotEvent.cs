using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>One fired pellet/round, with where it leaves the owner's weapon.</summary>
    public class WeaponShotEvent : GameEvent
    {
        /// <summary>
        /// Fired once per pellet, so a single shotgun blast raises several of these events.
        /// </summary>
        public GameObject Owner;
        public Vector3 MuzzlePosition;
        public Quaternion MuzzleRotation;
    }
}
