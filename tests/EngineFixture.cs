using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Gameplay;
using UnityEngine;

/// <summary>
/// Base class for tests that touch the engine: each test starts with an empty world, a reset clock,
/// its own empty persistentDataPath (so PlayerPrefs start empty too), no key or button held, the
/// game's process-wide match state as a new process has it, and the host's own lines muted.
/// </summary>
public abstract class EngineFixture : IDisposable
{
    protected readonly string DataPath;

    protected EngineFixture()
    {
        EngineLoop.Reset();
        DataPath = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPath);
        Application.persistentDataPath = DataPath;
        PlayerPrefs.Reload();
        GameHost.Output = _ => { };
        ResetProcessState();
    }

    /// <summary>
    /// What a new process starts with: no party, no seats held for players of an earlier match, no
    /// verified roster, the default custom match options (these statics outlive EngineLoop.Reset).
    /// </summary>
    static void ResetProcessState()
    {
        PartySession.Reset();
        MatchRosterState.Clear();
        VerifiedServerPlayers.Resolve = null;
        CustomMatchSettings.SetFillBots(true);
        CustomMatchSettings.SetGoldenGoal(true);
        CustomMatchSettings.SetFriendlyFire(false);
        CustomMatchSettings.SetMatchDurationSeconds(CustomMatchSettings.DefaultMatchDurationSeconds);
        CustomMatchSettings.SetTeamSize(CustomMatchSettings.DefaultTeamSize);
    }

    /// <summary>
    /// Hosts MainScene (server + local client) and lets a remote client join for joinSeconds; returns
    /// that client's player on the host.
    /// </summary>
    protected static NetworkPlayer BootWithRemotePlayer(float joinSeconds = 0.7f)
    {
        GameHost.Boot(Scenes.MainScene);
        GameHost.RunSeconds(0.3f);
        NetworkConnection conn = InstanceFinder.ServerManager.OpenRemoteConnection("10.0.0.2");
        GameHost.RunSeconds(joinSeconds);
        return PlayerOf(conn);
    }

    /// <summary>Runs frames until the condition holds; false when it never did within the time.</summary>
    protected static bool RunUntil(Func<bool> condition, float maxSeconds)
    {
        int frames = Mathf.CeilToInt(maxSeconds / EngineLoop.FrameDelta);
        for (int i = 0; i < frames; i++)
        {
            if (condition())
            {
                return true;
            }
            GameHost.RunSeconds(EngineLoop.FrameDelta);
        }
        return condition();
    }

    /// <summary>Shortens the match's goal sequence, as a scene could set its serialized timings.</summary>
    protected static void ShortenGoalSequence(float fanfare, float replay, float kickoff)
    {
        FootballGameManager match = FootballGameManager.Instance;
        match.GoalFanfareSeconds = fanfare;
        match.ReplaySeconds = replay;
        match.KickoffSeconds = kickoff;
    }

    /// <summary>Puts the ball wholly inside the net the given team defends (the other team scores).</summary>
    protected static void BallIntoNetOf(ArenaTeam defending)
    {
        GoalTrigger net = UnityEngine.Object.FindObjectsByType<GoalTrigger>(FindObjectsSortMode.None).First(g => g.DefendingTeam == defending);
        FootballGameManager.Instance.Ball.ResetTo(net.GetComponent<Collider>().bounds.center);
    }

    /// <summary>The spawned player a connection owns; null when it has none.</summary>
    protected static NetworkPlayer PlayerOf(NetworkConnection conn)
    {
        return NetworkPlayer.ActivePlayers.FirstOrDefault(p => p != null && p.IsSpawned && p.Owner == conn);
    }

    /// <summary>
    /// What a client's ServerRpc does on the server: the RPC methods are private and the FishNet
    /// replacement runs an RPC's body where it is called.
    /// </summary>
    protected static void Rpc(NetworkPlayer player, string method, params object[] args)
    {
        typeof(NetworkPlayer).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(player, args);
    }

    /// <summary>
    /// What Unity runs once per play session: the type's [RuntimeInitializeOnLoadMethod]. The engine
    /// stand-in runs them once per test process, and an earlier test's reset destroyed what they made.
    /// </summary>
    protected static void RunInitializerOf(Type type)
    {
        foreach (MethodInfo m in EngineLoop.Initializers.Where(m => m.DeclaringType == type))
        {
            m.Invoke(null, null);
        }
    }

    public virtual void Dispose()
    {
        EngineLoop.Reset();
        try
        {
            Directory.Delete(DataPath, true);
        }
        catch (IOException)
        {
        }
    }
}
