using System;
using System.Collections.Generic;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Global message bus. Each broadcast reaches the listeners registered for the event's runtime
    /// type, in the order they were added.
    /// </summary>
    public static class EventManager
    {
        private sealed class Listener
        {
            public Delegate Original;
            public Action<GameEvent> Invoke;
        }

        private static readonly Dictionary<Type, List<Listener>> s_Listeners = new Dictionary<Type, List<Listener>>();

        /// <summary>
        /// Adding the same handler twice is ignored, so one broadcast never calls it twice.
        /// </summary>
        public static void AddListener<T>(Action<T> evt) where T : GameEvent
        {
            if (evt == null)
                return;

            if (!s_Listeners.TryGetValue(typeof(T), out var list))
            {
                list = new List<Listener>();
                s_Listeners[typeof(T)] = list;
            }

            // Delegates compare by target and method, so a handler made again from the same
            // method group is recognised as already present.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Original.Equals(evt))
                    return;
            }

            list.Add(new Listener { Original = evt, Invoke = e => evt((T)e) });
        }

        public static void RemoveListener<T>(Action<T> evt) where T : GameEvent
        {
            if (evt == null || !s_Listeners.TryGetValue(typeof(T), out var list))
                return;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Original.Equals(evt))
                    list.RemoveAt(i);
            }
        }

        public static void Broadcast(GameEvent evt)
        {
            if (evt == null || !s_Listeners.TryGetValue(evt.GetType(), out var list) || list.Count == 0)
                return;

            // A snapshot is walked, so a listener that adds or removes listeners while handling
            // the event does not disturb this broadcast.
            Listener[] snapshot = list.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
                snapshot[i].Invoke(evt);
        }
    }
}
