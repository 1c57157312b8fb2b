// Stand-in for Unity's static services (see README): Debug, Application, Screen, Display, QualitySettings,
// SystemInfo, PlayerPrefs, Resources and Random. No window and no graphics device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        static void Write(LogType type, string message, string stackTrace)
        {
            string prefix;
            switch (type)
            {
                case LogType.Warning: prefix = "[Warning] "; break;
                case LogType.Error: prefix = "[Error] "; break;
                case LogType.Assert: prefix = "[Assert] "; break;
                case LogType.Exception: prefix = "[Exception] "; break;
                default: prefix = ""; break;
            }
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + message);
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        static string Text(object message) { return message == null ? "Null" : message.ToString(); }

        public static void Log(object message) { Write(LogType.Log, Text(message), null); }
        public static void Log(object message, Object context) { Write(LogType.Log, Text(message), null); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogFormat(Object context, string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, Text(message), null); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogWarningFormat(Object context, string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogError(object message) { Write(LogType.Error, Text(message), null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, Text(message), null); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogErrorFormat(Object context, string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogException(Exception exception) { LogException(exception, null); }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.ToString());
            lock (s_Lock)
            {
                Console.Out.WriteLine(exception.StackTrace);
                if (exception.InnerException != null) Console.Out.WriteLine("Inner: " + exception.InnerException);
            }
        }

        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message), null); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, Text(message), null); }
        public static void Assert(bool condition, Object context) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, string.Format(format, args), null); }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        LinuxServer = 21,
        WindowsServer = 22,
        OSXServer = 23
    }

    public enum SystemLanguage
    {
        English = 10,
        Unknown = 43
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_PersistentDataPath;
        static string s_DataPath;
        static bool? s_BatchMode;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived, threaded = logMessageReceivedThreaded;
            try
            {
                main?.Invoke(message, stackTrace, type);
                threaded?.Invoke(message, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("[Error] log handler threw: " + e.Message);
            }
        }

        /// <summary>From UNITY_PERSISTENT_DATA_PATH, else &lt;current dir&gt;/PersistentData; the setter is stub-only.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    s_PersistentDataPath = !string.IsNullOrEmpty(env) ? env : Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
                }
                try { Directory.CreateDirectory(s_PersistentDataPath); } catch (Exception) { }
                return s_PersistentDataPath;
            }
            set { s_PersistentDataPath = value; }
        }

        /// <summary>From UNITY_DATA_PATH, else &lt;current dir&gt;/Data; the setter is stub-only.</summary>
        public static string dataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                    s_DataPath = !string.IsNullOrEmpty(env) ? env : Path.Combine(Directory.GetCurrentDirectory(), "Data");
                }
                return s_DataPath;
            }
            set { s_DataPath = value; }
        }

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "UnityTemp");
        public static string consoleLogPath => "";

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;

        /// <summary>True with the -batchmode argument or UNITY_BATCHMODE=1; the setter is stub-only.</summary>
        public static bool isBatchMode
        {
            get
            {
                if (s_BatchMode == null)
                {
                    bool arg = Array.Exists(Environment.GetCommandLineArgs(), a => a == "-batchmode");
                    s_BatchMode = arg || Environment.GetEnvironmentVariable("UNITY_BATCHMODE") == "1";
                }
                return s_BatchMode.Value;
            }
            set { s_BatchMode = value; }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string identifier => "com." + companyName + "." + productName;
        public static string buildGUID => "";
        public static bool genuine => true;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        /// <summary>Stub-only: set by Quit (the process is not ended; the host decides).</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Stub-only: the exit code passed to Quit.</summary>
        public static int ExitCode { get; private set; }

        public static void Quit() { Quit(0); }

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f()) return;
                }
            }
            QuitRequested = true;
            ExitCode = exitCode;
            EngineLoop.SendApplicationQuit();
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
        }

        /// <summary>Stub-only: clears QuitRequested (tests).</summary>
        public static void ResetQuit() { QuitRequested = false; ExitCode = 0; }

        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

        internal static void RaiseFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static int sleepTimeout { get; set; }

        public static bool fullScreen
        {
            get { return s_Mode != FullScreenMode.Windowed; }
            set { s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return s_Mode; }
            set { s_Mode = value; }
        }

        public static Resolution currentResolution => new Resolution { width = Display.main.systemWidth, height = Display.main.systemHeight, refreshRate = 60 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            s_Mode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            SetResolution(width, height, fullscreenMode);
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays { get; } = { main };

        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public bool active => true;
        public void Activate() { }
        public void Activate(int width, int height, int refreshRate) { }
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public enum ShadowResolution
    {
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }

    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2
    }

    /// <summary>Unity's default six quality levels; each level carries its shadow, vSync and AA settings.</summary>
    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int s_Level = 3;

        static QualitySettings() { Apply(s_Level); }

        public static string[] names => (string[])s_Names.Clone();
        public static int count => s_Names.Length;

        public static int GetQualityLevel() { return s_Level; }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= s_Names.Length) return;
            s_Level = index;
            Apply(index);
        }

        static void Apply(int level)
        {
            shadows = level <= 0 ? ShadowQuality.Disable : level <= 2 ? ShadowQuality.HardOnly : ShadowQuality.All;
            shadowResolution = level <= 1 ? ShadowResolution.Low : level <= 2 ? ShadowResolution.Medium : level <= 4 ? ShadowResolution.High : ShadowResolution.VeryHigh;
            shadowDistance = new[] { 15f, 20f, 20f, 40f, 70f, 150f }[level];
            vSyncCount = level <= 1 ? 0 : 1;
            antiAliasing = new[] { 0, 0, 0, 2, 2, 4 }[level];
            anisotropicFiltering = level <= 1 ? AnisotropicFiltering.Disable : level <= 4 ? AnisotropicFiltering.Enable : AnisotropicFiltering.ForceEnable;
            lodBias = new[] { 0.3f, 0.4f, 0.7f, 1f, 1.5f, 2f }[level];
            pixelLightCount = new[] { 0, 0, 1, 2, 3, 4 }[level];
            globalTextureMipmapLimit = level <= 0 ? 1 : 0;
            softParticles = level >= 3;
            realtimeReflectionProbes = level >= 3;
        }

        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static float shadowDistance { get; set; }
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static float lodBias { get; set; }
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static int masterTextureLimit { get { return globalTextureMipmapLimit; } set { globalTextureMipmapLimit = value; } }
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; }
        public static int shadowCascades { get; set; } = 2;
    }

    public enum DeviceType
    {
        Unknown = 0,
        Handheld = 1,
        Console = 2,
        Desktop = 3
    }

    public enum OperatingSystemFamily
    {
        Other = 0,
        MacOSX = 1,
        Windows = 2,
        Linux = 3
    }

    /// <summary>This machine's CPU and memory; no graphics device (type Null, 0 MB).</summary>
    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorFrequency => 0;

        public static int systemMemorySize
        {
            get
            {
                try
                {
                    foreach (string line in File.ReadLines("/proc/meminfo"))
                    {
                        if (!line.StartsWith("MemTotal:")) continue;
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        return (int)(long.Parse(parts[1]) / 1024);
                    }
                }
                catch (Exception)
                {
                    // not Linux: fall back to what the runtime reports
                }
                return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
            }
        }

        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static OperatingSystemFamily operatingSystemFamily
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OperatingSystemFamily.Windows;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OperatingSystemFamily.MacOSX;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return OperatingSystemFamily.Linux;
                return OperatingSystemFamily.Other;
            }
        }

        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static float batteryLevel => -1f;

        public static string deviceUniqueIdentifier
        {
            get
            {
                unchecked
                {
                    ulong h = 14695981039346656037UL;
                    foreach (char ch in Environment.MachineName + "/" + Environment.UserName)
                    {
                        h ^= ch;
                        h *= 1099511628211UL;
                    }
                    return h.ToString("x16");
                }
            }
        }
    }

    /// <summary>Key/value settings kept in persistentDataPath/PlayerPrefs.json; Save writes, Reload (stub-only) reads back.</summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static readonly object s_Lock = new object();
        static Store s_Store;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store == null) s_Store = ReadFile();
                return s_Store;
            }
        }

        static Store ReadFile()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    Store s = JsonSerializer.Deserialize<Store>(File.ReadAllText(path));
                    if (s != null)
                    {
                        s.ints ??= new Dictionary<string, int>();
                        s.floats ??= new Dictionary<string, float>();
                        s.strings ??= new Dictionary<string, string>();
                        return s;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
            }
            return new Store();
        }

        static void Remove(string key)
        {
            Data.ints.Remove(key);
            Data.floats.Remove(key);
            Data.strings.Remove(key);
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { Remove(key); Data.ints[key] = value; } }
        public static void SetFloat(string key, float value) { lock (s_Lock) { Remove(key); Data.floats[key] = value; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Remove(key); Data.strings[key] = value ?? ""; } }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { lock (s_Lock) { return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; } }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { lock (s_Lock) { return Data.floats.TryGetValue(key, out float v) ? v : defaultValue; } }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue) { lock (s_Lock) { return Data.strings.TryGetValue(key, out string v) ? v : defaultValue; } }

        public static bool HasKey(string key)
        {
            lock (s_Lock) { return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key); }
        }

        public static void DeleteKey(string key) { lock (s_Lock) { Remove(key); } }

        public static void DeleteAll()
        {
            lock (s_Lock) { s_Store = new Store(); }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Store == null) return;
                try
                {
                    string path = FilePath;
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(s_Store, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, path, true);
                }
                catch (Exception e)
                {
                    Debug.LogError("PlayerPrefs: could not write " + FilePath + ": " + e.Message);
                }
            }
        }

        /// <summary>Stub-only: drops the in-memory values and reads the file back (what a new process sees).</summary>
        public static void Reload()
        {
            lock (s_Lock) { s_Store = ReadFile(); }
        }
    }

    /// <summary>Assets by path: only what was registered (stub-only Register); others load as null.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        static string Key(string path) { return (path ?? "").Replace('\\', '/').Trim('/'); }

        /// <summary>Stub-only: makes an asset loadable at the given path (as under a Resources folder).</summary>
        public static void Register(string path, Object asset) { s_Assets[Key(path)] = asset; }

        /// <summary>Stub-only: forgets a registered asset.</summary>
        public static void Unregister(string path) { s_Assets.Remove(Key(path)); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Assets.TryGetValue(Key(path), out Object asset) && asset != null)
            {
                if (systemTypeInstance == null || systemTypeInstance.IsInstanceOfType(asset)) return asset;
                if (systemTypeInstance == typeof(GameObject) && asset is Component c) return c.gameObject;
                if (typeof(Component).IsAssignableFrom(systemTypeInstance) && asset is GameObject go) return go.GetComponent(systemTypeInstance);
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = Key(path);
            List<T> list = new List<T>();
            foreach (KeyValuePair<string, Object> kv in s_Assets)
            {
                if ((prefix.Length == 0 || kv.Key == prefix || kv.Key.StartsWith(prefix + "/")) && kv.Value is T t && t != null) list.Add(t);
            }
            return list.ToArray();
        }

        public static Object[] LoadAll(string path) { return LoadAll<Object>(path); }

        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest(Load(path, type));
            r.Complete();
            return r;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void UnloadAsset(Object assetToUnload) { }
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Object m_Asset;
        internal ResourceRequest(Object asset) { m_Asset = asset; }
        public Object asset => m_Asset;
    }

    /// <summary>Unity's Random API over a seedable generator.</summary>
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        public static void InitState(int seed) { s_Rng = new System.Random(seed); }

        [Obsolete("Use InitState")]
        public static int seed { set { InitState(value); } }

        public static float value => (float)s_Rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_Rng.Next(minInclusive, maxExclusive);
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    float sq = v.sqrMagnitude;
                    if (sq > 1e-6f && sq <= 1f) return v / (float)Math.Sqrt(sq);
                }
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(s_Rng.NextDouble(), 1.0 / 3.0);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_Rng.NextDouble() * Math.PI * 2.0;
                double r = Math.Sqrt(s_Rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
            }
        }

        public static Quaternion rotation => rotationUniform;

        public static Quaternion rotationUniform
        {
            get
            {
                double u1 = s_Rng.NextDouble(), u2 = s_Rng.NextDouble() * Math.PI * 2.0, u3 = s_Rng.NextDouble() * Math.PI * 2.0;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }

        public static Color ColorHSV() { return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f); }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            Color c = Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax));
            return c;
        }
    }
}
