using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Marks a combatant. Affiliation is the side it fights for (players use team + 1, 0 for
    /// none); AimPoint is where others aim at it.
    /// </summary>
    public class Actor : MonoBehaviour
    {
        public int Affiliation;
        public Transform AimPoint;
    }
}
