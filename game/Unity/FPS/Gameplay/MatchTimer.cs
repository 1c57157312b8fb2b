/*
 * Holds scene name constants and several FishNet broadcast payloads: a timer snapshot that uses
 * byte flags, a combat diagnostic sample of counters and round-trip figures, and a rematch request
 * keyed by round.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using System;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public static class GameScenes
    {
        public const string MainMenu = "MainMenu";
        public const string FindGame = "FindGame";
        public const string Lobby = "Lobby";
        /// <summary>
        /// The value here is MainScene, not Arena, so renaming that scene means changing this
        /// string rather than the constant's name.
        /// </summary>
        public const string Arena = "MainScene";
    }

    public struct MatchTimerBroadcast : IBroadcast
    {
        public float TimeRemaining;
        public byte MatchEnded;
        public int WinningTeam;
        public byte GoldenGoalActive;
        public byte UnlimitedTime;
        public float MatchDurationSeconds;
    }

    /// <summary>
    /// Serializable lets Unity serialize this struct as well, for example as an inspector field,
    /// alongside its use as a broadcast.
    /// </summary>
    [Serializable]
    public struct CombatDiagnosticSample : IBroadcast
    {
        public int Received, Accepted, Rejected,
            BallImpulses, BallSuppressed, BodyRequests,
            BodyAccepted, BodyDistanceRejected, BodyStateRejected,
            RewoundHits, RawRtt, MinRtt, MaxRtt, UnansweredProbes;
        public float Jitter;
        public uint LastSequence;
        public ShotRejection LastRejection;
    }

    public struct RematchRequest : IBroadcast
    {
        public int Round;
    }
}
