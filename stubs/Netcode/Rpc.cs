// Stand-in for Netcode for GameObjects' universal Rpc types: RpcAttribute, SendTo, RpcParams, RpcTarget.
using System;

namespace Unity.Netcode
{
    public enum SendTo { Server, NotServer, Owner, NotOwner, Everyone, ClientsAndHost, SpecifiedInParams }

    public enum RpcDelivery { Reliable, Unreliable }

    public enum RpcTargetUse { Temp, Persistent }

    /// <summary>Marks a method whose calls go through the netcode dispatcher (see the weaver in Netcode/Weaver).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target;
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public RpcAttribute(SendTo target) { Target = target; }
    }

    /// <summary>A set of client ids an Rpc sent with SendTo.SpecifiedInParams goes to.</summary>
    public class BaseRpcTarget
    {
        internal readonly ulong[] Ids;
        internal BaseRpcTarget(params ulong[] ids) { Ids = ids; }
    }

    public class RpcTarget
    {
        internal RpcTarget() { }
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(clientId);
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
