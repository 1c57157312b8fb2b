/*
 * Checks the match rules end to end on a hosted MainScene: who is credited for a goal, when the
 * ball counts as in the net, how the clock ending and golden goal decide the match, and how the
 * server validates a remote client's shots. Most tests boot the match, steer the ball or players
 * directly and then run engine time until a phase or score is reached. The shot tests call
 * ServerShootFx directly with chosen muzzle and camera points. They read the verdicts from the
 * accepted-shot event and from the CombatDiagnosticSample messages the remote connection receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

public class MatchRulesTests : MatchFixture
{
    /// <summary>
    /// Collects the text of every ArenaScoreBroadcast in arrival order; the tests compare only the
    /// newest entry with Last().
    /// </summary>
    readonly List<string> m_Scores = new List<string>();

    void ListenScores()
    {
        // Registered after BootMatch in every test that uses it.
        Net.ClientManager.RegisterBroadcast<ArenaScoreBroadcast>((msg, channel) => m_Scores.Add(msg.Message));
    }

    [Fact]
    public void GoalCredit_ScorerAndAssistForTheAttackers_OwnGoalCountsForTheOtherTeam()
    {
        BootMatch();
        ListenScores();
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        GameHost.RunSeconds(0.2f);
        NetworkPlayer local = Local;
        NetworkPlayer mate = PlayerOf(remote);
        // Both players are seated on Red, so the pass below is a teammate's touch that can become
        // an assist.
        mate.ServerAssignTeamAndSlot((int)ArenaTeam.Red, 1);
        local.ServerAssignTeamAndSlot((int)ArenaTeam.Red, 0);

        // Pass from the teammate, then the local player scores in the Blue net.
        ShootIntoBlueGoal(mate);
        // Only the local player's shot follows the teammate's, so the local player is expected as
        // scorer and the teammate as assist.
        local.RequestBallShot(Vector3.right * 30f, 40f);
        Assert.True(RunUntil(() => Match.Phase == MatchPhase.GoalFanfare, 3f), "no goal");
        Assert.Equal(1, local.Goals);
        Assert.Equal(1, mate.Assists);
        Assert.Equal(0, mate.Goals);
        Assert.Equal("GOAL! Red  1 - 0", m_Scores.Last());
        // The own-goal part waits for Live again, because the ball is only laid in the net once
        // kickoff has finished.
        Assert.True(RunUntil(() => Match.Phase == MatchPhase.Live, 6f), "no kickoff");

        // A Red touch last, ball wholly inside the Red net: Blue scores, nobody is credited.
        Match.Ball.ResetTo(Match.BallSpawn.position + new Vector3(-42.5f, 1.05f, 0f));
        // A zero-power shot still records a Red touch as the newest in the touch history; the ball
        // is already wholly inside the Red (-x) net.
        local.RequestBallShot(Vector3.left, 0f);
        Assert.True(RunUntil(() => Match.Phase == MatchPhase.GoalFanfare, 1f), "no own goal");
        Assert.Equal(1, Match.BlueScore);
        Assert.Equal(ArenaTeam.Blue, Match.ScoringTeam);
        Assert.Equal(-1, Match.ScoringPlayerObjectId);
        Assert.Equal(1, local.Goals);
        Assert.Equal("OWN GOAL! Blue  1 - 1", m_Scores.Last());
    }

    [Fact]
    public void GoalCredit_BallTouchingTheVolumeIsNotAGoalUntilWhollyInside()
    {
        BootMatch();
        // Centre half a radius behind the goal line: the ball still overlaps the line.
        Match.Ball.ResetTo(Match.BallSpawn.position + new Vector3(40.2f, 1.05f, 0f));
        // Kinematic so the ball stays exactly on the line instead of rolling in on its own.
        Match.Ball.Body.isKinematic = true;
        GameHost.RunSeconds(0.2f);
        Assert.Equal(MatchPhase.Live, Match.Phase);
        Assert.Equal(0, Match.RedScore);

        // Moving a further 1.5 m (40.2 to 41.7 along x) takes the ball wholly past the line;
        // Body.position is set too so the physics body matches the transform.
        Match.Ball.transform.position += new Vector3(1.5f, 0f, 0f);
        Match.Ball.Body.position = Match.Ball.transform.position;
        GameHost.RunSeconds(0.1f);
        Assert.Equal(1, Match.RedScore);
    }

    [Fact]
    public void Assist_IsBrokenByAnOpponentTouchAndExpiresAfterTenSeconds()
    {
        // Touches are (object id, team, time), newest first: player 1 touched at 20 s after
        // teammate 2 at 18 s.
        var chain = new List<FootballBall.BallTouch>
        {
            new FootballBall.BallTouch(1, ArenaTeam.Red, 20f),
            new FootballBall.BallTouch(2, ArenaTeam.Red, 18f),
        };
        // Scoring at 21 s: the teammate's touch is 3 s old, so player 2 gets the assist.
        Assert.Equal(2, FootballBall.ResolveAssist(chain, ArenaTeam.Red, 1, 21f));
        // At 28.5 s the teammate's touch is 10.5 s old, past the ten-second window, so no assist.
        Assert.Equal(-1, FootballBall.ResolveAssist(chain, ArenaTeam.Red, 1, 28.5f));

        // A Blue touch at 19 s now sits between the scorer's and the teammate's, which breaks the
        // chain.
        chain.Insert(1, new FootballBall.BallTouch(7, ArenaTeam.Blue, 19f));
        Assert.Equal(-1, FootballBall.ResolveAssist(chain, ArenaTeam.Red, 1, 21f));
        // The newest attacker's touch scores even after a defender's deflection; it is no own goal.
        chain.Insert(0, new FootballBall.BallTouch(8, ArenaTeam.Blue, 20.5f));
        // The newest touch is Blue's, but ResolveScorer still returns the newest Red toucher,
        // player 1.
        Assert.Equal(1, FootballBall.ResolveScorer(chain, ArenaTeam.Red));
        // These two asserts fix IsOwnGoal's answer for each team argument on a chain whose newest
        // touch is Blue.
        Assert.True(FootballBall.IsOwnGoal(chain, ArenaTeam.Blue));
        Assert.False(FootballBall.IsOwnGoal(chain, ArenaTeam.Red));
    }

    [Fact]
    public void ClockEnd_DrawWithoutGoldenGoalEndsTheMatch()
    {
        CustomMatchSettings.SetGoldenGoal(false);
        CustomMatchSettings.SetMatchDurationSeconds(2);
        BootMatch();
        ListenScores();
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        // 2.3 s covers the 2 s match plus a margin for the end-of-clock check.
        GameHost.RunSeconds(2.3f);
        Assert.True(Match.MatchEnded);
        // -1 is the draw value of WinningTeam.
        Assert.Equal(-1, Match.WinningTeam);
        Assert.Equal("FULL TIME — DRAW  0 - 0", m_Scores.Last());
        // The timer broadcast carries MatchEnded as an integer flag, so clients learn the end from
        // it.
        Assert.Equal(1, remote.ReceivedOf<MatchTimerBroadcast>().Last().MatchEnded);
        Assert.True(Match.IsPlayFrozen && Match.Ball.Body.isKinematic);
        // One more short run lets the on-screen title and detail pick up the full-time state.
        GameHost.RunSeconds(0.1f);
        Assert.Contains("GoalTitle: DRAW", Screen());
        Assert.Contains("GoalDetail: FULL TIME    0 - 0", Screen());
    }

    [Fact]
    public void ClockEnd_ALeadEndsTheMatchEvenWithGoldenGoalOn()
    {
        CustomMatchSettings.SetGoldenGoal(true);
        CustomMatchSettings.SetMatchDurationSeconds(3);
        BootMatch();
        ListenScores();
        ShootIntoBlueGoal(Local);
        // The goal is scored inside the 3 s clock, so when time runs out Red leads and golden goal
        // is never entered.
        Assert.True(RunUntil(() => Match.MatchEnded, 8f), "match did not end");
        Assert.False(Match.GoldenGoalActive);
        // 0 here goes with the "RED WINS" message asserted next.
        Assert.Equal(0, Match.WinningTeam);
        Assert.Equal("FULL TIME — RED WINS!  1 - 0", m_Scores.Last());
    }

    [Fact]
    public void GoldenGoal_ADrawAtFullTimeStopsTheClockAndTheNextGoalWinsWithoutKickoff()
    {
        CustomMatchSettings.SetGoldenGoal(true);
        CustomMatchSettings.SetMatchDurationSeconds(2);
        BootMatch();
        ListenScores();
        GameHost.RunSeconds(2.3f);
        Assert.True(Match.GoldenGoalActive);
        Assert.False(Match.MatchEnded);
        Assert.Equal("GOLDEN GOAL — NEXT GOAL WINS!", m_Scores.Last());
        GameHost.RunSeconds(1f);
        // A second after full time the clock stays at zero while golden goal keeps the match open.
        Assert.Equal(0f, Match.MatchTimeRemaining);
        Assert.False(Match.MatchEnded);

        ShootIntoBlueGoal(Local);
        bool kickoff = false;
        // kickoff latches true if the phase is ever Kickoff on the way to the end, proving the
        // golden goal skips the kickoff.
        Assert.True(RunUntil(() => { kickoff |= Match.Phase == MatchPhase.Kickoff; return Match.MatchEnded; }, 8f), "golden goal did not end the match");
        Assert.False(kickoff);
        Assert.Equal("FULL TIME — RED WINS!  1 - 0", m_Scores.Last());
    }

    // ---- Shot validation: a remote client's shots (ServerShootFx, as its RPC arrives) ----

    static void Shoot(NetworkPlayer shooter, int weapon, uint sequence, Vector3? cameraOffset = null, Vector3? muzzleOffset = null)
    {
        // The torso point sits 1.44 m above the player's feet; the camera defaults to it and the
        // muzzle to half a metre ahead of it, both moved by the optional offsets.
        Vector3 torso = shooter.transform.position + Vector3.up * 1.44f;
        Vector3 forward = shooter.transform.forward;
        Vector3 camera = torso + (cameraOffset ?? Vector3.zero);
        Vector3 muzzle = torso + (muzzleOffset ?? forward * 0.5f);
        // The charge argument is 0 and the camera looks along the body's forward, so only weapon,
        // sequence and the two offsets vary between shots.
        shooter.ServerShootFx(weapon, muzzle, forward, 0f, camera, forward, sequence);
    }

    /// <summary>Hosts the match with combat diagnostics on; a remote player joins, facing the touchline, away from the ball.</summary>
    static NetworkConnection BootRemoteShooter()
    {
        // RunInitializerOf turns on the diagnostics that send CombatDiagnosticSample to clients,
        // which LastSample reads back.
        BootMatch();
        RunInitializerOf(typeof(MatchNetworkDiagnostics));
        NetworkConnection remote = Net.ServerManager.OpenRemoteConnection();
        // 1.2 s lets the remote player spawn before it is turned to face +z.
        GameHost.RunSeconds(1.2f);
        PlayerOf(remote).transform.rotation = Quaternion.LookRotation(Vector3.forward);
        return remote;
    }

    static CombatDiagnosticSample LastSample(NetworkConnection remote)
    {
        // Waits 2.1 s so a fresh diagnostic sample is sent; the wait also separates the shots
        // fired before and after it.
        GameHost.RunSeconds(2.1f);
        return remote.ReceivedOf<CombatDiagnosticSample>().Last();
    }

    [Fact]
    public void ShotValidation_AcceptsFairShotsAndRejectsFireRateOriginAndWall()
    {
        NetworkConnection remote = BootRemoteShooter();
        NetworkPlayer shooter = PlayerOf(remote);
        var accepted = new List<int>();
        // Records only the remote shooter's accepted shots, so shots by other players do not
        // count.
        Action<NetworkPlayer, int, Vector3, Vector3> onShot = (p, i, o, d) => { if (p == shooter) accepted.Add(i); };
        NetworkPlayer.ServerShotAccepted += onShot;
        try
        {
            int projectilesBefore = UnityEngine.Object.FindObjectsByType<ProjectileStandard>(FindObjectsSortMode.None).Length;
            Shoot(shooter, 0, 1);
            Assert.Single(accepted);
            Assert.True(UnityEngine.Object.FindObjectsByType<ProjectileStandard>(FindObjectsSortMode.None).Length > projectilesBefore, "no server projectile");

            // The fire-rate budget holds at most two shots in hand.
            Shoot(shooter, 0, 2);
            // Three shots in the same frame: the first two are accepted and the third is rejected
            // for fire rate.
            Shoot(shooter, 0, 3);
            Assert.Equal(2, accepted.Count);
            CombatDiagnosticSample sample = LastSample(remote);
            Assert.Equal(3, sample.Received);
            Assert.Equal(1, sample.Rejected);
            Assert.Equal(ShotRejection.FireRate, sample.LastRejection);

            // A camera far from the body.
            Shoot(shooter, 0, 4, cameraOffset: new Vector3(0f, 0f, 6f));
            Assert.Equal(ShotRejection.Origin, LastSample(remote).LastRejection);

            // A muzzle pushed through the touchline wall.
            shooter.transform.position = new Vector3(0f, 0f, Scenes.PitchCenter.z + Scenes.HalfWidth - 0.4f);
            GameHost.RunSeconds(0.2f);
            Shoot(shooter, 0, 5, muzzleOffset: new Vector3(0f, 0f, 1.5f));
            sample = LastSample(remote);
            Assert.Equal(ShotRejection.Wall, sample.LastRejection);
            // The running count of rejections is now 3: fire rate, origin and wall.
            Assert.Equal(3, sample.Rejected);
            Assert.Equal(2, accepted.Count);
        }
        finally
        {
            NetworkPlayer.ServerShotAccepted -= onShot;
        }
    }

    [Fact]
    public void ShotValidation_RejectsShotsBeyondTheAmmoAndChargeShotsNotChargedLongEnough()
    {
        NetworkConnection remote = BootRemoteShooter();
        NetworkPlayer shooter = PlayerOf(remote);
        int accepted = 0;
        Action<NetworkPlayer, int, Vector3, Vector3> onShot = (p, i, o, d) => { if (p == shooter) accepted++; };
        NetworkPlayer.ServerShotAccepted += onShot;
        try
        {
            // Shotgun: 6 shells, one shot per 0.8 s.
            for (uint seq = 1; seq <= 7; seq++)
            {
                Shoot(shooter, 1, seq);
                GameHost.RunSeconds(0.85f);
            }
            Assert.Equal(6, accepted);
            Assert.Equal(ShotRejection.Ammo, LastSample(remote).LastRejection);

            // Launcher: a full charge claimed without the server having timed a charge.
            Vector3 torso = shooter.transform.position + Vector3.up * 1.44f;
            Vector3 forward = shooter.transform.forward;
            // Weapon 2 with charge 1f is sent at once, with no timed charge on the server, and
            // must be rejected as ChargeTime.
            shooter.ServerShootFx(2, torso + forward * 0.5f, forward, 1f, torso, forward, 1);
            Assert.Equal(ShotRejection.ChargeTime, LastSample(remote).LastRejection);
            Assert.Equal(6, accepted);
        }
        finally
        {
            NetworkPlayer.ServerShotAccepted -= onShot;
        }
    }
}
