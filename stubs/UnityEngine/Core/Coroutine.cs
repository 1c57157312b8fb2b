// Stand-in for Unity's coroutines, yield instructions and Invoke (see README); message lookup by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { m_WaitUntil = -1; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, Fixed, EndOfFrame, Other }

        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Wait m_Wait;
        internal int m_ResumeFrame;
        internal double m_ResumeTime;
        internal Coroutine m_WaitingOn;
        internal List<Coroutine> m_Waiters;
        internal bool m_Done;
        internal bool m_Running;

        internal Coroutine()
        {
        }
    }

    /// <summary>Engine side of coroutines: started, resumed by the frame loop phases, stopped.</summary>
    internal static class Coroutines
    {
        internal static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            GameObject go = owner.gameObject;
            if (owner.m_Destroyed || go == null || go.m_Destroyed || go.m_IsPrefabAsset || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine();
            c.m_Owner = owner;
            c.m_Stack.Push(routine);
            s_All.Add(c);
            Resume(c);
            return c;
        }

        internal static void Resume(Coroutine c)
        {
            if (c.m_Running) return;
            c.m_Running = true;
            try
            {
                while (!c.m_Done)
                {
                    IEnumerator top = c.m_Stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e, c.m_Owner);
                        Finish(c, false);
                        return;
                    }
                    if (c.m_Done) return;
                    if (!moved)
                    {
                        c.m_Stack.Pop();
                        if (c.m_Stack.Count == 0)
                        {
                            Finish(c, true);
                            return;
                        }
                        continue;
                    }
                    object y = top.Current;
                    if (y == null)
                    {
                        WaitFrames(c);
                        return;
                    }
                    if (y is WaitForSeconds ws)
                    {
                        c.m_Wait = Coroutine.Wait.Seconds;
                        c.m_ResumeFrame = Time.frameCount + 1;
                        c.m_ResumeTime = Time.timeAsDouble + ws.m_Seconds;
                        return;
                    }
                    if (y is WaitForFixedUpdate)
                    {
                        c.m_Wait = Coroutine.Wait.Fixed;
                        return;
                    }
                    if (y is WaitForEndOfFrame)
                    {
                        c.m_Wait = Coroutine.Wait.EndOfFrame;
                        return;
                    }
                    if (y is Coroutine other)
                    {
                        if (other.m_Done) continue;
                        c.m_Wait = Coroutine.Wait.Other;
                        c.m_WaitingOn = other;
                        if (other.m_Waiters == null) other.m_Waiters = new List<Coroutine>();
                        other.m_Waiters.Add(c);
                        return;
                    }
                    if (y is IEnumerator nested)
                    {
                        c.m_Stack.Push(nested);
                        continue;
                    }
                    WaitFrames(c);
                    return;
                }
            }
            finally
            {
                c.m_Running = false;
            }
        }

        static void WaitFrames(Coroutine c)
        {
            c.m_Wait = Coroutine.Wait.Frame;
            c.m_ResumeFrame = Time.frameCount + 1;
        }

        static void Finish(Coroutine c, bool wakeWaiters)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            s_All.Remove(c);
            if (c.m_WaitingOn != null && c.m_WaitingOn.m_Waiters != null) c.m_WaitingOn.m_Waiters.Remove(c);
            if (!wakeWaiters || c.m_Waiters == null) return;
            List<Coroutine> waiters = c.m_Waiters;
            c.m_Waiters = null;
            foreach (Coroutine w in waiters)
            {
                if (w.m_Done || w.m_WaitingOn != c) continue;
                w.m_WaitingOn = null;
                if (CanRun(w)) Resume(w);
                else WaitFrames(w);
            }
        }

        static bool CanRun(Coroutine c)
        {
            MonoBehaviour o = c.m_Owner;
            return !o.m_Destroyed && o.m_GameObject != null && !o.m_GameObject.m_Destroyed && o.m_GameObject.activeInHierarchy;
        }

        /// <summary>Resumes the coroutines whose wait ends in this phase of the frame.</summary>
        internal static void RunPhase(Coroutine.Wait phase)
        {
            if (s_All.Count == 0) return;
            Coroutine[] snapshot = s_All.ToArray();
            int frame = Time.frameCount;
            foreach (Coroutine c in snapshot)
            {
                if (c.m_Done || c.m_Running) continue;
                if (!CanRun(c))
                {
                    Finish(c, false);
                    continue;
                }
                bool ready = false;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.Frame:
                        ready = phase == Coroutine.Wait.Frame && frame >= c.m_ResumeFrame;
                        break;
                    case Coroutine.Wait.Seconds:
                        ready = phase == Coroutine.Wait.Frame && frame >= c.m_ResumeFrame && Time.timeAsDouble >= c.m_ResumeTime - 1e-9;
                        break;
                    case Coroutine.Wait.Fixed:
                        ready = phase == Coroutine.Wait.Fixed;
                        break;
                    case Coroutine.Wait.EndOfFrame:
                        ready = phase == Coroutine.Wait.EndOfFrame;
                        break;
                }
                if (ready) Resume(c);
            }
        }

        /// <summary>
        /// The owner argument is ignored in this stub, so a coroutine is stopped whichever
        /// behaviour passes it, unlike Unity, where a coroutine is stopped only through the
        /// MonoBehaviour that started it.
        /// </summary>
        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null)
            {
                Debug.LogError("StopCoroutine called with a null routine.");
                return;
            }
            if (!routine.m_Done) Finish(routine, false);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_All.ToArray())
            {
                if (c.m_Owner == (object)owner) Finish(c, false);
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine c in s_All) c.m_Done = true;
            s_All.Clear();
        }
    }

    /// <summary>Engine side of MonoBehaviour.Invoke / InvokeRepeating (scaled time).</summary>
    internal static class Invokes
    {
        sealed class Entry
        {
            public MonoBehaviour Target;
            public string Method;
            public double Time;
            public float Repeat;
            public bool Cancelled;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_Entries.Add(new Entry { Target = target, Method = method, Time = UnityEngine.Time.timeAsDouble + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour target, string method)
        {
            foreach (Entry e in s_Entries)
            {
                if (e.Target == (object)target && (method == null || e.Method == method)) e.Cancelled = true;
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        internal static void Run()
        {
            if (s_Entries.Count == 0) return;
            double now = UnityEngine.Time.timeAsDouble;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled) continue;
                MonoBehaviour t = e.Target;
                if (t.m_Destroyed || t.m_GameObject == null || t.m_GameObject.m_Destroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (now < e.Time - 1e-9 || !t.m_GameObject.activeInHierarchy) continue;
                // A repeat rate of zero or less makes this stub run the method once, like Invoke,
                // unlike Unity, where InvokeRepeating rejects such a rate with an exception.
                if (e.Repeat > 0f) e.Time += e.Repeat;
                else e.Cancelled = true;
                MethodInfo mi = Messages.Find(t.GetType(), e.Method, 0);
                if (mi == null)
                {
                    Debug.LogError("Trying to Invoke method: " + t.GetType().Name + "." + e.Method + " couldn't be called.");
                    e.Cancelled = true;
                    continue;
                }
                Messages.Invoke(t, mi);
            }
            s_Entries.RemoveAll(x => x.Cancelled);
        }

        internal static void Clear() { s_Entries.Clear(); }
    }

    /// <summary>Unity messages found by name on the type and its base types (public or not), cached per type.</summary>
    internal static class Messages
    {
        internal sealed class Table
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
        }

        static readonly Dictionary<Type, Table> s_Tables = new Dictionary<Type, Table>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static Table For(Type t)
        {
            if (s_Tables.TryGetValue(t, out Table table)) return table;
            table = new Table
            {
                Awake = Find(t, "Awake", 0),
                OnEnable = Find(t, "OnEnable", 0),
                Start = Find(t, "Start", 0),
                Update = Find(t, "Update", 0),
                FixedUpdate = Find(t, "FixedUpdate", 0),
                LateUpdate = Find(t, "LateUpdate", 0),
                OnGUI = Find(t, "OnGUI", 0),
                OnDisable = Find(t, "OnDisable", 0),
                OnDestroy = Find(t, "OnDestroy", 0),
                OnApplicationQuit = Find(t, "OnApplicationQuit", 0)
            };
            DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            table.Order = order != null ? order.order : 0;
            s_Tables[t] = table;
            return table;
        }

        /// <summary>Instance method by name with argCount parameters (-1: any count), most derived first.</summary>
        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (s_Methods.TryGetValue(key, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    if (argCount >= 0 && m.GetParameters().Length != argCount) continue;
                    found = m;
                    break;
                }
                if (found != null) break;
            }
            s_Methods[key] = found;
            return found;
        }

        /// <summary>Calls a message; an exception is logged like Unity does and the caller goes on.</summary>
        internal static object Invoke(Object target, MethodInfo method, params object[] args)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, args != null && args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
            return null;
        }
    }
}
