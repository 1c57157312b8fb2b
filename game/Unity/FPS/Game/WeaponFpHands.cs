using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Hides the older procedural first-person hands/fingers. The separately
    /// authored first-person arms model is the sole arm visual.
    /// </summary>
    [DisallowMultipleComponent]
    public class WeaponFpHands : MonoBehaviour
    {
        private void Awake() => SetVisible(false);

        /// <summary>
        /// Ignores visible and always hides the FpHands child, then disables itself.
        /// </summary>
        public void SetVisible(bool visible)
        {
            var root = transform.Find("FpHands");
            if (root != null) root.gameObject.SetActive(false);
            enabled = false;
        }
    }
}
