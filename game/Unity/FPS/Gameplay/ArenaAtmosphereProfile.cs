/*
 * A ScriptableObject asset holding exterior haze settings plus goal-pulse and match-tension
 * values; it contains only serialized fields and no logic.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Adds an entry under the Assets Create menu so instances can be made as project assets.
    /// </summary>
    [CreateAssetMenu(menuName = "PitchFire/Exterior Atmosphere Profile")]
    public sealed class ArenaAtmosphereProfile : ScriptableObject
    {
        public bool Enabled = true;
        public bool GoalReaction = true;
        /// <summary>
        /// Range and Min bound only values entered in the Inspector; values assigned from scripts
        /// are not clamped.
        /// </summary>
        [Range(0, 1)] public float Density = 0.22f;
        [Range(0, 2)] public float Intensity = 0.8f;
        [Min(1)] public float Height = 55f;
        [Min(1)] public float StartDistance = 35f;
        [Min(1)] public float EndDistance = 230f;
        [Min(0)] public float ExteriorDistance = 35f;
        public Color HazeColor = new Color(0.17f, 0.26f, 0.4f, 1f);
        [Range(0, 0.5f)] public float GoalPulse = 0.12f;
        [Min(0.1f)] public float GoalPulseSeconds = 2f;
        [Header("Subtle exterior response — never changes pitch lighting")]
        public bool MatchTension = true;
        [Min(1)] public float FinalSeconds = 30f;
        public Color TensionColor = new Color(0.42f, 0.23f, 0.14f, 1f);
        [Range(0, 0.3f)] public float TensionTint = 0.12f;
        [Range(0, 0.3f)] public float TensionIntensity = 0.08f;
    }
}
