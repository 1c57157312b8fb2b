/*
 * Plays the legacy level and its lose screen through GameHost and EngineLoop, pressing keys with
 * Input and buttons through onClick. Covers waves, spawn placement, money and score, the shop,
 * pickups and portals, the grenade, the lose screen, the song display and the lock-on icon.
 * Enemies are found by their enemy tag on every read. Kill damages them through Health as the
 * player, so each kill pays 50 money and 50 score, as a shot kill would.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>L1-L6: the legacy single-player level (VoidSpace) and its lose screen (LoseScene).</summary>
public class LegacyTests : EngineFixture
{
    /// <summary>
    /// Clears the quit request that L5's quit button sets, so it does not carry into the next test.
    /// </summary>
    public override void Dispose()
    {
        Application.ResetQuit();
        base.Dispose();
    }

    /// <summary>
    /// Looked up on every read; if no PlayerCharacterController is in the scene, the .gameObject
    /// access throws.
    /// </summary>
    static GameObject Player => Object.FindFirstObjectByType<PlayerCharacterController>().gameObject;

    /// <summary>
    /// Each read gives a fresh array that reflects deaths and new spawns; a test that needs a fixed
    /// set keeps its own copy, as the grenade test does.
    /// </summary>
    static GameObject[] Enemies => GameObject.FindGameObjectsWithTag("enemy");

    static void BootLevel()
    {
        GameHost.Boot(LegacyScenes.VoidSpace);
        // The short run lets the level start, so the first wave of 5 enemies exists when a test
        // begins.
        GameHost.RunSeconds(0.05f);
    }

    /// <summary>Kills enemies as the player's shots would, through their Health.</summary>
    static void Kill(IEnumerable<GameObject> enemies)
    {
        foreach (GameObject enemy in enemies.ToArray())
        {
            // The player is passed as the damage source; the score checks count on each such kill
            // paying 50.
            enemy.GetComponent<Health>().TakeDamage(10000f, Player);
        }
        // One step lets deaths be handled and messages shown before the caller asserts.
        EngineLoop.Step();
    }

    static bool ScreenShows(string line)
    {
        // A suffix match, so callers may give only the end of a line, such as "Money: $50".
        return GameHost.DescribeScreenLines().Any(l => l.EndsWith(line));
    }

    static void Tap(KeyCode key)
    {
        Input.Press(key);
        // There is a step after each edge, so one frame sees the key down and one sees it up
        // before the next input.
        EngineLoop.Step();
        Input.Release(key);
        EngineLoop.Step();
    }

    [Fact]
    public void L1_WavesFollowEachOtherUpToTheBossWave()
    {
        BootLevel();
        var objective = Object.FindFirstObjectByType<ObjectiveSurvival>();
        // With a 0.5 s delay, each 0.6 s run below is long enough for the next wave to start.
        objective.waveDelay = 0.5f;
        var messages = new List<string>();
        // Collects every DisplayMessageEvent; the finally block removes the listener even when an
        // assertion fails.
        System.Action<DisplayMessageEvent> onMessage = e => messages.Add(e.Message);
        EventManager.AddListener(onMessage);
        try
        {
            Assert.Equal(5, Enemies.Length);
            Kill(Enemies.Take(1));
            Assert.Contains("4 enemies remaining", messages);
            Assert.True(ScreenShows("LevelHUD/MessageText: 4 enemies remaining"));
            Kill(Enemies);
            Assert.Contains("Wave complete", messages);
            // Clearing the 5 enemies of the first wave completes it, and waveNumber is 1.
            Assert.Equal(1, objective.waveNumber);

            var waveSizes = new List<int>();
            // Each pass starts a wave, records its size and clears it. The four passes see 5, 6, 6
            // and 7 enemies, after which waveNumber is 5.
            while (objective.waveNumber < 5)
            {
                GameHost.RunSeconds(0.6f);
                waveSizes.Add(Enemies.Length);
                // Messages sent in one frame all show, oldest first.
                Assert.True(ScreenShows($"New wave starting | {Enemies.Length} enemies remaining"));
                Kill(Enemies);
            }
            GameHost.RunSeconds(0.6f);
            // The next wave is the boss wave: 8 enemies, one named Boss_, with killsNeeded 8.
            Assert.True(ScreenShows("New wave starting | 7 enemies remaining | Boss incoming!"));

            Assert.Equal(new[] { 5, 6, 6, 7 }, waveSizes);
            Assert.Contains("New wave starting", messages);
            Assert.Contains("Boss incoming!", messages);
            Assert.Equal(8, Enemies.Length);
            Assert.Single(Enemies, e => e.name.StartsWith("Boss_"));
            Assert.Equal(8, objective.killsNeeded);
            Assert.Equal("Wave 5 - enemies remaining:", objective.Description);
            GameHost.RunSeconds(3f);
            // 3 s later the message line has left the HUD.
            Assert.DoesNotContain(GameHost.DescribeScreenLines(), l => l.StartsWith("LevelHUD/MessageText"));
        }
        finally
        {
            EventManager.RemoveListener(onMessage);
        }
    }

    [Fact]
    public void L1_EnemiesSpawnOutsideEveryAvoidObject()
    {
        BootLevel();
        var objective = Object.FindFirstObjectByType<ObjectiveSurvival>();
        objective.waveDelay = 0.1f;
        // Two blocks fill the spawn area but for a 6 m strip between them.
        Bounds area = objective.spawnArea;
        var blocks = new List<GameObject>();
        // For example, with the area spanning x from -20 to 20, the blocks cover -20 to 0 and 6 to
        // 20, leaving 0 to 6 open. Both blocks reach 1 m past the area in y and z.
        foreach ((float fromX, float toX) in new[] { (area.min.x, area.center.x), (area.center.x + 6f, area.max.x) })
        {
            var bounds = new Bounds();
            bounds.SetMinMax(new Vector3(fromX, area.min.y - 1f, area.min.z - 1f), new Vector3(toX, area.max.y + 1f, area.max.z + 1f));
            var block = new GameObject("Block");
            // No collider is added, so the blocks act on spawning through their renderer bounds
            // alone.
            block.AddComponent<MeshRenderer>().bounds = bounds;
            blocks.Add(block);
        }
        objective.avoidSpawns = blocks;

        Kill(Enemies);
        // The 0.1 s delay makes 0.3 s enough for the next wave of 5. InRange is inclusive, so
        // spawns on the strip's edges pass.
        GameHost.RunSeconds(0.3f);
        Assert.Equal(5, Enemies.Length);
        Assert.All(Enemies, e => Assert.InRange(e.transform.position.x, area.center.x, area.center.x + 6f));
    }

    [Fact]
    public void L2_ShootingAnEnemyPaysMoneyAndScoreAndSavesTheHighScore()
    {
        BootLevel();
        GameObject player = Player;
        // Picks the nearest enemy by squared distance, which orders the same as distance without a
        // square root.
        GameObject target = Enemies.OrderBy(e => (e.transform.position - player.transform.position).sqrMagnitude).First();
        Vector3 flat = target.transform.position - player.transform.position;
        flat.y = 0f;
        // The height difference is dropped, so the player only turns about the vertical axis
        // toward the target.
        player.transform.rotation = Quaternion.LookRotation(flat);

        Input.Press(KeyCode.Mouse0);
        // Fire is held until the target is destroyed, for 2 s at most.
        RunUntil(() => target == null, 2f);
        Input.Release(KeyCode.Mouse0);
        GameHost.RunSeconds(0.1f);

        Assert.True(target == null, "the shot enemy died and was removed");
        var manager = Object.FindFirstObjectByType<MoneyAndScoreManager>();
        Assert.Equal(50, manager.money);
        Assert.Equal(1, manager.kills);
        Assert.True(ScreenShows("Money: $50"));
        Assert.True(ScreenShows("Score: 50"));
        // One kill gives 50 money and 50 score, and the same 50 on the Scene Holder's
        // SceneNameHolder.
        Assert.Equal(50, GameObject.Find("Scene Holder").GetComponent<SceneNameHolder>().score);
        // The high score is on disk when the run ends.
        GameHost.Quit();
        // The prefs are read back after the quit, so the check sees what the quit left saved.
        PlayerPrefs.Reload();
        Assert.Equal(50, PlayerPrefs.GetInt("highScore", 0));
    }

    [Fact]
    public void L3_ShopOpensWithTabBuysWhatTheMoneyCoversAndClosesWithEscape()
    {
        BootLevel();
        // Five kills give 250. The beam (150) and missiles (100) use all of it, so the 150 health
        // upgrade is refused and health stays 0/3 at 100.
        Kill(Enemies);
        var shop = Object.FindFirstObjectByType<ShopMenuManager>();
        var weapons = Player.GetComponent<PlayerWeaponsManager>();
        var health = Player.GetComponent<Health>();
        Assert.False(shop.rootMenu.activeSelf);

        Tap(KeyCode.Tab);
        Assert.True(shop.rootMenu.activeSelf);
        // An open shop frees the cursor; Escape below locks it again.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(ScreenShows("ShopMenu/HealthRow/Cost: $150"));

        shop.beamUpgradeButton.onClick.Invoke();
        shop.missilesUpgradeButton.onClick.Invoke();
        shop.healthUpgradeButton.onClick.Invoke();
        EngineLoop.Step();

        Assert.Equal(0, Object.FindFirstObjectByType<MoneyAndScoreManager>().money);
        // Beam level 1 sets the arm cannon's damage multiplier to 1.2. Missiles raise the cap to
        // 15, and their next level costs 200.
        Assert.Equal(1.2f, weapons.m_WeaponSlots.First(w => w.name == "Arm cannon(Clone)").damageMulti);
        Assert.Equal(15f, weapons.maxMissiles);
        Assert.Equal(100f, health.MaxHealth);
        Assert.True(ScreenShows("ShopMenu/BasicBeamRow/Level: Basic Beam: 1/2"));
        Assert.True(ScreenShows("ShopMenu/MissilesRow/Cost: $200"));
        Assert.True(ScreenShows("ShopMenu/HealthRow/Level: Health: 0/3"));

        // The Homing Beam: the first purchase gives the wave beam's pickup, the second ($300) raises it.
        shop.waveBeamUpgradeButton.onClick.Invoke();
        // The step between the purchases lets the granted pickup be collected, so slot 4 holds the
        // wave beam when the $300 purchase raises it to 1.2.
        EngineLoop.Step();
        Object.FindFirstObjectByType<MoneyAndScoreManager>().money = 300;
        shop.waveBeamUpgradeButton.onClick.Invoke();
        Assert.Equal(1.2f, weapons.m_WeaponSlots[4].damageMulti);
        Assert.Equal("Wave beam(Clone)", weapons.m_WeaponSlots[4].name);
        Assert.True(GameObject.Find("Pickup_WaveBeam(Clone)") == null, "the pickup is used up");

        Tap(KeyCode.Escape);
        Assert.False(shop.rootMenu.activeSelf);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void L3_UpgradingABeamThePlayerHasNotGotChargesNothing()
    {
        BootLevel();
        var shop = Object.FindFirstObjectByType<ShopMenuManager>();
        var weapons = Player.GetComponent<PlayerWeaponsManager>();
        var manager = Object.FindFirstObjectByType<MoneyAndScoreManager>();
        // A player with the arm cannon alone.
        for (int i = 1; i < 4; i++)
        {
            Object.Destroy(weapons.m_WeaponSlots[i].gameObject);
            // Destroy takes effect later, so the slot is also set to null for the shop to see it
            // empty at once.
            weapons.m_WeaponSlots[i] = null;
        }
        manager.money = 500;

        shop.iceBeamUpgradeButton.onClick.Invoke();
        shop.fireBeamUpgradeButton.onClick.Invoke();
        shop.shockBeamUpgradeButton.onClick.Invoke();
        Assert.Equal(500, manager.money);
        Assert.Equal(0, shop.iceBeamLevel + shop.fireBeamLevel + shop.shockBeamLevel);
        shop.beamUpgradeButton.onClick.Invoke();
        // The three absent beams cost nothing and stay at level 0, while the arm cannon's upgrade
        // still charges 150: 500 becomes 350.
        Assert.Equal(350, manager.money);
    }

    [Fact]
    public void L4_PickupsGiveMissilesAndAGrenadeAndThePortalMovesThePlayer()
    {
        BootLevel();
        GameObject player = Player;
        var weapons = player.GetComponent<PlayerWeaponsManager>();
        var character = player.GetComponent<PlayerCharacterController>();
        weapons.currentMissiles = 7f;

        GameObject missiles = GameObject.Find("Pickup_Missiles");
        // A second pickup, set to give 2.
        GameObject two = Object.Instantiate(missiles, missiles.transform.position + Vector3.right * 6f, Quaternion.identity);
        two.GetComponent<MissilesPickup>().missilesAmount = 2f;
        player.transform.position = new Vector3(missiles.transform.position.x, 0f, missiles.transform.position.z);
        GameHost.RunSeconds(0.1f);
        // 7 plus the scene pickup's 3 gives 10; the copy 6 m away then gives 3 plus 2 = 5.
        Assert.Equal(10f, weapons.currentMissiles);
        Assert.True(missiles == null, "the missiles pickup is used up");
        weapons.currentMissiles = 3f;
        player.transform.position = new Vector3(two.transform.position.x, 0f, two.transform.position.z);
        GameHost.RunSeconds(0.1f);
        Assert.Equal(5f, weapons.currentMissiles);

        GameObject grenade = GameObject.Find("Pickup_Grenade");
        player.transform.position = new Vector3(grenade.transform.position.x, 0f, grenade.transform.position.z);
        GameHost.RunSeconds(0.1f);
        Assert.Equal(1, character.having_grenade);
        Assert.True(grenade == null, "the grenade pickup is used up");
        Assert.True(ScreenShows("Items/GrenadeCount: 1"));

        GameHost.RunSeconds(1f);
        Transform portal = GameObject.Find("PortalA").transform;
        Transform exit = GameObject.Find("PortalB Exit").transform;
        player.transform.position = portal.position + Vector3.down * 1.5f;
        GameHost.RunSeconds(0.1f);
        // Placed 1.5 m below the portal's centre, the player ends within 0.5 m of the exit.
        Assert.True(Vector3.Distance(exit.position, player.transform.position) < 0.5f, "teleported to " + player.transform.position);

        // With a second player, the one that walks in is the one moved.
        GameHost.RunSeconds(1f);
        player.transform.position = Vector3.zero;
        GameObject second = Object.Instantiate(player, new Vector3(5f, 0f, 5f), Quaternion.identity);
        // The copy gets 0.1 s to start before it is moved into the portal.
        GameHost.RunSeconds(0.1f);
        second.transform.position = portal.position + Vector3.down * 1.5f;
        GameHost.RunSeconds(0.1f);
        Assert.True(Vector3.Distance(exit.position, second.transform.position) < 0.5f, "teleported to " + second.transform.position);
        // Only the copy is moved; the original stays at the origin.
        Assert.Equal(Vector3.zero, player.transform.position);
    }

    [Fact]
    public void L4_GrenadeExplosionDamagesEnemiesInItsBlastOnly()
    {
        BootLevel();
        // Two enemies in the blast; the first is shot dead during the fuse.
        GameObject shot = Enemies[0];
        GameObject near = Enemies[1];
        GameObject[] far = Enemies.Where(e => e != near && e != shot).ToArray();
        // The grenade lands 2 m from near and 4 m from the shot enemy.
        shot.transform.position = near.transform.position + Vector3.left * 2f;
        Object.Instantiate(LegacyScenes.BuildGrenadePrefab(), near.transform.position + Vector3.right * 2f, Quaternion.identity);
        GameHost.RunSeconds(1f);
        Kill(new[] { shot });

        GameHost.RunSeconds(1.9f);
        Assert.True(near != null, "the fuse lasts 3 s");
        // 1 s + 1.9 s = 2.9 s leaves near alive; 0.2 s more passes the 3 s fuse.
        GameHost.RunSeconds(0.2f);

        Assert.True(near == null, "the enemy in the blast died");
        Assert.All(far, e => Assert.Equal(e.GetComponent<Health>().MaxHealth, e.GetComponent<Health>().CurrentHealth));
        // The 100 money is 50 for the enemy killed through Kill and 50 for the one the blast
        // killed.
        Assert.Equal(100, Object.FindFirstObjectByType<MoneyAndScoreManager>().money);
    }

    [Fact]
    public void L5_LoseScreenShowsTheScoresQuitsAndPlaysTheLevelAgain()
    {
        BootLevel();
        Kill(Enemies.Take(2));
        // Two kills make 100, the final score the lose screen shows.
        SceneManager.LoadScene(LegacyScenes.LoseScene);
        GameHost.RunSeconds(0.05f);

        Assert.True(ScreenShows("LoseCanvas/FinalScore: Final Score: 100"));
        Assert.True(ScreenShows("LoseCanvas/HighScore: High Score:100"));

        GameObject.Find("QuitButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(Application.QuitRequested);
        PlayerPrefs.Reload();
        // The quit button also saved the high score of 100.
        Assert.Equal(100, PlayerPrefs.GetInt("highScore", 0));

        GameObject.Find("PlayAgainButton").GetComponent<Button>().onClick.Invoke();
        GameHost.RunSeconds(0.05f);
        Assert.Equal(LegacyScenes.VoidSpace, SceneManager.GetActiveScene().name);
        Assert.Equal(5, Enemies.Length);
        // Play again loads a fresh level: 5 enemies and a holder score of 0.
        Assert.Equal(0, GameObject.Find("Scene Holder").GetComponent<SceneNameHolder>().score);

        // Only the new run's score counts: 50 now, so the high score stays 100.
        Kill(Enemies.Take(1));
        Assert.Equal(100, PlayerPrefs.GetInt("highScore", 0));
    }

    [Fact]
    public void L5_WithoutASceneHolderSubmitOnPlayAgainLoadsVoidSpace()
    {
        GameHost.Boot(LegacyScenes.LoseScene);
        GameHost.RunSeconds(0.05f);
        // With no Scene Holder, no final score of 0 is shown.
        Assert.False(ScreenShows("Final Score: 0"));

        // Return submits the play-again button.
        Tap(KeyCode.Return);
        Assert.Equal(LegacyScenes.VoidSpace, SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void L6_HudShowsTheCurrentSongAndTheLockOnIcon()
    {
        BootLevel();
        Assert.True(ScreenShows("SongDisplay/SongText: Current song: Void Theme"));
        GameHost.RunSeconds(20.5f);
        // 20.5 s in, the song display has moved on to the next track.
        Assert.True(ScreenShows("SongDisplay/SongText: Current song: Nebula Drift"));

        GameObject player = Player;
        var weapons = player.GetComponent<PlayerWeaponsManager>();
        var icon = Object.FindFirstObjectByType<LockOnHUDManager>().targetIcon;
        Object.FindFirstObjectByType<ShopMenuManager>().waveBeamUpgradeButton.onClick.Invoke();
        EngineLoop.Step();
        // The first wave beam purchase and a step put the beam in the fifth slot, which Alpha5
        // selects.
        Tap(KeyCode.Alpha5);
        Assert.Equal("Wave beam(Clone)", weapons.GetActiveWeapon().name);

        // An enemy 10 degrees off the aim: the icon shows at it and the shot steers into it.
        GameObject target = Enemies.OrderBy(e => (e.transform.position - player.transform.position).sqrMagnitude).First();
        Vector3 flat = target.transform.position - player.transform.position;
        flat.y = 0f;
        player.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 10f, 0f) * flat);
        GameHost.RunSeconds(0.05f);
        // At 10 degrees off, the icon is fully opaque and placed on the target.
        Assert.Equal(1f, icon.color.a);
        Assert.Equal(target.transform.position, icon.transform.position);
        Input.Press(KeyCode.Mouse0);
        RunUntil(() => target == null, 2f);
        Input.Release(KeyCode.Mouse0);
        Assert.True(target == null, "the steered shots killed the enemy");

        player.transform.rotation = Quaternion.LookRotation(Vector3.back);
        GameHost.RunSeconds(0.05f);
        // Turned to face backward with the target gone, the icon is hidden at alpha 0.
        Assert.Equal(0f, icon.color.a);
    }
}
