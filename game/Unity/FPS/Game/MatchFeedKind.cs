/* PitchFire match narrative feed. */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Event kinds shown in the match feed.
    /// A new kind can be appended without shifting the existing ones. Reordering changes the values
    /// of anything that stores them as integers.
    /// </summary>
    public enum MatchFeedKind { Goal, OwnGoal, Save, Assist, PlayerJoined, PlayerLeft, PlayerSpawned, PlayerRespawned, PlayerDowned }
}
