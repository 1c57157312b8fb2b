using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// Thin contract so the gameplay HUD tracker can open the customization hub
    /// without depending on a specific pause menu class name or assembly.
    /// </summary>
    public abstract class PauseMenuDriverBridge : MonoBehaviour
    {
        /// <summary>
        /// Read-only state; implementers own opening and closing the menu.
        /// </summary>
        public abstract bool IsPauseOpen { get; }

        public abstract void OpenPauseMenu();

        public abstract void ClosePauseMenu();
    }
}
