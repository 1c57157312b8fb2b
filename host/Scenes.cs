// The start (does Unity's part): the scenes the code names and the prefabs they use, built in code as
// the scene files would hold them (no scene files). Missing art is a blank placeholder.
using System.Collections.Generic;
using FishNet.Component.Spawning;
using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
    public const string MainScene = "MainScene";
    public const string PracticeArena = "PracticeArena";
    public static readonly string[] PregameScenes = { "MainMenu", "FindGame", "Lobby" };

    // ---- Pitch layout (x: goal to goal, z: touchline to touchline) ----
    /// <summary>Centre spot: the code's fallback spawns and replay arena centre sit at z = -54.2.</summary>
    public static readonly Vector3 PitchCenter = new Vector3(0f, 0f, -54.2f);
    /// <summary>Goal lines at x = ±40, touchlines at z = centre ± 25 (an 80 x 50 m pitch).</summary>
    public const float HalfLength = 40f;
    public const float HalfWidth = 25f;
    public const float WallHeight = 20f;
    /// <summary>Goal mouth: 11 m wide, 4.5 m high; the net box is 4 m deep behind the line.</summary>
    public const float GoalHalfWidth = 5.5f;
    public const float GoalHeight = 4.5f;
    public const float GoalDepth = 4f;
    public const float BallRadius = 0.5f;

    /// <summary>
    /// Registers every scene the code names in SceneManager.SceneBuilders, and the assets the code
    /// loads from Resources: the weapon skin catalog (blank materials) and the rank rules (defaults).
    /// </summary>
    public static void Register()
    {
        var catalog = ScriptableObject.CreateInstance<WeaponSkinCatalog>();
        catalog.Skins = new[]
        {
            new WeaponSkinCatalog.Skin { Id = WeaponSkinCatalog.DefaultId, Material = SceneKit.Placeholder("Skin Factory") },
            new WeaponSkinCatalog.Skin { Id = "neon", Material = SceneKit.Placeholder("Skin Neon") },
        };
        Resources.Register("WeaponSkinCatalog", catalog);
        Resources.Register("RankConfiguration", ScriptableObject.CreateInstance<RankConfiguration>());
        SceneManager.SceneBuilders[MainScene] = BuildMainScene;
        SceneManager.SceneBuilders[PracticeArena] = BuildPracticeArena;
        foreach (string name in PregameScenes)
        {
            SceneManager.SceneBuilders[name] = BuildPregameScene;
        }
        SceneManager.SceneBuilders[LegacyScenes.VoidSpace] = LegacyScenes.BuildVoidSpace;
        SceneManager.SceneBuilders[LegacyScenes.LoseScene] = LegacyScenes.BuildLoseScene;
    }

    // =====================================================================================
    // Scenes
    // =====================================================================================

    /// <summary>The match scene, built into the active (loading) scene.</summary>
    public static void BuildMainScene()
    {
        BuildArena();
    }

    /// <summary>The practice scene: the same arena plus the PracticeArena driver.</summary>
    public static void BuildPracticeArena()
    {
        BuildArena();
        GameObject template;
        using (new PrefabScope())
        {
            template = new GameObject("PracticeArena");
            var practice = template.AddComponent<Unity.FPS.Gameplay.PracticeArena>();
            GameObject line = SceneKit.Child(template.transform, "Trajectory");
            practice.Trajectory = line.AddComponent<LineRenderer>();
            practice.Trajectory.enabled = false;
        }
        SceneKit.Place(template);
    }

    /// <summary>MainMenu / FindGame / Lobby: a camera and the pregame placeholder UI.</summary>
    public static void BuildPregameScene()
    {
        GameObject[] templates;
        using (new PrefabScope())
        {
            GameObject boot = new GameObject("PregameSceneBootstrap");
            boot.AddComponent<PregameSceneBootstrap>();
            templates = new[] { BuildMainCamera(new Vector3(0f, 2f, -10f), Quaternion.identity), boot };
        }
        foreach (GameObject t in templates)
        {
            SceneKit.Place(t);
        }
    }

    /// <summary>The objects MainScene and PracticeArena share: network, match, pitch, HUD, camera.</summary>
    public static void BuildArena()
    {
        // Prefab assets (not in the scene; referenced by the scene objects).
        NetworkObject playerPrefab = BuildPlayerPrefab();
        NetworkObject ballPrefab = BuildBallPrefab();
        JetpackPickup pickupPrefab = BuildJetpackPickupPrefab();
        GameObject goalText = BuildVfxPrefab("CFXR GOAL");
        GameObject goalExplosion = BuildVfxPrefab("CFXR GOALEXPLOSION");

        // Scene objects: laid out as templates first so every serialized field is set before
        // their Awake, as a loaded scene gives them, then placed in the scene.
        var t = new ArenaObjects();
        using (new PrefabScope())
        {
            t.NetworkManager = BuildNetworkManager(playerPrefab);
            t.Match = BuildFootballGameManager(ballPrefab, goalText, goalExplosion);
            t.BallSpawn = SceneKit.Child(null, "BallSpawn", PitchCenter + new Vector3(0f, 1.2f, 0f));
            t.Spawns = BuildTeamSpawns();
            t.Pitch = BuildPitch();
            t.Social = new GameObject("MatchSocialSession");
            t.Social.AddComponent<MatchSocialSession>();
            t.Pickups = BuildJetpackSpawner(pickupPrefab);
            t.Atmosphere = BuildAtmosphere();
            t.Hud = BuildGameHud();
            t.MainCamera = BuildMainCamera(PitchCenter + new Vector3(0f, 22f, -38f), Quaternion.Euler(28f, 0f, 0f));
            t.Actors = new GameObject("ActorsManager");
            t.Actors.AddComponent<ActorsManager>();
        }

        // The Main Camera first, so later Awake/OnEnable calls find it.
        SceneKit.Place(t.MainCamera);
        SceneKit.Place(t.Pitch);
        GameObject ballSpawn = SceneKit.Place(t.BallSpawn);
        var points = new Transform[t.Spawns.Count];
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = SceneKit.Place(t.Spawns[i]).transform;
        }
        SceneKit.Place(t.Actors);
        SceneKit.Place(t.Atmosphere);
        SceneKit.Place(t.Hud);
        SceneKit.Place(t.Social);
        GameObject match = SceneKit.Place(t.Match);
        SceneKit.Place(t.Pickups);
        GameObject networkManager = SceneKit.Place(t.NetworkManager);

        // References between scene roots (a template can only point inside itself or at assets).
        match.GetComponent<FootballGameManager>().BallSpawn = ballSpawn.transform;
        networkManager.GetComponent<PlayerSpawner>().Spawns = points;
    }

    /// <summary>The scene roots of an arena, as templates before they are placed.</summary>
    public sealed class ArenaObjects
    {
        public GameObject NetworkManager;
        public GameObject Match;
        public GameObject BallSpawn;
        public List<GameObject> Spawns;
        public GameObject Pitch;
        public GameObject Social;
        public GameObject Pickups;
        public GameObject Atmosphere;
        public GameObject Hud;
        public GameObject MainCamera;
        public GameObject Actors;
    }

    // =====================================================================================
    // Scene objects (templates)
    // =====================================================================================

    /// <summary>
    /// NetworkManager object: FishNet's NetworkManager and its managers, the PlayerSpawner with the
    /// player prefab, and ArenaNetworkHud (hosts on Start).
    /// </summary>
    public static GameObject BuildNetworkManager(NetworkObject playerPrefab)
    {
        var go = new GameObject("NetworkManager");
        go.AddComponent<NetworkManager>();
        // The TimeManager sits beside it (the server and client managers are plain objects it holds).
        go.AddComponent<TimeManager>();
        var spawner = go.AddComponent<PlayerSpawner>();
        SceneKit.SetField(spawner, "_playerPrefab", playerPrefab);
        go.AddComponent<ArenaNetworkHud>().AutoStartHost = true;
        return go;
    }

    /// <summary>
    /// FootballGameManager object: the manager, GoalReplayDirector with its GoalReplayCamera and
    /// ReplayBall children, and the ReplayCameraDirector child.
    /// </summary>
    public static GameObject BuildFootballGameManager(NetworkObject ballPrefab, GameObject goalTextVfx, GameObject goalExplosionVfx)
    {
        var go = new GameObject("FootballGameManager");
        var replay = go.AddComponent<GoalReplayDirector>();
        var manager = go.AddComponent<FootballGameManager>();
        manager.FootballPrefab = ballPrefab;
        manager.GoalTextVfxPrefab = goalTextVfx;
        manager.GoalExplosionVfxPrefab = goalExplosionVfx;

        GameObject cameraGo = SceneKit.Child(go.transform, "GoalReplayCamera", PitchCenter + new Vector3(0f, 8f, -20f));
        var replayCamera = cameraGo.AddComponent<Camera>();
        replayCamera.enabled = false;
        var replayListener = cameraGo.AddComponent<AudioListener>();
        replayListener.enabled = false;

        GameObject ghost = SceneKit.Child(go.transform, "ReplayBall", PitchCenter + new Vector3(0f, 1.2f, 0f));
        ghost.transform.localScale = Vector3.one * (BallRadius * 2f);
        SceneKit.Visual(ghost, "Sphere", "Replay Ball");
        ghost.SetActive(false);

        GameObject directorGo = SceneKit.Child(go.transform, "ReplayCameraDirector");
        var director = directorGo.AddComponent<ReplayCameraDirector>();

        ReplayVisualProfile profile = ScriptableObject.CreateInstance<ReplayVisualProfile>();
        profile.name = "ReplayVisualProfile";
        profile.ArenaCenter = PitchCenter;
        profile.ArenaHalfExtents = new Vector3(HalfLength + GoalDepth + 1f, WallHeight, HalfWidth + 1f);
        director.Profile = profile;

        replay.VisualProfile = profile;
        replay.CameraDirector = director;
        replay.ReplayCamera = replayCamera;
        replay.ReplayListener = replayListener;
        replay.GhostBall = ghost;
        return go;
    }

    /// <summary>A blank effect prefab (the particle art is not in the project).</summary>
    public static GameObject BuildVfxPrefab(string name)
    {
        using (new PrefabScope())
        {
            var go = new GameObject(name);
            go.AddComponent<ParticleSystem>();
            return go;
        }
    }

    /// <summary>RedSpawn/RedSpawn2/RedSpawn3 at x = -20 facing +x, BlueSpawn… at x = +20 facing -x.</summary>
    public static List<GameObject> BuildTeamSpawns()
    {
        var spawns = new List<GameObject>();
        float[] offsets = { 0f, -8f, 8f };
        string[] suffix = { "", "2", "3" };
        for (int i = 0; i < 3; i++)
        {
            GameObject red = SceneKit.Child(null, "RedSpawn" + suffix[i], PitchCenter + new Vector3(-20f, 0f, offsets[i]));
            red.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            spawns.Add(red);
            GameObject blue = SceneKit.Child(null, "BlueSpawn" + suffix[i], PitchCenter + new Vector3(20f, 0f, offsets[i]));
            blue.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            spawns.Add(blue);
        }
        return spawns;
    }

    /// <summary>
    /// Floor, touchline and goal-line walls, and a goal at each end: posts/crossbar wall, net box and
    /// the GoalTrigger volume filling the net (the ball counts once wholly inside it). Red defends the
    /// -x goal, Blue the +x goal.
    /// </summary>
    public static GameObject BuildPitch()
    {
        var root = new GameObject("Pitch");
        Transform r = root.transform;
        Vector3 c = PitchCenter;
        float outer = HalfLength + GoalDepth + 1f;

        SceneKit.Block(r, "Floor", c + new Vector3(0f, -0.5f, 0f), new Vector3(2f * outer + 20f, 1f, 2f * HalfWidth + 20f));
        SceneKit.Block(r, "Ceiling", c + new Vector3(0f, WallHeight + 0.5f, 0f), new Vector3(2f * outer + 20f, 1f, 2f * HalfWidth + 20f));
        SceneKit.Block(r, "WallNorth", c + new Vector3(0f, WallHeight * 0.5f, HalfWidth + 0.5f), new Vector3(2f * outer, WallHeight, 1f));
        SceneKit.Block(r, "WallSouth", c + new Vector3(0f, WallHeight * 0.5f, -HalfWidth - 0.5f), new Vector3(2f * outer, WallHeight, 1f));

        BuildGoalEnd(r, -1f, ArenaTeam.Red, "Red Goal");
        BuildGoalEnd(r, 1f, ArenaTeam.Blue, "Blue Goal");
        return root;
    }

    static void BuildGoalEnd(Transform parent, float side, ArenaTeam defending, string goalName)
    {
        Vector3 c = PitchCenter;
        string prefix = defending == ArenaTeam.Red ? "Red" : "Blue";
        float lineX = side * (HalfLength + 0.5f);
        float segment = HalfWidth - GoalHalfWidth;
        float segmentZ = GoalHalfWidth + segment * 0.5f;

        // Goal-line walls beside and above the goal mouth.
        SceneKit.Block(parent, prefix + "EndWallLeft", c + new Vector3(lineX, WallHeight * 0.5f, -segmentZ), new Vector3(1f, WallHeight, segment));
        SceneKit.Block(parent, prefix + "EndWallRight", c + new Vector3(lineX, WallHeight * 0.5f, segmentZ), new Vector3(1f, WallHeight, segment));
        float aboveHeight = WallHeight - GoalHeight;
        SceneKit.Block(parent, prefix + "Crossbar", c + new Vector3(lineX, GoalHeight + aboveHeight * 0.5f, 0f), new Vector3(1f, aboveHeight, 2f * GoalHalfWidth));

        // Net box behind the line: back, sides and roof.
        float netMidX = side * (HalfLength + 0.5f + GoalDepth * 0.5f);
        float backX = side * (HalfLength + 1f + GoalDepth + 0.5f);
        SceneKit.Block(parent, prefix + "NetBack", c + new Vector3(backX, GoalHeight * 0.5f, 0f), new Vector3(1f, GoalHeight + 1f, 2f * GoalHalfWidth + 2f));
        SceneKit.Block(parent, prefix + "NetSideLeft", c + new Vector3(netMidX, GoalHeight * 0.5f, -GoalHalfWidth - 0.5f), new Vector3(GoalDepth + 1f, GoalHeight + 1f, 1f));
        SceneKit.Block(parent, prefix + "NetSideRight", c + new Vector3(netMidX, GoalHeight * 0.5f, GoalHalfWidth + 0.5f), new Vector3(GoalDepth + 1f, GoalHeight + 1f, 1f));
        SceneKit.Block(parent, prefix + "NetRoof", c + new Vector3(netMidX, GoalHeight + 0.5f, 0f), new Vector3(GoalDepth + 1f, 1f, 2f * GoalHalfWidth + 2f));

        // The scoring volume: the inside of the net, from the goal line (x = ±40) to the back net,
        // 1.5 m under the crossbar, so a shot aimed into it (PracticeArena.GoalAim) passes under the bar.
        GameObject goal = SceneKit.Child(parent, prefix + "GoalTrigger");
        goal.transform.position = c + new Vector3(side * (HalfLength + 0.5f + GoalDepth * 0.5f), (GoalHeight - 1.5f) * 0.5f, 0f);
        var box = goal.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(GoalDepth + 1f, GoalHeight - 1.5f, 2f * GoalHalfWidth);
        var trigger = goal.AddComponent<GoalTrigger>();
        trigger.DefendingTeam = defending;
        trigger.GoalName = goalName;
    }

    public static GameObject BuildJetpackSpawner(JetpackPickup pickupPrefab)
    {
        var go = new GameObject("JetpackPickupSpawner");
        go.transform.position = PitchCenter + new Vector3(0f, 1f, 0f);
        var spawner = go.AddComponent<JetpackPickupSpawner>();
        spawner.PickupPrefab = pickupPrefab;
        spawner.SpawnPoints = new[]
        {
            SceneKit.Child(go.transform, "JetpackSpawnNorth", new Vector3(0f, 0f, 15f)).transform,
            SceneKit.Child(go.transform, "JetpackSpawnSouth", new Vector3(0f, 0f, -15f)).transform,
        };
        return go;
    }

    public static GameObject BuildAtmosphere()
    {
        var go = new GameObject("ArenaExteriorAtmosphere");
        var atmosphere = go.AddComponent<ArenaExteriorAtmosphere>();
        ArenaAtmosphereProfile profile = ScriptableObject.CreateInstance<ArenaAtmosphereProfile>();
        profile.name = "ArenaAtmosphereProfile";
        atmosphere.Profile = profile;
        atmosphere.PitchCenter = PitchCenter;
        atmosphere.PitchHalfSize = new Vector2(HalfLength, HalfWidth);
        var layers = new Renderer[2];
        for (int i = 0; i < layers.Length; i++)
        {
            GameObject haze = SceneKit.Child(go.transform, "HazeLayer" + (i + 1), PitchCenter + new Vector3(0f, 10f + 10f * i, 0f));
            layers[i] = SceneKit.Visual(haze, "Quad", "Exterior Haze");
        }
        atmosphere.HazeLayers = layers;
        return go;
    }

    public static GameObject BuildMainCamera(Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Main Camera");
        go.tag = "MainCamera";
        go.transform.SetPositionAndRotation(position, rotation);
        var camera = go.AddComponent<Camera>();
        camera.fieldOfView = 60f;
        go.AddComponent<AudioListener>();
        return go;
    }

    // ---- HUD ----

    /// <summary>
    /// GameHUD (screen canvas, PlayerGameplayHudGate): Scoreboard (MatchScoreboardHUD: score, clock,
    /// goal/replay/kickoff banners, respawn), HUD (the player's gameplay HUD the gate hides during
    /// goals and replays: ShiftCombatHud), KillFeed and MessageText. The scoreboard sits beside HUD, not
    /// in it, so its GOAL and replay banners stay up while the gate hides HUD.
    /// </summary>
    public static GameObject BuildGameHud()
    {
        GameObject root = SceneKit.UiChild(null, "GameHUD");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        root.AddComponent<CanvasScaler>();

        // Scoreboard
        GameObject board = SceneKit.UiChild(root.transform, "Scoreboard");
        var scoreboard = board.AddComponent<MatchScoreboardHUD>();
        scoreboard.RedScoreText = Label(board.transform, "RedScoreText", "0");
        scoreboard.ScoreText = Label(board.transform, "ScoreText", "-");
        scoreboard.BlueScoreText = Label(board.transform, "BlueScoreText", "0");
        scoreboard.TimerText = Label(board.transform, "TimerText", "5:00");
        scoreboard.GoalTitle = Label(board.transform, "GoalTitle", "GOAL!");
        scoreboard.GoalDetail = Label(board.transform, "GoalDetail", "");
        scoreboard.ReplayLabel = Label(board.transform, "ReplayLabel", "REPLAY");
        scoreboard.KickoffNumber = Label(board.transform, "KickoffNumber", "3");
        scoreboard.KickoffLabel = Label(board.transform, "KickoffLabel", "GET READY");
        scoreboard.RespawnText = Label(board.transform, "RespawnText", "");

        // Player gameplay HUD
        GameObject hud = SceneKit.UiChild(root.transform, "HUD");
        hud.AddComponent<Canvas>();
        hud.AddComponent<CanvasGroup>();
        BuildCombatHud(hud.transform);

        // Kill feed (rows are added under it) and the HUD message text
        GameObject feed = SceneKit.UiChild(root.transform, "KillFeed");
        feed.AddComponent<KillFeed>().KillNotificationPrefab = BuildKillNotificationPrefab();
        root.AddComponent<HudMessage>().MessageText = Label(root.transform, "MessageText", "");

        var gate = root.AddComponent<PlayerGameplayHudGate>();
        SceneKit.SetField(gate, "m_HudRoot", hud);
        SceneKit.SetField(gate, "m_KillFeedRoot", feed);
        return root;
    }

    /// <summary>A kill-feed row: KillNotification, a CanvasGroup, texts Player1 (killer) and Player2 (victim).</summary>
    static KillNotification BuildKillNotificationPrefab()
    {
        using (new PrefabScope())
        {
            GameObject row = SceneKit.UiChild(null, "KillNotification");
            row.AddComponent<CanvasGroup>();
            Label(row.transform, "Player1", "");
            Label(row.transform, "Player2", "");
            return row.AddComponent<KillNotification>();
        }
    }

    static void BuildCombatHud(Transform parent)
    {
        GameObject go = SceneKit.UiChild(parent, "CombatHud");
        var visual = go.AddComponent<Canvas>();
        var combat = go.AddComponent<ShiftCombatHud>();
        combat.VisualCanvas = visual;

        GameObject vitals = SceneKit.UiChild(go.transform, "Vitals");
        combat.HealthFrame = Graphic<Image>(vitals.transform, "HealthFrame");
        combat.HealthSlider = Slider(vitals.transform, "HealthSlider");
        combat.HealthText = Label(vitals.transform, "HealthText", "100%");
        combat.JetpackRow = SceneKit.UiChild(vitals.transform, "JetpackRow");
        combat.JetpackSlider = Slider(combat.JetpackRow.transform, "JetpackSlider");
        combat.JetpackText = Label(combat.JetpackRow.transform, "JetpackText", "100%");
        combat.JetpackRow.SetActive(false);

        GameObject weapons = SceneKit.UiChild(go.transform, "Weapons");
        combat.WeaponName = Label(weapons.transform, "WeaponName", "");
        combat.AmmoValue = Label(weapons.transform, "AmmoValue", "");
        combat.AmmoCapacity = Label(weapons.transform, "AmmoCapacity", "");
        combat.AmmoFill = Graphic<Image>(weapons.transform, "AmmoFill");
        combat.AmmoFill.type = Image.Type.Filled;
        combat.AmmoSlider = Slider(weapons.transform, "AmmoSlider");
        combat.ActiveWeaponIcon = Graphic<Image>(weapons.transform, "ActiveWeaponIcon");

        combat.Slots = new ShiftCombatHud.WeaponSlot[3];
        for (int i = 0; i < combat.Slots.Length; i++)
        {
            GameObject slotRoot = SceneKit.UiChild(weapons.transform, "Slot" + (i + 1));
            combat.Slots[i] = new ShiftCombatHud.WeaponSlot
            {
                Root = slotRoot,
                Frame = Graphic<Image>(slotRoot.transform, "Frame"),
                Background = Graphic<Image>(slotRoot.transform, "Background"),
                Icon = Graphic<Image>(slotRoot.transform, "Icon"),
                Key = Label(slotRoot.transform, "Key", (i + 1).ToString()),
            };
            slotRoot.SetActive(false);
        }
    }

    internal static TextMeshProUGUI Label(Transform parent, string name, string text)
    {
        var label = Graphic<TextMeshProUGUI>(parent, name);
        label.text = text;
        return label;
    }

    internal static T Graphic<T>(Transform parent, string name) where T : Component
    {
        return SceneKit.UiChild(parent, name).AddComponent<T>();
    }

    static Slider Slider(Transform parent, string name)
    {
        var slider = Graphic<Slider>(parent, name);
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.value = 1f;
        return slider;
    }

    // =====================================================================================
    // Prefab assets
    // =====================================================================================

    /// <summary>
    /// The networked ball: NetworkObject, NetworkTransform, Rigidbody, SphereCollider (radius 0.5 m,
    /// bouncy PhysicsMaterial), FootballBall, NetworkedFootball, BallSpeedEffects, a blank sphere child "Mesh".
    /// </summary>
    public static NetworkObject BuildBallPrefab()
    {
        using (new PrefabScope())
        {
            var go = new GameObject("Football");
            var nob = go.AddComponent<NetworkObject>();
            var body = go.AddComponent<Rigidbody>();
            body.mass = 0.6f;
            body.useGravity = true;
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = BallRadius;
            var bounce = new PhysicsMaterial("Football");
            bounce.bounciness = 0.6f;
            bounce.dynamicFriction = 0.3f;
            bounce.staticFriction = 0.3f;
            bounce.bounceCombine = PhysicsMaterialCombine.Maximum;
            sphere.material = bounce;
            // The mesh is a child: BallHitPrediction moves the ball's visual children, never the root.
            SceneKit.Visual(SceneKit.Child(go.transform, "Mesh"), "Sphere", "Football");
            go.AddComponent<NetworkTransform>();
            go.AddComponent<FootballBall>();
            go.AddComponent<NetworkedFootball>();
            var effects = go.AddComponent<BallSpeedEffects>();
            effects.EnableEffects = true;
            effects.TrailMaterial = SceneKit.Placeholder("Ball Speed Trail");
            effects.SparkMaterial = SceneKit.Placeholder("Ball Speed Sparks");
            return nob;
        }
    }

    /// <summary>A jetpack can: NetworkObject, kinematic Rigidbody, trigger sphere, JetpackPickup.</summary>
    public static JetpackPickup BuildJetpackPickupPrefab()
    {
        using (new PrefabScope())
        {
            var go = new GameObject("Pickup_Jetpack");
            go.AddComponent<NetworkObject>();
            var body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 1f;
            GameObject mesh = SceneKit.Child(go.transform, "Mesh");
            SceneKit.Visual(mesh, "Jetpack", "Jetpack");
            return go.AddComponent<JetpackPickup>();
        }
    }

    /// <summary>
    /// The player: NetworkObject, CharacterController, PlayerInputHandler, PlayerCharacterController
    /// (PlayerCamera under FirstPersonSocket), PlayerWeaponsManager with the three starting weapons,
    /// Health, Actor, Jetpack, NetworkTransform, NetworkPlayer, PlayerAnimDriver with a blank
    /// third-person body, PlayerHandWeaponAttach, PitchFireFirstPersonArms, PlayerNameTag, and the
    /// named children Capsule, FirstPersonSocket, NameTag, PlayerBlocker, TpWeaponHold.
    /// </summary>
    public static NetworkObject BuildPlayerPrefab()
    {
        List<WeaponController> weapons = BuildWeaponPrefabs();
        GameObject body = BuildThirdPersonBodyPrefab();

        using (new PrefabScope())
        {
            var go = new GameObject("Player");
            var nob = go.AddComponent<NetworkObject>();

            // Children first, so the components below can be pointed at them.
            GameObject capsule = SceneKit.Child(go.transform, "Capsule", new Vector3(0f, 0.9f, 0f));
            MeshRenderer capsuleRenderer = SceneKit.Visual(capsule, "Capsule", "Player Capsule");
            var capsuleCollider = capsule.AddComponent<CapsuleCollider>();
            capsuleCollider.height = 1.8f;
            capsuleCollider.radius = 0.35f;

            GameObject socket = SceneKit.Child(go.transform, "FirstPersonSocket", new Vector3(0f, 1.6f, 0f));
            // Movement, input and combat, looking through PlayerCamera under the socket.
            Camera camera = AddFirstPersonPlayer(go, socket.transform, "PlayerCamera", Vector3.zero, socket.transform, weapons);
            Transform weaponSocket = go.GetComponent<PlayerWeaponsManager>().WeaponParentSocket;

            GameObject nameTag = SceneKit.Child(go.transform, "NameTag", new Vector3(0f, 2.35f, 0f));
            var nameLabel = nameTag.AddComponent<TextMeshPro>();
            nameLabel.text = "Player";

            GameObject blocker = SceneKit.Child(go.transform, "PlayerBlocker", new Vector3(0f, 1f, 0f));
            var blockerCollider = blocker.AddComponent<CapsuleCollider>();
            blockerCollider.isTrigger = true;
            blockerCollider.height = 1.8f;
            blockerCollider.radius = 0.35f;

            SceneKit.Child(go.transform, "TpWeaponHold");

            go.AddComponent<Jetpack>();

            // Network.
            go.AddComponent<NetworkTransform>();
            var player = go.AddComponent<NetworkPlayer>();
            player.BodyRenderer = capsuleRenderer;
            player.FirstPersonRoot = socket.transform;
            player.RedMaterial = SceneKit.Placeholder("Red Team");
            player.BlueMaterial = SceneKit.Placeholder("Blue Team");

            // Presentation.
            var anim = go.AddComponent<PlayerAnimDriver>();
            anim.ThirdPersonPrefab = body;
            var attach = go.AddComponent<PlayerHandWeaponAttach>();
            attach.FpWeaponSocket = weaponSocket;
            var arms = go.AddComponent<PitchFireFirstPersonArms>();
            arms.CameraFollowRoot = camera.transform;
            var tag = go.AddComponent<PlayerNameTag>();
            tag.LabelRoot = nameTag.transform;
            tag.Label = nameLabel;

            go.AddComponent<AudioSource>().playOnAwake = false;
            return nob;
        }
    }

    /// <summary>
    /// What the match player and the legacy level's player share: the first-person camera (named
    /// cameraName under cameraParent, with its AudioListener, the WeaponParentSocket and the
    /// WeaponCamera), then on go a CharacterController (1.8 m), PlayerInputHandler,
    /// PlayerCharacterController looking through that camera, Health (100), Actor aiming from
    /// aimPoint (the camera when null) and PlayerWeaponsManager with the weapons.
    /// </summary>
    internal static Camera AddFirstPersonPlayer(GameObject go, Transform cameraParent, string cameraName, Vector3 cameraPosition, Transform aimPoint, List<WeaponController> weapons)
    {
        GameObject cameraGo = SceneKit.Child(cameraParent, cameraName, cameraPosition);
        var camera = cameraGo.AddComponent<Camera>();
        camera.fieldOfView = 75f;
        camera.nearClipPlane = 0.05f;
        cameraGo.AddComponent<AudioListener>();
        GameObject weaponSocket = SceneKit.Child(cameraGo.transform, "WeaponParentSocket", new Vector3(0.22f, -0.22f, 0.45f));
        GameObject weaponCameraGo = SceneKit.Child(cameraGo.transform, "WeaponCamera");
        var weaponCamera = weaponCameraGo.AddComponent<Camera>();
        weaponCamera.fieldOfView = 55f;
        weaponCamera.nearClipPlane = 0.01f;
        weaponCamera.depth = 1f;

        var controller = go.AddComponent<CharacterController>();
        controller.height = 1.8f;
        controller.radius = 0.35f;
        controller.center = new Vector3(0f, 0.9f, 0f);
        controller.stepOffset = 0.3f;
        controller.slopeLimit = 45f;
        go.AddComponent<PlayerInputHandler>();
        go.AddComponent<PlayerCharacterController>().PlayerCamera = camera;

        go.AddComponent<Health>().MaxHealth = 100f;
        go.AddComponent<Actor>().AimPoint = aimPoint != null ? aimPoint : cameraGo.transform;
        var manager = go.AddComponent<PlayerWeaponsManager>();
        manager.StartingWeapons = weapons;
        manager.WeaponParentSocket = weaponSocket.transform;
        manager.WeaponCamera = weaponCamera;
        return camera;
    }

    /// <summary>
    /// A blank third-person body: an Animator over bones named as the code looks them up (Hips, Spine,
    /// Chest, Neck, Head, Shoulder/Forearm/Hand .L/.R, legs), each with a small blank renderer.
    /// </summary>
    public static GameObject BuildThirdPersonBodyPrefab()
    {
        using (new PrefabScope())
        {
            var go = new GameObject("ThirdPersonBody");
            go.AddComponent<Animator>();
            Transform hips = Bone(go.transform, "Hips", new Vector3(0f, 0.95f, 0f));
            Transform spine = Bone(hips, "Spine", new Vector3(0f, 0.12f, 0f));
            Transform chest = Bone(spine, "Chest", new Vector3(0f, 0.2f, 0f));
            Transform neck = Bone(chest, "Neck", new Vector3(0f, 0.22f, 0f));
            Bone(neck, "Head", new Vector3(0f, 0.1f, 0f));
            foreach (string s in new[] { "L", "R" })
            {
                float x = s == "L" ? -1f : 1f;
                Transform shoulder = Bone(chest, "Shoulder." + s, new Vector3(0.18f * x, 0.18f, 0f));
                Transform forearm = Bone(shoulder, "Forearm." + s, new Vector3(0.26f * x, 0f, 0f));
                Bone(forearm, "Hand." + s, new Vector3(0.24f * x, 0f, 0f));
                Transform thigh = Bone(hips, "Thigh." + s, new Vector3(0.1f * x, -0.05f, 0f));
                Transform shin = Bone(thigh, "Shin." + s, new Vector3(0f, -0.42f, 0f));
                Bone(shin, "Foot." + s, new Vector3(0f, -0.42f, 0f));
            }
            GameObject mesh = SceneKit.Child(go.transform, "BodyMesh");
            mesh.AddComponent<SkinnedMeshRenderer>().sharedMesh = SceneKit.BlankMesh("Body");

            // The model's humanoid avatar (import settings: Humanoid): the limb bones by their
            // rig names; Hips, Spine, Chest, Neck and Head carry the humanoid names already.
            var human = new List<HumanBone>();
            foreach (string s in new[] { "L", "R" })
            {
                string side = s == "L" ? "Left" : "Right";
                human.Add(new HumanBone { humanName = side + "UpperArm", boneName = "Shoulder." + s });
                human.Add(new HumanBone { humanName = side + "LowerArm", boneName = "Forearm." + s });
                human.Add(new HumanBone { humanName = side + "Hand", boneName = "Hand." + s });
                human.Add(new HumanBone { humanName = side + "UpperLeg", boneName = "Thigh." + s });
                human.Add(new HumanBone { humanName = side + "LowerLeg", boneName = "Shin." + s });
                human.Add(new HumanBone { humanName = side + "Foot", boneName = "Foot." + s });
            }
            foreach (string name in new[] { "Hips", "Spine", "Chest", "Neck", "Head" })
            {
                human.Add(new HumanBone { humanName = name, boneName = name });
            }
            var animator = go.GetComponent<Animator>();
            animator.avatar = AvatarBuilder.BuildHumanAvatar(go, new HumanDescription { human = human.ToArray() });

            // Its locomotion controller, with the parameters PlayerAnimDriver drives.
            var locomotion = new RuntimeAnimatorController { name = "Locomotion" };
            locomotion.AddParameter("Speed", AnimatorControllerParameterType.Float);
            locomotion.AddParameter("Grounded", AnimatorControllerParameterType.Bool);
            locomotion.AddParameter("Jump", AnimatorControllerParameterType.Trigger);
            locomotion.AddParameter("Crouched", AnimatorControllerParameterType.Bool);
            animator.runtimeAnimatorController = locomotion;
            return go;
        }
    }

    static Transform Bone(Transform parent, string name, Vector3 localPosition)
    {
        return SceneKit.Child(parent, name, localPosition).transform;
    }

    /// <summary>
    /// The three weapons of the loadout (WeaponSkinCatalog.WeaponIds order): blaster (automatic),
    /// shotgun (pellets with spread), launcher (charge, heavier projectile with drop).
    /// </summary>
    public static List<WeaponController> BuildWeaponPrefabs()
    {
        ProjectileStandard bolt = BuildProjectilePrefab("Projectile_Blaster", speed: 80f, gravity: 0f, damage: 12f, radius: 0.05f);
        ProjectileStandard pellet = BuildProjectilePrefab("Projectile_Shotgun", speed: 70f, gravity: 0f, damage: 6f, radius: 0.04f);
        ProjectileStandard rocket = BuildProjectilePrefab("Projectile_Launcher", speed: 40f, gravity: 6f, damage: 40f, radius: 0.15f);

        var list = new List<WeaponController>();
        WeaponController blaster = BuildWeaponPrefab("Blaster", WeaponShootType.Automatic, bolt);
        blaster.DelayBetweenShots = 0.12f;
        blaster.MaxAmmo = 30;
        blaster.AmmoReloadRate = 10f;
        blaster.AmmoReloadDelay = 1.2f;
        list.Add(blaster);

        WeaponController shotgun = BuildWeaponPrefab("Shotgun", WeaponShootType.Manual, pellet);
        shotgun.DelayBetweenShots = 0.8f;
        shotgun.BulletsPerShot = 8;
        shotgun.BulletSpreadAngle = 6f;
        shotgun.MaxAmmo = 6;
        shotgun.AmmoReloadRate = 2f;
        shotgun.AmmoReloadDelay = 1.5f;
        list.Add(shotgun);

        WeaponController launcher = BuildWeaponPrefab("Launcher", WeaponShootType.Charge, rocket);
        launcher.DelayBetweenShots = 0.9f;
        launcher.BulletsPerShot = 1;
        launcher.MaxAmmo = 4;
        launcher.MaxChargeDuration = 1.5f;
        launcher.AmmoUsedOnStartCharge = 1f;
        launcher.AmmoUsageRateWhileCharging = 0f;
        launcher.AmmoReloadRate = 0.5f;
        launcher.AmmoReloadDelay = 2f;
        list.Add(launcher);
        return list;
    }

    static WeaponController BuildWeaponPrefab(string name, WeaponShootType type, ProjectileBase projectile)
    {
        using (new PrefabScope())
        {
            var go = new GameObject("Weapon_" + name);
            GameObject mesh = SceneKit.Child(go.transform, "Mesh");
            var skin = go.AddComponent<WeaponSkinTarget>();
            skin.WeaponId = name.ToLowerInvariant();
            skin.PaintRenderers = new Renderer[] { SceneKit.Visual(mesh, name, name) };
            GameObject muzzle = SceneKit.Child(go.transform, "Muzzle", new Vector3(0f, 0.05f, 0.5f));
            GameObject hands = SceneKit.Child(go.transform, "FpHands");
            SceneKit.Visual(hands, "Hands", "Hands");
            go.AddComponent<WeaponFpHands>();
            // How the gun is held: first-person grips the arms reach for (weapon-local),
            // third-person grip offsets keep their defaults.
            var hold = go.AddComponent<WeaponHoldPose>();
            hold.RightHandGrip = SceneKit.Child(go.transform, "RightHandGrip", new Vector3(0f, -0.05f, -0.05f)).transform;
            hold.LeftHandGrip = SceneKit.Child(go.transform, "LeftHandGrip", new Vector3(0f, -0.03f, 0.25f)).transform;
            var weapon = go.AddComponent<WeaponController>();
            weapon.WeaponName = name;
            weapon.ShootType = type;
            weapon.ProjectilePrefab = projectile;
            weapon.WeaponMuzzle = muzzle.transform;
            weapon.AutomaticReload = true;
            weapon.MuzzleFlashPrefab = BuildVfxPrefab("MuzzleFlash_" + name);
            weapon.ShootSfx = AudioClip.Create(name + " Shot", 22050, 1, 44100, false);   // 0.5 s
            go.AddComponent<AudioSource>().playOnAwake = false;
            return weapon;
        }
    }

    /// <summary>A projectile asset: ProjectileStandard with its Root (blank mesh) and Tip children.</summary>
    internal static ProjectileStandard BuildProjectilePrefab(string name, float speed, float gravity, float damage, float radius, float lifeTime = 4f, string mesh = "Bolt")
    {
        using (new PrefabScope())
        {
            var go = new GameObject(name);
            GameObject root = SceneKit.Child(go.transform, "Root");
            GameObject tip = SceneKit.Child(go.transform, "Tip", new Vector3(0f, 0f, 0.3f));
            SceneKit.Visual(root, mesh, name);
            var projectile = go.AddComponent<ProjectileStandard>();
            projectile.Speed = speed;
            projectile.GravityDownAcceleration = gravity;
            projectile.Damage = damage;
            projectile.Radius = radius;
            projectile.MaxLifeTime = lifeTime;
            projectile.Root = root.transform;
            projectile.Tip = tip.transform;
            return projectile;
        }
    }
}
