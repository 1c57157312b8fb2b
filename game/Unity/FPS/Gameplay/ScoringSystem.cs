/*
 * Defines the two arena teams and the match phase enum. It also defines FishNet broadcast payloads
 * for score updates, phase sequencing with replay timing and goal position, pause state and replay
 * vote tallies.
 */
using FishNet.Object;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Serializing;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Without explicit values, Red is 0 and Blue is 1, which matches the 0–1 team range that
    /// VerifiedServerPlayer accepts.
    /// </summary>
    public enum ArenaTeam
    {
        Red,
        Blue
    }

    /// <summary>
    /// The byte underlying type lets a phase be cast to and from a byte field such as Phase below
    /// without loss; values run from Live as 0 to Kickoff as 3.
    /// </summary>
    public enum MatchPhase : byte { Live, GoalFanfare, Replay, Kickoff }

    public struct ArenaScoreBroadcast : IBroadcast
    {
        public int RedScore;
        public int BlueScore;
        public string Message;
    }

    public struct MatchSequenceBroadcast : IBroadcast
    {
        public byte Phase;
        public int ScoringTeam;
        public int RedScore;
        public int BlueScore;
        public float Duration;
        public float ReplayDuration;
        public float ReplayGoalTime;
        public float PhaseStartUnscaledTime;
        public int ScoringPlayerObjectId;
        public Vector3 GoalWorldPosition;
        public int ReplaySequence;
    }

    public struct MatchPauseBroadcast : IBroadcast
    {
        public byte Active;
        public byte Resuming;
        public float SecondsLeft;
        public string PlayerName;
        public int Team;
    }

    public struct ReplayVoteBroadcast : IBroadcast
    {
        public int Sequence;
        public int Agreed;
        public int Total;
    }
}
