using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Marks a collider volume that weapons may hit. The Health it stands for is found on its
    /// parents.
    /// </summary>
    public class Damageable : MonoBehaviour
    {
    }
}
