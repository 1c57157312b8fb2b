/*
 * Provides the shared base for match tests and a suite of end-to-end checks on MainScene as hosted
 * through the network manager. MatchFixture records every log message, gives short access to the
 * match, network manager and local human player, and offers a boot step and a shot into the Blue
 * goal. MatchTests drives input, network calls and engine time. It covers the saved look settings,
 * the network HUD buttons, the ball and clock, the goal sequence with replay and skip votes, clip
 * export, ball physics, bot play, local firing and the scoreboard. Each test boots its own scene,
 * so state left by an earlier test lives only in static stores and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Shared steps for match tests: MainScene booted through the host, frames run by the engine loop.
/// </summary>
public abstract class MatchFixture : EngineFixture
{
    /// <summary>
    /// Each entry is the log type name, a colon and the text, so tests can look for the "Error" and
    /// "Exception" prefixes.
    /// </summary>
    protected readonly List<string> Log = new List<string>();
    readonly Application.LogCallback m_LogHandler;

    protected MatchFixture()
    {
        m_LogHandler = (text, stack, type) => Log.Add(type + ": " + text);
        // logMessageReceived is a static event, so the handler stays attached until Dispose
        // removes it.
        Application.logMessageReceived += m_LogHandler;
    }

    public override void Dispose()
    {
        // Unhooks before the base teardown so later tests do not keep appending to this fixture's
        // Log.
        Application.logMessageReceived -= m_LogHandler;
        base.Dispose();
    }

    /// <summary>
    /// These are looked up again on every use, so after a server restart they return the new
    /// instances.
    /// </summary>
    protected static FootballGameManager Match => FootballGameManager.Instance;
    protected static NetworkManager Net => InstanceFinder.NetworkManager;
    protected static NetworkPlayer Local => NetworkPlayer.FindLocalHumanPlayer();

    /// <summary>MainScene as the host starts it, with the goal sequence shortened as a scene could set it.</summary>
    protected static void BootMatch(bool shortGoalSequence = true)
    {
        GameHost.Boot("MainScene");
        if (shortGoalSequence)
        {
            // Shortens the goal sequence so tests reach kickoff and live play within a few seconds
            // of engine time.
            ShortenGoalSequence(0.5f, 1f, 0.5f);
        }
        // A short run lets the booted scene finish spawning before the test reads the match.
        GameHost.RunSeconds(0.1f);
    }

    /// <summary>Lays the ball 8 m before the Blue (+x) goal and has the player shoot it in.</summary>
    protected static void ShootIntoBlueGoal(NetworkPlayer shooter)
    {
        Match.Ball.ResetTo(Match.BallSpawn.position + new Vector3(32f, 0f, 0f));
        // The shot is aimed at +x with power 40; the tests then wait for the goal instead of
        // assuming it lands in the same frame.
        shooter.RequestBallShot(Vector3.right * 30f, 40f);
    }

    protected static string Screen() => GameHost.DescribeScreen();
}

public class MatchTests : MatchFixture
{
    [Fact]
    public void J1_LocalPlayerSpawnsWithSavedLookSettings()
    {
        // The settings are stored before BootMatch, so the spawned local player must read them at
        // spawn.
        GameSettingsStore.SetLookSensitivity(2.5f);
        GameSettingsStore.SetInvertY(true);
        try
        {
            BootMatch();
            PlayerInputHandler input = Local.GetComponent<PlayerInputHandler>();
            Assert.Equal(2.5f, input.LookSensitivity);
            Assert.True(input.InvertYAxis);
        }
        finally
        {
            // Restored in finally because the settings store outlives the test and would change
            // later tests' look input.
            GameSettingsStore.SetLookSensitivity(1f);
            GameSettingsStore.SetInvertY(false);
        }
    }

    [Fact]
    public void J4_NetworkHudHostsSpawnsLocalPlayerAndItsButtonsStopAndRestart()
    {
        BootMatch();
        Assert.True(Net.IsServerStarted && Net.IsClientStarted);
        NetworkPlayer local = Local;
        Assert.NotNull(local);
        Assert.Equal(ArenaTeam.Red, local.Team);
        // The host's player is on Red and spawns at RedSpawn's x, to one decimal place.
        Assert.Equal(GameObject.Find("RedSpawn").transform.position.x, local.transform.position.x, 1);
        string screen = Screen();
        Assert.Contains("Label: ORIGINAL (host)", screen);
        Assert.Contains("Button: Stop Server", screen);
        Assert.Contains("Button: Stop Client", screen);

        // Stopping the client first and then the server tests each button alone; each label
        // changes to its Start form.
        GUI.PressButton("Stop Client");
        GameHost.RunSeconds(0.1f);
        Assert.False(Net.IsClientStarted);
        Assert.Contains("Button: Start Client", Screen());

        GUI.PressButton("Stop Server");
        GameHost.RunSeconds(0.1f);
        Assert.False(Net.IsServerStarted);
        Assert.Contains("Button: Start Server", Screen());

        GUI.PressButton("Start Server");
        GameHost.RunSeconds(0.1f);
        GUI.PressButton("Start Client");
        // The client gets a longer run than the server, so the local player and the ball are
        // spawned again before the checks.
        GameHost.RunSeconds(0.2f);
        Assert.True(Net.IsServerStarted && Net.IsClientStarted);
        Assert.NotNull(Local);
        Assert.NotNull(Match.Ball);
        Assert.True(Match.Ball.GetComponent<FishNet.Object.NetworkObject>().IsSpawned);
    }

    [Fact]
    public void J12_MatchStartsLiveWithTheBallAtBallSpawn()
    {
        BootMatch();
        FootballBall ball = Match.Ball;
        Assert.NotNull(ball);
        Assert.True(ball.GetComponent<FishNet.Object.NetworkObject>().IsSpawned);
        Vector3 spawn = Match.BallSpawn.position;
        Assert.Equal(spawn.x, ball.transform.position.x, 2);
        Assert.Equal(spawn.z, ball.transform.position.z, 2);
        Assert.Equal(MatchPhase.Live, Match.Phase);
        Assert.False(Match.IsPlayFrozen);

        // Live play: the ball falls onto the floor and takes a shot.
        GameHost.RunSeconds(1.5f);
        // After 1.5 s the ball has fallen to a height between 0.4 and 0.7, resting on the floor.
        Assert.InRange(ball.transform.position.y, 0.4f, 0.7f);
        // Power 0 still has to give the ball more than 5 m/s along z.
        Local.RequestBallShot(Vector3.forward, 0f);
        GameHost.RunSeconds(0.1f);
        Assert.True(ball.Body.linearVelocity.z > 5f);
    }

    [Fact]
    public void J13_ClockCountsDownIsBroadcastAndAFallenBallIsReset()
    {
        BootMatch();
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(2f);
        // A 300 s clock after 2 s leaves about 298 s; the range allows for frame timing at boot.
        Assert.InRange(Match.MatchTimeRemaining, 297.5f, 298.2f);
        List<MatchTimerBroadcast> timers = remote.ReceivedOf<MatchTimerBroadcast>().ToList();
        // At least four timer broadcasts in two seconds, counting down, each carrying the 300 s
        // duration.
        Assert.True(timers.Count >= 4);
        Assert.True(timers.Last().TimeRemaining < timers.First().TimeRemaining);
        Assert.Equal(300f, timers.Last().MatchDurationSeconds);
        // 298 s remaining is shown as 4:58.
        Assert.Contains("TimerText: 4:58", Screen());

        FootballBall ball = Match.Ball;
        // Both body and transform are placed 5 m below OutOfPlayHeight so the next physics step
        // sees the ball out of play.
        ball.Body.position = new Vector3(0f, Match.OutOfPlayHeight - 5f, -54.2f);
        ball.transform.position = ball.Body.position;
        GameHost.RunSeconds(0.1f);
        // The reset puts the ball back at SpawnY and BallSpawn's x.
        Assert.Equal(Match.SpawnY, ball.transform.position.y, 1);
        Assert.Equal(Match.BallSpawn.position.x, ball.transform.position.x, 1);
    }

    [Fact]
    public void J14_ShotIntoGoalScoresThenFanfareReplayAndKickoff()
    {
        BootMatch();
        var scores = new List<ArenaScoreBroadcast>();
        Net.ClientManager.RegisterBroadcast<ArenaScoreBroadcast>((msg, channel) => scores.Add(msg));
        var feed = new List<MatchFeedKind>();
        Action<MatchFeedEvent> onFeed = e => feed.Add(e.Kind);
        // Listener removed in finally, as EventManager holds it past the test.
        EventManager.AddListener(onFeed);
        try
        {
            NetworkPlayer local = Local;
            Vector3 before = local.transform.position;
            ShootIntoBlueGoal(local);
            Assert.True(RunUntil(() => Match.Phase == MatchPhase.GoalFanfare, 3f), "no goal");

            Assert.Equal(1, Match.RedScore);
            Assert.Equal(0, Match.BlueScore);
            Assert.Equal(local.ObjectId, Match.ScoringPlayerObjectId);
            Assert.Equal(1, local.Goals);
            Assert.Contains(scores, s => s.Message == "GOAL! Red  1 - 0");
            Assert.Contains(MatchFeedKind.Goal, feed);
            // One frame lets the screen show the goal title before it is read.
            GameHost.RunSeconds(EngineLoop.FrameDelta);
            Assert.Contains("GoalTitle: GOAL!", Screen());

            // The explosion pushes the player away from the goal (toward -x).
            GameHost.RunSeconds(0.3f);
            // Within 0.3 s the player must be pushed more than 1 m toward -x, away from the Blue
            // goal.
            Assert.True(local.transform.position.x < before.x - 1f, "no knockback: " + local.transform.position);

            // The phases must run in order: GoalFanfare, Replay, Kickoff, then Live.
            Assert.True(RunUntil(() => Match.Phase == MatchPhase.Replay, 2f), "no replay");
            Assert.True(GoalReplayDirector.Instance.IsPlaying);
            Assert.True(RunUntil(() => Match.Phase == MatchPhase.Kickoff, 4f), "no kickoff");
            GameHost.RunSeconds(EngineLoop.FrameDelta);
            Assert.Equal(Match.BallSpawn.position.x, Match.Ball.transform.position.x, 1);
            Assert.Contains("KickoffLabel: GET READY", Screen());
            Assert.True(RunUntil(() => Match.Phase == MatchPhase.Live, 2f), "play did not resume");
            Assert.False(Match.IsPlayFrozen);
            // No error or exception may be logged during the whole goal sequence.
            Assert.DoesNotContain(Log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
        }
        finally
        {
            EventManager.RemoveListener(onFeed);
        }
    }

    [Fact]
    public void J15_GoalReplayIsSentToClientsPlaysTogglesCameraAndEndsOnEveryonesSkipVote()
    {
        BootMatch();
        // A 3 s replay leaves time for the camera toggle and both votes before it ends by itself.
        Match.ReplaySeconds = 3f;
        // A second human connects, so a single skip vote is not enough.
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(1f);
        ShootIntoBlueGoal(Local);
        Assert.True(RunUntil(() => Match.Phase == MatchPhase.Replay, 5f), "no replay");
        GoalReplayDirector replay = GoalReplayDirector.Instance;
        Assert.True(replay.IsPlaying && replay.HasValidClip);
        Assert.Contains(Log, l => l.Contains("[Replay] Sending clip to clients"));
        Assert.DoesNotContain(Log, l => l.Contains("clip not sent") || l.Contains("failed"));

        // C switches the replay camera angle.
        ReplayAngle angle = replay.CameraDirector.CurrentAngle;
        // Key presses go through the input system over 0.05 s so the frame sees the key held.
        Keyboard.current.cKey.Press();
        GameHost.RunSeconds(0.05f);
        Keyboard.current.cKey.Release();
        Assert.NotEqual(angle, replay.CameraDirector.CurrentAngle);

        // Space votes to skip: one of the two humans, so the replay goes on.
        Keyboard.current.spaceKey.Press();
        GameHost.RunSeconds(0.05f);
        Keyboard.current.spaceKey.Release();
        GameHost.RunSeconds(0.1f);
        Assert.True(Match.LocalReplayVoteCast);
        Assert.Equal(MatchPhase.Replay, Match.Phase);
        // The tally the remote client receives is 1 of 2 agreed.
        ReplayVoteBroadcast tally = remote.ReceivedOf<ReplayVoteBroadcast>().Last();
        Assert.Equal(1, tally.Agreed);
        Assert.Equal(2, tally.Total);
        Assert.Contains("VOTED TO SKIP", Screen());

        // The remote player votes too: the replay ends at once and kickoff follows.
        MatchSequenceBroadcast seq = remote.ReceivedOf<MatchSequenceBroadcast>().Last();
        // The remote vote carries the ReplaySequence from the latest sequence broadcast, so it
        // counts toward the replay now playing.
        Rpc(PlayerOf(remote), "ServerVoteReplaySkip", seq.ReplaySequence);
        GameHost.RunSeconds(0.1f);
        // With both humans agreed the replay stops at once and the phase is Kickoff after 0.1 s.
        Assert.Equal(MatchPhase.Kickoff, Match.Phase);
        Assert.False(replay.IsPlaying);
    }

    [Fact]
    public void J15_ReplayClipSurvivesExportAndImport()
    {
        BootMatch();
        ShootIntoBlueGoal(Local);
        Assert.True(RunUntil(() => Match.Phase == MatchPhase.Replay, 5f), "no replay");
        GoalReplayDirector replay = GoalReplayDirector.Instance;
        float duration = replay.ClipDuration;
        byte[] bytes = replay.ExportClipBytes();
        Assert.NotEmpty(bytes);

        // ResetForNewMatch clears the clip, so HasValidClip being true afterwards can only come
        // from the import.
        replay.ResetForNewMatch();
        Assert.False(replay.HasValidClip);
        replay.ImportClipFromBytes(bytes);
        Assert.True(replay.HasValidClip);
        // The imported clip's duration matches the exported one to three decimals.
        Assert.Equal(duration, replay.ClipDuration, 3);
    }

    [Fact]
    public void J21_BallTakesShotsAndBodyHitsWithSpeedCapAndTouchHistory()
    {
        BootMatch();
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(1.5f);
        FootballBall ball = Match.Ball;
        NetworkPlayer local = Local;
        NetworkPlayer other = PlayerOf(remote);

        // A huge shot is capped at MaxSpeed and lifted by the upward bias.
        local.RequestBallShot(new Vector3(0f, -1f, 1f), 1000f);
        Assert.Equal(ball.MaxSpeed, ball.Body.linearVelocity.magnitude, 1);
        Assert.Equal(local.ObjectId, ball.TouchHistory[0].ObjectId);

        // A remote body touch from far away is refused, next to the ball it kicks it.
        ball.ResetTo(Match.BallSpawn.position);
        GameHost.RunSeconds(0.5f);
        // The remote body hit claims a point 6 m from the ball; it must leave the ball almost
        // still and record no touch.
        Rpc(other, "ServerBallBodyHit", Vector3.right * 6f, Vector3.right, 18f);
        Assert.True(Mathf.Abs(ball.Body.linearVelocity.x) < 0.5f, "far body hit moved the ball: " + ball.Body.linearVelocity);
        Assert.Empty(ball.TouchHistory);

        // Placed 1 m behind and 0.5 m below the ball's centre, the same hit is accepted and gives
        // over 4 m/s horizontally.
        other.transform.position = ball.transform.position + new Vector3(-1f, -0.5f, 0f);
        GameHost.RunSeconds(0.2f);
        Rpc(other, "ServerBallBodyHit", Vector3.right * 6f, Vector3.right, 18f);
        Assert.True(Vector3.ProjectOnPlane(ball.Body.linearVelocity, Vector3.up).magnitude > 4f, "body hit: " + ball.Body.linearVelocity);
        Assert.Equal(other.ObjectId, ball.TouchHistory[0].ObjectId);

        // A hard landing is topped up toward Bounciness x impact speed.
        ball.ResetTo(Match.BallSpawn.position + new Vector3(0f, 8f, 0f));
        float impact = 0f;
        // Records the largest downward speed until the ball is rising faster than 1 m/s; the
        // result of RunUntil is not checked.
        RunUntil(() => { impact = Mathf.Max(impact, -ball.Body.linearVelocity.y); return ball.Body.linearVelocity.y > 1f; }, 3f);
        GameHost.RunSeconds(EngineLoop.FrameDelta);
        // The rebound must reach 70% of Bounciness times impact; with impact 10 and Bounciness 0.6
        // that is at least 4.2 m/s.
        Assert.True(ball.Body.linearVelocity.y >= impact * ball.Bounciness * 0.7f,
            "rebound " + ball.Body.linearVelocity.y + " after impact " + impact);
    }

    [Fact]
    public void J24_BotsFillTheTeamsMoveJumpShootAndPlayTheBall()
    {
        // Boots with the full goal sequence, and the 30 s fanfare makes a goal stop play for the
        // rest of the watch.
        BootMatch(shortGoalSequence: false);
        Match.GoalFanfareSeconds = 30f;
        ArenaBotManager.EnsureExists().SetFillEnabled(true);
        GameHost.RunSeconds(0.2f);
        List<NetworkPlayer> bots = NetworkPlayer.ActivePlayers.Where(p => p != null && p.IsSpawned && p.IsBot).ToList();
        // Five bots fill the teams: two Red beside the host's Red player, three Blue.
        Assert.Equal(5, bots.Count);
        Assert.Equal(2, bots.Count(b => b.Team == ArenaTeam.Red));
        Assert.Equal(3, bots.Count(b => b.Team == ArenaTeam.Blue));

        var start = bots.ToDictionary(b => b, b => b.transform.position);
        var jumped = new HashSet<NetworkPlayer>();
        var travelled = bots.ToDictionary(b => b, b => 0f);
        int botShots = 0;
        Action<NetworkPlayer, int, Vector3, Vector3> onShot = (p, i, o, d) => { if (p.IsBot) botShots++; };
        NetworkPlayer.ServerShotAccepted += onShot;
        bool ballTouchedByBot = false;
        try
        {
            // The predicate always returns false, so it samples every frame for the full 8 s:
            // jumps above 0.6 m, the furthest distance from start, and bot touches on the ball.
            RunUntil(() =>
            {
                foreach (NetworkPlayer b in bots)
                {
                    if (b.transform.position.y > start[b].y + 0.6f) jumped.Add(b);
                    travelled[b] = Mathf.Max(travelled[b], Vector3.Distance(start[b], b.transform.position));
                }
                ballTouchedByBot |= Match.Ball.TouchHistory.Any(t => bots.Any(b => b.ObjectId == t.ObjectId));
                return false;
            }, 8f);
        }
        finally
        {
            NetworkPlayer.ServerShotAccepted -= onShot;
        }
        Assert.All(bots, b => Assert.True(travelled[b] > 3f, b.DisplayName + " did not move"));

        // A bot under a high ball close by jumps for it.
        if (Match.Phase == MatchPhase.Live)
        {
            NetworkPlayer jumper = bots.First(b => !b.IsDead);
            float ground = jumper.transform.position.y;
            Match.Ball.ResetTo(jumper.transform.position + jumper.transform.forward * 1.5f + Vector3.up * 4.5f);
            // jumped.Add runs only once the jumper has risen 0.6 m, and its true result ends the
            // wait.
            RunUntil(() => jumper.transform.position.y > ground + 0.6f && jumped.Add(jumper), 1f);
        }
        Assert.NotEmpty(jumped);
        Assert.True(botShots > 0);
        // Either a bot touched the ball or someone scored.
        Assert.True(ballTouchedByBot || Match.RedScore + Match.BlueScore > 0);
        Assert.True(NetworkPlayer.ActivePlayers.Any(p => p != null && p.GetComponent<Health>().CurrentHealth < 100f || p.IsDead), "no one was hit");
    }

    [Fact]
    public void J26_LocalWeaponFiresAndTheServerAcceptsTheShot()
    {
        BootMatch();
        var accepted = new List<int>();
        Action<NetworkPlayer, int, Vector3, Vector3> onShot = (p, i, o, d) => accepted.Add(p.ObjectId);
        NetworkPlayer.ServerShotAccepted += onShot;
        try
        {
            NetworkPlayer local = Local;
            WeaponController weapon = local.GetComponent<PlayerWeaponsManager>().GetActiveWeapon();
            Assert.NotNull(weapon);
            float ammo = weapon.GetCurrentAmmo();
            // A 0.05 s click of the left mouse button fires the active weapon through the normal
            // input path.
            Mouse.current.leftButton.Press();
            GameHost.RunSeconds(0.05f);
            Mouse.current.leftButton.Release();
            GameHost.RunSeconds(0.05f);
            Assert.Contains(local.ObjectId, accepted);
            // The shot must both spend ammo on the client and be accepted by the server, with a
            // projectile in the scene.
            Assert.True(weapon.GetCurrentAmmo() < ammo);
            Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ProjectileStandard>(FindObjectsSortMode.None));
        }
        finally
        {
            NetworkPlayer.ServerShotAccepted -= onShot;
        }
    }

    [Fact]
    public void J38_ScoreboardShowsScoreClockAndRespawnCountdown()
    {
        BootMatch();
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(2f);
        string screen = Screen();
        // The screen text is passed as the message so a failure shows what was drawn.
        Assert.True(screen.Contains("RedScoreText: 0"), screen);
        Assert.Contains("BlueScoreText: 0", screen);
        Assert.Contains("TimerText: 4:58", screen);

        // Humans joining the host directly have no team yet; the party code seats them.
        PlayerOf(remote).ServerAssignTeamAndSlot((int)ArenaTeam.Blue, 0);
        // 1000 damage kills the local player, which brings up the respawn text.
        PlayerOf(remote).RequestDamage(Local, 1000f);
        GameHost.RunSeconds(0.2f);
        // The failure message includes death state and both teams to show why the respawn text is
        // missing.
        Assert.True(Screen().Contains("RespawnText: RESPAWN"), "dead " + Local.IsDead + " teams " + PlayerOf(remote).Team + "/" + Local.Team + "\n" + Screen());
    }
}
