/*
 * Tests the settings store's persistence: setters clamp their input, save to PlayerPrefs and raise
 * SettingsChanged. A simulated next run reloads prefs from disk and applies them again, correcting
 * out-of-range and legacy keys. The constructor gives every test a fresh load, and tests that
 * check persistence call NewRun again after writing values.
 */
using System.Reflection;
using Unity.FPS.Game;
using UnityEngine;
using Xunit;
using Option = Unity.FPS.Game.GameSettingsStore.GraphicsOption;

/// <summary>J2: GameSettingsStore setters, what they save, and what the next run reads back.</summary>
public class SettingsTests : EngineFixture
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from a fresh load.
    /// </summary>
    public SettingsTests()
    {
        NewRun();
    }

    /// <summary>
    /// What a new process does: PlayerPrefs read from disk, the store not loaded yet, then the first
    /// load (GameSettingsBootstrap.Init calls EnsureLoaded before the first scene).
    /// </summary>
    static void NewRun()
    {
        PlayerPrefs.Reload();
        // Clearing the private static s_Loaded flag by reflection makes EnsureLoaded load again
        // instead of treating the store as already loaded, so the values checked afterwards come
        // from saved prefs.
        typeof(GameSettingsStore).GetField("s_Loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        GameSettingsStore.EnsureLoaded();
    }

    [Fact]
    public void SettingsAreSavedRaiseChangedAndComeBackInTheNextRun()
    {
        int changed = 0;
        System.Action onChanged = () => changed++;
        GameSettingsStore.SettingsChanged += onChanged;
        try
        {
            GameSettingsStore.SetMasterVolume(0.3f);
            GameSettingsStore.SetLookSensitivity(2.5f);
            GameSettingsStore.SetInvertY(true);
            GameSettingsStore.SetShadowsEnabled(false);
            GameSettingsStore.SetOption(Option.AntiAliasing, 3);
            GameSettingsStore.SetFieldOfView(90f);
            GameSettingsStore.SetWindowMode(GameSettingsStore.WindowModeExclusive);
            GameSettingsStore.SetResolution(1280, 720);
            GameSettingsStore.SetQualityLevel(1);
            GameSettingsStore.SetFrameRateCap(144);
        }
        finally
        {
            GameSettingsStore.SettingsChanged -= onChanged;
        }
        // Ten setter calls must raise exactly ten notifications, one each.
        Assert.Equal(10, changed);

        NewRun();

        Assert.Equal(0.3f, GameSettingsStore.MasterVolume);
        // Loading also applies master volume to AudioListener.volume, not only to the store's
        // property.
        Assert.Equal(0.3f, AudioListener.volume);
        Assert.Equal(2.5f, GameSettingsStore.LookSensitivity);
        Assert.True(GameSettingsStore.InvertY);
        Assert.Equal(1, GameSettingsStore.GetOption(Option.Shadows));
        Assert.Equal(3, GameSettingsStore.GetOption(Option.AntiAliasing));
        Assert.Equal(90f, GameSettingsStore.FieldOfView);
        Assert.Equal(GameSettingsStore.WindowModeExclusive, GameSettingsStore.WindowMode);
        Assert.Equal((1280, 720), (GameSettingsStore.ResolutionWidth, GameSettingsStore.ResolutionHeight));
        Assert.Equal(1, GameSettingsStore.QualityLevel);
        Assert.Equal(144, GameSettingsStore.FrameRateCap);
    }

    [Fact]
    public void SettersClampToTheirRanges()
    {
        GameSettingsStore.SetMasterVolume(1.5f);
        Assert.Equal(1f, GameSettingsStore.MasterVolume);
        GameSettingsStore.SetLookSensitivity(0f);
        // Look sensitivity is clamped into the range 0.1 to 5.
        Assert.Equal(0.1f, GameSettingsStore.LookSensitivity);
        GameSettingsStore.SetLookSensitivity(9f);
        Assert.Equal(5f, GameSettingsStore.LookSensitivity);
        GameSettingsStore.SetFieldOfView(72.6f);
        // Worked example: field of view is rounded to whole degrees, 72.6 to 73, and capped at
        // 100.
        Assert.Equal(73f, GameSettingsStore.FieldOfView);
        GameSettingsStore.SetFieldOfView(120f);
        Assert.Equal(100f, GameSettingsStore.FieldOfView);
        // Each option row has its own length: Textures has 3 entries, AntiAliasing 7.
        GameSettingsStore.SetOption(Option.Textures, 9);
        Assert.Equal(2, GameSettingsStore.GetOption(Option.Textures));
        GameSettingsStore.SetOption(Option.AntiAliasing, 9);
        // 9 is clamped to the last index of a 7-entry row, 6, and -2 to 0.
        Assert.Equal(6, GameSettingsStore.GetOption(Option.AntiAliasing));
        GameSettingsStore.SetOption(Option.AntiAliasing, -2);
        Assert.Equal(0, GameSettingsStore.GetOption(Option.AntiAliasing));
        GameSettingsStore.SetWindowMode(7);
        // An unknown window mode such as 7 falls back to windowed.
        Assert.Equal(GameSettingsStore.WindowModeWindowed, GameSettingsStore.WindowMode);
        GameSettingsStore.SetResolution(1920, 0);
        // A non-positive dimension resets both width and height to 0, not only the bad one.
        Assert.Equal((0, 0), (GameSettingsStore.ResolutionWidth, GameSettingsStore.ResolutionHeight));
        GameSettingsStore.SetQualityLevel(99);
        // The quality level is clamped to the last configured level and applied to QualitySettings
        // at once.
        Assert.Equal(QualitySettings.names.Length - 1, GameSettingsStore.QualityLevel);
        Assert.Equal(QualitySettings.names.Length - 1, QualitySettings.GetQualityLevel());
        GameSettingsStore.SetFrameRateCap(-5);
        Assert.Equal(0, GameSettingsStore.FrameRateCap);
    }

    [Fact]
    public void NextRunSanitisesStaleAndLegacyPrefs()
    {
        // Stale values are written straight to PlayerPrefs and saved, bypassing the setters, so
        // only the load path can correct them.
        PlayerPrefs.SetInt("PitchFire.Gfx.Textures", 9);
        PlayerPrefs.SetFloat("PitchFire.Gfx.FieldOfView", 30f);
        PlayerPrefs.SetInt("PitchFire.Shadows", 0);          // old global shadows switch: off
        PlayerPrefs.SetInt("PitchFire.Fullscreen", 0);       // old fullscreen flag, no window mode yet
        PlayerPrefs.SetInt("PitchFire.ResolutionWidth", -640);
        PlayerPrefs.Save();

        NewRun();

        Assert.Equal(2, GameSettingsStore.GetOption(Option.Textures));
        // An out-of-range stored field of view comes back as 60 on load, not as the setter's
        // clamped bound.
        Assert.Equal(60f, GameSettingsStore.FieldOfView);
        Assert.Equal(1, GameSettingsStore.GetOption(Option.Shadows));
        Assert.True(GameSettingsStore.ShadowsEnabled);
        // The old fullscreen flag set to 0 becomes windowed mode when no window mode is stored.
        Assert.Equal(GameSettingsStore.WindowModeWindowed, GameSettingsStore.WindowMode);
        Assert.Equal(0, GameSettingsStore.ResolutionWidth);
    }

    [Fact]
    public void ResetAdvancedGraphicsRestoresDefaultsAndSavesThem()
    {
        GameSettingsStore.SetOption(Option.AntiAliasing, 4);
        GameSettingsStore.SetOption(Option.Vignette, 0);
        GameSettingsStore.SetFieldOfView(95f);
        int changed = 0;
        System.Action onChanged = () => changed++;
        GameSettingsStore.SettingsChanged += onChanged;
        try
        {
            // One reset must raise a single SettingsChanged, and the next run checks that the
            // defaults were saved, not only set in memory.
            GameSettingsStore.ResetAdvancedGraphics();
        }
        finally
        {
            GameSettingsStore.SettingsChanged -= onChanged;
        }
        Assert.Equal(1, changed);

        NewRun();

        Assert.Equal(0, GameSettingsStore.GetOption(Option.AntiAliasing));
        Assert.Equal(1, GameSettingsStore.GetOption(Option.Vignette));
        Assert.Equal(GameSettingsStore.DefaultFieldOfView, GameSettingsStore.FieldOfView);
    }
}
