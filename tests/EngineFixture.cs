using System;
using System.IO;
using Unity.FPS.Gameplay;
using UnityEngine;

/// <summary>
/// Base class for tests that touch the engine: each test starts with an empty world, a reset clock,
/// its own empty persistentDataPath (so PlayerPrefs start empty too), the game's process-wide match
/// state as a new process has it, and the host's own lines muted.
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
