/*
 * Tests on the session fixture check in-match session rules: chat length and rate limits,
 * team-only chat, muting, what happens when a player disconnects and does not come back, and
 * rematch voting. Each test boots a matchmade game sized by the number passed to BootMatchmade and
 * joins remote clients by name and id. It reads the host's chat list through HostChat and advances
 * GameHost time so that server timers such as the reconnect window and the rematch countdown run.
 * Fixture state such as LeaveController.ReconnectSeconds and Social.RematchCountdownSeconds is set
 * inside the tests, before the time it governs starts running.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using Unity.FPS.Gameplay;
using Xunit;

public class SessionRulesTests : SessionFixture
{
    /// <summary>
    /// Fixed ids for the two remote joiners, reused for mute and roster lookups.
    /// </summary>
    const ulong AliceSteam = 76561190000000001UL;
    const ulong BobSteam = 76561190000000002UL;

    [Fact]
    public void ChatRejectsOverLengthAndThrottlesFourPerFiveSeconds()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", AliceSteam);
        List<MatchChatMessage> chat = HostChat();

        // 181 characters is refused. "<>\t" is left with nothing once cleaned, so it is refused
        // too, and neither appears in the chat list.
        alice.SendToServer(new MatchChatRequest { Text = new string('x', 181) });
        alice.SendToServer(new MatchChatRequest { Text = "<>\t" });
        // Five messages sent 0.1 s apart: the fifth goes past four per five seconds and is
        // dropped.
        for (int i = 1; i <= 5; i++)
        {
            alice.SendToServer(new MatchChatRequest { Text = "m" + i });
            GameHost.RunSeconds(0.1f);
        }
        Assert.Equal(new[] { "m1", "m2", "m3", "m4" }, chat.Where(m => !m.System).Select(m => m.Text));

        // The window slides: 5 s after the first accepted message one more is let through.
        GameHost.RunSeconds(4.55f);
        alice.SendToServer(new MatchChatRequest { Text = "m6" });
        alice.SendToServer(new MatchChatRequest { Text = "m7" });
        Assert.Equal("m6", chat.Last(m => !m.System).Text);
        Assert.Equal(5, chat.Count(m => !m.System));
    }

    [Fact]
    public void TeamChatReachesOnlyTheTeamAndMuteSkipsPlayersButNotAnnouncements()
    {
        BootMatchmade(2);
        NetworkConnection alice = Join("Alice", AliceSteam);
        NetworkConnection bob = Join("Bob", BobSteam);
        // Two humans share a team (the host and one remote); the other remote is alone on the other team.
        NetworkConnection sender = new[] { alice, bob }.First(c => PlayerOf(c).Team == NetworkPlayer.FindLocalHumanPlayer().Team);
        NetworkConnection rival = sender == alice ? bob : alice;
        List<MatchChatMessage> chat = HostChat();

        // A team-only message comes back to its sender and reaches the host's chat, since they
        // share a team, but never reaches the rival.
        sender.SendToServer(new MatchChatRequest { Text = "push left", TeamOnly = true });
        Assert.Contains(sender.ReceivedOf<MatchChatMessage>(), m => m.Text == "push left" && m.TeamOnly);
        Assert.Contains(chat, m => m.Text == "push left");
        Assert.DoesNotContain(rival.ReceivedOf<MatchChatMessage>(), m => m.Text == "push left");

        // The host mutes Alice. Her message still reaches Bob but is hidden in the host's chat,
        // while a system announcement still shows with its angle brackets removed. The second
        // toggle unmutes her.
        Social.ToggleMute(AliceSteam, PlayerOf(alice).ObjectId);
        alice.SendToServer(new MatchChatRequest { Text = "hello all" });
        Social.Announce("Half time <soon>");
        Assert.Contains(bob.ReceivedOf<MatchChatMessage>(), m => m.Text == "hello all");
        Assert.DoesNotContain(chat, m => m.Text == "hello all");
        Assert.Contains(chat, m => m.System && m.Text == "Half time soon");
        Social.ToggleMute(AliceSteam, PlayerOf(alice).ObjectId);
        alice.SendToServer(new MatchChatRequest { Text = "unmuted" });
        Assert.Contains(chat, m => m.Text == "unmuted" && m.Name == "Alice");
    }

    [Fact]
    public void PlayerWhoDoesNotReturnForfeitsWhenNoTeammateIsLeft()
    {
        BootMatchmade(1);
        NetworkConnection alice = Join("Alice", AliceSteam);
        int hostTeam = (int)NetworkPlayer.FindLocalHumanPlayer().Team;
        // A 2 s reconnect window: at 1.5 s the match is paused but not over, and at 2.5 s it has
        // expired.
        LeaveController.ReconnectSeconds = 2f;
        List<MatchChatMessage> chat = HostChat();

        alice.Disconnect(true);
        GameHost.RunSeconds(1.5f);
        Assert.True(Match.IsDisconnectPaused);
        Assert.False(Match.MatchEnded);
        GameHost.RunSeconds(1f);

        Assert.True(Match.MatchEnded);
        Assert.True(Match.WonByForfeit);
        Assert.Equal(hostTeam, Match.WinningTeam);
        Assert.False(Match.IsDisconnectPaused);
        // Alice's team is empty in a one-per-side game, so the host's team wins by forfeit, and
        // team 0 is named RED in the message.
        Assert.Contains(chat, m => m.Text == "Alice did not return — " + (hostTeam == 0 ? "RED" : "BLUE") + " wins by forfeit");
        // The extra 0.3 s lets the social state record the forfeit and mark Alice as abandoned and
        // disconnected.
        GameHost.RunSeconds(0.3f);
        Assert.True(Social.State.Forfeit);
        Assert.Contains(Social.State.Players, r => r.SteamId == AliceSteam && r.Abandoned && !r.Connected);
    }

    [Fact]
    public void BotTakesTheSeatWhenATeammateRemainsAndTheLeaverCannotRejoin()
    {
        BootMatchmade(2);
        NetworkConnection alice = Join("Alice", AliceSteam);
        NetworkConnection bob = Join("Bob", BobSteam);
        // The leaver is a remote player whose team still has another human.
        NetworkConnection leaver = new[] { alice, bob }.First(c => NetworkPlayer.ActivePlayers.Count(p => p != null && p.IsSpawned && !p.IsBot && p.Team == PlayerOf(c).Team) == 2);
        NetworkPlayer seat = PlayerOf(leaver);
        ArenaTeam team = seat.Team;
        int slot = seat.SpawnSlot;
        string name = seat.DisplayName;
        ulong steam = seat.SteamIdValue;
        // With a 1 s window, 1.5 s is past it. Because a teammate remains, a bot takes the same
        // team and slot and the match keeps going.
        LeaveController.ReconnectSeconds = 1f;
        List<MatchChatMessage> chat = HostChat();

        leaver.Disconnect(true);
        GameHost.RunSeconds(1.5f);

        Assert.False(Match.MatchEnded);
        Assert.Contains(chat, m => m.Text == name + " did not return — a bot takes their place");
        Assert.Contains(NetworkPlayer.ActivePlayers, p => p.IsBot && p.IsSpawned && p.Team == team && p.SpawnSlot == slot);
        Assert.True(MatchRosterState.IsAbandoned(steam));

        // Coming back after being replaced is refused.
        NetworkConnection again = Join(name, steam);
        Assert.False(again.IsActive);
        Assert.Null(PlayerOf(again));
    }

    [Fact]
    public void RematchVotesCountOnlyAfterResultsForTheCurrentRoundAndADisconnectCancelsTheCountdown()
    {
        // A one-second match without golden goal ends almost at once, and RunUntil waits up to 5 s
        // for that.
        CustomMatchSettings.SetMatchDurationSeconds(1);
        CustomMatchSettings.SetGoldenGoal(false);
        BootMatchmade(2);
        NetworkConnection alice = Join("Alice", AliceSteam);
        NetworkConnection bob = Join("Bob", BobSteam);
        Social.RematchCountdownSeconds = 2f;
        Assert.True(RunUntil(() => Match.MatchEnded, 5f));
        GameHost.RunSeconds(0.3f);
        int round = Social.State.Round;

        // Before the final-whistle delay (2 s), and for another round: not counted.
        alice.SendToServer(new RematchRequest { Round = round });
        GameHost.RunSeconds(2f);
        bob.SendToServer(new RematchRequest { Round = round - 1 });
        GameHost.RunSeconds(0.3f);
        Assert.Equal(0, Social.State.Ready);
        Assert.Equal(3, Social.State.Total);

        // Both remote votes now count, but the countdown waits for the host, and it starts only
        // after VoteRematch.
        alice.SendToServer(new RematchRequest { Round = round });
        bob.SendToServer(new RematchRequest { Round = round });
        GameHost.RunSeconds(0.3f);
        Assert.Equal(2, Social.State.Ready);
        Assert.Equal(0f, Social.State.Countdown);
        Social.VoteRematch();
        GameHost.RunSeconds(0.3f);
        Assert.True(Social.State.Countdown > 0f);

        // Bob leaves during the 2 s countdown. After 2.5 s the countdown is back to 0, and the
        // match is still ended in the same round, so no rematch began.
        bob.Disconnect(true);
        GameHost.RunSeconds(2.5f);
        Assert.Equal(0f, Social.State.Countdown);
        Assert.True(Match.MatchEnded);
        Assert.Equal(round, Social.State.Round);
    }
}
