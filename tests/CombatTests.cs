using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

/// <summary>
/// J22, J23, J27-J30 in MainScene as the host starts it: the host's own player, a second player
/// joining over the network (ServerManager.OpenRemoteConnection) and what the server's projectiles,
/// pickups and goals call. A remote client's ServerRpc arrives as a call of that method on its
/// NetworkPlayer on the server (the replacement has no weaving).
/// </summary>
public class CombatTests : EngineFixture
{
    NetworkPlayer m_Host;
    NetworkPlayer m_Remote;
    readonly List<string> m_Suspicions = new List<string>();

    public CombatTests()
    {
        NetworkPlayer.ServerSuspicion += OnSuspicion;
    }

    public override void Dispose()
    {
        NetworkPlayer.ServerSuspicion -= OnSuspicion;
        base.Dispose();
    }

    void OnSuspicion(NetworkPlayer player, string reason)
    {
        m_Suspicions.Add(player.DisplayName + ": " + reason);
    }

    /// <summary>MainScene hosted, a second player joins; the party's team split puts them on Red and Blue.</summary>
    void BootWithRemote(bool remoteOnBlue = true)
    {
        m_Remote = BootWithRemotePlayer(joinSeconds: 0.3f);
        m_Host = NetworkPlayer.FindLocalHumanPlayer();
        m_Host.ServerAssignTeamAndSlot((int)ArenaTeam.Red, 0);
        m_Remote.ServerAssignTeamAndSlot((int)(remoteOnBlue ? ArenaTeam.Blue : ArenaTeam.Red), 1);
        GameHost.RunSeconds(0.2f);
    }

    // ---- J27 damage and death ----

    [Fact]
    public void LethalDamageCreditsKillFeedsAndRespawnsAfterTheDelay()
    {
        BootWithRemote();
        var feed = new List<PlayerKillEvent>();
        System.Action<PlayerKillEvent> listener = e => feed.Add(new PlayerKillEvent { KillerName = e.KillerName, VictimName = e.VictimName, KillerIsLocal = e.KillerIsLocal, WeaponName = e.WeaponName });
        EventManager.AddListener(listener);
        try
        {
            Health health = m_Remote.GetComponent<Health>();
            m_Host.RequestDamage(m_Remote, 60f);
            Assert.Equal(40f, health.CurrentHealth);
            Assert.False(m_Remote.IsDead);

            m_Host.RequestDamage(m_Remote, 60f);
            m_Host.RequestDamage(m_Remote, 60f);
            Assert.True(m_Remote.IsDead);
            Assert.Equal(1, m_Host.Kills);
            Assert.Equal(1, m_Remote.Deaths);
            PlayerKillEvent kill = Assert.Single(feed);
            Assert.Equal(m_Host.DisplayName, kill.KillerName);
            Assert.Equal(m_Remote.DisplayName, kill.VictimName);
            Assert.True(kill.KillerIsLocal);
            Assert.Equal("Blaster", kill.WeaponName);

            // Dead for RespawnDelay (3 s), then back with full health at its team spawn.
            m_Remote.transform.position += Vector3.forward * 3f;
            GameHost.RunSeconds(m_Remote.RespawnDelay - 0.5f);
            Assert.True(m_Remote.IsDead);
            GameHost.RunSeconds(0.7f);
            Assert.False(m_Remote.IsDead);
            Assert.Equal(100f, health.CurrentHealth);
            NetworkPlayer.GetTeamSpawnPoint(ArenaTeam.Blue, m_Remote.SpawnSlot, out Vector3 spawn, out _);
            Assert.True(Vector3.Distance(spawn, m_Remote.transform.position) < 0.5f, "respawned at " + m_Remote.transform.position);
        }
        finally
        {
            EventManager.RemoveListener(listener);
        }
    }

    [Fact]
    public void FriendlyFireDecidesWhetherTeammatesAreHurt()
    {
        // Off (the custom match default): a teammate's hit does nothing; an opponent's lands.
        CustomMatchSettings.SetFriendlyFire(false);
        BootWithRemote(remoteOnBlue: false);
        m_Host.RequestDamage(m_Remote, 25f);
        Assert.Equal(100f, m_Remote.GetComponent<Health>().CurrentHealth);

        // On, chosen in the custom match menu before the match: teammates are hurt.
        CustomMatchSettings.SetFriendlyFire(true);
        BootWithRemote(remoteOnBlue: false);
        Assert.True(m_Remote.FriendlyFire);
        m_Host.RequestDamage(m_Remote, 25f);
        Assert.Equal(75f, m_Remote.GetComponent<Health>().CurrentHealth);
    }

    [Fact]
    public void ServerDamageIgnoresSelfHitsClientClaimsAndTheDeadButNotALocalInvincibleFlag()
    {
        BootWithRemote();
        Health hostHealth = m_Host.GetComponent<Health>();
        Health remoteHealth = m_Remote.GetComponent<Health>();

        m_Host.RequestDamage(m_Host, 50f);
        Assert.Equal(100f, hostHealth.CurrentHealth);

        // A client claiming damage through the RPC is only noted as suspicious.
        Rpc(m_Remote, "ServerRequestDamage", m_Host, 50f);
        Assert.Equal(100f, hostHealth.CurrentHealth);
        Assert.Contains(m_Remote.DisplayName + ": client damage request", m_Suspicions);

        // The server's decision overrides an invincible flag left on the victim.
        remoteHealth.Invincible = true;
        m_Host.RequestDamage(m_Remote, 150f);
        Assert.True(m_Remote.IsDead);
        m_Host.RequestDamage(m_Remote, 150f);
        Assert.Equal(1, m_Host.Kills);
        Assert.Equal(1, m_Remote.Deaths);
    }

    // ---- J28 knockback ----

    [Fact]
    public void KnockbackPushesTheVictimAndAGoalExplosionThrowsPlayersAway()
    {
        BootWithRemote();
        Vector3 start = m_Host.transform.position;
        m_Remote.RequestPlayerKnockback(m_Host, new Vector3(0f, 6f, 12f));
        GameHost.RunSeconds(0.3f);
        Vector3 moved = m_Host.transform.position - start;
        Assert.True(moved.z > 1.5f && moved.y > 0.3f, "knockback moved the host by " + moved);

        // A client asking for knockback itself is refused and noted.
        Rpc(m_Remote, "ServerRequestPlayerKnockback", m_Host, new Vector3(0f, 0f, 50f));
        Assert.Contains(m_Remote.DisplayName + ": client knockback request", m_Suspicions);

        // A goal: the explosion at the goal pushes the host away from it, upwards.
        GameHost.RunSeconds(1.5f);
        FootballGameManager match = FootballGameManager.Instance;
        match.GoalFanfareSeconds = 1f;
        Vector3 before = m_Host.transform.position;
        BallIntoNetOf(ArenaTeam.Blue);
        RunUntil(() => match.Phase != MatchPhase.Live, 1.5f);
        Assert.Equal(MatchPhase.GoalFanfare, match.Phase);
        GameHost.RunSeconds(0.3f);
        Vector3 pushed = m_Host.transform.position - before;
        Assert.True(pushed.x < -1f && pushed.y > 0.5f, "goal explosion moved the host by " + pushed);
    }

    // ---- J29 movement checks ----

    [Fact]
    public void MovementOutsideTheEnvelopeIsSuspectAndCorrectedAfterFourSamples()
    {
        BootWithRemote();
        GameHost.RunSeconds(2.5f);
        m_Suspicions.Clear();
        Vector3 valid = m_Remote.transform.position;

        // Walking speed is fine.
        m_Remote.transform.position = valid + Vector3.forward * 2f;
        GameHost.RunSeconds(0.3f);
        Assert.Empty(m_Suspicions);
        valid = m_Remote.transform.position;

        // A client that shows up 40 m away: each sample is suspect; the fourth snaps it back.
        m_Remote.transform.position = valid + Vector3.forward * 40f;
        RunUntil(() => m_Suspicions.Count >= 3, 1f);
        Assert.Equal(3, m_Suspicions.Count(s => s.EndsWith("movement envelope")));
        Assert.True(m_Remote.transform.position.z > valid.z + 20f);
        RunUntil(() => m_Suspicions.Count >= 4, 20f / 60f);
        Assert.Equal(4, m_Suspicions.Count(s => s.EndsWith("movement envelope")));
        Assert.True(Vector3.Distance(valid, m_Remote.transform.position) < 0.01f, "not corrected: " + m_Remote.transform.position);

        // A lag spike (one 15 m step) and then walking on at 8 m/s: the window from the last
        // valid point soon covers it, so the player is not snapped back.
        GameHost.RunSeconds(0.5f);
        m_Suspicions.Clear();
        m_Remote.transform.position += Vector3.forward * 15f;
        Vector3 spiked = m_Remote.transform.position;
        for (int frame = 0; frame < 90; frame++)
        {
            m_Remote.transform.position += Vector3.forward * 8f * EngineLoop.FrameDelta;
            EngineLoop.Step();
        }
        Assert.InRange(m_Suspicions.Count, 1, 3);
        Assert.True(m_Remote.transform.position.z > spiked.z + 10f, "snapped back to " + m_Remote.transform.position);
    }

    [Fact]
    public void JumpClaimsAreCheckedAgainstGroundAirJumpsAndWalls()
    {
        BootWithRemote();
        GameHost.RunSeconds(2.5f);
        m_Suspicions.Clear();

        // On the ground: a jump and then the one air jump are fine.
        Rpc(m_Remote, "ServerMovementJump", 0, Vector3.up);
        GameHost.RunSeconds(0.15f);
        Rpc(m_Remote, "ServerMovementJump", 1, Vector3.up);
        Assert.Empty(m_Suspicions);

        // Up in the air: a ground jump, a second air jump and a wall jump with no wall are not.
        Vector3 valid = m_Remote.transform.position;
        m_Remote.transform.position = valid + Vector3.up * 3f;
        Rpc(m_Remote, "ServerMovementJump", 0, Vector3.up);
        Rpc(m_Remote, "ServerMovementJump", 1, Vector3.up);
        Rpc(m_Remote, "ServerMovementJump", 2, Vector3.right);
        Assert.Equal(3, m_Suspicions.Count(s => s.EndsWith("invalid jump count, cooldown or wall contact")));
        Assert.True(m_Remote.transform.position.y > valid.y + 2f);

        // The fourth invalid claim sends the client back to its last valid position.
        Rpc(m_Remote, "ServerMovementJump", 7, Vector3.up);
        Assert.True(Vector3.Distance(valid, m_Remote.transform.position) < 0.01f, "not corrected: " + m_Remote.transform.position);
    }

    // ---- J30 pickups ----

    [Fact]
    public void JetpackCansAreSpawnedTakenByTheLivingAndReplacedAfterTheDelay()
    {
        BootWithRemote();
        JetpackPickupSpawner spawner = Object.FindFirstObjectByType<JetpackPickupSpawner>();
        GameHost.RunSeconds(0.2f);
        JetpackPickup can = Object.FindFirstObjectByType<JetpackPickup>();
        Assert.NotNull(can);
        Assert.Contains(spawner.SpawnPoints, p => Vector3.Distance(p.position, can.transform.position) < 0.01f);

        // A dead player walking through it leaves it there.
        m_Host.RequestDamage(m_Remote, 500f);
        m_Remote.transform.position = can.transform.position;
        GameHost.RunSeconds(0.1f);
        Assert.False(m_Remote.GetComponent<Jetpack>().IsJetpackUnlocked);
        Assert.NotNull(Object.FindFirstObjectByType<JetpackPickup>());

        // The living host touching it gets a timed jetpack; the can goes.
        Jetpack jetpack = m_Host.GetComponent<Jetpack>();
        m_Host.transform.position = can.transform.position;
        GameHost.RunSeconds(0.1f);
        Assert.InRange(jetpack.TimedUnlockRemaining, spawner.JetpackDuration - 0.5f, spawner.JetpackDuration);
        Assert.Null(Object.FindFirstObjectByType<JetpackPickup>());
        m_Host.transform.position += Vector3.right * 3f;

        // The next can comes RespawnDelay later.
        GameHost.RunSeconds(spawner.RespawnDelay - 0.5f);
        Assert.Null(Object.FindFirstObjectByType<JetpackPickup>());
        GameHost.RunSeconds(0.7f);
        Assert.NotNull(Object.FindFirstObjectByType<JetpackPickup>());
    }

    [Fact]
    public void PickupGrantsFollowTheirRules()
    {
        BootWithRemote();
        GameHost.RunSeconds(3.6f);
        Jetpack jetpack = m_Remote.GetComponent<Jetpack>();

        // The host's own player gets the timed jetpack on the spot; a remote owner gets it too
        // (the server's copy and, through TargetGrantJetpack, the client's: one object here).
        Assert.True(m_Host.ServerGrantJetpackPickup(8f));
        Assert.InRange(m_Host.GetComponent<Jetpack>().TimedUnlockRemaining, 7.9f, 8f);
        Assert.True(m_Remote.ServerGrantJetpackPickup(8f));
        Assert.True(jetpack.TimedUnlockRemaining >= 8f);
        // A duration of zero unlocks it for good, once.
        Assert.True(m_Remote.ServerGrantJetpackPickup(0f));
        Assert.False(m_Remote.ServerGrantJetpackPickup(0f));
        GameHost.RunSeconds(0.5f);
        Assert.True(jetpack.IsJetpackUnlocked);

        // Healing: clamped to full, nonsense amounts ignored, the dead not healed.
        Health health = m_Remote.GetComponent<Health>();
        m_Host.RequestDamage(m_Remote, 70f);
        m_Remote.ServerHealPickup(float.NaN);
        m_Remote.ServerHealPickup(-20f);
        Assert.Equal(30f, health.CurrentHealth);
        m_Remote.ServerHealPickup(25f);
        Assert.Equal(55f, health.CurrentHealth);
        m_Remote.ServerHealPickup(500f);
        Assert.Equal(100f, health.CurrentHealth);
        m_Host.RequestDamage(m_Remote, 500f);
        m_Remote.ServerHealPickup(50f);
        Assert.Equal(0f, health.CurrentHealth);
        Assert.False(m_Remote.ServerGrantJetpackPickup(8f));
    }

    // ---- J22 ball replication on the host, J23 speed effects ----

    [Fact]
    public void HostDrawsASmoothedBallCopyThatFollowsTheBodyOnTickedPhysics()
    {
        // Practice hosts with the TimeManager stepping physics: the host draws a smoothed copy.
        GameHost.Boot(Scenes.PracticeArena);
        GameHost.RunSeconds(0.3f);
        FootballBall ball = FootballGameManager.Instance.Ball;
        var presentation = ball.GetComponent<HostBallPresentation>();
        Assert.NotNull(presentation.Visual);
        Assert.True(ball.GetComponentInChildren<MeshRenderer>().forceRenderingOff);
        Assert.Contains(presentation.Visual.GetComponentsInChildren<MeshRenderer>(), r => r.enabled);
        // The speed trail rides on the smoothed copy.
        Assert.NotNull(presentation.Visual.GetComponentInChildren<TrailRenderer>(true));

        ball.ApplyShot(new Vector3(1f, 0.2f, 0f), 40f);
        GameHost.RunSeconds(0.5f);
        Assert.True(ball.transform.position.x > 4f);
        float gap = Vector3.Distance(presentation.Visual.position, ball.transform.position);
        Assert.True(gap < 1f, "visual is " + gap + " m from the ball");

        // MainScene keeps Unity's physics step: no copy, the ball draws itself.
        GameHost.Boot(Scenes.MainScene);
        GameHost.RunSeconds(0.3f);
        ball = FootballGameManager.Instance.Ball;
        Assert.Null(ball.GetComponent<HostBallPresentation>().Visual);
        Assert.False(ball.GetComponentInChildren<MeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void ClientShotPredictionRunsTheBallMeshAheadThenSettlesBack()
    {
        // A remote client has no world in this process: its ball is set up here as
        // NetworkedFootball.OnStartClient does it off the host, and the shot predicted as a local
        // projectile's hit does (ProjectileStandard.OnHit).
        GameHost.Boot(Scenes.MainScene);
        GameHost.RunSeconds(0.3f);
        FootballBall ball = FootballGameManager.Instance.Ball;
        var prediction = ball.gameObject.AddComponent<BallHitPrediction>();
        prediction.Initialize(ball, Object.FindFirstObjectByType<NetworkManager>().TimeManager);
        ball.Body.isKinematic = true;
        Transform mesh = ball.transform.Find("Mesh");

        prediction.PredictShot(new Vector3(40f, 0f, 0f), 20f);
        GameHost.RunSeconds(0.1f);
        Vector3 ahead = mesh.position - ball.transform.position;
        Assert.True(ahead.x > 1f, "mesh offset " + ahead);
        GameHost.RunSeconds(0.6f);
        Assert.Equal(Vector3.zero, mesh.localPosition);
    }

    [Fact]
    public void FastBallGetsTrailSparksAndWhistleWhichStopWhenReset()
    {
        GameHost.Boot(Scenes.MainScene);
        GameHost.RunSeconds(0.3f);
        FootballBall ball = FootballGameManager.Instance.Ball;
        var effects = ball.GetComponent<BallSpeedEffects>();
        TrailRenderer trail = Object.FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None).Single();
        Assert.False(trail.emitting);

        ball.ApplyShot(new Vector3(1f, 0.1f, 0.2f), 100f);
        GameHost.RunSeconds(0.3f);
        Assert.True(effects.CurrentTier >= 3, "tier " + effects.CurrentTier + " at " + effects.CurrentSpeed);
        Assert.True(trail.emitting);
        AudioSource wind = ball.GetComponentsInChildren<AudioSource>(true).First(s => s.loop);
        Assert.True(wind.isPlaying);
        Assert.Equal("BallWindWhistleLoop", wind.clip.name);
        var samples = new float[wind.clip.samples];
        wind.clip.GetData(samples, 0);
        Assert.True(samples.Max() > 0.05f);
        // The loop wraps without a click: neither the crossfade's start nor the wrap steps further
        // than the clip's own sound does.
        int crossfadeStart = samples.Length - 2200;
        float step = 0f;
        for (int i = 1; i < crossfadeStart; i++)
        {
            step = Mathf.Max(step, Mathf.Abs(samples[i] - samples[i - 1]));
        }
        Assert.InRange(Mathf.Abs(samples[crossfadeStart] - samples[crossfadeStart - 1]), 0f, step);
        Assert.InRange(Mathf.Abs(samples[0] - samples[samples.Length - 1]), 0f, step);
        Assert.True(ball.GetComponentsInChildren<AudioSource>(true).Any(s => !s.loop && s.isPlaying), "no threshold whoosh");

        FootballGameManager.Instance.ResetBallImmediate();
        GameHost.RunSeconds(0.5f);
        Assert.Equal(0, effects.CurrentTier);
        Assert.False(trail.emitting);
        Assert.False(wind.isPlaying);
    }
}
