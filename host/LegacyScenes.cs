// The start (does Unity's part): the legacy single-player level the code names, VoidSpace (wave survival
// with money, score, shop, pickups, portals and HUD pieces) and LoseScene (final and high score, play
// again, quit), built in code as their scene files would hold them. Missing art is a blank placeholder.
using System.Collections.Generic;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class LegacyScenes
{
    public const string VoidSpace = "VoidSpace";
    public const string LoseScene = "LoseScene";

    /// <summary>Where the player starts (standing on the floor, whose top is y = 0).</summary>
    public static readonly Vector3 PlayerStart = new Vector3(0f, 0f, 0f);

    /// <summary>Half size of the floor and of the wave spawn area (x and z).</summary>
    public const float HalfSize = 30f;

    // =====================================================================================
    // VoidSpace
    // =====================================================================================

    /// <summary>
    /// The wave level: Scene Holder, EventSystem, the player (offline: no NetworkPlayer), floor, the
    /// first wave of enemies, ObjectiveSurvival with its enemy and boss prefabs, MoneyAndScoreManager,
    /// MusicManager, missiles and grenade pickups, two portals, and the HUD canvas (score, item counts,
    /// current song, lock-on icon, shop and a hidden pause menu).
    /// </summary>
    public static void BuildVoidSpace()
    {
        // Prefab assets.
        List<WeaponController> weapons = BuildBeamPrefabs("Arm cannon", "Ice beam", "Fire beam", "Shock beam");
        var enemies = new List<GameObject>
        {
            BuildEnemyPrefab("Enemy_HoverBot", 40f, 50),
            BuildEnemyPrefab("Enemy_Drone", 40f, 50),
            BuildEnemyPrefab("Enemy_Turret", 60f, 60),
            BuildEnemyPrefab("Enemy_Sentinel", 80f, 70),
            BuildEnemyPrefab("Enemy_Walker", 100f, 80),
        };
        var bosses = new List<GameObject> { BuildEnemyPrefab("Boss_VoidTitan", 500f, 500) };
        var waveBeamPickup = BuildPickupPrefab<WeaponPickup>("Pickup_WaveBeam");
        waveBeamPickup.WeaponPrefab = BuildBeamPrefabs("Wave beam")[0];
        waveBeamPickup.WeaponPrefab.Homing = true;

        var t = new Dictionary<string, GameObject>();
        using (new PrefabScope())
        {
            var holder = new GameObject("Scene Holder");
            holder.AddComponent<SceneNameHolder>().sceneName = VoidSpace;
            t["holder"] = holder;
            t["events"] = BuildEventSystem();
            t["player"] = BuildPlayer(weapons);
            t["floor"] = BuildFloor();
            t["objective"] = BuildObjective(enemies, bosses);
            t["money"] = new GameObject("MoneyAndScoreManager");
            t["money"].AddComponent<MoneyAndScoreManager>();
            t["music"] = BuildMusicManager();
            t["pickups"] = BuildPickups();
            t["portals"] = BuildPortals();
            t["hud"] = BuildVoidSpaceHud();
        }

        // The player first: PortalTeleport looks for it in Awake.
        var live = new Dictionary<string, GameObject>();
        foreach (string key in new[] { "holder", "events", "player", "floor", "objective", "money", "music", "pickups", "portals", "hud" })
        {
            live[key] = SceneKit.Place(t[key]);
        }

        // The opening wave stands in the level (ObjectiveSurvival spawns from the next wave on).
        for (int i = 0; i < 5; i++)
        {
            float angle = i * Mathf.PI * 2f / 5f;
            Vector3 at = new Vector3(Mathf.Cos(angle) * 12f, 1f, Mathf.Sin(angle) * 12f + 8f);
            Object.Instantiate(enemies[i % 2], at, Quaternion.identity);
        }

        // References between scene roots.
        GameObject player = live["player"];
        GameObject hud = live["hud"];
        var score = hud.GetComponentInChildren<ScoreDisplay>(true);
        score.scoreManager = live["money"].GetComponent<MoneyAndScoreManager>();
        hud.GetComponentInChildren<PlayerItem>(true).player = player.GetComponent<PlayerCharacterController>();
        hud.GetComponentInChildren<SongDisplayManager>(true).musicManager = live["music"].GetComponent<MusicManager>();

        var shop = hud.GetComponentInChildren<ShopMenuManager>(true);
        shop.player = player;
        shop.waveBeamPickup = waveBeamPickup;
        shop.healthUpgradeButton.onClick.AddListener(shop.OnHealthUpgradeClicked);
        shop.missilesUpgradeButton.onClick.AddListener(shop.OnMissilesUpgradeClicked);
        shop.beamUpgradeButton.onClick.AddListener(shop.OnBasicBeamUpgradeClicked);
        shop.iceBeamUpgradeButton.onClick.AddListener(shop.OnIceBeamUpgradeClicked);
        shop.fireBeamUpgradeButton.onClick.AddListener(shop.OnFireBeamUpgradeClicked);
        shop.shockBeamUpgradeButton.onClick.AddListener(shop.OnShockBeamUpgradeClicked);
        shop.waveBeamUpgradeButton.onClick.AddListener(shop.OnWaveBeamUpgradeClicked);
        shop.restoreHealthButton.onClick.AddListener(shop.OnRestoreHealthClicked);
        shop.restoreMissilesButton.onClick.AddListener(shop.OnRestoreMissilesClicked);
        Button close = shop.rootMenu.transform.Find("CloseButton").GetComponent<Button>();
        close.onClick.AddListener(shop.CloseShopMenu);
    }

    static GameObject BuildEventSystem()
    {
        var go = new GameObject("EventSystem");
        go.AddComponent<EventSystem>();
        go.AddComponent<StandaloneInputModule>();
        return go;
    }

    /// <summary>
    /// The level's player: CharacterController, PlayerInputHandler, PlayerCharacterController (its
    /// camera is the Main Camera), PlayerWeaponsManager with the beam cannons, Health, Actor. No
    /// NetworkPlayer: the level is played offline.
    /// </summary>
    static GameObject BuildPlayer(List<WeaponController> weapons)
    {
        var go = new GameObject("Player");
        go.transform.position = PlayerStart;

        GameObject capsule = SceneKit.Child(go.transform, "Capsule", new Vector3(0f, 0.9f, 0f));
        SceneKit.Visual(capsule, "Capsule", "Player Capsule");
        // Its camera is the level's Main Camera.
        Scenes.AddFirstPersonPlayer(go, go.transform, "Main Camera", new Vector3(0f, 1.6f, 0f), null, weapons).gameObject.tag = "MainCamera";
        var manager = go.GetComponent<PlayerWeaponsManager>();
        manager.currentMissiles = 5f;
        manager.maxMissiles = 10f;
        return go;
    }

    static GameObject BuildFloor()
    {
        var root = new GameObject("Level");
        SceneKit.Block(root.transform, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(2f * HalfSize + 10f, 1f, 2f * HalfSize + 10f));
        return root;
    }

    /// <summary>ObjectiveSurvival on a trigger box whose bounds are the wave spawn area.</summary>
    static GameObject BuildObjective(List<GameObject> enemies, List<GameObject> bosses)
    {
        var go = new GameObject("ObjectiveSurvival");
        go.transform.position = new Vector3(0f, 1.5f, 0f);
        var area = go.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.size = new Vector3(2f * HalfSize, 1f, 2f * HalfSize);
        var objective = go.AddComponent<ObjectiveSurvival>();
        objective.enemies = enemies;
        objective.bosses = bosses;
        return go;
    }

    /// <summary>MusicManager with two songs (blank clips of 20 and 30 seconds).</summary>
    static GameObject BuildMusicManager()
    {
        var go = new GameObject("MusicManager");
        string[] names = { "Void Theme", "Nebula Drift" };
        float[] seconds = { 20f, 30f };
        var songs = new AudioSource[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            GameObject songGo = SceneKit.Child(go.transform, "Song" + (i + 1));
            var source = songGo.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = AudioClip.Create(names[i], (int)(seconds[i] * 44100), 2, 44100, false);
            songs[i] = source;
        }
        go.AddComponent<MusicManager>().songs = songs;
        return go;
    }

    static GameObject BuildPickups()
    {
        var root = new GameObject("Pickups");
        GameObject missiles = BuildPickupObject<MissilesPickup>("Pickup_Missiles");
        missiles.GetComponent<MissilesPickup>().missilesAmount = 5f;
        missiles.transform.SetParent(root.transform, false);
        missiles.transform.localPosition = new Vector3(-8f, 0.5f, -6f);
        GameObject grenade = BuildPickupObject<PickUpGrenade>("Pickup_Grenade");
        grenade.transform.SetParent(root.transform, false);
        grenade.transform.localPosition = new Vector3(8f, 0.5f, -6f);
        return root;
    }

    static T BuildPickupPrefab<T>(string name) where T : Pickup
    {
        using (new PrefabScope())
        {
            return BuildPickupObject<T>(name).GetComponent<T>();
        }
    }

    /// <summary>A pickup: trigger sphere, kinematic Rigidbody, blank mesh, the Pickup component.</summary>
    static GameObject BuildPickupObject<T>(string name) where T : Pickup
    {
        var go = new GameObject(name);
        var trigger = go.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        trigger.radius = 0.75f;
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        SceneKit.Visual(go, name, name);
        go.AddComponent<T>();
        return go;
    }

    /// <summary>Two portals, each sending the player out beside the other one.</summary>
    static GameObject BuildPortals()
    {
        var root = new GameObject("Portals");
        GameObject exitA = SceneKit.Child(root.transform, "PortalA Exit", new Vector3(-20f, 0f, -17f));
        GameObject exitB = SceneKit.Child(root.transform, "PortalB Exit", new Vector3(20f, 0f, 17f));
        exitA.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        BuildPortal(root.transform, "PortalA", new Vector3(-20f, 1.5f, -20f), exitB.transform);
        BuildPortal(root.transform, "PortalB", new Vector3(20f, 1.5f, 20f), exitA.transform);
        return root;
    }

    static void BuildPortal(Transform parent, string name, Vector3 position, Transform destination)
    {
        GameObject go = SceneKit.Child(parent, name, position);
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(2f, 3f, 1f);
        SceneKit.Visual(go, "Portal", "Portal");
        go.AddComponent<PortalTeleport>().desination = destination;
    }

    // ---- HUD ----

    static GameObject BuildVoidSpaceHud()
    {
        GameObject root = SceneKit.UiChild(null, "LevelHUD");
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();

        GameObject scoreGo = SceneKit.UiChild(root.transform, "Score");
        var score = scoreGo.AddComponent<ScoreDisplay>();
        score.moneyDispaly = Scenes.Label(scoreGo.transform, "MoneyText", "Money: $0");
        score.scoreDisplay = Scenes.Label(scoreGo.transform, "ScoreText", "Score: 0");

        root.AddComponent<HudMessage>().MessageText = Scenes.Label(root.transform, "MessageText", "");

        GameObject itemsGo = SceneKit.UiChild(root.transform, "Items");
        var items = itemsGo.AddComponent<PlayerItem>();
        items.grenadeText = Scenes.Graphic<Text>(itemsGo.transform, "GrenadeCount");
        items.healItemText = Scenes.Graphic<Text>(itemsGo.transform, "HealItemCount");

        GameObject songGo = SceneKit.UiChild(root.transform, "SongDisplay");
        songGo.AddComponent<SongDisplayManager>().musicDisplay = Scenes.Label(songGo.transform, "SongText", "");

        GameObject lockGo = SceneKit.UiChild(root.transform, "LockOn");
        var lockOn = lockGo.AddComponent<LockOnHUDManager>();
        lockOn.targetIcon = Scenes.Graphic<Image>(lockGo.transform, "TargetIcon");
        lockOn.targetIcon.color = new Color(1f, 0.2f, 0.2f, 0f);

        GameObject pause = SceneKit.UiChild(root.transform, "PauseMenu");
        Scenes.Label(pause.transform, "Title", "PAUSED");
        pause.SetActive(false);

        GameObject shopGo = SceneKit.UiChild(root.transform, "ShopMenuManager");
        var shop = shopGo.AddComponent<ShopMenuManager>();
        shop.pauseMenu = pause;
        GameObject menu = SceneKit.UiChild(shopGo.transform, "ShopMenu");
        menu.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
        shop.rootMenu = menu;
        Scenes.Label(menu.transform, "Title", "SHOP");
        ShopRow(menu.transform, "Health", out shop.healthLevelDisplay, out shop.healthCostDisplay, out shop.healthUpgradeButton);
        ShopRow(menu.transform, "Missiles", out shop.missilesLevelDisplay, out shop.missilesCostDisplay, out shop.missilesUpgradeButton);
        ShopRow(menu.transform, "BasicBeam", out shop.beamCannonLevelDisplay, out shop.beamCannonCostDisplay, out shop.beamUpgradeButton);
        ShopRow(menu.transform, "IceBeam", out shop.iceBeamCannonLevelDisplay, out shop.iceBeamCannonCostDisplay, out shop.iceBeamUpgradeButton);
        ShopRow(menu.transform, "FireBeam", out shop.fireBeamCannonLevelDisplay, out shop.fireBeamCannonCostDisplay, out shop.fireBeamUpgradeButton);
        ShopRow(menu.transform, "ShockBeam", out shop.shockBeamCannonLevelDisplay, out shop.shockBeamCannonCostDisplay, out shop.shockBeamUpgradeButton);
        ShopRow(menu.transform, "HomingBeam", out shop.waveBeamCannonLevelDisplay, out shop.waveBeamCannonCostDisplay, out shop.waveBeamUpgradeButton);
        ShopRow(menu.transform, "RestoreHealth", out shop.restoreHealthDisplay, out shop.restoreHealthCostDisplay, out shop.restoreHealthButton);
        ShopRow(menu.transform, "RestoreMissiles", out shop.restoreMissilesDisplay, out shop.restoreMissilesCostDisplay, out shop.restoreMissilesButton);
        MakeButton(menu.transform, "CloseButton", "Close");
        return root;
    }

    /// <summary>One shop line: the level text, the cost text and the buy button.</summary>
    static void ShopRow(Transform menu, string name, out TextMeshProUGUI level, out TextMeshProUGUI cost, out Button buy)
    {
        GameObject row = SceneKit.UiChild(menu, name + "Row");
        level = Scenes.Label(row.transform, "Level", "");
        cost = Scenes.Label(row.transform, "Cost", "");
        buy = MakeButton(row.transform, "BuyButton", "Buy");
    }

    static Button MakeButton(Transform parent, string name, string text)
    {
        GameObject go = SceneKit.UiChild(parent, name);
        var image = go.AddComponent<Image>();
        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        Scenes.Label(go.transform, "Label", text);
        return button;
    }

    // ---- Prefab assets ----

    /// <summary>
    /// The beam cannons; ShopMenuManager finds them by their spawned names ("Arm cannon(Clone)",
    /// "Ice beam(Clone)", "Fire beam(Clone)", "Shock beam(Clone)", the shop pickup's "Wave beam(Clone)").
    /// </summary>
    static List<WeaponController> BuildBeamPrefabs(params string[] names)
    {
        var list = new List<WeaponController>();
        foreach (string name in names)
        {
            ProjectileStandard shot = Scenes.BuildProjectilePrefab("Projectile_" + name, speed: 60f, gravity: 0f, damage: 20f, radius: 0.1f, lifeTime: 3f, mesh: "Beam");
            using (new PrefabScope())
            {
                var go = new GameObject(name);
                GameObject mesh = SceneKit.Child(go.transform, "Mesh");
                SceneKit.Visual(mesh, name, name);
                GameObject muzzle = SceneKit.Child(go.transform, "Muzzle", new Vector3(0f, 0.05f, 0.5f));
                var weapon = go.AddComponent<WeaponController>();
                weapon.WeaponName = name;
                weapon.ShootType = WeaponShootType.Automatic;
                weapon.ProjectilePrefab = shot;
                weapon.WeaponMuzzle = muzzle.transform;
                weapon.DelayBetweenShots = 0.2f;
                weapon.MaxAmmo = 20;
                weapon.AutomaticReload = true;
                weapon.AmmoReloadRate = 5f;
                weapon.AmmoReloadDelay = 1f;
                go.AddComponent<AudioSource>().playOnAwake = false;
                list.Add(weapon);
            }
        }
        return list;
    }

    /// <summary>An enemy: tag "enemy", Health, a body collider, and LegacyEnemy (kill event on death).</summary>
    public static GameObject BuildEnemyPrefab(string name, float health, int money)
    {
        using (new PrefabScope())
        {
            var go = new GameObject(name);
            go.tag = "enemy";
            var body = go.AddComponent<CapsuleCollider>();
            body.height = 1.8f;
            body.radius = 0.5f;
            SceneKit.Visual(go, name, name);
            go.AddComponent<Health>().MaxHealth = health;
            go.AddComponent<Damageable>();
            go.AddComponent<LegacyEnemy>().money = money;
            return go;
        }
    }

    /// <summary>
    /// A grenade as the player throws it (the throw is not in the project): Grenade (50 damage within
    /// its 5 m blast), a sphere collider and its explosion effect child.
    /// </summary>
    public static Grenade BuildGrenadePrefab()
    {
        using (new PrefabScope())
        {
            var go = new GameObject("Grenade");
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = 0.15f;
            SceneKit.Visual(go, "Grenade", "Grenade");
            GameObject fx = SceneKit.Child(go.transform, "Explosion");
            var particle = fx.AddComponent<ParticleSystem>();
            var grenade = go.AddComponent<Grenade>();
            grenade.damage = 50;
            grenade.damageArea = 5f;
            grenade.throw_force = new Vector3(0f, 4f, 10f);
            grenade.sphereCollider = sphere;
            grenade.particle = particle;
            return grenade;
        }
    }

    // =====================================================================================
    // LoseScene
    // =====================================================================================

    /// <summary>
    /// The lose screen: camera, EventSystem (Play Again selected), and a canvas with
    /// LoseScreenScoreDisplay (final and high score), Play Again (ReplaySceneButton) and Quit
    /// (QuitGameButton).
    /// </summary>
    public static void BuildLoseScene()
    {
        GameObject camera;
        GameObject events;
        GameObject canvas;
        using (new PrefabScope())
        {
            camera = Scenes.BuildMainCamera(new Vector3(0f, 2f, -10f), Quaternion.identity);
            events = BuildEventSystem();

            canvas = SceneKit.UiChild(null, "LoseCanvas");
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.AddComponent<CanvasScaler>();
            canvas.AddComponent<GraphicRaycaster>();
            Scenes.Label(canvas.transform, "Title", "YOU LOSE");
            var display = canvas.AddComponent<LoseScreenScoreDisplay>();
            display.scoreDisplay = Scenes.Label(canvas.transform, "FinalScore", "");
            display.highScoreDisplay = Scenes.Label(canvas.transform, "HighScore", "");

            Button play = MakeButton(canvas.transform, "PlayAgainButton", "Play Again");
            play.gameObject.AddComponent<ReplaySceneButton>();
            Button quit = MakeButton(canvas.transform, "QuitButton", "Quit");
            quit.gameObject.AddComponent<QuitGameButton>();
        }

        SceneKit.Place(camera);
        GameObject liveEvents = SceneKit.Place(events);
        GameObject liveCanvas = SceneKit.Place(canvas);

        var replay = liveCanvas.GetComponentInChildren<ReplaySceneButton>(true);
        replay.GetComponent<Button>().onClick.AddListener(replay.LoadTargetScene);
        var quitter = liveCanvas.GetComponentInChildren<QuitGameButton>(true);
        quitter.GetComponent<Button>().onClick.AddListener(quitter.QuitGame);
        liveEvents.GetComponent<EventSystem>().firstSelectedGameObject = replay.gameObject;
    }
}

/// <summary>
/// The enemy prefabs' script (their AI is not in the project): when the enemy's Health dies it
/// broadcasts EnemyKillEvent with the money it is worth (ObjectiveSurvival counts the kill,
/// MoneyAndScoreManager pays it) and the enemy is removed.
/// </summary>
public class LegacyEnemy : MonoBehaviour
{
    public int money = 50;

    Health m_Health;

    void Awake()
    {
        m_Health = GetComponent<Health>();
        if (m_Health != null)
        {
            m_Health.OnDie += OnDie;
        }
    }

    void OnDestroy()
    {
        if (m_Health != null)
        {
            m_Health.OnDie -= OnDie;
        }
    }

    void OnDie()
    {
        EventManager.Broadcast(new EnemyKillEvent { money = money });
        Destroy(gameObject);
    }
}
