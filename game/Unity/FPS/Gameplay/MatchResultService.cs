/*
 * Defines FishNet broadcast payloads for match chat and match flow. The chat request carries only
 * text and a team-only flag, while the chat message adds sender identity and a system flag. The
 * flow broadcast is a snapshot of round, scores, readiness, result state and result players.
 */
using FishNet.Broadcast;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public struct MatchChatMessage : IBroadcast
    {
        public ulong SteamId;
        public int ObjectId;
        public int Team;
        public string Name;
        public string Text;
        public bool TeamOnly;
        public bool System;
    }

    public struct MatchChatRequest : IBroadcast
    {
        public string Text;
        public bool TeamOnly;
    }

    public struct MatchFlowBroadcast : IBroadcast
    {
        public string SessionId;
        public int Round, Red, Blue, Winner, Ready, Total;
        public bool Ended, Ranked, Forfeit;
        public int RankedMode;
        public float ResultsDelay, Countdown;
        public MatchResultPlayer[] Players;
    }
}
