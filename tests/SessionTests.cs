/*
 * Drives matchmade matches on a booted host and checks what the session layer does around them:
 * rematch votes and countdown, the periodic results broadcast with pings, the disconnect pause and
 * rejoin, deliberate leaving with forfeit, host migration from a captured snapshot, chat cleaning,
 * network diagnostics, report files and replay telemetry chunks. Every test calls BootMatchmade
 * first and then Join for each remote player. Time moves only inside GameHost.RunSeconds or
 * RunUntil, so messages and timers progress only in those steps. Remote clients are connections
 * whose received messages the test inspects and whose sends it injects with SendToServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Linq;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

/// <summary>
/// Shared start of a matchmade match on MainScene: the host runs server + local client (ArenaNetworkHud),
/// the party code marks the match started from matchmaking, and each player's client sends its Steam
/// identity (Cmd_SetSteamIdentity), which puts it into the match (EnterMatchFromParty).
/// </summary>
public abstract class SessionFixture : EngineFixture
{
    /// <summary>
    /// Steam id given to the host's own player; results rows and chat messages from the host are
    /// checked against it.
    /// </summary>
    public const ulong HostSteam = 76561190000000100UL;

    /// <summary>
    /// Match and Social are expression-bodied, so Instance is read again on every access and the
    /// properties follow whatever it holds after a reboot.
    /// </summary>
    protected static FootballGameManager Match => FootballGameManager.Instance;
    protected static MatchSocialSession Social => MatchSocialSession.Instance;

    /// <summary>
    /// With teamSize 1 and one joined player, the tests expect totals of two players, one per side.
    /// </summary>
    protected static void BootMatchmade(int teamSize)
    {
        GameHost.Boot();
        GameHost.RunSeconds(0.1f);
        // The host is booted and run briefly first so its local player exists, and the party flags
        // are set before the identity RPC because that RPC is what enters the player into the
        // match from the party.
        PartySession.MarkMatchStarted();
        PartySession.StartedFromMatchmaking = true;
        PartySession.MatchmakingTeamSize = teamSize;
        SendIdentity(NetworkPlayer.FindLocalHumanPlayer(), "Host", HostSteam);
        GameHost.RunSeconds(0.1f);
        // Created once per play session before/after the first scene load (see RunInitializerOf).
        RunInitializerOf(typeof(MatchNetworkDiagnostics));
        RunInitializerOf(typeof(MatchReplayRecorder));
    }

    protected static MatchLeaveController LeaveController => Match.GetComponent<MatchLeaveController>();

    /// <summary>A remote player connects (its address carries its Steam id) and its client sends its identity.</summary>
    protected static NetworkConnection Join(string name, ulong steamId)
    {
        // The connection address is the Steam id as decimal text, and the short run before the
        // identity RPC lets the server spawn the player that PlayerOf finds for this connection.
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection(steamId.ToString());
        GameHost.RunSeconds(0.05f);
        SendIdentity(PlayerOf(conn), name, steamId);
        GameHost.RunSeconds(0.1f);
        return conn;
    }

    /// <summary>The owning client's identity ServerRpc.</summary>
    protected static void SendIdentity(NetworkPlayer player, string name, ulong steamId)
    {
        Rpc(player, "Cmd_SetSteamIdentity", name, steamId);
    }

    /// <summary>
    /// Returns a live list: messages raised after this call are appended during later runs, and
    /// earlier chat is not captured.
    /// </summary>
    protected static List<MatchChatMessage> HostChat()
    {
        var seen = new List<MatchChatMessage>();
        Social.ChatReceived += m => seen.Add(m);
        return seen;
    }
}

public class SessionTests : SessionFixture
{
    [Fact]
    public void RematchVotesRunCountdownThenNewMatchWithScoresReset()
    {
        // The three-second match, zero final-whistle delay, one-second rematch countdown and
        // shortened goal sequence keep the whole end-and-restart cycle within a few simulated
        // seconds.
        CustomMatchSettings.SetMatchDurationSeconds(3);
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        Social.FinalWhistleSeconds = 0f;
        Social.RematchCountdownSeconds = 1f;
        ShortenGoalSequence(0.3f, 0.3f, 0.3f);

        // Red scores (ball wholly inside the net Blue defends), then the clock runs out.
        BallIntoNetOf(ArenaTeam.Blue);
        GameHost.RunSeconds(1f);
        Assert.Equal(1, Match.RedScore + Match.BlueScore);
        Assert.True(RunUntil(() => Match.MatchEnded, 10f));
        GameHost.RunSeconds(0.3f);
        Assert.True(Social.State.Ended);
        // The current round is echoed in the rematch request, and the restarted match must
        // broadcast round + 1.
        int round = Social.State.Round;

        // Both players vote: the host through the results screen's call, Alice from her client.
        Social.VoteRematch();
        alice.SendToServer(new RematchRequest { Round = round });
        GameHost.RunSeconds(0.3f);
        // Two of two players ready starts the countdown, so Countdown is positive; the 1.2 s run
        // that follows outlasts the 1 s countdown set earlier.
        MatchFlowBroadcast counting = alice.ReceivedOf<MatchFlowBroadcast>().Last();
        Assert.Equal(2, counting.Ready);
        Assert.Equal(2, counting.Total);
        Assert.True(counting.Countdown > 0f);

        GameHost.RunSeconds(1.2f);
        Assert.False(Match.MatchEnded);
        Assert.Equal(0, Match.RedScore + Match.BlueScore);
        // The restarted match has its full clock, less at most 0.1 s of play since kickoff.
        Assert.InRange(Match.MatchTimeRemaining, Match.MatchDurationSeconds - 0.1f, Match.MatchDurationSeconds);
        Assert.Equal(MatchPhase.Kickoff, Match.Phase);
        Assert.Equal(round + 1, alice.ReceivedOf<MatchFlowBroadcast>().Last().Round);
        Assert.All(NetworkPlayer.ActivePlayers, p => Assert.Equal(0, p.Goals));
    }

    [Fact]
    public void ResultsBroadcastCarriesRowsReadyRankedAndPingFourTimesASecond()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        // Alice's client answers the server's next ping probe (every 2 s) 0.1 s after it arrives.
        alice.Received.Clear();
        Assert.True(RunUntil(() => alice.ReceivedOf<MatchPingProbe>().Count > 0, 3f), "no ping probe");
        MatchPingProbe probe = alice.ReceivedOf<MatchPingProbe>().Last();
        GameHost.RunSeconds(0.1f);
        alice.SendToServer(probe);
        // Clearing and then running exactly one second isolates that second's broadcasts: at four
        // per second that is 4, or 5 when an extra send lands inside the window.
        alice.Received.Clear();
        GameHost.RunSeconds(1f);

        List<MatchFlowBroadcast> flow = alice.ReceivedOf<MatchFlowBroadcast>();
        Assert.InRange(flow.Count, 4, 5);
        MatchFlowBroadcast state = flow.Last();
        Assert.True(state.Ranked);
        Assert.Equal(1, state.RankedMode);
        Assert.Equal(0, state.Ready);
        // Total counts the host plus the joined player.
        Assert.Equal(2, state.Total);
        MatchResultPlayer row = state.Players.Single(r => r.Name == "Alice");
        Assert.Equal(76561190000000001UL, row.SteamId);
        Assert.Equal((int)PlayerOf(alice).Team, row.Team);
        Assert.True(row.Connected);
        Assert.InRange(row.PingMilliseconds, 90, 110);
        Assert.Contains(state.Players, r => r.Name == "Host" && r.SteamId == HostSteam);
    }

    [Fact]
    public void DisconnectPausesMatchAndRejoinRestoresSeat()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        NetworkPlayer seat = PlayerOf(alice);
        ArenaTeam team = seat.Team;
        int slot = seat.SpawnSlot;
        List<MatchChatMessage> chat = HostChat();

        // Unlike the leave test, no leave request precedes this disconnect, so the server starts a
        // reconnect pause of about 60 s.
        alice.Disconnect(true);
        GameHost.RunSeconds(1f);
        Assert.True(Match.IsDisconnectPaused);
        Assert.Equal("Alice", Match.PauseState.PlayerName);
        Assert.Equal((int)team, Match.PauseState.Team);
        Assert.InRange(Match.PauseState.SecondsLeft, 58f, 60f);
        // The clock is frozen during the pause: after another second it must equal this value
        // exactly.
        float clock = Match.MatchTimeRemaining;
        Assert.Contains(chat, m => m.System && m.Text.StartsWith("Alice disconnected") && m.Text.Contains("waiting 60s"));
        GameHost.RunSeconds(1f);
        Assert.Equal(clock, Match.MatchTimeRemaining);

        // Rejoining under the same Steam id must give back the same team and spawn slot.
        NetworkConnection back = Join("Alice", 76561190000000001UL);
        NetworkPlayer rejoined = PlayerOf(back);
        Assert.Equal(team, rejoined.Team);
        Assert.Equal(slot, rejoined.SpawnSlot);
        Assert.Contains(chat, m => m.Text == "Alice reconnected");
        Assert.Contains(chat, m => m.Text == "Alice is back");
        GameHost.RunSeconds(1f);
        // The pause does not end on rejoin; it moves to a resuming phase that is still paused
        // after 1 s and over within a further 2.5 s, after which the clock runs again.
        Assert.True(Match.IsDisconnectPaused);
        Assert.True(Match.PauseState.Resuming != 0);
        GameHost.RunSeconds(2.5f);
        Assert.False(Match.IsDisconnectPaused);
        Assert.False(Match.MatchEnded);
        Assert.True(Match.MatchTimeRemaining < clock);
    }

    [Fact]
    public void LeavingOnPurposeAnnouncesAndResolvesAtOnce()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        ArenaTeam hostTeam = NetworkPlayer.FindLocalHumanPlayer().Team;
        List<MatchChatMessage> chat = HostChat();

        // Alice's client: MatchSocialSession.RequestLeave sends MatchLeaveRequest, then she disconnects.
        alice.SendToServer(new MatchLeaveRequest());
        // The announcement reaches the leaving client straight from SendToServer, before any time
        // is run.
        Assert.Contains(alice.ReceivedOf<MatchChatMessage>(), m => m.System && m.Name == "MATCH" && m.Text == "Alice left the match");
        alice.Disconnect(true);
        GameHost.RunSeconds(0.5f);

        Assert.Contains(chat, m => m.Text == "Alice left the match");
        // With one player per side, the leaver's departure gives the host's team the forfeit win,
        // and the expected text names that team.
        Assert.Contains(chat, m => m.Text == "Alice left — " + (hostTeam == ArenaTeam.Red ? "RED" : "BLUE") + " wins by forfeit");
        // No reconnect wait and no seat for a deliberate leaver.
        Assert.DoesNotContain(chat, m => m.Text.StartsWith("Alice disconnected"));
        Assert.False(Match.IsDisconnectPaused);
        Assert.Empty(MatchRosterState.Disconnected);
        Assert.True(Match.WonByForfeit);
        Assert.Equal((int)hostTeam, Match.WinningTeam);
    }

    [Fact]
    public void HostMigrationRestoresScoresClockAndBall()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        ShortenGoalSequence(0.3f, 0.3f, 0.3f);
        // A ball in Red's net scores for Blue; 3 s covers the shortened goal sequence and the
        // return to Live play.
        BallIntoNetOf(ArenaTeam.Red);
        GameHost.RunSeconds(3f);
        Assert.Equal(1, Match.BlueScore);
        Assert.Equal(MatchPhase.Live, Match.Phase);
        // The ball is placed off-centre and given velocity so that a restored position can be told
        // apart from a kickoff reset.
        Match.Ball.ResetTo(Scenes.PitchCenter + new Vector3(7f, 3f, 4f));
        Match.Ball.Body.linearVelocity = new Vector3(0f, 0f, 2f);
        float clock = Match.MatchTimeRemaining;
        string session = Social.State.SessionId;
        int round = Social.State.Round;
        // The snapshot is taken here and the ball position read just after, so the check below
        // compares against what the snapshot stored.
        Match.CaptureSessionSnapshot();
        Vector3 ball = Match.Ball.transform.position;

        // The promoted peer reloads the match scene, starts hosting and takes authority.
        GameHost.Boot();
        GameHost.RunSeconds(0.05f);
        InstanceFinder.ServerManager.StartConnection();
        InstanceFinder.ClientManager.StartConnection();
        GameHost.RunSeconds(0.05f);
        Match.ServerPromoteToAuthority();

        Assert.Equal(0, Match.RedScore);
        Assert.Equal(1, Match.BlueScore);
        Assert.InRange(Match.MatchTimeRemaining, clock - 0.2f, clock);
        Assert.True(Vector3.Distance(ball, Match.Ball.transform.position) < 0.3f);
        Assert.False(MatchSessionSnapshot.HostMigrationActive);
        Assert.Equal(session, Social.State.SessionId);
        Assert.Equal(round, Social.State.Round);
        GameHost.RunSeconds(0.5f);
        Assert.Equal(1, Match.BlueScore);
        // The old remote player did not come across, so its Steam id appears in the disconnected
        // roster.
        Assert.Contains(MatchRosterState.Disconnected, e => e.SteamId == 76561190000000001UL);
    }

    [Fact]
    public void ChatFromHostIsCleanedAndReachesEveryPlayer()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        List<MatchChatMessage> chat = HostChat();

        // Worked example: the surrounding spaces and newline are trimmed and the angle brackets
        // dropped, so "  gg <b>nice</b>\n" arrives as "gg bnice/b".
        Social.SendChat("  gg <b>nice</b>\n", false);
        GameHost.RunSeconds(0.1f);

        MatchChatMessage got = alice.ReceivedOf<MatchChatMessage>().Last();
        Assert.Equal("gg bnice/b", got.Text);
        Assert.Equal("Host", got.Name);
        Assert.Equal(HostSteam, got.SteamId);
        Assert.False(got.System);
        Assert.Contains(chat, m => m.Text == "gg bnice/b" && m.Name == "Host");
    }

    [Fact]
    public void DiagnosticsMeasureEchoesAndReportServerAndCombatSummaries()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", 76561190000000001UL);
        // Alice's client leaves one probe unanswered and echoes the next 0.1 s after it arrives.
        alice.Received.Clear();
        Assert.True(RunUntil(() => alice.ReceivedOf<MatchPingProbe>().Count >= 2, 5f), "no second ping probe");
        MatchPingProbe probe = alice.ReceivedOf<MatchPingProbe>().Last();
        int missed = alice.ReceivedOf<CombatDiagnosticSample>().Last().UnansweredProbes;
        Assert.True(missed >= 1);
        GameHost.RunSeconds(0.1f);
        alice.SendToServer(probe);
        alice.Received.Clear();
        GameHost.RunSeconds(2f);

        CombatDiagnosticSample sample = alice.ReceivedOf<CombatDiagnosticSample>().Last();
        // The echo sent 0.1 s after arrival is the only answered probe, so raw RTT is about 100 ms
        // and equals the minimum.
        Assert.InRange(sample.RawRtt, 90, 110);
        Assert.Equal(sample.RawRtt, sample.MinRtt);
        Assert.Equal(missed, sample.UnansweredProbes);
        ServerPerformanceSample perf = alice.ReceivedOf<ServerPerformanceSample>().Last();
        // Two connections: the host's local client and the joined player.
        Assert.Equal(2, perf.Connections);
        Assert.Equal(30, (int)perf.TickRate);

        // The host's own summaries are read straight from the instance, and its combat summary
        // shows zero echo RTT and no unanswered probes.
        string server = MatchNetworkDiagnostics.Instance.ServerSummary;
        Assert.Contains("Tick rate: 30 Hz   Connections: 2", server);
        string combat = MatchNetworkDiagnostics.Instance.CombatSummary;
        Assert.StartsWith("Echo RTT raw/min/max: 0/0/0 ms", combat);
        Assert.Contains("unanswered probes: 0", combat);
    }

    [Fact]
    public void CombatReportIsWrittenToNetworkReports()
    {
        BootMatchmade(1);
        Join("Alice", 76561190000000001UL);
        // The run goes past the 2 s probe interval before the report is saved.
        GameHost.RunSeconds(2.5f);

        // The returned path must lie in a NetworkReports folder under DataPath, with a file name
        // made of 8-, 6- and 3-digit groups.
        string path = MatchNetworkDiagnostics.Instance.SaveCombatReport();

        Assert.Equal(Path.Combine(DataPath, "NetworkReports"), Path.GetDirectoryName(path));
        Assert.Matches(@"^network-\d{8}-\d{6}-\d{3}\.json$", Path.GetFileName(path));
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal(MatchIdentity.Current, json.RootElement.GetProperty("matchId").GetString());
        // Requiring a non-empty match id keeps the equality above from passing on two empty
        // strings.
        Assert.NotEqual("", MatchIdentity.Current);
        Assert.Contains("Server frame:", json.RootElement.GetProperty("summary").GetString());
        Assert.Contains("Echo RTT raw/min/max:", json.RootElement.GetProperty("summary").GetString());
        Assert.Equal(0, json.RootElement.GetProperty("server").GetProperty("RawRtt").GetInt32());
    }

    [Fact]
    public void TelemetryChunkEveryThirtySecondsHoldsFramesAndEvents()
    {
        // The handler is attached before boot so no chunk is missed, and removed in finally
        // because ChunkReady is static and would otherwise outlive this test.
        var chunks = new List<MatchReplayRecorder.Chunk>();
        Action<MatchReplayRecorder.Chunk> listen = c => chunks.Add(c);
        MatchReplayRecorder.ChunkReady += listen;
        try
        {
            BootMatchmade(1);
            NetworkConnection alice = Join("Alice", 76561190000000001UL);
            ShortenGoalSequence(0.3f, 0.3f, 0.3f);
            BallIntoNetOf(ArenaTeam.Blue);
            // 30.5 s crosses the first 30 s chunk boundary once, so exactly one non-final chunk
            // with sequence 0 is expected.
            GameHost.RunSeconds(30.5f);

            MatchReplayRecorder.Chunk chunk = Assert.Single(chunks);
            Assert.Equal(0, chunk.Seq);
            Assert.False(chunk.Final);
            Assert.Equal(MatchIdentity.Current, chunk.MatchId);
            string text;
            // Chunk data is base64 text of gzip-compressed JSON.
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(chunk.Data)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                text = reader.ReadToEnd();
            }
            using JsonDocument json = JsonDocument.Parse(text);
            JsonElement root = json.RootElement;
            Assert.Equal(chunk.MatchId, root.GetProperty("matchId").GetString());
            Assert.Equal(100, root.GetProperty("interval").GetInt32());
            Assert.Contains(root.GetProperty("roster").EnumerateArray(), r => r.GetProperty("name").GetString() == "Alice"
                && r.GetProperty("steam").GetString() == "76561190000000001");
            // At the 100 ms interval, 30 s gives about 300 frames, and the range allows for
            // start-up and boundary timing.
            Assert.InRange(root.GetProperty("frames").GetArrayLength(), 250, 310);
            // A frame: [ms, ball x, y, z (cm), then one [id, x, y, z, yaw, pitch, health, flags] per player].
            JsonElement frames = root.GetProperty("frames");
            // A frame has four leading numbers (time and ball x, y, z), so its length minus four
            // is the number of player entries: two here.
            Assert.Equal(2, frames[frames.GetArrayLength() - 1].GetArrayLength() - 4);
            Assert.Contains(root.GetProperty("events").EnumerateArray(), e => e[1].GetString() == "goal" && e[2].GetInt32() == 0 && e[4].GetInt32() == 1);
        }
        finally
        {
            MatchReplayRecorder.ChunkReady -= listen;
        }
    }
}
