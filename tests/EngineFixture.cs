using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Base class for tests that touch the engine: each test starts with an empty world, a reset clock
/// and its own empty persistentDataPath (so PlayerPrefs start empty too).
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
