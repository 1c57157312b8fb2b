using System.Linq;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using Xunit;

/// <summary>
/// J25: the PracticeArena scene as the practice menu starts it (the host builds the scene; the
/// menu's buttons call the public PracticeArena methods, the menu itself is not in the project).
/// </summary>
public class PracticeTests : EngineFixture
{
    static PracticeArena BootPractice()
    {
        GameHost.Boot(Scenes.PracticeArena);
        Assert.True(RunUntil(() => PracticeArena.Instance != null && PracticeArena.Instance.Ready, 6f), "practice did not start: " + PracticeArena.Instance?.Status);
        return PracticeArena.Instance;
    }

    /// <summary>Shoots the ball from where it lies into the goal the player attacks, as a hit would.</summary>
    static void ShootAtBlueGoal(FootballBall ball)
    {
        Vector3 goal = Scenes.PitchCenter + new Vector3(Scenes.HalfLength + 2f, 1.5f, 0f);
        ball.ApplyShot((goal - ball.transform.position).normalized * 30f, 80f);
    }

    [Fact]
    public void FreePlayGoalShowsSpeedResetsAndKeepsBestSpeedForTheNextRun()
    {
        PracticeArena practice = BootPractice();
        NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer();
        Assert.Equal(ArenaTeam.Red, player.Team);
        Assert.Equal("FREEPLAY", practice.Status);

        practice.BallToPlayer();
        Assert.Equal("BALL TO YOU", practice.Status);
        FootballBall ball = FootballGameManager.Instance.Ball;
        Assert.True(Vector3.Distance(ball.transform.position, player.transform.position) < 4f);

        practice.ResetBall();
        Assert.Equal("FREE PLAY", practice.Status);
        GameHost.RunSeconds(0.2f);
        ShootAtBlueGoal(ball);
        RunUntil(() => practice.Status.StartsWith("GOAL!"), 4f);
        Assert.StartsWith("GOAL!  ", practice.Status);
        int kmh = int.Parse(practice.Status.Substring(7).Replace(" KM/H", ""));
        Assert.InRange(kmh, 60, 110);
        Assert.Equal(PracticeArena.Kmh(practice.TopSpeed), kmh);
        Assert.Equal(1, practice.Goals);

        // After the reset delay the arena is laid out again.
        GameHost.RunSeconds(practice.AttemptResetDelay + 0.2f);
        Assert.Equal("FREEPLAY", practice.Status);

        // The best speed is on disk when the run ends, and the next run of the program starts from it.
        float best = practice.BestSpeed;
        Assert.True(best > 15f);
        GameHost.Quit();
        PlayerPrefs.Reload();
        practice = BootPractice();
        Assert.Equal(best, practice.BestSpeed, 3);
    }

    [Fact]
    public void DrillsEndAttemptsAndPresetsCycle()
    {
        PracticeArena practice = BootPractice();
        practice.AttemptSeconds = 1.5f;

        practice.NextPreset();
        Assert.Equal(TrainingPreset.Shooting, practice.Preset);
        Assert.Equal("SHOOTING", practice.Status);
        GameHost.RunSeconds(2f);
        Assert.Equal("TIME UP", practice.Status);
        Assert.Equal(1, practice.Attempts);
        Assert.Equal(0, practice.Streak);

        // A goal in the shooting drill extends the streak, and the best streak is saved at once.
        GameHost.RunSeconds(practice.AttemptResetDelay + 0.1f);
        Assert.Equal("SHOOTING", practice.Status);
        practice.AttemptSeconds = 12f;
        practice.ResetArena();
        ShootAtBlueGoal(FootballGameManager.Instance.Ball);
        RunUntil(() => practice.Status.StartsWith("GOAL!"), 4f);
        Assert.StartsWith("GOAL!", practice.Status);
        Assert.Equal(1, practice.Streak);
        PlayerPrefs.Reload();
        Assert.Equal(1, PlayerPrefs.GetInt("PitchFire.Practice.BestStreak", 0));

        // Goalkeeping: with the keeper away from the goal, each of the drill's aimed shots goes in under the bar.
        practice.NextPreset();
        Assert.Equal(TrainingPreset.Goalkeeping, practice.Preset);
        for (int shot = 0; shot < 6; shot++)
        {
            practice.ResetArena();
            NetworkPlayer.FindLocalHumanPlayer().ServerPracticeTeleport(Scenes.PitchCenter + new Vector3(0f, 1f, 20f), Quaternion.identity);
            RunUntil(() => practice.Status != "GOALKEEPING", 14f);
            Assert.Equal("CONCEDED", practice.Status);
        }

        // Aerial practice gives unlimited jetpack fuel; the last preset wraps round to free play.
        practice.NextPreset();
        Assert.Equal(TrainingPreset.AerialPractice, practice.Preset);
        Assert.True(practice.UnlimitedJetpack);
        GameHost.RunSeconds(0.1f);
        Assert.True(NetworkPlayer.FindLocalHumanPlayer().GetComponent<Jetpack>().UnlimitedFuel);
        practice.NextPreset();
        practice.NextPreset();
        Assert.Equal(TrainingPreset.FreePlay, practice.Preset);
        Assert.False(practice.UnlimitedJetpack);
    }

    [Fact]
    public void CombatPresetAddsOpponentBotsUpToThreeAndOnlyThenThePlayerTakesDamage()
    {
        PracticeArena practice = BootPractice();
        NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer();

        practice.AddBot();
        GameHost.RunSeconds(0.3f);
        NetworkPlayer bot = NetworkPlayer.ActivePlayers.First(p => p != null && p.IsBot);
        Assert.Equal(ArenaTeam.Blue, bot.Team);

        // Free play: the player cannot be hurt, bots can.
        Health playerHealth = player.GetComponent<Health>();
        bot.RequestDamage(player, 30f);
        Assert.Equal(100f, playerHealth.CurrentHealth);
        player.RequestDamage(bot, 30f);
        Assert.Equal(70f, bot.GetComponent<Health>().CurrentHealth);

        practice.SetPreset((int)TrainingPreset.Combat);
        Assert.True(practice.PlayerDamage);
        Assert.Equal(1, practice.BotCount);
        practice.AddBot();
        practice.AddBot();
        practice.AddBot();
        Assert.Equal(3, practice.BotCount);
        GameHost.RunSeconds(0.3f);
        Assert.Equal("COMBAT", practice.Status);
        NetworkPlayer attacker = NetworkPlayer.ActivePlayers.First(p => p != null && p.IsBot && !p.IsDead);
        attacker.RequestDamage(player, 30f);
        Assert.True(playerHealth.CurrentHealth < 100f);
    }
}
