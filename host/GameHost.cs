// The start (does Unity's part): boots a scene in the engine stand-in (which runs the game's
// [RuntimeInitializeOnLoadMethod] methods; the host lists them), drives the frame loop and describes
// what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FishNet.Managing;
using FishNet.Transporting;
using TMPro;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
    /// <summary>Where the host's own lines go (the console in the program; tests may swap it).</summary>
    public static Action<string> Output = Console.WriteLine;

    static FootballBall s_SeenBall;
    static readonly HashSet<int> s_SeenPlayers = new HashSet<int>();
    static NetworkManager s_WatchedManager;

    /// <summary>
    /// Starts the game as Unity does: engine state reset, scene builders registered, the scene
    /// loaded. The engine stand-in's scene load runs the game's [RuntimeInitializeOnLoadMethod]
    /// methods (once per process, like Unity once per play session) in Unity's order:
    /// SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, then the
    /// scene (Awake/OnEnable, sceneLoaded), then AfterSceneLoad; Start comes with the first frame.
    /// </summary>
    public static void Boot(string scene = Scenes.MainScene)
    {
        EngineLoop.Reset();
        s_SeenBall = null;
        s_SeenPlayers.Clear();
        s_WatchedManager = null;
        Elapsed = 0f;
        Scenes.Register();
        if (!SceneManager.SceneBuilders.ContainsKey(scene))
        {
            throw new ArgumentException("No scene named " + scene + " is known to the host.", nameof(scene));
        }

        SceneManager.LoadScene(scene);
        EngineLoop.LoadPendingScenes();
        WatchNetwork();
    }

    /// <summary>
    /// Ends the run as Unity's quit does: OnApplicationQuit, then the scene's objects destroyed
    /// (OnDisable, OnDestroy), then PlayerPrefs saved.
    /// </summary>
    public static void Quit()
    {
        Application.Quit();
        EngineLoop.Reset();
        PlayerPrefs.Save();
    }

    /// <summary>Simulated seconds run by the host since Boot (frames x EngineLoop.FrameDelta; time scale aside).</summary>
    public static float Elapsed { get; private set; }

    /// <summary>
    /// Runs frames for that many simulated seconds (frames of EngineLoop.FrameDelta, so a paused
    /// time scale does not stall it), with no screen output.
    /// </summary>
    public static void RunSeconds(float seconds)
    {
        float frame = Mathf.Max(1e-4f, EngineLoop.FrameDelta);
        int frames = Mathf.RoundToInt(seconds / frame);
        for (int i = 0; i < frames; i++)
        {
            EngineLoop.Step();
            Elapsed += frame;
            WatchSpawns();
        }
    }

    /// <summary>
    /// Runs frames for that many simulated seconds; every reportEvery seconds and at the end, writes
    /// what the screen shows, each line prefixed "[screen t=…s]" (t = Elapsed).
    /// </summary>
    public static void Run(float seconds, float reportEvery)
    {
        float done = 0f;
        while (done < seconds - 1e-4f)
        {
            float chunk = Mathf.Min(reportEvery, seconds - done);
            RunSeconds(chunk);
            done += chunk;
            string prefix = "[screen t=" + Elapsed.ToString("0.##", CultureInfo.InvariantCulture) + "s]";
            foreach (string line in DescribeScreenLines())
            {
                Output(prefix + " " + line);
            }
        }
    }

    /// <summary>What the screen shows now, one line per item (see DescribeScreenLines).</summary>
    public static string DescribeScreen()
    {
        return string.Join("\n", DescribeScreenLines());
    }

    /// <summary>
    /// The OnGUI controls recorded in the last frame ("Label: …", "Button: …") and the text of every
    /// active and enabled UI Text / TMPro text that is not under a disabled Canvas or a transparent
    /// CanvasGroup ("GameHUD/Scoreboard/TimerText: 4:55"). Line breaks in texts show as " | ".
    /// </summary>
    public static List<string> DescribeScreenLines()
    {
        var lines = new List<string>();
        foreach (GUIRecord record in GUI.Recorded)
        {
            if (!string.IsNullOrEmpty(record.Text))
            {
                lines.Add(record.Kind + ": " + OneLine(record.Text));
            }
        }

        var texts = new List<KeyValuePair<string, string>>();
        foreach (TMP_Text text in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
        {
            if (IsShown(text) && !string.IsNullOrEmpty(text.text))
            {
                texts.Add(new KeyValuePair<string, string>(PathOf(text.transform), text.text));
            }
        }
        foreach (UnityEngine.UI.Text text in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
        {
            if (IsShown(text) && !string.IsNullOrEmpty(text.text))
            {
                texts.Add(new KeyValuePair<string, string>(PathOf(text.transform), text.text));
            }
        }
        foreach (KeyValuePair<string, string> pair in texts.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            lines.Add(pair.Key + ": " + OneLine(pair.Value));
        }
        if (lines.Count == 0)
        {
            lines.Add("(nothing on screen)");
        }
        return lines;
    }

    static bool IsShown(Behaviour text)
    {
        if (text == null || !text.isActiveAndEnabled)
        {
            return false;
        }
        for (Transform t = text.transform; t != null; t = t.parent)
        {
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled)
            {
                return false;
            }
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f)
            {
                return false;
            }
        }
        return true;
    }

    static string PathOf(Transform t)
    {
        var sb = new StringBuilder(t.name);
        for (Transform p = t.parent; p != null; p = p.parent)
        {
            sb.Insert(0, p.name + "/");
        }
        return sb.ToString();
    }

    static string OneLine(string text)
    {
        return text.Replace("\r", "").Replace("\n", " | ");
    }

    // ---- What the host reports of its own (network state, spawns) ----

    static void WatchNetwork()
    {
        // The replacement's registry of live managers, not a search of the scene: this runs every frame.
        NetworkManager manager = FishNet.InstanceFinder.NetworkManager;
        if (manager == null || manager == s_WatchedManager)
        {
            return;
        }
        s_WatchedManager = manager;
        if (manager.ServerManager != null)
        {
            manager.ServerManager.OnServerConnectionState += args =>
                Output("[host] server " + args.ConnectionState + " (t=" + Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + "s)");
        }
        if (manager.ClientManager != null)
        {
            manager.ClientManager.OnClientConnectionState += args =>
                Output("[host] local client " + args.ConnectionState + " (t=" + Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + "s)");
        }
    }

    static void WatchSpawns()
    {
        WatchNetwork();
        IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
        for (int i = 0; i < players.Count; i++)
        {
            NetworkPlayer player = players[i];
            if (player == null || !player.IsSpawned || s_SeenPlayers.Contains(player.ObjectId))
            {
                continue;
            }
            s_SeenPlayers.Add(player.ObjectId);
            string who = player.IsBot ? "bot" : player.IsOwner ? "local player" : "remote player";
            Output("[host] " + who + " spawned: " + player.DisplayName + " (" + player.Team + ", object " + player.ObjectId
                + ") at " + Format(player.transform.position) + " (t=" + Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + "s)");
        }

        FootballGameManager match = FootballGameManager.Instance;
        FootballBall ball = match != null ? match.Ball : null;
        if (ball != null && ball != s_SeenBall)
        {
            s_SeenBall = ball;
            Output("[host] ball spawned at " + Format(ball.transform.position) + " (t=" + Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + "s)");
        }
    }

    static string Format(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
    }
}
