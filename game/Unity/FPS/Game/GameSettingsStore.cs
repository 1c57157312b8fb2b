/*
 * Holds player settings as static properties that are loaded once from PlayerPrefs and pushed into
 * audio, quality, screen and frame-rate settings. Each setter first calls EnsureLoaded, then
 * clamps its input, applies what it affects, and calls SaveAndNotify. SaveAndNotify writes every
 * key, flushes them to disk and raises SettingsChanged. The graphics menu stores one label index
 * per GraphicsOption under a key built from the enum name. The property getters do not load
 * anything, so reading them before EnsureLoaded returns the built-in defaults.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Player-facing settings: audio, sensitivity, graphics, window. Persists to PlayerPrefs
    /// and applies them.
    /// </summary>
    public static class GameSettingsStore
    {
        const string KeyMasterVolume = "PitchFire.MasterVolume";
        const string KeyMusicVolume = "PitchFire.MusicVolume";
        const string KeyLookSensitivity = "PitchFire.LookSensitivity";
        const string KeyInvertY = "PitchFire.InvertY";
        const string KeyShadows = "PitchFire.Shadows";
        const string KeyShowFps = "PitchFire.ShowFps";
        const string KeyFullscreen = "PitchFire.Fullscreen";
        const string KeyQuality = "PitchFire.Quality";
        const string KeyFrameRateCap = "PitchFire.FrameRateCap";
        const string KeyVSync = "PitchFire.VSync";
        const string KeyWindowMode = "PitchFire.WindowMode";
        const string KeyResolutionWidth = "PitchFire.ResolutionWidth";
        const string KeyResolutionHeight = "PitchFire.ResolutionHeight";

        /// <summary>
        /// These values index WindowModeLabels, and the UnityWindowMode property maps them onto the
        /// engine's modes.
        /// </summary>
        public const int WindowModeFullscreen = 0;      // borderless, full display resolution
        public const int WindowModeExclusive = 1;       // exclusive (hardware mode change)
        public const int WindowModeWindowed = 2;
        public static readonly string[] WindowModeLabels = { "Fullscreen", "Exclusive fullscreen", "Windowed" };

        /// <summary>
        /// A value of 0 means no cap; ApplyFrameRate turns it into a targetFrameRate of -1.
        /// </summary>
        public static readonly int[] FrameRateCapOptions = { 0, 30, 60, 75, 120, 144, 165, 240 };
        /// <summary>
        /// Applies only while gameplay is inactive; a value of 0 or less switches the menu cap off.
        /// </summary>
        public static int MenuFrameRateCap = 60;

        public static float MasterVolume { get; private set; } = 1f;
        public static float MusicVolume { get; private set; } = 0.55f;
        public static float LookSensitivity { get; private set; } = 1f;
        public static bool InvertY { get; private set; } = false;
        public static bool ShadowsEnabled { get; private set; } = true;
        public static bool ShowFps { get; private set; } = false;
        /// <summary>
        /// True for both fullscreen modes; it is also saved under the legacy fullscreen key.
        /// </summary>
        public static bool Fullscreen => WindowMode != WindowModeWindowed;   // compatibility shim for existing callers

        public static int WindowMode { get; private set; } = WindowModeFullscreen;
        public static int ResolutionWidth { get; private set; } = 0;       // 0 = native display
        public static int ResolutionHeight { get; private set; } = 0;
        public static int QualityLevel { get; private set; }
        public static int FrameRateCap { get; private set; } = 0;
        public static bool VSync { get; private set; } = false;
        /// <summary>
        /// Set only on a load that finds no stored quality key.
        /// </summary>
        public static bool QualityAutoDetected { get; private set; }

        public static event Action SettingsChanged;

        // ---------------------------------------------------------------
        // Graphics menu options, persisted per option index.
        // ---------------------------------------------------------------

        /// <summary>Indices into the option tables below.</summary>
        public enum GraphicsOption
        {
            /// <summary>
            /// Each value indexes s_OptionLabels and s_OptionDefaults and names the stored key, so
            /// member order must match the table rows.
            /// </summary>
            AntiAliasing = 0,
            RenderScale,
            UpscalingMethod,
            Shadows,
            GlobalIllumination,
            Reflections,
            Textures,
            MotionBlur,
            Vignette,
            ParticleQuality,
            MotionBlurInMenus
        }

        /// <summary>
        /// A stored option value is an index into its row, and the row length sets the upper clamp.
        /// </summary>
        static readonly string[][] s_OptionLabels =
        {
            new[] { "Default", "Off", "FXAA", "SMAA", "MSAA 2x", "MSAA 4x", "MSAA 8x" },
            new[] { "Default", "100%", "90%", "80%", "75%", "67%", "50%" },
            new[] { "Default", "Bilinear", "FSR 1.0" },
            new[] { "Default", "Off", "Low", "Medium", "High", "Ultra" },
            new[] { "Default", "Off", "On" },
            new[] { "Default", "Off", "Low", "High" },
            new[] { "Off", "Low", "High" },
            new[] { "Off", "On" },
            new[] { "Off", "On" },
            new[] { "Default", "Full", "Half", "Quarter" },
            new[] { "Default", "Off", "On", "Forced" }
        };

        /// <summary>
        /// Defaults are index 0 for every option except Vignette, which is 1 ("On").
        /// </summary>
        static readonly int[] s_OptionDefaults = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0 };
        /// <summary>
        /// Runs parallel to the RenderScale labels; 0 stands for the "Default" entry.
        /// </summary>
        public static readonly float[] RenderScaleValues = { 0f, 1f, 0.9f, 0.8f, 0.75f, 0.67f, 0.5f };

        /// <summary>
        /// Null until LoadOptions runs.
        /// </summary>
        static int[] s_Options;

        public static float FieldOfView { get; private set; } = DefaultFieldOfView;
        public const float DefaultFieldOfView = 60f;
        public const float MinFieldOfView = 60f;
        public const float MaxFieldOfView = 100f;

        public static string[] OptionLabels(GraphicsOption option) => s_OptionLabels[(int)option];

        public static int GetOption(GraphicsOption option)
        {
            EnsureLoaded();
            return s_Options[(int)option];
        }

        /// <summary>
        /// Clamps to the option's row. Example: Textures has 3 labels, so SetOption(Textures, 7)
        /// stores 2.
        /// </summary>
        public static void SetOption(GraphicsOption option, int value)
        {
            EnsureLoaded();
            int max = s_OptionLabels[(int)option].Length - 1;
            s_Options[(int)option] = Mathf.Clamp(value, 0, max);
            SaveAndNotify();
        }

        public static void SetFieldOfView(float value)
        {
            EnsureLoaded();
            // Rounds to whole degrees, then clamps. Example: 72.6 becomes 73 and 45 becomes 60.
            FieldOfView = Mathf.Clamp(Mathf.Round(value), MinFieldOfView, MaxFieldOfView);
            SaveAndNotify();
        }

        public static void ResetAdvancedGraphics()
        {
            EnsureLoaded();
            // Clones the defaults so that later SetOption calls cannot alter the defaults table.
            s_Options = (int[])s_OptionDefaults.Clone();
            FieldOfView = DefaultFieldOfView;
            SaveAndNotify();
        }

        /// <summary>
        /// The key is built from the enum member name, so renaming a member orphans its stored
        /// value.
        /// </summary>
        static string OptionKey(int index) => "PitchFire.Gfx." + ((GraphicsOption)index).ToString();

        static void LoadOptions()
        {
            s_Options = new int[s_OptionDefaults.Length];
            for (int i = 0; i < s_Options.Length; i++)
            {
                // Clamping keeps a stored index that is now out of range, for example from a
                // longer older row, within the labels.
                s_Options[i] = Mathf.Clamp(PlayerPrefs.GetInt(OptionKey(i), s_OptionDefaults[i]), 0,
                    s_OptionLabels[i].Length - 1);
            }
            FieldOfView = Mathf.Clamp(PlayerPrefs.GetFloat("PitchFire.Gfx.FieldOfView", DefaultFieldOfView),
                MinFieldOfView, MaxFieldOfView);
        }

        static void SaveOptions()
        {
            if (s_Options == null)
                return;
            for (int i = 0; i < s_Options.Length; i++)
                PlayerPrefs.SetInt(OptionKey(i), s_Options[i]);
            PlayerPrefs.SetFloat("PitchFire.Gfx.FieldOfView", FieldOfView);
        }

        static bool s_Loaded;
        static bool s_GameplayActive;

        /// <summary>
        /// Runs only once; later calls return immediately.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (s_Loaded)
                return;
            MasterVolume = PlayerPrefs.GetFloat(KeyMasterVolume, 1f);
            MusicVolume = PlayerPrefs.GetFloat(KeyMusicVolume, 0.55f);
            LookSensitivity = PlayerPrefs.GetFloat(KeyLookSensitivity, 1f);
            InvertY = PlayerPrefs.GetInt(KeyInvertY, 0) != 0;
            ShadowsEnabled = PlayerPrefs.GetInt(KeyShadows, 1) != 0;
            ShowFps = PlayerPrefs.GetInt(KeyShowFps, 0) != 0;
            // Old fullscreen pref maps onto the 3 modes so existing installs keep their setting.
            int legacyFullscreen = PlayerPrefs.GetInt(KeyFullscreen, Screen.fullScreen ? 1 : 0);
            WindowMode = Mathf.Clamp(
                PlayerPrefs.GetInt(KeyWindowMode, legacyFullscreen != 0 ? WindowModeFullscreen : WindowModeWindowed),
                0, WindowModeLabels.Length - 1);
            ResolutionWidth = Mathf.Max(0, PlayerPrefs.GetInt(KeyResolutionWidth, 0));
            ResolutionHeight = Mathf.Max(0, PlayerPrefs.GetInt(KeyResolutionHeight, 0));
            // Must run before the shadows fold-in below, which reads s_Options.
            LoadOptions();
            // The global-shadows toggle is folded into the Shadows menu option.
            if (!ShadowsEnabled)
            {
                // A stored shadows-off flag turns a "Default" Shadows option into "Off". This
                // migration is written only on the next SaveAndNotify.
                ShadowsEnabled = true;
                if (s_Options[(int)GraphicsOption.Shadows] == 0)
                    s_Options[(int)GraphicsOption.Shadows] = 1;
            }
            FrameRateCap = Mathf.Max(0, PlayerPrefs.GetInt(KeyFrameRateCap, 0));
            VSync = PlayerPrefs.GetInt(KeyVSync, 0) != 0;
            if (PlayerPrefs.HasKey(KeyQuality))
            {
                QualityLevel = PlayerPrefs.GetInt(KeyQuality, QualitySettings.GetQualityLevel());
            }
            else
            {
                // First launch: a matched hardware tier rather than Unity's default level.
                QualityLevel = RecommendedQualityLevel();
                QualityAutoDetected = true;
            }
            s_Loaded = true;
            ApplyAudioAndGraphics();
        }

        public static void SetMasterVolume(float value)
        {
            EnsureLoaded();
            MasterVolume = Mathf.Clamp01(value);
            // The master volume is applied at once, while music volume is only stored and
            // announced through the event.
            AudioUtility.SetMasterVolume(MasterVolume);
            SaveAndNotify();
        }

        public static void SetMusicVolume(float value)
        {
            EnsureLoaded();
            MusicVolume = Mathf.Clamp01(value);
            SaveAndNotify();
        }

        public static void SetLookSensitivity(float value)
        {
            EnsureLoaded();
            LookSensitivity = Mathf.Clamp(value, 0.1f, 5f);
            SaveAndNotify();
        }

        public static void SetInvertY(bool value)
        {
            EnsureLoaded();
            InvertY = value;
            SaveAndNotify();
        }

        public static void SetShadowsEnabled(bool value)
        {
            EnsureLoaded();
            // The flag stays true; value only steers the Shadows option. False moves it to "Off"
            // (1), and true moves it from "Off" to "Default" (0). SetOption saves on its own, so
            // every branch saves exactly once.
            ShadowsEnabled = true;
            // Shadows are controlled by the Shadows option; the global quality setting stays on.
            QualitySettings.shadows = ShadowQuality.All;
            int shadows = GetOption(GraphicsOption.Shadows);
            if (!value && shadows != 1)
                SetOption(GraphicsOption.Shadows, 1);
            else if (value && shadows == 1)
                SetOption(GraphicsOption.Shadows, 0);
            else
                SaveAndNotify();
        }

        public static void SetShowFps(bool value)
        {
            EnsureLoaded();
            ShowFps = value;
            SaveAndNotify();
        }

        public static void SetFullscreen(bool value)
        {
            // True selects borderless fullscreen, not exclusive.
            SetWindowMode(value ? WindowModeFullscreen : WindowModeWindowed);
        }

        /// <summary>One of the three window modes above.</summary>
        public static void SetWindowMode(int mode)
        {
            EnsureLoaded();
            WindowMode = Mathf.Clamp(mode, 0, WindowModeLabels.Length - 1);
            ApplyScreen();
            SaveAndNotify();
        }

        /// <summary>Resolution in pixels; 0,0 means the display's native resolution.</summary>
        public static void SetResolution(int width, int height)
        {
            EnsureLoaded();
            // Both dimensions must be positive, or both reset to 0. Example: SetResolution(1920,
            // 0) stores 0,0, which means native.
            ResolutionWidth = width > 0 && height > 0 ? width : 0;
            ResolutionHeight = width > 0 && height > 0 ? height : 0;
            ApplyScreen();
            SaveAndNotify();
        }

        static FullScreenMode UnityWindowMode
        {
            get
            {
                switch (WindowMode)
                {
                    case WindowModeExclusive: return FullScreenMode.ExclusiveFullScreen;
                    case WindowModeWindowed: return FullScreenMode.Windowed;
                    // Any mode value other than 1 or 2 maps to borderless fullscreen.
                    default: return FullScreenMode.FullScreenWindow;
                }
            }
        }

        /// <summary>Public re-apply, for code that toggles fullscreen directly.</summary>
        public static void ApplyScreen()
        {
            // Skipped in the editor, in batch mode and without a graphics device.
            if (Application.isEditor || Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            int width = ResolutionWidth;
            int height = ResolutionHeight;
            if (width <= 0 || height <= 0)
            {
                // Native: windowed keeps the current window size, the fullscreen modes use the
                // display's resolution.
                if (WindowMode == WindowModeWindowed)
                {
                    // In windowed mode, a native request keeps the current window size, capped at
                    // the display size.
                    width = Mathf.Min(Screen.width, Display.main.systemWidth);
                    height = Mathf.Min(Screen.height, Display.main.systemHeight);
                }
                else
                {
                    width = Display.main.systemWidth;
                    height = Display.main.systemHeight;
                }
            }
            Screen.SetResolution(width, height, UnityWindowMode);
        }

        public static void SetQualityLevel(int level)
        {
            EnsureLoaded();
            // Clamps to the levels that exist in QualitySettings.names.
            QualityLevel = Mathf.Clamp(level, 0, QualitySettings.names.Length - 1);
            QualitySettings.SetQualityLevel(QualityLevel, applyExpensiveChanges: true);
            // A quality-level swap resets shadow settings.
            QualitySettings.shadows = ShadowsEnabled ? ShadowQuality.All : ShadowQuality.Disable;
            // Quality levels carry their own vSync setting, so the frame-rate settings are applied
            // again after the swap.
            ApplyFrameRate();
            SaveAndNotify();
        }

        public static void SetFrameRateCap(int fps)
        {
            EnsureLoaded();
            FrameRateCap = Mathf.Max(0, fps);
            ApplyFrameRate();
            SaveAndNotify();
        }

        public static void SetVSync(bool value)
        {
            EnsureLoaded();
            VSync = value;
            ApplyFrameRate();
            SaveAndNotify();
        }

        /// <summary>
        /// Not persisted; before the first load it only records the flag.
        /// </summary>
        public static void SetGameplayActive(bool active)
        {
            s_GameplayActive = active;
            if (s_Loaded)
                ApplyFrameRate();
        }

        /// <summary>
        /// Example: with a cap of 144 outside gameplay, the target is min(144, 60) = 60. A cap of 0
        /// outside gameplay gives 60. A cap of 0 in gameplay gives -1.
        /// </summary>
        public static void ApplyFrameRate()
        {
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            int target = FrameRateCap;
            if (!s_GameplayActive && MenuFrameRateCap > 0)
                target = target <= 0 ? MenuFrameRateCap : Mathf.Min(target, MenuFrameRateCap);
            Application.targetFrameRate = target > 0 ? target : -1;
        }

        public static int RecommendedQualityLevel()
        {
            int levels = QualitySettings.names.Length;
            // With one level or in batch mode, the current level is kept, clamped to the valid
            // range.
            if (levels <= 1 || Application.isBatchMode)
                return Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, Mathf.Max(0, levels - 1));
            // The tier is used directly as a level index and clamped. Example: tier 3 with three
            // levels gives level 2.
            return Mathf.Clamp(RecommendedTier(SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize,
                SystemInfo.processorCount, SystemInfo.graphicsDeviceName), 0, levels - 1);
        }

        /// <summary>Tier from an explicit spec (the testable part of the detection): 0 = Low ...
        /// 3 = Ultra. Integrated graphics and low-memory or low-thread machines get Low.</summary>
        public static int RecommendedTier(int vramMb, int ramMb, int cpuThreads, string gpuName)
        {
            string gpu = (gpuName ?? string.Empty).ToLowerInvariant();
            // Lowercase substring checks flag integrated adapters; the "arc" and "rx vega"
            // exclusions keep the named discrete families out of that group.
            bool integrated = gpu.Contains("intel") && !gpu.Contains("arc") ||
                              gpu.Contains("radeon(tm) graphics") || gpu.Contains("radeon graphics") ||
                              (gpu.Contains("vega") && !gpu.Contains("rx vega")) ||
                              gpu.Contains("microsoft basic") || gpu.Contains("llvmpipe");
            if (integrated || vramMb < 2500 || ramMb < 6000 || cpuThreads <= 2)
                return 0;
            if (vramMb < 4500 || ramMb < 12000 || cpuThreads < 6)
                return 1;
            if (vramMb < 9000)
                return 2;
            return 3;
        }

        public static void ApplyAudioAndGraphics()
        {
            // Master volume is floored at 0.001 when it is applied on load.
            AudioUtility.SetMasterVolume(Mathf.Max(0.001f, MasterVolume));
            // A stored level outside the current table is skipped, so the engine's active level
            // stays.
            if (QualityLevel >= 0 && QualityLevel < QualitySettings.names.Length)
                QualitySettings.SetQualityLevel(QualityLevel, applyExpensiveChanges: true);
            QualitySettings.shadows = ShadowsEnabled ? ShadowQuality.All : ShadowQuality.Disable;
            ApplyScreen();
            ApplyFrameRate();
        }

        // Raises SettingsChanged without saving.
        public static void NotifyChanged()
        {
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Writes every key, including the legacy fullscreen flag, and flushes before raising the
        /// event, so listeners see state that is already persisted.
        /// </summary>
        static void SaveAndNotify()
        {
            PlayerPrefs.SetFloat(KeyMasterVolume, MasterVolume);
            PlayerPrefs.SetFloat(KeyMusicVolume, MusicVolume);
            PlayerPrefs.SetFloat(KeyLookSensitivity, LookSensitivity);
            PlayerPrefs.SetInt(KeyInvertY, InvertY ? 1 : 0);
            PlayerPrefs.SetInt(KeyShadows, ShadowsEnabled ? 1 : 0);
            PlayerPrefs.SetInt(KeyShowFps, ShowFps ? 1 : 0);
            PlayerPrefs.SetInt(KeyFullscreen, Fullscreen ? 1 : 0);
            PlayerPrefs.SetInt(KeyWindowMode, WindowMode);
            PlayerPrefs.SetInt(KeyResolutionWidth, ResolutionWidth);
            PlayerPrefs.SetInt(KeyResolutionHeight, ResolutionHeight);
            PlayerPrefs.SetInt(KeyQuality, QualityLevel);
            PlayerPrefs.SetInt(KeyFrameRateCap, FrameRateCap);
            SaveOptions();
            PlayerPrefs.SetInt(KeyVSync, VSync ? 1 : 0);
            PlayerPrefs.Save();
            SettingsChanged?.Invoke();
        }
    }
}
