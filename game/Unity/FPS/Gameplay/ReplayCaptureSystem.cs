/*
 * Declares replay data types: the event kinds a replay can mark, the camera angles it can use, and
 * serializable records of player looks and timed moments.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public enum ReplayEventKind { WeaponFire, BallHit, PowerfulHit, AerialHit, WallInteraction, Save, Elimination, Assist, FinalShot, Goal }
    /// <summary>
    /// Automatic comes first, so an unset ReplayAngle field defaults to it.
    /// </summary>
    public enum ReplayAngle { Automatic, BallCinematic, ScorerFirstPerson, ScorerFollow, BallFollow, Goal, Sideline, WideStadium, DynamicTracking }

    [System.Serializable] public struct ReplayAppearance { public int PlayerId; public string Name;
        public string CharacterJson; public string WeaponSkins; }
    [System.Serializable] public struct ReplayMoment { public float Time; public ReplayEventKind Kind; public int PlayerId, WeaponIndex; public Vector3 Position; }
}
