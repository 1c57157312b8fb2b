/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Gameplay
{
    public class MatchFlowHud : MonoBehaviour
    {
    }
}
