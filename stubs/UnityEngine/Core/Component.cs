// Stand-in for Unity's Component, Behaviour and MonoBehaviour (see README): component access, enabled
// state, coroutines and Invoke.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        public bool CompareTag(string tag) { return m_GameObject.CompareTag(tag); }

        /// <summary>Stub hook: the component is on its GameObject and its fields are set (before Awake).</summary>
        internal virtual void OnAttached()
        {
        }

        /// <summary>Stub hook: the component or its GameObject is being destroyed.</summary>
        internal virtual void OnDetached()
        {
        }

        /// <summary>Stub hook: the GameObject became active or inactive in the hierarchy (SetActive, SetParent).</summary>
        internal virtual void OnActiveInHierarchyChanged(bool active)
        {
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(false); }

        public void SendMessage(string methodName, SendMessageOptions options) { m_GameObject.SendMessage(methodName, options); }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChanged();
            }
        }

        /// <summary>Enabled, on an active object in a scene (prefab assets report false).</summary>
        public bool isActiveAndEnabled
        {
            get
            {
                if (!m_Enabled || m_GameObject == null || m_Destroyed || m_GameObject.m_IsPrefabAsset) return false;
                return m_GameObject.activeInHierarchy;
            }
        }

        internal virtual void OnEnabledChanged()
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;
        internal bool m_Registered;
        internal Messages.Table m_Messages;

        internal override void OnEnabledChanged()
        {
            if (!m_Awoken || m_Destroyed || !EngineLoop.CanSendMessages(m_GameObject)) return;
            if (m_Enabled) EngineLoop.SendOnEnable(this);
            else EngineLoop.SendOnDisable(this);
        }

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { Coroutines.Stop(this, routine); }

        // ---- Invoke ----

        public void Invoke(string methodName, float time) { Invokes.Add(this, methodName, time, -1f); }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
