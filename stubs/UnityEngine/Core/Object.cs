// Stand-in for Unity's UnityEngine.Object (see README): identity, "destroyed equals null", Instantiate,
// Destroy, DontDestroyOnLoad and the Find*ByType searches.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        static int s_NextInstanceId;

        internal int m_InstanceID;
        internal string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public Object()
        {
            // IDs here start at 1 and only grow, shared across threads. FindObjectsByType with
            // InstanceID therefore returns objects in creation order. In Unity, the IDs of scene
            // objects can be negative.
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceId);
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get
            {
                Component c = this as Component;
                if (c != null) return c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
                return m_Name;
            }
            set
            {
                Component c = this as Component;
                if (c != null && c.m_GameObject != null) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public int GetInstanceID() { return m_InstanceID; }

        public override int GetHashCode() { return m_InstanceID; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (ReferenceEquals(o, null) && other != null) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsNullOrDestroyed(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = IsNullOrDestroyed(a), bNull = IsNullOrDestroyed(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
        public static implicit operator bool(Object exists) { return !IsNullOrDestroyed(exists); }

        // ---- Destroy ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        /// <summary>Destroyed at the end of the current frame (or the first frame end after t seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored here, and every object that is not already destroyed
        /// goes to EngineLoop.DestroyNow. Unity refuses to destroy an asset unless this flag is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDestroyed(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target)) return;
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (go.IsPrefabAsset) return;
            go.m_SceneHandle = UnityEngine.SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateCore(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateCore(original, null, false, true, position, rotation);
        }

        static Object InstantiateCore(Object original, Transform parent, bool worldStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (IsNullOrDestroyed(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceComponent != null) sourceGo = sourceComponent.gameObject;
            if (sourceGo != null)
            {
                Dictionary<Object, Object> map;
                GameObject clone = Cloner.CloneHierarchy(sourceGo, parent, worldStays, setPose, position, rotation, out map);
                if (sourceComponent != null) return map.TryGetValue(sourceComponent, out Object c) ? c : null;
                return clone;
            }
            Object copy = Cloner.CloneAsset(original);
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        // ---- Finding ----

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return (T)FindFirstObjectByType(typeof(T), FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)FindFirstObjectByType(typeof(T), findObjectsInactive);
        }

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            List<Object> all = EngineLoop.FindObjects(type, findObjectsInactive == FindObjectsInactive.Include, true);
            return all.Count > 0 ? all[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> all = EngineLoop.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) all.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            T[] result = new T[all.Count];
            for (int i = 0; i < all.Count; i++) result[i] = (T)all[i];
            return result;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindFirstObjectByType<T>(); }
    }

    /// <summary>Stand-in for Unity's ScriptableObject: a data asset; Awake/OnEnable run on CreateInstance.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Name = "";
            so.SendAwakeAndEnable();
            return so;
        }

        internal void SendAwakeAndEnable()
        {
            Messages.Invoke(this, Messages.Find(GetType(), "Awake", 0));
            Messages.Invoke(this, Messages.Find(GetType(), "OnEnable", 0));
        }

        internal void SendDisableAndDestroy()
        {
            Messages.Invoke(this, Messages.Find(GetType(), "OnDisable", 0));
            Messages.Invoke(this, Messages.Find(GetType(), "OnDestroy", 0));
        }
    }

    /// <summary>
    /// Stub-only: objects created inside the scope are prefab assets (not in a scene, no messages, not
    /// found by Find/FindObjectsByType). Instantiate one outside the scope to get a live object.
    /// </summary>
    public sealed class PrefabScope : IDisposable
    {
        static int s_Depth;
        bool m_Disposed;

        public PrefabScope() { s_Depth++; }

        public static bool IsActive => s_Depth > 0;

        internal static void ResetDepth() { s_Depth = 0; }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (s_Depth > 0) s_Depth--;
        }
    }
}
