using FishNet.Broadcast;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Process-wide snapshot of the last match state, kept in static fields so
    /// it survives a scene change such as a host migration.
    /// </summary>
    public static class MatchSessionSnapshot
    {
        public static MatchFlowBroadcast Flow;
        public static bool HostMigrationActive;
        public static int RedScore;
        public static int BlueScore;
        public static float MatchTimeRemaining;
        public static bool GoldenGoalActive;
        public static bool MatchEnded;
        public static int WinningTeam;

        /// <summary>
        /// Ball pose and velocity captured with the snapshot; valid while
        /// HasBallPose is set.
        /// </summary>
        public static bool HasBallPose;
        public static Vector3 BallPosition;
        public static Quaternion BallRotation;
        public static Vector3 BallVelocity;

        public static void CaptureFrom(FootballGameManager mgr)
        {
            if (mgr == null)
                return;
            RedScore = mgr.RedScore;
            BlueScore = mgr.BlueScore;
            MatchTimeRemaining = mgr.MatchTimeRemaining;
            GoldenGoalActive = mgr.GoldenGoalActive;
            MatchEnded = mgr.MatchEnded;
            WinningTeam = mgr.WinningTeam;
            // With no ball, HasBallPose keeps its previous value along with the old pose.
            if (mgr.Ball == null)
                return;
            HasBallPose = true;
            BallPosition = mgr.Ball.transform.position;
            BallRotation = mgr.Ball.transform.rotation;
            var rb = mgr.Ball.Body;
            // A missing Rigidbody is recorded as zero velocity.
            BallVelocity = rb != null ? rb.linearVelocity : Vector3.zero;
        }

        public static void Clear()
        {
            // Scores, time and result fields are not reset here; they keep the last captured
            // values until the next CaptureFrom.
            Flow = default;
            HostMigrationActive = false;
            HasBallPose = false;
        }
    }
}
