// Stand-in for Unity's static services (see README): Debug, Application, Screen, Display, QualitySettings,
// SystemInfo, PlayerPrefs, Resources and Random. No window and no graphics device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(LogType type, string message, string stackTrace)
        {
            string prefix;
            switch (type)
            {
                case LogType.Warning: prefix = "[Warning] "; break;
                case LogType.Error: prefix = "[Error] "; break;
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
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), null); }
        public static void LogError(object message) { Write(LogType.Error, Text(message), null); }
        /// <summary>
        /// The context argument is ignored here, while in Unity it links the message to that object
        /// in the Editor console.
        /// </summary>
        public static void LogError(object message, Object context) { Write(LogType.Error, Text(message), null); }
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
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_PersistentDataPath;
        static string s_DataPath;
        static bool? s_BatchMode;

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived;
            try
            {
                main?.Invoke(message, stackTrace, type);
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

        public static bool isPlaying => true;
        public static bool isEditor => false;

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

        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        /// <summary>
        /// The value is only stored and nothing here paces frames by it, unlike Unity, where it
        /// sets the target frame rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Stub-only: set by Quit (the process is not ended; the host decides).</summary>
        public static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            QuitRequested = true;
            EngineLoop.SendApplicationQuit();
            PlayerPrefs.Save();
        }

        /// <summary>Stub-only: clears QuitRequested (tests).</summary>
        public static void ResetQuit() { QuitRequested = false; }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3
    }

    public static class Screen
    {
        /// <summary>
        /// The size always starts at 1920x1080 and changes only through SetResolution, whereas
        /// Unity reports the size of the real window.
        /// </summary>
        static int s_Width = 1920;
        static int s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;

        public static int width => s_Width;
        public static int height => s_Height;

        public static bool fullScreen
        {
            get { return s_Mode != FullScreenMode.Windowed; }
            set { s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            s_Mode = fullscreenMode;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();

        /// <summary>
        /// These are fixed values here, while Unity reports the monitor's native resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public enum ShadowQuality
    {
        Disable = 0,
        All = 2
    }

    /// <summary>Unity's default six quality levels.</summary>
    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int s_Level = 3;

        public static string[] names => (string[])s_Names.Clone();

        public static int GetQualityLevel() { return s_Level; }

        /// <summary>
        /// applyExpensiveChanges is ignored and only the stored index changes, so shadows and
        /// vSyncCount stay as they were, whereas Unity applies the chosen level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= s_Names.Length) return;
            s_Level = index;
        }

        public static ShadowQuality shadows { get; set; }
        public static int vSyncCount { get; set; }
    }

    /// <summary>This machine's CPU and memory; no graphics device (type Null, 0 MB).</summary>
    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;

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
        public static int graphicsMemorySize => 0;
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

        public static int GetInt(string key, int defaultValue) { lock (s_Lock) { return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; } }
        public static float GetFloat(string key, float defaultValue) { lock (s_Lock) { return Data.floats.TryGetValue(key, out float v) ? v : defaultValue; } }

        public static bool HasKey(string key)
        {
            lock (s_Lock) { return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key); }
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
    }

    /// <summary>
    /// Unity's Random API over a generator seeded the same way for each world (EngineLoop.Reset), so a
    /// simulated run repeats like the simulated clock does.
    /// </summary>
    public static class Random
    {
        /// <summary>
        /// The generator always starts from seed 1 and Reset returns it there, while Unity seeds
        /// its generator differently on each start.
        /// </summary>
        const int k_Seed = 1;
        static System.Random s_Rng = new System.Random(k_Seed);

        internal static void Reset()
        {
            s_Rng = new System.Random(k_Seed);
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so maxInclusive itself is never returned here, although
            // Unity's float Range can return it.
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
    }
}
