using System;
using System.Collections.Generic;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Global message bus. Each broadcast reaches the listeners registered for the event's runtime
    /// type, in the order they were added. A listener added or removed during a broadcast does not
    /// change that broadcast, since a delegate never changes once made.
    /// </summary>
    public static class EventManager
    {
        private static readonly Dictionary<Type, Action<GameEvent>> s_Events = new Dictionary<Type, Action<GameEvent>>();
        // Each handler's wrapper, so RemoveListener can take out what AddListener put in.
        private static readonly Dictionary<Delegate, Action<GameEvent>> s_Wrappers = new Dictionary<Delegate, Action<GameEvent>>();

        /// <summary>
        /// Adding the same handler twice is ignored, so one broadcast never calls it twice.
        /// </summary>
        public static void AddListener<T>(Action<T> evt) where T : GameEvent
        {
            if (s_Wrappers.ContainsKey(evt))
                return;

            Action<GameEvent> wrapper = e => evt((T)e);
            s_Wrappers[evt] = wrapper;
            s_Events.TryGetValue(typeof(T), out var listeners);
            s_Events[typeof(T)] = listeners + wrapper;
        }

        public static void RemoveListener<T>(Action<T> evt) where T : GameEvent
        {
            if (!s_Wrappers.Remove(evt, out var wrapper))
                return;

            s_Events[typeof(T)] -= wrapper;
        }

        public static void Broadcast(GameEvent evt)
        {
            if (s_Events.TryGetValue(evt.GetType(), out var listeners))
                listeners?.Invoke(evt);
        }
    }
}
