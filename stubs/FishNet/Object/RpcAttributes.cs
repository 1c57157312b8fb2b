// Replacement for FishNet's RPC attributes in FishNet.Object (see README). There is no code weaving here: a
// call to an RPC method runs its body where it is called, which is what one process holding the server and
// the host client needs. The attributes keep the settings the game files give them.
using System;

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class RpcAttribute : Attribute
    {
        public bool RunLocally { get; set; }
    }

    /// <summary>Called by a client, runs on the server.</summary>
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    /// <summary>Called by the server, runs on every observing client.</summary>
    public class ObserversRpcAttribute : RpcAttribute
    {
        public bool ExcludeOwner { get; set; }

        public bool ExcludeServer { get; set; }

        public bool BufferLast { get; set; }
    }

    /// <summary>Called by the server, runs on the client given as first argument.</summary>
    public class TargetRpcAttribute : RpcAttribute
    {
    }
}
