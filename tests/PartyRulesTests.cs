/*
 * Tests against the engine fixture check party rules on the server: custom match options saved to
 * PlayerPrefs and clamped when read back, a ready-up command refused outside the party lobby, name
 * and identity commands that are cleaned, size-checked and rate-limited, match party ids accepted
 * only during a search, and a verified roster that decides seats. Most tests boot the match scene,
 * open a remote connection, and advance the host clock so that connection's player spawns. They
 * then send server commands through Rpc or direct calls and assert on the player's state. Static
 * hooks such as log callbacks, suspicion events and join requests are removed after use so later
 * tests don't see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules under the party jobs: saved custom options, the ready-up guard, identity sanitising and
/// size checks, matchmaking party id guards, and the verified roster.
/// </summary>
public class PartyRulesTests : EngineFixture
{
    /// <summary>What a new process sees: the in-memory options are dropped and PlayerPrefs read from disk.</summary>
    static void NewProcess()
    {
        // The private static flag is cleared through reflection so that EnsureLoaded reads the
        // options again instead of keeping the cached values. If the field name stops matching,
        // GetField returns null and the SetValue call throws.
        typeof(CustomMatchSettings).GetField("s_Loaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        // The flag is cleared before the reload, and both happen before any EnsureLoaded call, so
        // the next load sees only what PlayerPrefs now holds.
        PlayerPrefs.Reload();
    }

    [Fact]
    public void CustomMatchSettings_SavedToDiskAndReadBackClamped()
    {
        // 9 is above the allowed team size, and the assert below already sees 3, so clamping
        // happens when the value is set, not only when it is loaded. A duration of 0 is what later
        // reads back as unlimited time.
        CustomMatchSettings.SetTeamSize(9);
        CustomMatchSettings.SetGoldenGoal(false);
        CustomMatchSettings.SetMatchDurationSeconds(0);
        Assert.Equal(3, CustomMatchSettings.TeamSize);

        // The process restart is simulated so that the asserts that follow prove the values came
        // back from saved prefs rather than from static fields.
        NewProcess();
        CustomMatchSettings.EnsureLoaded();
        Assert.Equal(3, CustomMatchSettings.TeamSize);
        Assert.False(CustomMatchSettings.GoldenGoalEnabled);
        Assert.True(CustomMatchSettings.UnlimitedTime);

        // A value written out of range by hand is clamped when read.
        PlayerPrefs.SetInt("CustomMatch.TeamSize", -4);
        // The hand-written value is saved before the restart so that the reload picks it up and
        // EnsureLoaded has to clamp it.
        PlayerPrefs.Save();
        NewProcess();
        CustomMatchSettings.EnsureLoaded();
        // -4 is raised to 1, the lower bound, mirroring 9 being lowered to 3.
        Assert.Equal(1, CustomMatchSettings.TeamSize);
    }

    [Fact]
    public void ReadyUp_IgnoredOutsideThePartyLobby()
    {
        // The booted match scene is not the party lobby, so the ready-up command must be rejected
        // and a log line written.
        PartyTests.BootMatchScene();
        var logs = new List<string>();
        Application.LogCallback onLog = (text, trace, type) => logs.Add(text);
        // The handler is attached only around the call, and the finally block detaches it even if
        // the command throws, so the static event stops collecting logs for other tests.
        Application.logMessageReceived += onLog;
        try
        {
            NetworkPlayer.FindLocalHumanPlayer().Cmd_ReadyUp();
        }
        finally
        {
            Application.logMessageReceived -= onLog;
        }
        Assert.False(NetworkPlayer.FindLocalHumanPlayer().IsReady);
        Assert.Contains(logs, l => l.Contains("Cmd_ReadyUp ignored"));
    }

    [Fact]
    public void Identity_NamesAreCutAndBlankOrChangedIdsRefused()
    {
        PartyTests.BootMatchScene();
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection();
        // A tenth of a second of simulated time lets the server spawn this connection's player
        // before PlayerOf looks it up.
        GameHost.RunSeconds(0.1f);
        NetworkPlayer player = PlayerOf(conn);
        string before = player.DisplayName;

        // The name holds only spaces, a control character and angle brackets, so once those are
        // removed nothing is left. The command is refused and the previous name stays.
        Rpc(player, "Cmd_SetDisplayName", " \u0001<>  ");
        Assert.Equal(before, player.DisplayName);
        // 31 x's, then a space and "yz": the stored name is exactly the 31 x's, so everything from
        // the space on is dropped.
        Rpc(player, "Cmd_SetDisplayName", new string('x', 31) + " yz");
        Assert.Equal(new string('x', 31), player.DisplayName);

        // Once an identity is set, a second call with a different id is refused, and id 11 is
        // kept.
        Rpc(player, "Cmd_SetSteamIdentity", "First", 11UL);
        Rpc(player, "Cmd_SetSteamIdentity", "Second", 12UL);
        Assert.Equal(11UL, player.SteamIdValue);
    }

    [Fact]
    public void Identity_OversizedPayloadsAndFloodsAreRefused()
    {
        var suspicions = new List<string>();
        Action<NetworkPlayer, string> onSuspicion = (p, reason) => suspicions.Add(reason);
        NetworkPlayer.ServerSuspicion += onSuspicion;
        try
        {
            PartyTests.BootMatchScene();
            NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection();
            GameHost.RunSeconds(0.1f);
            NetworkPlayer player = PlayerOf(conn);

            // The value is one character past 16 × 1024. It is refused outright, the setup stays
            // empty, and a suspicion is raised.
            Rpc(player, "Cmd_SetCharacterSetup", new string('a', 16 * 1024 + 1));
            Assert.Equal("", player.CharacterSetupJson);
            Assert.Contains("oversized character setup", suspicions);

            // Identity calls come in a burst of 8, then one a second.
            for (int i = 0; i < 9; i++)
            {
                // All nine calls land in the same instant. The first eight use up the burst (Name0
                // to Name7) and the ninth, Name8, is refused and reported as a flood.
                Rpc(player, "Cmd_SetDisplayName", "Name" + i);
            }
            Assert.Equal("Name7", player.DisplayName);
            Assert.Contains("Identity RPC flood", suspicions);
            // After 1.1 s at least one call's worth of allowance has come back, so the next name
            // is accepted.
            GameHost.RunSeconds(1.1f);
            Rpc(player, "Cmd_SetDisplayName", "Later");
            Assert.Equal("Later", player.DisplayName);
        }
        finally
        {
            NetworkPlayer.ServerSuspicion -= onSuspicion;
        }
    }

    [Fact]
    public void MatchPartyId_ClaimedOnlyDuringTheSearch()
    {
        PartyTests.BootMatchScene();
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.1f);
        NetworkPlayer player = PlayerOf(conn);

        // No matchmaking search is active yet, so the claim is ignored and the id stays 0.
        player.Cmd_ClaimMatchPartyId(40UL);
        Assert.Equal(0UL, player.MatchPartyId);

        PartySession.MatchmakingSearchActive = true;
        // Zero counts as an unset id and is refused even while a search is running.
        player.Cmd_ClaimMatchPartyId(0UL);
        Assert.Equal(0UL, player.MatchPartyId);
        player.Cmd_ClaimMatchPartyId(41UL);
        Assert.Equal(41UL, player.MatchPartyId);

        // Once the match is marked started, further claims are ignored and the id from the search,
        // 41, stays.
        PartySession.MarkMatchStarted();
        player.Cmd_ClaimMatchPartyId(42UL);
        Assert.Equal(41UL, player.MatchPartyId);

        // The queue ignores unset ids and is emptied with its party id.
        PartySession.RememberQueuedPartySteamId(0UL);
        // A client id of -1 is ignored just like a steam id of 0, so the queue still has no
        // members.
        PartySession.RememberQueuedPartyClientId(-1);
        Assert.False(PartySession.HasQueuedPartyMembers);
        PartySession.RememberQueuedPartySteamId(7UL);
        PartySession.SetQueuedMatchPartyId(41UL);
        // Clearing removes the remembered members and also sets the queued match party id back to
        // 0.
        PartySession.ClearQueuedParty();
        Assert.False(PartySession.IsQueuedPartySteamId(7UL));
        Assert.Equal(0UL, PartySession.QueuedMatchPartyId);

        // A zero lobby id tells nobody to move.
        bool asked = false;
        Action<ulong> onJoin = _ => asked = true;
        PartySession.JoinMatchmakingLobbyRequested += onJoin;
        // The lobby id is 0 while the party id is 41, so the event must not fire. The handler is
        // removed before the assert so that a failing assert cannot leave it attached.
        NetworkPlayer.FindLocalHumanPlayer().ServerSendJoinMatchmakingLobby(0UL, 41UL);
        PartySession.JoinMatchmakingLobbyRequested -= onJoin;
        Assert.False(asked);
    }

    [Fact]
    public void VerifiedRoster_DecidesTeamsAndRefusesOtherSeats()
    {
        // Resolve is set before the scene boots so the roster is already in place when the two
        // connections spawn. Any id other than 1 or 2 resolves to null.
        VerifiedServerPlayers.Resolve = id => id == 1
            ? new VerifiedServerPlayer(76561190000000001UL, "One", 0, 1)
            : id == 2 ? new VerifiedServerPlayer(76561190000000002UL, "Two", 0, 2) : (VerifiedServerPlayer?)null;
        PartyTests.BootMatchScene();
        NetworkConnection a = InstanceFinder.ServerManager.OpenRemoteConnection();
        NetworkConnection b = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.1f);
        NetworkPlayer one = PlayerOf(a);
        NetworkPlayer two = PlayerOf(b);

        // The balancer follows the roster, not the headcount.
        NetworkPlayer.ServerBalanceAllTeams();
        Assert.Equal(ArenaTeam.Red, one.Team);
        Assert.Equal(1, one.SpawnSlot);
        Assert.Equal(ArenaTeam.Red, two.Team);
        Assert.Equal(2, two.SpawnSlot);

        // A seat the roster does not give is refused.
        var entry = new MatchRosterState.Entry { Team = 1, SpawnSlot = 0 };
        // Team 1, slot 0 is not the seat the roster gives this player, so the assignment is
        // refused and the player stays on Red in slot 1.
        one.ServerAssignTeamAndSlot(entry);
        Assert.Equal(ArenaTeam.Red, one.Team);
        Assert.Equal(1, one.SpawnSlot);

        // Without a verified roster the dedicated allocation cannot be prepared.
        VerifiedServerPlayers.Resolve = null;
        Assert.Throws<InvalidOperationException>(() => FootballGameManager.Instance.PrepareDedicatedAllocation());
    }
}
