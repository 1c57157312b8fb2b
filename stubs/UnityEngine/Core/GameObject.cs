// Stand-in for Unity's UnityEngine.GameObject (see README): component list, activation, tags, layers,
// Find*, SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;
        internal bool m_IsPrefabAsset;

        public GameObject(string name)
        {
            Init(name, typeof(Transform));
        }

        public GameObject(string name, params Type[] components)
        {
            Init(name, typeof(Transform));
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>Engine-side: a new object whose transform has the given type (used by Instantiate).</summary>
        internal static GameObject CreateWithTransform(string name, Type transformType)
        {
            GameObject go = new GameObject(name, (Type[])null, transformType);
            return go;
        }

        GameObject(string name, Type[] unused, Type transformType)
        {
            Init(name, transformType);
        }

        void Init(string name, Type transformType)
        {
            m_Name = name ?? "";
            m_IsPrefabAsset = PrefabScope.IsActive;
            Transform t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            EngineLoop.RegisterGameObject(this);
            t.OnAttached();
        }

        /// <summary>Stub-only: true for objects built inside a PrefabScope (assets, not in any scene).</summary>
        public bool IsPrefabAsset => m_IsPrefabAsset;

        public Transform transform => m_Transform;

        public int layer
        {
            get { return m_Layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any string is accepted as a tag in this stub, with null or empty stored as
            // "Untagged", unlike Unity, which throws for a tag that is not defined in the tag
            // manager.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        /// <summary>
        /// This is a plain string comparison in this stub, so a tag that is not defined just gives
        /// false, unlike Unity, which also logs an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) { return m_Tag == tag; }

        public Scene scene
        {
            get
            {
                if (m_IsPrefabAsset) return default(Scene);
                return new Scene(m_Transform.root.gameObject.m_SceneHandle);
            }
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                Transform t = m_Transform;
                while (t != null)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                    t = t.m_Parent;
                }
                return true;
            }
        }

        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            if (m_Destroyed)
            {
                m_ActiveSelf = value;
                return;
            }
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(m_Transform, subtree);
            bool[] before = new bool[subtree.Count];
            for (int i = 0; i < subtree.Count; i++) before[i] = subtree[i].activeInHierarchy;
            m_ActiveSelf = value;
            EngineLoop.ApplyActivationChanges(subtree, before);
        }

        internal static void CollectSubtree(Transform t, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            for (int i = 0; i < t.m_Children.Count; i++) CollectSubtree(t.m_Children[i], list);
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (componentType.IsAbstract)
            {
                Debug.LogError("Cannot add component of type '" + componentType.Name + "' because it is abstract. Add component of type that is derived from '" + componentType.Name + "' instead.");
                return null;
            }
            if (m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                foreach (Component existing in m_Components)
                {
                    if (existing != null && IsSameDisallowGroup(existing.GetType(), componentType))
                    {
                        Debug.LogWarning("The component " + componentType.Name + " can't be added to '" + name + "' because it already contains the same component.");
                        return null;
                    }
                }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                AddRequired(req.m_Type0);
                AddRequired(req.m_Type1);
            }
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAttached();
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && EngineLoop.CanSendMessages(this)) EngineLoop.ActivateBehaviour(mb);
            return c;
        }

        static bool IsSameDisallowGroup(Type existing, Type adding)
        {
            // Unity forbids a second component of the class that carries the attribute (or a subclass of it).
            for (Type t = adding; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && t.IsAssignableFrom(existing)) return true;
            }
            return false;
        }

        void AddRequired(Type t)
        {
            if (t == null || GetComponent(t) != null) return;
            if (t.IsAbstract) return;
            AddComponent(t);
        }

        Component ReplaceTransform(Type transformType)
        {
            Transform old = m_Transform;
            if (transformType.IsInstanceOfType(old)) return old;
            Transform t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform child in t.m_Children) child.m_Parent = t;
            if (old.m_Parent != null)
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                if (index >= 0) old.m_Parent.m_Children[index] = t;
            }
            old.OnDetached();
            old.m_Destroyed = true;
            old.m_Children.Clear();
            m_Components[m_Components.FindIndex(c => ReferenceEquals(c, old))] = t;
            m_Transform = t;
            t.OnAttached();
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T found && !c.m_Destroyed) return found;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (c is T found && !c.m_Destroyed) results.Add(found);
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return FindInChildren<T>(m_Transform, includeInactive);
        }

        static T FindInChildren<T>(Transform t, bool includeInactive)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return default(T);
            T found = go.GetComponent<T>();
            if (found != null) return found;
            for (int i = 0; i < t.m_Children.Count; i++)
            {
                found = FindInChildren<T>(t.m_Children[i], includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            List<GameObject> all = new List<GameObject>();
            CollectSubtree(m_Transform, all);
            foreach (GameObject go in all)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                {
                    if (c is T found && !c.m_Destroyed) results.Add(found);
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // ---- Messages ----

        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = EngineLoop.SendMessageTo(this, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        // ---- Static finds (live scene objects only) ----

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') < 0)
            {
                foreach (GameObject go in EngineLoop.LiveGameObjects())
                {
                    if (go.m_Name == name && go.activeInHierarchy) return go;
                }
                return null;
            }
            bool rootOnly = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (!go.activeInHierarchy || go.m_Name != parts[parts.Length - 1]) continue;
                Transform t = go.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.m_Parent;
                    if (t == null || t.m_GameObject.m_Name != parts[i]) { ok = false; break; }
                }
                if (ok && rootOnly && t.m_Parent != null) ok = false;
                if (ok) return go;
            }
            return null;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws
        /// a UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in EngineLoop.LiveGameObjects())
            {
                if (go.m_Tag == tag && go.activeInHierarchy) list.Add(go);
            }
            return list.ToArray();
        }
    }
}
