/*
 * Feeds haze renderers from an atmosphere profile through one shared MaterialPropertyBlock holding
 * haze color, pitch bounds, haze strength and distance range. Each layer is enabled or disabled
 * according to Profile.Enabled. In play mode Update runs every 0.1 s of unscaled time: it starts a
 * team-colored pulse when a score rises or a replay shows a goal, and eases tension toward a value
 * derived from remaining match time. Through ExecuteAlways and OnValidate the layers also refresh
 * in edit mode.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Field air volume anchored to the pitch. Feeds the haze layer renderers
    /// from the profile, tinting with match tension and pulsing on goals.
    /// </summary>
    [ExecuteAlways]
    public sealed class ArenaExteriorAtmosphere : MonoBehaviour
    {
        public ArenaAtmosphereProfile Profile;
        public Renderer[] HazeLayers;
        public Vector3 PitchCenter;
        public Vector2 PitchHalfSize;

        MaterialPropertyBlock block;
        /// <summary>
        /// Last sampled scores. receivedScore keeps the first sample after enabling from firing a
        /// pulse.
        /// </summary>
        int red, blue;
        float pulseUntil, nextRefresh;
        Color pulseColor;
        bool receivedScore;
        float tension;
        GoalReplayDirector replay;

        void OnEnable()
        {
            receivedScore = false;
            tension = 0f;
            Apply();
        }

        void OnValidate() { Apply(); }

        void Update()
        {
            // Outside play mode the throttle is skipped, so every editor Update applies.
            if (Application.isPlaying && Time.unscaledTime < nextRefresh)
                return;
            nextRefresh = Time.unscaledTime + 0.1f;
            FootballGameManager match = FootballGameManager.Instance;
            // Re-subscribes whenever the replay director instance changes, dropping the handler
            // from the old one first.
            if (Application.isPlaying && replay != GoalReplayDirector.Instance)
            {
                if (replay != null)
                    replay.ReplayMomentPlayed -= OnReplayMoment;
                replay = GoalReplayDirector.Instance;
                if (replay != null)
                    replay.ReplayMomentPlayed += OnReplayMoment;
            }
            if (Application.isPlaying && match != null)
            {
                // If both teams scored within one interval, only a red pulse fires.
                if (receivedScore && (match.RedScore > red || match.BlueScore > blue))
                    Pulse(match.RedScore > red ? ArenaTeam.Red : ArenaTeam.Blue);
                red = match.RedScore;
                blue = match.BlueScore;
                receivedScore = true;
            }
            // Example with FinalSeconds 30: 15 s left gives 1 - 0.5 = 0.5, 60 s left clamps to 0,
            // and golden goal gives 1. An ended match, unlimited time, a missing match or a
            // tension-off profile gives 0.
            float target = Profile != null && Profile.MatchTension && match != null &&
                           !match.MatchEnded && !match.UnlimitedTime
                ? (match.GoldenGoalActive ? 1f : 1f - Mathf.Clamp01(match.MatchTimeRemaining / Mathf.Max(1f, Profile.FinalSeconds)))
                : 0f;
            // The step is 0.05 per Update, so in play mode a full swing from 0 to 1 takes 20
            // updates, about 2 s.
            tension = Mathf.MoveTowards(tension, target, 0.05f);
            Apply();
        }

        void Pulse(ArenaTeam team)
        {
            pulseColor = team == ArenaTeam.Red ? new Color(1f, .24f, .08f) : new Color(.05f, .55f, 1f);
            pulseUntil = Time.unscaledTime + (Profile != null ? Profile.GoalPulseSeconds : 2f);
        }

        void OnReplayMoment(ReplayMoment moment)
        {
            FootballGameManager match = FootballGameManager.Instance;
            if (moment.Kind == ReplayEventKind.Goal && match != null)
                Pulse(match.ScoringTeam);
        }

        public void Apply()
        {
            if (HazeLayers == null) return;
            bool enabledProfile = Profile != null && Profile.Enabled;
            if (block == null) block = new MaterialPropertyBlock();
            if (Profile != null)
            {
                // The pulse fades linearly. With GoalPulseSeconds 2 and 1 s remaining, it weights
                // the pulse color at 0.5 times GoalPulse.
                float pulse = Application.isPlaying && Profile.GoalReaction
                    ? Mathf.Clamp01((pulseUntil - Time.unscaledTime) / Mathf.Max(.1f, Profile.GoalPulseSeconds)) * Profile.GoalPulse
                    : 0f;
                Color baseColor = Color.Lerp(Profile.HazeColor, Profile.TensionColor, tension * Profile.TensionTint);
                block.SetColor("_HazeColor", Color.Lerp(baseColor, pulseColor, pulse));
                block.SetVector("_Pitch", new Vector4(PitchCenter.x, PitchCenter.z, PitchHalfSize.x, PitchHalfSize.y));
                block.SetVector("_Haze", new Vector4(Profile.Density,
                    Profile.Intensity * (1f + tension * Profile.TensionIntensity),
                    Profile.Height, Profile.ExteriorDistance));
                // The end distance is kept at least 1 past the start distance.
                block.SetVector("_Distance", new Vector4(Profile.StartDistance,
                    Mathf.Max(Profile.StartDistance + 1f, Profile.EndDistance), PitchCenter.y, 0));
            }
            for (int i = 0; i < HazeLayers.Length; i++)
                if (HazeLayers[i] != null)
                {
                    // With no profile, the layers are disabled and get a block with no values set
                    // in this code.
                    HazeLayers[i].enabled = enabledProfile;
                    HazeLayers[i].SetPropertyBlock(block);
                }
        }

        /// <summary>
        /// The layers stay off until OnEnable runs Apply, which re-enables them according to the
        /// profile.
        /// </summary>
        void OnDisable()
        {
            if (replay != null)
                replay.ReplayMomentPlayed -= OnReplayMoment;
            replay = null;
            if (HazeLayers != null)
                foreach (Renderer renderer in HazeLayers)
                    if (renderer != null) renderer.enabled = false;
        }
    }
}
