/*
 * Declares three FishNet broadcast messages: an empty leave request, a sequenced ping probe and a
 * version hello.
 */
using FishNet.Broadcast;

namespace Unity.FPS.Gameplay
{
    public struct MatchLeaveRequest : IBroadcast { }

    public struct MatchPingProbe : IBroadcast { public uint Sequence; }

    public struct MatchProtocolHello : IBroadcast { public int Version; public string Build; }
}
