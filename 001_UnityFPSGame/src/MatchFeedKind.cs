/* PitchFire match narrative feed. */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Event kinds shown in the match feed.
    /// </summary>
    public enum MatchFeedKind { Goal, OwnGoal, Save, Assist }
}
