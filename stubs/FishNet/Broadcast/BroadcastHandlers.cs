// Part of the FishNet replacement (see README): the broadcast handlers registered per message type, kept
// the same way by ClientManager and ServerManager.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Broadcast
{
    internal sealed class BroadcastHandlers
    {
        private sealed class Handler
        {
            public Delegate Callback;
            public Action<NetworkConnection, SerializedMessage, Channel> Invoke;
            public bool RequireAuthentication;
        }

        private readonly Dictionary<Type, List<Handler>> _handlers = new Dictionary<Type, List<Handler>>();

        /// <summary>Adds a handler of T's broadcasts (once: the same callback again is ignored).</summary>
        public void Register<T>(Delegate callback, Action<NetworkConnection, SerializedMessage, Channel> invoke,
            bool requireAuthentication)
        {
            if (callback == null)
                return;
            if (!_handlers.TryGetValue(typeof(T), out List<Handler> list))
                _handlers[typeof(T)] = list = new List<Handler>();
            if (list.Any(h => h.Callback.Equals(callback)))
                return;
            list.Add(new Handler { Callback = callback, Invoke = invoke, RequireAuthentication = requireAuthentication });
        }

        public void Unregister<T>(Delegate callback)
        {
            if (callback != null && _handlers.TryGetValue(typeof(T), out List<Handler> list))
                list.RemoveAll(h => h.Callback.Equals(callback));
        }

        /// <summary>Runs the handlers of a type; those requiring authentication only for an authenticated sender.</summary>
        public void Deliver(Type type, NetworkConnection sender, bool senderAuthenticated, SerializedMessage data,
            Channel channel)
        {
            if (!_handlers.TryGetValue(type, out List<Handler> list) || list.Count == 0)
                return;
            foreach (Handler handler in list.ToList())
            {
                if (handler.RequireAuthentication && !senderAuthenticated)
                    continue;
                // Each receiver runs on its own, as across a network: an exception is logged, not thrown
                // into the sender.
                try
                {
                    handler.Invoke(sender, data, channel);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
