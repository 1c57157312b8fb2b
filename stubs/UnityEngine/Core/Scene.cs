// Stand-in for Unity's UnityEngine.SceneManagement (see README): scenes are built by code registered in
// the stub-only SceneManager.SceneBuilders; LoadScene happens at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public enum LocalPhysicsMode
    {
        None = 0,
        Physics2D = 1,
        Physics3D = 2
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
    }

    public enum UnloadSceneOptions
    {
        None = 0,
        UnloadAllEmbeddedSceneObjects = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.Name;
        public string path => Data != null ? (Data.BuildIndex >= 0 ? "Assets/Scenes/" + Data.Name + ".unity" : "") : null;
        public int buildIndex => Data != null ? Data.BuildIndex : -1;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool isDirty => false;
        public bool isSubScene => false;
        public bool IsValid() { return Data != null; }

        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (!isLoaded) return;
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (go.m_Transform.m_Parent == null && go.m_SceneHandle == m_Handle) rootGameObjects.Add(go);
            }
        }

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
            public int BuildIndex;
            public bool Loaded;
        }

        sealed class Pending
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Op;
        }

        internal const int DontDestroyOnLoadHandle = 1;

        /// <summary>Stub-only: code that builds each scene, by scene name; the order is the build index.</summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        static readonly Dictionary<int, SceneData> s_Data = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly Queue<Pending> s_Pending = new Queue<Pending>();
        static int s_NextHandle = 1;
        static int s_Active;
        static int s_Building;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            s_Data[DontDestroyOnLoadHandle] = new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
            s_NextHandle = DontDestroyOnLoadHandle;
            CreateUntitled();
        }

        static void CreateUntitled()
        {
            SceneData untitled = new SceneData { Handle = ++s_NextHandle, Name = "Untitled", BuildIndex = -1, Loaded = true };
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

        public static int sceneCount => s_Loaded.Count;
        public static int loadedSceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings => SceneBuilders.Count;

        public static Scene GetActiveScene() { return new Scene(s_Active); }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.handle == DontDestroyOnLoadHandle) return false;
            Scene old = GetActiveScene();
            s_Active = scene.handle;
            if (old != scene) RaiseActiveChanged(old, scene);
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count) throw new ArgumentException("The scene index is out of range.");
            return new Scene(s_Loaded[index].Handle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Loaded)
            {
                if (d.Name == name) return new Scene(d.Handle);
            }
            return default(Scene);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData d in s_Loaded)
            {
                if (d.BuildIndex == buildIndex) return new Scene(d.Handle);
            }
            return default(Scene);
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode, null); }

        public static void LoadScene(string sceneName, LoadSceneParameters parameters) { Queue(sceneName, parameters.loadSceneMode, null); }

        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { Queue(NameOfIndex(sceneBuildIndex), mode, null); }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            return Queue(sceneName, mode, op) ? op : null;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
        {
            return LoadSceneAsync(sceneName, parameters.loadSceneMode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            return Queue(NameOfIndex(sceneBuildIndex), mode, op) ? op : null;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) { return UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex)); }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.Loaded || d.Handle == DontDestroyOnLoadHandle || s_Loaded.Count <= 1)
            {
                Debug.LogError("Unloading the last loaded scene " + scene.name + " is not supported, or the scene is not loaded.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            Unload(d);
            if (s_Active == d.Handle)
            {
                Scene old = scene;
                s_Active = s_Loaded[0].Handle;
                RaiseActiveChanged(old, GetActiveScene());
            }
            op.Complete();
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) { return UnloadSceneAsync(scene); }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || go.transform.parent != null || !scene.isLoaded) return;
            go.m_SceneHandle = scene.handle;
        }

        static string NameOfIndex(int index)
        {
            int i = 0;
            foreach (string key in SceneBuilders.Keys)
            {
                if (i++ == index) return key;
            }
            return "#" + index;
        }

        static int IndexOfName(string name)
        {
            int i = 0;
            foreach (string key in SceneBuilders.Keys)
            {
                if (key == name) return i;
                i++;
            }
            return -1;
        }

        static string Normalize(string sceneName)
        {
            if (sceneName == null) return null;
            string n = sceneName.Replace('\\', '/');
            int slash = n.LastIndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            if (n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 6);
            return n;
        }

        static bool Queue(string sceneName, LoadSceneMode mode, AsyncOperation op)
        {
            string n = Normalize(sceneName);
            if (n == null || !SceneBuilders.ContainsKey(n))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            s_Pending.Enqueue(new Pending { Name = n, Mode = mode, Op = op });
            return true;
        }

        /// <summary>Loads the queued scenes (EngineLoop.Step does this first in each frame).</summary>
        internal static void ProcessPending()
        {
            int guard = 0;
            while (s_Pending.Count > 0 && guard++ < 64)
            {
                Pending p = s_Pending.Peek();
                if (p.Op != null && !p.Op.allowSceneActivation)
                {
                    p.Op.m_Progress = 0.9f;
                    return;
                }
                s_Pending.Dequeue();
                Load(p);
            }
        }

        static void Load(Pending p)
        {
            Scene oldActive = GetActiveScene();
            if (p.Mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in s_Loaded.ToArray()) Unload(d);
            }
            SceneData data = new SceneData { Handle = ++s_NextHandle, Name = p.Name, BuildIndex = IndexOfName(p.Name), Loaded = true };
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
            Time.MarkLevelLoaded();
            EngineLoop.ActivateAllPending();
            Scene scene = new Scene(data.Handle);
            if (GetActiveScene() != oldActive) RaiseActiveChanged(oldActive, GetActiveScene());
            if (p.Op != null) p.Op.Complete();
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
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_SceneHandle == d.Handle) EngineLoop.DestroyNow(go);
            }
            d.Loaded = false;
            s_Loaded.Remove(d);
            if (sceneUnloaded == null) return;
            foreach (Delegate h in sceneUnloaded.GetInvocationList())
            {
                try
                {
                    ((UnityAction<Scene>)h)(new Scene(d.Handle));
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void RaiseActiveChanged(Scene oldScene, Scene newScene)
        {
            if (activeSceneChanged == null) return;
            foreach (Delegate h in activeSceneChanged.GetInvocationList())
            {
                try
                {
                    ((UnityAction<Scene, Scene>)h)(oldScene, newScene);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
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
