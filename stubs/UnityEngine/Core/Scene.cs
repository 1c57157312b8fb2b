// Stand-in for Unity's UnityEngine.SceneManagement (see README): scenes are built by code registered in
// the stub-only SceneManager.SceneBuilders; LoadScene happens at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        /// <summary>
        /// Only Single exists here. Unity also has Additive = 1, so in this stub the checks for a
        /// non-Single mode in Load never take their other branch.
        /// </summary>
        Single = 0
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public string name => Data?.Name;
        public bool IsValid() { return Data != null; }

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
        public override string ToString() { return name ?? "(invalid scene)"; }
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public bool Loaded;
        }

        sealed class Pending
        {
            public string Name;
            public LoadSceneMode Mode;
        }

        internal const int DontDestroyOnLoadHandle = 1;

        /// <summary>Stub-only: code that builds each scene, by scene name.</summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        static readonly Dictionary<int, SceneData> s_Data = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly Queue<Pending> s_Pending = new Queue<Pending>();
        static int s_NextHandle = 1;
        static int s_Active;
        static int s_Building;

        /// <summary>
        /// Only sceneLoaded is raised in this stub. Unity also raises sceneUnloaded for each scene
        /// a Single load removes, and activeSceneChanged when the active scene changes.
        /// </summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            s_Data[DontDestroyOnLoadHandle] = new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", Loaded = true };
            s_NextHandle = DontDestroyOnLoadHandle;
            CreateUntitled();
        }

        static void CreateUntitled()
        {
            SceneData untitled = new SceneData { Handle = ++s_NextHandle, Name = "Untitled", Loaded = true };
            s_Data[untitled.Handle] = untitled;
            s_Loaded.Add(untitled);
            s_Active = untitled.Handle;
        }

        internal static SceneData GetData(int handle)
        {
            if (handle == 0) return null;
            return s_Data.TryGetValue(handle, out SceneData d) ? d : null;
        }

        internal static int SceneForNewObjects => s_Building != 0 ? s_Building : s_Active;

        public static Scene GetActiveScene() { return new Scene(s_Active); }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode); }

        static string Normalize(string sceneName)
        {
            if (sceneName == null) return null;
            string n = sceneName.Replace('\\', '/');
            int slash = n.LastIndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            if (n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 6);
            return n;
        }

        static bool Queue(string sceneName, LoadSceneMode mode)
        {
            string n = Normalize(sceneName);
            if (n == null || !SceneBuilders.ContainsKey(n))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            s_Pending.Enqueue(new Pending { Name = n, Mode = mode });
            return true;
        }

        /// <summary>Loads the queued scenes (EngineLoop.Step does this first in each frame).</summary>
        internal static void ProcessPending()
        {
            int guard = 0;
            while (s_Pending.Count > 0 && guard++ < 64)
            {
                Load(s_Pending.Dequeue());
            }
        }

        static void Load(Pending p)
        {
            if (p.Mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in s_Loaded.ToArray()) Unload(d);
            }
            SceneData data = new SceneData { Handle = ++s_NextHandle, Name = p.Name, Loaded = true };
            s_Data[data.Handle] = data;
            s_Loaded.Add(data);
            if (p.Mode == LoadSceneMode.Single || GetData(s_Active) == null || !GetData(s_Active).Loaded) s_Active = data.Handle;

            s_Building = data.Handle;
            EngineLoop.s_Deferring = true;
            try
            {
                SceneBuilders[p.Name]?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                EngineLoop.s_Deferring = false;
                s_Building = 0;
            }
            EngineLoop.ActivateAllPending();
            Scene scene = new Scene(data.Handle);
            if (sceneLoaded != null)
            {
                foreach (Delegate d in sceneLoaded.GetInvocationList())
                {
                    try
                    {
                        ((UnityAction<Scene, LoadSceneMode>)d)(scene, p.Mode);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            EngineLoop.OnSceneLoadFinished();
        }

        static void Unload(SceneData d)
        {
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (go.m_Transform.m_Parent == null && go.m_SceneHandle == d.Handle) EngineLoop.DestroyNow(go);
            }
            d.Loaded = false;
            s_Loaded.Remove(d);
        }

        /// <summary>EngineLoop.Reset: forgets loaded scenes and pending loads; a fresh "Untitled" scene is active.</summary>
        internal static void ResetScenes()
        {
            s_Pending.Clear();
            foreach (SceneData d in s_Loaded) d.Loaded = false;
            s_Loaded.Clear();
            s_Building = 0;
            CreateUntitled();
        }
    }
}
