// Replacement for FishNet's FishNet.Component.Transforming.NetworkTransform (see README): in one process the
// host client shows the server's own transform, so nothing is sent or received: the settings, Teleport and
// ForceSend change nothing and OnDataReceived is never raised here.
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
            public Vector3 Position;
        }

        public delegate void DataReceivedChanged(TransformData prev, TransformData next);

        /// <summary>Raised on a client that receives transform data from the server (a remote client only).</summary>
        public event DataReceivedChanged OnDataReceived;

        public void SetSynchronizePosition(bool value) { }

        public void SetSynchronizeRotation(bool value) { }

        public void SetSynchronizeScale(bool value) { }

        public void SetInterpolation(ushort value) { }

        /// <summary>The next state is a teleport: receivers snap to it.</summary>
        public void Teleport() { }

        /// <summary>The current state goes out on the next tick even if unchanged.</summary>
        public void ForceSend() { }
    }
}
