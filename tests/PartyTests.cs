using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// J3, J5-J11: custom match options, pregame scenes, protocol hello, the party lobby and its way into
/// the match, identity, matchmaking party ids and the verified roster. The menus that call these
/// server APIs are not in the project, so the tests call them as a menu would; other players are
/// remote connections of the host.
/// </summary>
public class PartyTests : EngineFixture
{
    /// <summary>Boots MainScene (the host starts server + local client) and lets the local player spawn.</summary>
    internal static void BootMatchScene()
    {
        GameHost.Boot(Scenes.MainScene);
        GameHost.RunSeconds(0.2f);
    }

    [Fact]
    public void J3_CustomMatchOptions_AppliedWhenThePartyMatchSceneLoads()
    {
        BootMatchScene();
        // The menu saves the custom options, marks the party match started and loads the arena
        // (the network session stays up across the load).
        CustomMatchSettings.SetFillBots(true);
        CustomMatchSettings.SetFriendlyFire(true);
        CustomMatchSettings.SetTeamSize(2);
        CustomMatchSettings.SetGoldenGoal(false);
        CustomMatchSettings.SetMatchDurationSeconds(1);
        PartySession.MarkMatchStarted();
        SceneManager.LoadScene(Scenes.MainScene);
        GameHost.RunSeconds(0.5f);

        Assert.True(ArenaBotManager.Instance.FillEnabled);
        List<NetworkPlayer> bots = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && p.IsBot).ToList();
        Assert.Equal(2, bots.Count(b => b.Team == ArenaTeam.Red));
        Assert.Equal(2, bots.Count(b => b.Team == ArenaTeam.Blue));
        Assert.All(bots, b => Assert.True(b.FriendlyFire));
        FootballGameManager match = FootballGameManager.Instance;
        Assert.Equal(1f, match.MatchDurationSeconds);
        Assert.True(match.IsPlayFrozen);
        // However long the players take to load, play waits for the opening kickoff.
        GameHost.RunSeconds(9.5f);
        Assert.Equal(MatchPhase.Kickoff, match.Phase);
        Assert.True(match.IsPlayFrozen);

        // Kickoff, one second of play, a 0-0 draw: without golden goal the match ends.
        match.OpeningKickoffSeconds = 1f;
        match.ServerBeginOpeningKickoff();
        GameHost.RunSeconds(2.5f);
        Assert.True(match.MatchEnded);
    }

    [Fact]
    public void J5_PregameScenes_ShowTheSetupBoxOutsideMainMenu()
    {
        GameHost.Boot("Lobby");
        GameHost.RunSeconds(0.05f);
        Assert.Contains(GUI.Recorded, r => r.Text == "PREGAME SETUP — Lobby");

        GameHost.Boot("MainMenu");
        GameHost.RunSeconds(0.05f);
        Assert.DoesNotContain(GUI.Recorded, r => r.Text != null && r.Text.StartsWith("PREGAME SETUP", StringComparison.Ordinal));
    }

    [Fact]
    public void J6_Server_BroadcastsProtocolHelloEveryFourSeconds()
    {
        BootMatchScene();
        NetworkConnection remote = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(8.5f);

        List<MatchProtocolHello> hellos = remote.ReceivedOf<MatchProtocolHello>();
        Assert.Equal(2, hellos.Count);
        Assert.All(hellos, h => Assert.Equal(MatchProtocol.Version, h.Version));
        // The host's own client never warns about its own server.
        Assert.Equal("", MatchProtocol.Warning);
    }

    [Fact]
    public void J6_Client_WarnsWhenTheServerSpeaksAnotherProtocol()
    {
        // A party client in a started match: the party code (not the HUD) connects it to the host.
        PartySession.MarkMatchStarted();
        GameHost.Boot(Scenes.MainScene);
        Assert.True(InstanceFinder.ClientManager.StartRemoteServerConnection());
        GameHost.RunSeconds(0.5f);

        InstanceFinder.ClientManager.ReceiveFromServer(new MatchProtocolHello { Version = MatchProtocol.Version - 1, Build = "old" });
        GameHost.RunSeconds(0.3f);
        Assert.Contains("protocol " + (MatchProtocol.Version - 1), MatchProtocol.Warning);

        InstanceFinder.ClientManager.ReceiveFromServer(new MatchProtocolHello { Version = MatchProtocol.Version, Build = "new" });
        Assert.Equal("", MatchProtocol.Warning);
    }

    [Fact]
    public void J7_PartyLobby_PlayersRoamAndReadyUp()
    {
        BootMatchScene();
        PartySession.MarkActive();
        NetworkConnection friend = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.1f);
        NetworkPlayer guest = PlayerOf(friend);
        NetworkPlayer host = NetworkPlayer.FindLocalHumanPlayer();
        host.EnterPartyLobbyMode();
        GameHost.RunSeconds(0.1f);

        Assert.True(guest.IsPartyLobbyMode);
        Assert.False(guest.HasAssignedTeam);
        Assert.True(host.IsPartyLobbyMode);
        // No kit or combat in the lobby: the host's own controls are off.
        Assert.False(host.GetComponent<PlayerCharacterController>().enabled);

        var spot = new Vector3(4f, 0f, -40f);
        guest.PublishLobbyPose(spot, Quaternion.identity);
        Assert.Equal(spot, guest.transform.position);

        guest.Cmd_ReadyUp();
        host.Cmd_ReadyUp();
        Assert.True(guest.IsReady);
        Assert.True(host.IsReady);
        guest.Cmd_ReadyUp();
        Assert.False(guest.IsReady);
    }

    [Fact]
    public void J8_Identity_NameSteamIdAndSetupAreSanitisedAndReplicated()
    {
        BootMatchScene();
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection("76561190000000042");
        GameHost.RunSeconds(0.1f);
        NetworkPlayer player = PlayerOf(conn);
        var identities = new List<NetworkPlayer>();
        var setups = new List<string>();
        Action<NetworkPlayer> onIdentity = p => identities.Add(p);
        Action<NetworkPlayer, string> onSetup = (p, json) => setups.Add(json);
        NetworkPlayer.OnPartyIdentityChanged += onIdentity;
        NetworkPlayer.OnCharacterSetupChanged += onSetup;
        try
        {
            Rpc(player, "Cmd_SetDisplayName", "  <b>Ann</b>\u0007 ");
            Assert.Equal("bAnn/b", player.DisplayName);

            // The Steam transport's address is the Steam id; the client's own claim loses.
            Rpc(player, "Cmd_SetSteamIdentity", "Bob", 5UL);
            Assert.Equal("Bob", player.DisplayName);
            Assert.Equal(76561190000000042UL, player.SteamIdValue);

            Rpc(player, "Cmd_SetCharacterSetup", "{\"hair\":2}");
            Assert.Equal("{\"hair\":2}", player.CharacterSetupJson);
        }
        finally
        {
            NetworkPlayer.OnPartyIdentityChanged -= onIdentity;
            NetworkPlayer.OnCharacterSetupChanged -= onSetup;
        }
        Assert.Contains(player, identities);
        Assert.Equal(new[] { "{\"hair\":2}" }, setups);

        // Observers see the name on the player's name tag.
        GameHost.RunSeconds(0.1f);
        Assert.Contains("Player(Clone)/NameTag: Bob", GameHost.DescribeScreenLines());

        // Bots get bot names.
        ArenaBotManager.EnsureExists().SetFillEnabled(true);
        GameHost.RunSeconds(0.1f);
        List<NetworkPlayer> bots = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && p.IsBot).ToList();
        Assert.NotEmpty(bots);
        Assert.All(bots, b => Assert.Contains(b.DisplayName, new[] { "Bot Peter", "Bot Bob", "Bot Jaeger" }));
    }

    [Fact]
    public void J9_MatchmakingPartyIds_KeepTheQueuedPartyTogether()
    {
        BootMatchScene();
        // The host's client is told to join the matchmaking lobby with its party id.
        var requested = new List<ulong>();
        Action<ulong> onJoin = id => requested.Add(id);
        PartySession.JoinMatchmakingLobbyRequested += onJoin;
        try
        {
            NetworkPlayer.FindLocalHumanPlayer().ServerSendJoinMatchmakingLobby(9001UL, 77UL);
        }
        finally
        {
            PartySession.JoinMatchmakingLobbyRequested -= onJoin;
        }
        Assert.Equal(new[] { 9001UL }, requested);
        Assert.Equal(77UL, PartySession.IncomingMatchPartyId);

        // The queued party: two friends claim the same match party id while the search runs.
        PartySession.MarkActive();
        PartySession.MatchmakingSearchActive = true;
        PartySession.SetQueuedMatchPartyId(77UL);
        PartySession.RememberQueuedPartyClientId(1);
        PartySession.RememberQueuedPartyClientId(2);
        Assert.True(PartySession.HasQueuedPartyFriends);
        NetworkConnection a = InstanceFinder.ServerManager.OpenRemoteConnection();
        NetworkConnection b = InstanceFinder.ServerManager.OpenRemoteConnection();
        NetworkConnection c = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.1f);
        Assert.True(PartySession.IsQueuedPartyClientId(a.ClientId));
        Assert.False(PartySession.IsQueuedPartyClientId(c.ClientId));
        PlayerOf(a).Cmd_ClaimMatchPartyId(77UL);
        PlayerOf(b).Cmd_ClaimMatchPartyId(77UL);
        Assert.Equal(77UL, PlayerOf(a).MatchPartyId);

        // The match starts: teams are split with the party on one side.
        PartySession.MatchmakingSearchActive = false;
        PartySession.MarkMatchStarted();
        NetworkPlayer.FindLocalHumanPlayer().EnterPartyLobbyMode();
        foreach (NetworkConnection conn in new[] { a, b, c })
        {
            PlayerOf(conn).EnterMatchFromParty();
        }
        NetworkPlayer.FindLocalHumanPlayer().EnterMatchFromParty();
        NetworkPlayer.ServerBalanceAllTeams();
        Assert.Equal(PlayerOf(a).Team, PlayerOf(b).Team);
        Assert.NotEqual(PlayerOf(a).Team, PlayerOf(c).Team);
        Assert.NotEqual(PlayerOf(a).Team, NetworkPlayer.FindLocalHumanPlayer().Team);
    }

    [Fact]
    public void J10_EnterMatchFromParty_BalancedTeamsSpawnSlotsThenKickoff()
    {
        BootMatchScene();
        PartySession.MarkActive();
        NetworkConnection[] guests =
        {
            InstanceFinder.ServerManager.OpenRemoteConnection(),
            InstanceFinder.ServerManager.OpenRemoteConnection(),
            InstanceFinder.ServerManager.OpenRemoteConnection(),
        };
        GameHost.RunSeconds(0.1f);
        // The body stands in a lobby idle controller while in the lobby.
        var body = NetworkPlayer.FindLocalHumanPlayer().GetComponent<PlayerAnimDriver>();
        body.LobbyAnimatorController = new RuntimeAnimatorController { name = "LobbyIdle" };
        NetworkPlayer.FindLocalHumanPlayer().EnterPartyLobbyMode();
        GameHost.RunSeconds(0.05f);
        Assert.Equal("LobbyIdle", body.BodyAnimator.runtimeAnimatorController.name);
        List<NetworkPlayer> party = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && !p.IsBot).ToList();
        Assert.Equal(4, party.Count);
        foreach (NetworkPlayer p in party)
        {
            p.Cmd_ReadyUp();
        }

        // Everyone is ready: the host starts the match.
        PartySession.MarkMatchStarted();
        foreach (NetworkPlayer p in party)
        {
            p.EnterMatchFromParty();
        }
        FootballGameManager match = FootballGameManager.Instance;
        match.OpeningKickoffSeconds = 1f;
        match.ServerBeginOpeningKickoff();
        GameHost.RunSeconds(0.2f);

        Assert.All(party, p => Assert.False(p.IsPartyLobbyMode));
        Assert.All(party, p => Assert.False(p.IsReady));
        Assert.Equal(2, party.Count(p => p.HasAssignedTeam && p.Team == ArenaTeam.Red));
        Assert.Equal(2, party.Count(p => p.HasAssignedTeam && p.Team == ArenaTeam.Blue));
        foreach (NetworkPlayer p in party)
        {
            Assert.Equal(1, party.Count(o => o.Team == p.Team && o.SpawnSlot == p.SpawnSlot));
            NetworkPlayer.GetTeamSpawnPoint(p.Team, p.SpawnSlot, out Vector3 spawn, out _);
            Assert.True(Vector3.Distance(spawn, p.transform.position) < 0.5f, p.DisplayName + " at " + p.transform.position);
        }
        Assert.Equal(MatchPhase.Kickoff, match.Phase);
        Assert.True(match.IsPlayFrozen);

        GameHost.RunSeconds(1.2f);
        Assert.Equal(MatchPhase.Live, match.Phase);
        Assert.False(match.IsPlayFrozen);
        Assert.True(NetworkPlayer.FindLocalHumanPlayer().GetComponent<PlayerCharacterController>().enabled);
        Assert.Equal("Locomotion", body.BodyAnimator.runtimeAnimatorController.name);
    }

    [Fact]
    public void J11_VerifiedRoster_TakesTheServersIdentityAndDisconnectsTheUnverified()
    {
        VerifiedServerPlayers.Resolve = id => id == 1
            ? new VerifiedServerPlayer(76561190000000007UL, "Verified Vera", 1, 2)
            : (VerifiedServerPlayer?)null;
        BootMatchScene();
        PartySession.MarkMatchStarted();
        NetworkConnection verified = InstanceFinder.ServerManager.OpenRemoteConnection();
        NetworkConnection stranger = InstanceFinder.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.1f);
        NetworkPlayer vera = PlayerOf(verified);
        NetworkPlayer other = PlayerOf(stranger);

        // Clients claim names and ids; the server's roster decides.
        Rpc(vera, "Cmd_SetSteamIdentity", "Impostor", 5UL);
        Rpc(vera, "Cmd_SetDisplayName", "Renamed");
        Rpc(other, "Cmd_SetSteamIdentity", "Stranger", 6UL);
        GameHost.RunSeconds(0.1f);

        Assert.Equal("Verified Vera", vera.DisplayName);
        Assert.Equal(76561190000000007UL, vera.SteamIdValue);
        Assert.Equal(ArenaTeam.Blue, vera.Team);
        Assert.Equal(2, vera.SpawnSlot);
        Assert.True(verified.IsActive);
        Assert.False(stranger.IsActive);
        Assert.DoesNotContain(other, NetworkPlayer.ActivePlayers);
    }
}
