// Stand-in for Unity's player loop (see README): stub-only EngineLoop that steps simulated frames and
// delivers the Unity messages, plus the object registry, activation and destruction it relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Stub-only frame loop. One Step: pending scene loads; Start; fixed steps (FixedUpdate, Physics.Simulate,
    /// WaitForFixedUpdate); Update; coroutines; Invoke; LateUpdate; OnGUI; WaitForEndOfFrame; end-of-frame Destroy.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Simulated seconds per frame (unscaled).</summary>
        public static float FrameDelta = 1f / 60f;

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, double time)> s_DestroyQueue = new List<(Object, double)>();
        static bool s_InitializersRun;
        static bool s_AfterSceneInitializersRun;
        internal static bool s_Deferring;

        // ---- The frame ----

        public static void Step()
        {
            LoadPendingScenes();
            RunAfterSceneInitializers();
            Time.BeginFrame(FrameDelta);
            RunStarts();

            float fixedDt = Time.fixedDeltaTime;
            // This stub runs every fixed step needed to catch up with the frame time, with no cap,
            // unlike Unity, where Time.maximumDeltaTime limits how much fixed-step catch-up one
            // frame can do.
            while (fixedDt > 0f && Time.fixedTimeAsDouble + fixedDt <= Time.timeAsDouble + 1e-7)
            {
                Time.BeginFixedStep();
                try
                {
                    RunMessage(t => t.FixedUpdate);
                    Physics.Simulate(Time.fixedDeltaTime);
                    Coroutines.RunPhase(Coroutine.Wait.Fixed);
                }
                finally
                {
                    Time.EndFixedStep();
                }
                fixedDt = Time.fixedDeltaTime;
            }

            RunMessage(t => t.Update);
            Coroutines.RunPhase(Coroutine.Wait.Frame);
            Invokes.Run();
            Animator.EvaluateAll();
            RunMessage(t => t.LateUpdate);
            RunMessage(t => t.OnGUI);
            Coroutines.RunPhase(Coroutine.Wait.EndOfFrame);
            ProcessDestroyQueue();
        }

        public static void StepFrames(int n)
        {
            for (int i = 0; i < n; i++) Step();
        }

        /// <summary>Steps as many frames as cover the given simulated seconds.</summary>
        public static void RunSeconds(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameDelta - 1e-4);
            StepFrames(Math.Max(frames, 0));
        }

        /// <summary>Destroys every scene and DontDestroyOnLoad object (prefab assets stay), resets Time and the scene list.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || go.m_Transform.m_Parent != null) continue;
                DestroyGameObject(go);
            }
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_DestroyQueue.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            PrefabScope.ResetDepth();
            s_Deferring = false;
            Time.Reset();
            Random.Reset();
            SceneManager.ResetScenes();
            // The frame count starts over, so the last world's OnGUI recording and key presses must not pass
            // for this one's.
            GUI.ResetState();
            Input.ResetAll();
        }

        public static void LoadPendingScenes()
        {
            EnsureInitializers();
            SceneManager.ProcessPending();
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour b in s_Behaviours.ToArray())
                {
                    if (b.m_Started || !b.m_Awoken || b.m_Destroyed || !b.m_Enabled) continue;
                    GameObject go = b.m_GameObject;
                    if (go == null || go.m_Destroyed || !go.activeInHierarchy) continue;
                    b.m_Started = true;
                    any = true;
                    MethodInfo start = b.m_Messages.Start;
                    if (start == null) continue;
                    object result = Messages.Invoke(b, start);
                    if (result is System.Collections.IEnumerator routine && !b.m_Destroyed && go.activeInHierarchy)
                    {
                        Coroutines.Start(b, routine);
                    }
                }
                if (!any) break;
            }
        }

        static void RunMessage(Func<Messages.Table, MethodInfo> select)
        {
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                MethodInfo m = select(b.m_Messages);
                if (m == null || !b.m_Started || !b.m_Enabled || b.m_Destroyed) continue;
                GameObject go = b.m_GameObject;
                if (go == null || go.m_Destroyed || !go.activeInHierarchy) continue;
                Messages.Invoke(b, m);
            }
        }

        // ---- Runtime initializers ----

        static void EnsureInitializers()
        {
            if (s_InitializersRun) return;
            s_InitializersRun = true;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        static void RunAfterSceneInitializers()
        {
            if (s_AfterSceneInitializersRun) return;
            s_AfterSceneInitializersRun = true;
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Called by SceneManager once the first scene has loaded (AfterSceneLoad initializers).</summary>
        internal static void OnSceneLoadFinished() { RunAfterSceneInitializers(); }

        static List<MethodInfo> s_InitializerMethods;

        /// <summary>The static [RuntimeInitializeOnLoadMethod] methods of the loaded game, host and tests, by name.</summary>
        public static List<MethodInfo> Initializers => s_InitializerMethods ??= FindInitializers();

        static void RunInitializers(RuntimeInitializeLoadType type)
        {
            foreach (MethodInfo m in Initializers)
            {
                var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attr.loadType != type) continue;
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        static List<MethodInfo> FindInitializers()
        {
            try
            {
                Assembly.Load("Assembly-CSharp");
            }
            catch (Exception)
            {
                // no game assembly next to us: only what is loaded counts
            }
            List<MethodInfo> list = new List<MethodInfo>();
            string me = typeof(EngineLoop).Assembly.GetName().Name;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                bool refsEngine = asm.GetName().Name == me || asm.GetReferencedAssemblies().Any(a => a.Name == me);
                if (!refsEngine) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                        {
                            list.Add(m);
                        }
                    }
                }
            }
            // This stub calls the initializers of one load type in ordinal order of type and
            // method name, whereas Unity guarantees no order among them.
            list.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.FullName + "." + a.Name, b.DeclaringType.FullName + "." + b.Name));
            return list;
        }

        // ---- Registry ----

        internal static void RegisterGameObject(GameObject go)
        {
            if (go.m_IsPrefabAsset) return;
            go.m_SceneHandle = SceneManager.SceneForNewObjects;
            s_GameObjects.Add(go);
        }

        internal static void UnregisterGameObject(GameObject go) { s_GameObjects.Remove(go); }

        /// <summary>Live scene objects (not assets, not destroyed), in creation order.</summary>
        internal static List<GameObject> LiveGameObjects()
        {
            List<GameObject> list = new List<GameObject>(s_GameObjects.Count);
            foreach (GameObject go in s_GameObjects)
            {
                if (!go.m_Destroyed) list.Add(go);
            }
            return list;
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> result = new List<Object>();
            bool wantGo = type == typeof(GameObject) || type == typeof(Object);
            bool wantComponents = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object);
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantGo)
                {
                    result.Add(go);
                    if (firstOnly) return result;
                }
                if (!wantComponents) continue;
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        result.Add(c);
                        if (firstOnly) return result;
                    }
                }
            }
            return result;
        }

        internal static bool CanSendMessages(GameObject go)
        {
            return go != null && !go.m_Destroyed && !go.m_IsPrefabAsset && !s_Deferring && go.activeInHierarchy;
        }

        // ---- Activation ----

        internal static void ApplyActivationChanges(List<GameObject> subtree, bool[] before)
        {
            if (subtree.Count > 0 && subtree[0].m_IsPrefabAsset) return;
            for (int i = 0; i < subtree.Count; i++)
            {
                GameObject go = subtree[i];
                if (go.m_Destroyed) continue;
                bool now = go.activeInHierarchy;
                if (before[i] == now) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    try
                    {
                        c.OnActiveInHierarchyChanged(now);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, c);
                    }
                }
                if (now) ActivateGameObject(go);
                else DeactivateGameObject(go);
            }
        }

        /// <summary>Awake (once) and OnEnable for the MonoBehaviours of an object active in the hierarchy.</summary>
        internal static void ActivateGameObject(GameObject go)
        {
            if (!CanSendMessages(go)) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) ActivateBehaviour(mb);
                if (!CanSendMessages(go)) return;
            }
        }

        internal static void ActivateBehaviour(MonoBehaviour b)
        {
            if (b.m_Destroyed) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                b.m_Messages = Messages.For(b.GetType());
                Register(b);
                Messages.Invoke(b, b.m_Messages.Awake);
            }
            if (b.m_Enabled && !b.m_OnEnableCalled && !b.m_Destroyed && CanSendMessages(b.m_GameObject)) SendOnEnable(b);
        }

        internal static void SendOnEnable(MonoBehaviour b)
        {
            if (b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = true;
            Messages.Invoke(b, b.m_Messages.OnEnable);
        }

        internal static void SendOnDisable(MonoBehaviour b)
        {
            if (!b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = false;
            Messages.Invoke(b, b.m_Messages.OnDisable);
        }

        static void DeactivateGameObject(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    SendOnDisable(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        static void Register(MonoBehaviour b)
        {
            if (b.m_Registered) return;
            b.m_Registered = true;
            int order = b.m_Messages.Order;
            // Insert after every behaviour with the same or a lower order (stable by creation).
            int lo = 0, hi = s_Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (s_Behaviours[mid].m_Messages.Order <= order) lo = mid + 1;
                else hi = mid;
            }
            s_Behaviours.Insert(lo, b);
        }

        static void Unregister(MonoBehaviour b)
        {
            if (!b.m_Registered) return;
            b.m_Registered = false;
            s_Behaviours.Remove(b);
        }

        /// <summary>Activates every live object after a scene builder ran (deferred Awake/OnEnable).</summary>
        internal static void ActivateAllPending()
        {
            foreach (GameObject go in LiveGameObjects()) ActivateGameObject(go);
        }

        internal static bool SendMessageTo(GameObject go, string methodName, object value)
        {
            if (go == null || go.m_Destroyed || go.m_IsPrefabAsset || !go.activeInHierarchy) return false;
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                MethodInfo m = Messages.Find(mb.GetType(), methodName, 1);
                if (m != null && (value == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
                {
                    received = true;
                    Messages.Invoke(mb, m, new object[] { value });
                    continue;
                }
                m = Messages.Find(mb.GetType(), methodName, 0);
                if (m != null)
                {
                    received = true;
                    Messages.Invoke(mb, m);
                }
            }
            return received;
        }

        /// <summary>OnApplicationQuit on every live behaviour (Application.Quit).</summary>
        internal static void SendApplicationQuit()
        {
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                if (!b.m_Destroyed && b.m_Messages.OnApplicationQuit != null) Messages.Invoke(b, b.m_Messages.OnApplicationQuit);
            }
        }

        // ---- Destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending && delay <= 0f)
            {
                for (int i = 0; i < s_DestroyQueue.Count; i++)
                {
                    if (ReferenceEquals(s_DestroyQueue[i].obj, obj) && s_DestroyQueue[i].time <= Time.timeAsDouble) return;
                }
            }
            obj.m_DestroyPending = true;
            s_DestroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            double now = Time.timeAsDouble;
            List<Object> due = new List<Object>();
            for (int i = 0; i < s_DestroyQueue.Count; i++)
            {
                if (s_DestroyQueue[i].time <= now + 1e-9)
                {
                    due.Add(s_DestroyQueue[i].obj);
                    s_DestroyQueue.RemoveAt(i);
                    i--;
                }
            }
            foreach (Object o in due)
            {
                if (!o.m_Destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
                return;
            }
            if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component of " + c.name + " is not permitted. Destroy the GameObject instead.");
                    return;
                }
                DestroyComponent(c);
                return;
            }
            if (obj is ScriptableObject so) so.SendDisableAndDestroy();
            obj.m_Destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            GameObject go = c.m_GameObject;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_Awoken && go != null && !go.m_IsPrefabAsset)
                {
                    SendOnDisable(mb);
                    Messages.Invoke(mb, mb.m_Messages.OnDestroy);
                }
            }
            Detach(c);
            if (go != null) go.m_Components.Remove(c);
        }

        /// <summary>Stops a component's coroutines and invokes, lets its registries drop it, marks it destroyed.</summary>
        static void Detach(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Invokes.Cancel(mb, null);
                Unregister(mb);
            }
            try
            {
                c.OnDetached();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c);
            }
            c.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject root)
        {
            if (root.m_Destroyed) return;
            List<GameObject> subtree = new List<GameObject>();
            GameObject.CollectSubtree(root.m_Transform, subtree);
            foreach (GameObject go in subtree)
            {
                if (go.m_Destroyed) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) SendOnDisable(mb);
                }
            }
            foreach (GameObject go in subtree)
            {
                if (go.m_Destroyed) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Messages.Invoke(mb, mb.m_Messages.OnDestroy);
                }
            }
            foreach (GameObject go in subtree)
            {
                if (go.m_Destroyed) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!c.m_Destroyed) Detach(c);
                }
                go.m_Destroyed = true;
            }
            Transform parent = root.m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(root.m_Transform);
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
        }
    }

    /// <summary>Stand-in for Unity's UnityEngine.Time: simulated time advanced by EngineLoop.</summary>
    public static class Time
    {
        static double s_Time;
        static double s_UnscaledTime;
        static double s_Realtime;
        static double s_FixedTime;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;
        static int s_FrameCount;
        static bool s_InFixed;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_InFixed ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? s_FixedDeltaTime / s_TimeScale : s_FixedDeltaTime;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                // This stub accepts any value above 100, unlike Unity, which rejects values above
                // 100 with this same error.
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100.");
                    return;
                }
                s_TimeScale = value;
            }
        }

        public static float fixedDeltaTime
        {
            get { return s_FixedDeltaTime; }
            set { s_FixedDeltaTime = Math.Max(0.0001f, value); }
        }

        internal static void BeginFrame(float frameDelta)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = frameDelta;
            s_DeltaTime = frameDelta * s_TimeScale;
            s_UnscaledTime += frameDelta;
            // Real time here advances by the simulated frame delta rather than wall-clock time,
            // unlike Unity, where realtimeSinceStartup reads the real time since startup, so
            // WaitForSecondsRealtime in this stub waits on simulated frames.
            s_Realtime += frameDelta;
            s_Time += s_DeltaTime;
        }

        internal static void BeginFixedStep()
        {
            s_FixedTime += s_FixedDeltaTime;
            s_InFixed = true;
        }

        internal static void EndFixedStep() { s_InFixed = false; }

        internal static void Reset()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_Realtime = 0;
            s_FixedTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
            s_FrameCount = 0;
            s_InFixed = false;
        }
    }
}
