/*
 * Holds one goal replay clip as flat arrays of timed ball, player and shot data, plus a duration
 * and an extension object. It has no logic, so any agreement between array lengths rests on
 * whatever fills it.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public struct GoalReplayClipData
    {
        /// <summary>
        /// Extension and every array are references, so copying this struct shares them rather than
        /// duplicating them.
        /// </summary>
        public ReplayClipExtension Extension;
        public float[] Times;
        public Vector3[] BallPositions;
        public Quaternion[] BallRotations;
        public int[] PlayerIds;
        public int[] PlayerSampleCounts;
        public Vector3[] PlayerPositions;
        public Quaternion[] PlayerRotations;
        public float[] PlayerPitches;
        public float[] PlayerSpeeds;
        public bool[] PlayerGrounded;
        public int[] PlayerWeaponIndices;
        public float[] ShotTimes; public int[] ShotPlayerIds; public int[] ShotWeaponIndices; public Vector3[] ShotMuzzlePos; public Quaternion[] ShotMuzzleRot;
        public float Duration;
    }
}
