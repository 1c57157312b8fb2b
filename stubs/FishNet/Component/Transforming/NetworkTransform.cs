// Replacement for FishNet's FishNet.Component.Transforming.NetworkTransform (see README): holds its settings.
// In one process the host client shows the server's own transform, so nothing is sent or received:
// Teleport/ForceSend only record the request and OnDataReceived is never raised here.
using System;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    [DisallowMultipleComponent]
    public sealed class NetworkTransform : NetworkBehaviour
    {
        /// <summary>A transform state as sent over the network.</summary>
        public class TransformData
        {
            public uint Tick;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        public delegate void DataReceivedChanged(TransformData prev, TransformData next);

        [SerializeField]
        private bool _synchronizePosition = true;
        [SerializeField]
        private bool _synchronizeRotation = true;
        [SerializeField]
        private bool _synchronizeScale = true;
        [SerializeField]
        private ushort _interpolation = 2;

        /// <summary>Raised on a client that receives transform data from the server (a remote client only).</summary>
        public event DataReceivedChanged OnDataReceived;

        public bool SynchronizePosition => _synchronizePosition;

        public bool SynchronizeRotation => _synchronizeRotation;

        public bool SynchronizeScale => _synchronizeScale;

        public ushort Interpolation => _interpolation;

        /// <summary>Stub-only: Teleport was called since the last send (observers would snap, not blend).</summary>
        public bool TeleportPending { get; private set; }

        /// <summary>Stub-only: ForceSend was called; the state would go out on the next tick.</summary>
        public bool ForceSendPending { get; private set; }

        public void SetSynchronizePosition(bool value)
        {
            _synchronizePosition = value;
        }

        public void SetSynchronizeRotation(bool value)
        {
            _synchronizeRotation = value;
        }

        public void SetSynchronizeScale(bool value)
        {
            _synchronizeScale = value;
        }

        public void SetInterpolation(ushort value)
        {
            _interpolation = value < 1 ? (ushort)1 : value;
        }

        /// <summary>The next state is a teleport: receivers snap to it.</summary>
        public void Teleport()
        {
            TeleportPending = true;
        }

        /// <summary>The current state goes out on the next tick even if unchanged.</summary>
        public void ForceSend()
        {
            ForceSendPending = true;
        }

        public override void OnStartNetwork()
        {
            if (TimeManager != null)
                TimeManager.OnPostTick += OnPostTick;
        }

        public override void OnStopNetwork()
        {
            if (TimeManager != null)
                TimeManager.OnPostTick -= OnPostTick;
        }

        private void OnPostTick()
        {
            // The server's send point: with no remote world to update, pending requests are consumed.
            if (!isActiveAndEnabled || !IsServerInitialized)
                return;
            TeleportPending = false;
            ForceSendPending = false;
        }
    }
}
