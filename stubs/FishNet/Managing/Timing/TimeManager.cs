// Replacement for FishNet's FishNet.Managing.Timing.TimeManager (see README): the network tick. Runs from its
// own Update while the server or the client is started: unscaled frame time accumulates and every TickDelta
// (1 / TickRate) raises OnTick, OnPostPhysicsSimulation, OnPostTick and advances Tick.
using System;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public enum PhysicsMode : byte
    {
        Unity = 0,
        TimeManager = 1
    }

    public delegate void PhysicsSimulationDel(float delta);

    [DisallowMultipleComponent]
    public sealed class TimeManager : MonoBehaviour
    {
        [SerializeField]
        private ushort _tickRate = 30;
        [SerializeField]
        private bool _allowTickDropping;
        [SerializeField]
        private byte _maximumFrameTicks = 2;
        [SerializeField]
        private PhysicsMode _physicsMode = PhysicsMode.Unity;

        [NonSerialized]
        private double _elapsedTickTime;
        [NonSerialized]
        private NetworkManager _networkManager;

        public event Action OnTick;

        public event Action OnPostTick;

        public event PhysicsSimulationDel OnPostPhysicsSimulation;

        /// <summary>Ticks per second.</summary>
        public ushort TickRate => _tickRate;

        /// <summary>Seconds per tick.</summary>
        public double TickDelta => 1d / _tickRate;

        /// <summary>The network tick, the same on server and host client here.</summary>
        public uint Tick { get; private set; }

        /// <summary>Round trip to the server in milliseconds: 0 for a client in the server's process.</summary>
        public long RoundTripTime { get; private set; }

        public PhysicsMode PhysicsMode => _physicsMode;

        public NetworkManager NetworkManager
        {
            get
            {
                if (_networkManager == null)
                    _networkManager = GetComponent<NetworkManager>();
                return _networkManager;
            }
        }

        /// <summary>Only while offline, as in FishNet.</summary>
        public void SetTickRate(ushort value)
        {
            if (NetworkManager != null && !NetworkManager.IsOffline)
            {
                Debug.LogError("TickRate can only be set while offline.");
                return;
            }
            _tickRate = value == 0 ? (ushort)1 : value;
        }

        public void SetPhysicsMode(PhysicsMode mode)
        {
            _physicsMode = mode;
        }

        /// <summary>Fraction of the current tick that has passed, 0..1.</summary>
        public double GetTickPercentAsDouble()
        {
            double delta = TickDelta;
            return delta <= 0d ? 0d : Math.Min(1d, _elapsedTickTime / delta);
        }

        /// <summary>Going online: the partial tick of an earlier session is dropped.</summary>
        internal void ResetTicks()
        {
            _elapsedTickTime = 0d;
        }

        private void Update()
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || manager.IsOffline)
            {
                _elapsedTickTime = 0d;
                return;
            }
            IncreaseTick(Time.unscaledDeltaTime);
        }

        private void IncreaseTick(double frameTime)
        {
            double delta = TickDelta;
            _elapsedTickTime += frameTime;
            int ticks = (int)Math.Floor(_elapsedTickTime / delta);
            // Tick dropping applies to a client that is not the server: it catches up at most
            // _maximumFrameTicks ticks in one frame and drops the rest.
            if (_allowTickDropping && !NetworkManager.IsServerStarted && ticks > _maximumFrameTicks)
                _elapsedTickTime = delta * _maximumFrameTicks;
            float tickDelta = (float)delta;
            while (_elapsedTickTime >= delta)
            {
                Raise(OnTick);
                if (_physicsMode == PhysicsMode.TimeManager)
                {
                    Raise(OnPostPhysicsSimulation, tickDelta);
                }
                Raise(OnPostTick);
                _elapsedTickTime -= delta;
                Tick++;
                if (NetworkManager == null || NetworkManager.IsOffline)
                    break;
            }
        }

        // Each subscriber runs on its own: one that throws is logged and the tick goes on.
        private static void Raise(Action handlers)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Raise(PhysicsSimulationDel handlers, float delta)
        {
            if (handlers == null)
                return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((PhysicsSimulationDel)handler)(delta);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
