/*
 * Asset of options for taking screenshots at a chosen 16:9 output size, with toggles for hiding
 * overlays and limits for automatic burst capture and the capture camera.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    [CreateAssetMenu(menuName = "PitchFire/Capture Settings")]
    public sealed class PitchFireCaptureSettings : ScriptableObject
    {
        public enum OutputSize
        {
            FullHD,
            QHD,
            UHD4K
        }

        public OutputSize Resolution = OutputSize.UHD4K;
        public bool HideHUD = true;
        public bool HidePlayerNames = true;
        public bool HideDiagnostics = true;
        public bool HideCursor = true;
        public bool AutomaticBursts;
        [Range(1, 3)] public int BurstCount = 2;
        [Min(5f)] public float BurstCooldown = 15f;
        [Range(1, 30)] public int MaximumAutomaticScreenshots = 12;
        [Min(1f)] public float CameraSpeed = 12f;
        [Range(25f, 110f)] public float Fov = 65f;

        /// <summary>
        /// Any value other than FullHD or QHD falls to the default arm, giving 3840.
        /// </summary>
        public int Width => Resolution switch
        {
            OutputSize.FullHD => 1920,
            OutputSize.QHD => 2560,
            _ => 3840
        };

        /// <summary>
        /// Integer 16:9 height: 1920 gives 1080, 2560 gives 1440, 3840 gives 2160.
        /// </summary>
        public int Height => Width * 9 / 16;
    }
}
