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

        // Each array is replaced, never changed in place, when a listener is added or removed, so a
        // broadcast can walk the array it read without copying it.
        private static readonly Dictionary<Type, Listener[]> s_Listeners = new Dictionary<Type, Listener[]>();

        /// <summary>
        /// Adding the same handler twice is ignored, so one broadcast never calls it twice.
        /// </summary>
        public static void AddListener<T>(Action<T> evt) where T : GameEvent
        {
            if (evt == null)
                return;

            s_Listeners.TryGetValue(typeof(T), out var list);
            list ??= Array.Empty<Listener>();

            // Delegates compare by target and method, so a handler made again from the same
            // method group is recognised as already present.
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].Original.Equals(evt))
                    return;
            }

            var grown = new Listener[list.Length + 1];
            Array.Copy(list, grown, list.Length);
            grown[list.Length] = new Listener { Original = evt, Invoke = e => evt((T)e) };
            s_Listeners[typeof(T)] = grown;
        }

        public static void RemoveListener<T>(Action<T> evt) where T : GameEvent
        {
            if (evt == null || !s_Listeners.TryGetValue(typeof(T), out var list))
                return;

            Listener[] kept = Array.FindAll(list, l => !l.Original.Equals(evt));
            if (kept.Length != list.Length)
                s_Listeners[typeof(T)] = kept;
        }

        public static void Broadcast(GameEvent evt)
        {
            if (evt == null || !s_Listeners.TryGetValue(evt.GetType(), out var list))
                return;

            // The array read here is never changed, so a listener that adds or removes listeners
            // while handling the event does not disturb this broadcast.
            for (int i = 0; i < list.Length; i++)
                list[i].Invoke(evt);
        }
    }
}
