/*
 * Boots the game and reads the HUD as text lines from GameHost.DescribeScreenLines, each a
 * hierarchy path, a colon and the shown text. Checks that health, weapon, ammo and slot keys
 * follow damage, a jetpack unlock and a weapon switch. The HUD lines vanish for the goal and
 * replay and return at kickoff, and a kill adds one feed row that fades and removes itself.
 */
using System.Linq;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The combat HUD, the HUD gate around goals, replays and match end, and the kill-feed row in a hosted MainScene.</summary>
public class HudTests : EngineFixture
{
    /// <summary>
    /// Matches a whole line exactly, path and text.
    /// </summary>
    static bool Shows(string line)
    {
        return GameHost.DescribeScreenLines().Contains(line);
    }

    [Fact]
    public void CombatHudShowsHealthJetpackWeaponSlotsAndAmmo()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        NetworkPlayer me = NetworkPlayer.FindLocalHumanPlayer();
        // The remote player is put on whichever team the local one is not, in slot 0.
        remote.ServerAssignTeamAndSlot(me.Team == ArenaTeam.Red ? (int)ArenaTeam.Blue : (int)ArenaTeam.Red, 0);
        GameHost.RunSeconds(0.1f);
        Assert.True(Shows("GameHUD/HUD/CombatHud/Vitals/HealthText: 100%"));
        Assert.True(Shows("GameHUD/HUD/CombatHud/Weapons/WeaponName: BLASTER"));
        Assert.True(Shows("GameHUD/HUD/CombatHud/Weapons/AmmoValue: 30"));
        Assert.True(Shows("GameHUD/HUD/CombatHud/Weapons/Slot3/Key: 3"));
        // There is no jetpack line before the unlock.
        Assert.DoesNotContain(GameHost.DescribeScreenLines(), l => l.Contains("JetpackText"));

        remote.RequestDamage(me, 35f);
        me.GetComponent<Jetpack>().GrantTimedUnlock(10f);
        Keyboard.current.digit2Key.Press();
        // 0.3 s covers the damage, the unlock and the switch to slot 2: health reads 100 - 35 =
        // 65%, and the shotgun holds 6.
        GameHost.RunSeconds(0.3f);

        Assert.True(Shows("GameHUD/HUD/CombatHud/Vitals/HealthText: 65%"));
        Assert.Contains(GameHost.DescribeScreenLines(), l => l.StartsWith("GameHUD/HUD/CombatHud/Vitals/JetpackRow/JetpackText: "));
        Assert.True(Shows("GameHUD/HUD/CombatHud/Weapons/WeaponName: SHOTGUN"));
        Assert.True(Shows("GameHUD/HUD/CombatHud/Weapons/AmmoCapacity: / 6"));
    }

    [Fact]
    public void GameplayHudHidesForTheGoalAndReplayAndComesBackForKickoff()
    {
        GameHost.Boot();
        var match = FootballGameManager.Instance;
        ShortenGoalSequence(1f, 1f, 1f);
        GameHost.RunSeconds(0.5f);
        Assert.True(Shows("GameHUD/HUD/CombatHud/Vitals/HealthText: 100%"));

        BallIntoNetOf(ArenaTeam.Blue);
        GameHost.RunSeconds(0.2f);
        Assert.Equal(MatchPhase.GoalFanfare, match.Phase);
        Assert.Contains(GameHost.DescribeScreenLines(), l => l.StartsWith("GameHUD/MessageText: GOAL!"));
        Assert.DoesNotContain(GameHost.DescribeScreenLines(), l => l.StartsWith("GameHUD/HUD/"));
        // The gameplay HUD is gone, but the kill feed stays active.
        Assert.True(GameObject.Find("GameHUD").transform.Find("KillFeed").gameObject.activeSelf);

        bool hiddenInReplay = false;
        // Waits for Live for at most 300 frames of 1/60 s, 5 s in all. hiddenInReplay ends with
        // the value from the last replay frame seen.
        for (int i = 0; i < 300 && match.Phase != MatchPhase.Live; i++)
        {
            GameHost.RunSeconds(1f / 60f);
            if (GoalReplayDirector.IsReplayPlaying)
            {
                hiddenInReplay = !GameHost.DescribeScreenLines().Any(l => l.StartsWith("GameHUD/HUD/"));
            }
        }
        Assert.True(hiddenInReplay);
        Assert.Equal(MatchPhase.Live, match.Phase);
        GameHost.RunSeconds(0.1f);
        Assert.True(Shows("GameHUD/HUD/CombatHud/Vitals/HealthText: 100%"));
    }

    [Fact]
    public void AKillAddsAFeedRowWithBothNamesThatFadesAndRemovesItself()
    {
        NetworkPlayer remote = BootWithRemotePlayer();
        NetworkPlayer me = NetworkPlayer.FindLocalHumanPlayer();
        remote.ServerAssignTeamAndSlot(me.Team == ArenaTeam.Red ? (int)ArenaTeam.Blue : (int)ArenaTeam.Red, 0);
        GameHost.RunSeconds(0.1f);
        Transform feed = GameObject.Find("GameHUD").transform.Find("KillFeed");

        me.RequestDamage(remote, 200f);
        // The row exists right after the damage call, before any frame runs.
        var kill = Assert.Single(feed.GetComponentsInChildren<KillNotification>());
        var group = kill.GetComponent<CanvasGroup>();
        GameHost.RunSeconds(0.1f);
        // 0.1 s in, the row is partway through fading in.
        Assert.True(group.alpha > 0f && group.alpha < 1f);
        GameHost.RunSeconds(0.5f);
        Assert.True(Shows("GameHUD/KillFeed/KillNotification(Clone)/Player1: " + me.DisplayName));
        Assert.True(Shows("GameHUD/KillFeed/KillNotification(Clone)/Player2: " + remote.DisplayName));

        GameHost.RunSeconds(kill.VisibleDuration);
        Assert.True(group.alpha < 1f);
        GameHost.RunSeconds(kill.FadeOutDuration);
        // After the visible time and the fade-out, the row has removed itself from the feed.
        Assert.Equal(0, feed.childCount);
    }
}
