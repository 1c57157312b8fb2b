// Replacement for FishNet's FishNet.Object.Synchronizing SyncVar<T> (see README): a value the server owns.
// As in FishNet on a host, a change raises OnChange twice: asServer true at once (or after OnStartServer when
// set before), then asServer false for the host client once its side of the object has started. Settings are
// accepted and dropped: nothing is sent, the client reads the same instance.
using System;
using System.Collections.Generic;
using FishNet.Transporting;

namespace FishNet.Object.Synchronizing
{
    public struct SyncTypeSettings
    {
        public SyncTypeSettings(float sendRate)
        {
        }

        public SyncTypeSettings(float sendRate, Channel channel)
        {
        }
    }

    /// <summary>Base of the synchronized types a NetworkBehaviour holds in its fields.</summary>
    public abstract class SyncBase
    {
        public NetworkBehaviour NetworkBehaviour { get; private set; }

        internal NetworkBehaviour Owner => NetworkBehaviour;

        internal void Bind(NetworkBehaviour behaviour)
        {
            NetworkBehaviour = behaviour;
        }

        internal abstract SyncBase CreateFresh();

        /// <summary>After the start callbacks of one side: changes made before it started are raised.</summary>
        internal abstract void OnStartCallback(bool asServer);

        /// <summary>The host client's side stopped: it will be sent the current values again.</summary>
        internal abstract void OnStopClient();
    }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        private readonly T _initialValue;
        private T _value;
        private T _clientValue;
        private bool _serverChangePending;
        private T _serverPendingPrevious;

        public SyncVar() : this(default(T))
        {
        }

        public SyncVar(SyncTypeSettings settings) : this(default(T))
        {
        }

        public SyncVar(T initialValue)
        {
            _initialValue = initialValue;
            _value = initialValue;
            _clientValue = initialValue;
        }

        /// <summary>Raised with the previous and new value and which side saw the change.</summary>
        public event OnChanged OnChange;

        public T Value
        {
            get => _value;
            set => SetValue(value);
        }

        private void SetValue(T next)
        {
            NetworkBehaviour nb = NetworkBehaviour;
            // As FishNet: values are not changed while the object is being despawned.
            if (nb != null && nb.IsDeinitializing)
                return;
            T previous = _value;
            if (EqualityComparer<T>.Default.Equals(previous, next))
                return;
            _value = next;

            if (nb != null && nb.OnStartServerCalled)
            {
                OnChange?.Invoke(previous, next, true);
            }
            else if (!_serverChangePending)
            {
                _serverChangePending = true;
                _serverPendingPrevious = previous;
            }

            if (nb != null && nb.OnStartClientCalled)
                PushToClient();
        }

        private void PushToClient()
        {
            if (EqualityComparer<T>.Default.Equals(_clientValue, _value))
                return;
            T previous = _clientValue;
            _clientValue = _value;
            OnChange?.Invoke(previous, _value, false);
        }

        internal override SyncBase CreateFresh()
        {
            return new SyncVar<T>(_initialValue);
        }

        internal override void OnStartCallback(bool asServer)
        {
            if (!asServer)
            {
                PushToClient();
                return;
            }
            if (!_serverChangePending)
                return;
            _serverChangePending = false;
            if (!EqualityComparer<T>.Default.Equals(_serverPendingPrevious, _value))
                OnChange?.Invoke(_serverPendingPrevious, _value, true);
        }

        internal override void OnStopClient()
        {
            _clientValue = _initialValue;
        }

        public override string ToString()
        {
            return _value?.ToString() ?? string.Empty;
        }
    }
}
