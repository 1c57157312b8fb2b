/*
 * Defines a ScriptableObject asset, created from the asset menu, that groups replay presentation
 * settings. It covers feature toggles, grading values, camera direction timing and arena bounds,
 * slow-motion speeds and replay audio. The Range and Min attributes only constrain inspector
 * editing, so values assigned from code are not clamped. ReplayClipExtension is a separate
 * serializable class that carries per-sample eye data, appearances and events.
 */
using System;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    [CreateAssetMenu(menuName = "PitchFire/Replay Visual Profile")]
    public sealed class ReplayVisualProfile : ScriptableObject
    {
        public bool Enabled = true;
        public bool AutomaticCameras = true;
        public bool PostProcessing = true;
        public bool Letterbox = true;
        public bool SlowMotion = true;
        public bool ReplayAudio = true;
        [Header("Broadcast look")] [Range(-1f, 1f)] public float Exposure = 0.08f;
        [Range(-30f, 30f)] public float Contrast = 9f;
        [Range(-30f, 30f)] public float Saturation = -4f;
        [Range(0f, 0.5f)] public float Vignette = 0.16f;
        [Range(0f, 2f)] public float Bloom = 0.22f;
        [Range(0.1f, 1f)] public float FadeSeconds = 0.22f;
        [Range(0f, 0.12f)] public float LetterboxHeight = 0.055f;
        public bool DepthOfField;
        [Header("Camera direction")] [Min(0.5f)] public float MinimumShotSeconds = 1.1f;
        [Min(0.1f)] public float ShotLeadSeconds = 0.65f;
        [Min(0.1f)] public float GoalApproachSeconds = 0.7f;
        [Range(0f, 0.5f)] public float BlendSeconds = 0.16f;
        /// <summary>
        /// With these defaults, the centre and half extents span x from -48 to 48, y from -28 to 28
        /// and z from -126.2 to 17.8.
        /// </summary>
        public Vector3 ArenaCenter = new Vector3(0f, 0f, -54.2f);
        public Vector3 ArenaHalfExtents = new Vector3(48f, 28f, 72f);
        /// <summary>
        /// ~0 sets every bit, so the default mask includes all layers.
        /// </summary>
        public LayerMask CameraCollisionMask = ~0;
        [Min(0.05f)] public float CameraRadius = 0.2f;
        [Header("Presentation time only — match timing is unchanged")] [Range(0.2f, 1f)] public float ImpactSpeed = 0.6f;
        [Header("Presentation time only — match timing is unchanged")] [Range(0.2f, 1f)] public float FinishSpeed = 0.45f;
        [Range(0.05f, 0.5f)] public float ImpactWindow = 0.2f;
        [Header("Replay audio only")] [Range(0f, 1f)] public float ShotVolume = 0.75f;
        [Range(0.5f, 1.2f)] public float SlowPitch = 0.85f;
        [Range(0f, 1f)] public float ImpactVolume = 0.35f;
        [Range(800f, 22000f)] public float ReplayAudioCutoff = 14000f;
        public AudioClip TransitionCue;
        public AudioClip GoalSwell;
        public AudioClip BallImpact;
    }

    /// <summary>
    /// As a class rather than a struct, each clip that refers to an instance shares it by
    /// reference.
    /// </summary>
    [Serializable]
    public sealed class ReplayClipExtension
    {
        public Vector3[] EyePositions;
        public Quaternion[] EyeRotations;
        public float[] EyeFovs;
        public ReplayAppearance[] Appearances;
        public ReplayMoment[] Events;
    }
}
