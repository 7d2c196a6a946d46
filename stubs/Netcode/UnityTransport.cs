// Stand-in for Unity Transport (UnityTransport and RelayServerData): holds the address and port the NetworkManager's TCP link uses.
using Unity.Networking.Transport.Relay;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        string address = "127.0.0.1", listenAddress;
        ushort port = 7777;
        RelayServerData? relay;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address;
            this.port = port;
            this.listenAddress = listenAddress;
            relay = null;
        }

        /// <summary>Host and joiner both use the Relay endpoint (the stand-in Relay points it at the host).</summary>
        public void SetRelayServerData(RelayServerData serverData) { relay = serverData; }

        internal string ConnectAddress => relay.HasValue ? relay.Value.Address : address;
        internal string ListenAddress => relay.HasValue ? relay.Value.Address : string.IsNullOrEmpty(listenAddress) ? address : listenAddress;
        internal ushort Port => relay.HasValue ? relay.Value.Port : port;
    }
}

namespace Unity.Networking.Transport.Relay
{
    /// <summary>The endpoint of a Relay allocation.</summary>
    public struct RelayServerData
    {
        public readonly string Address;
        public readonly ushort Port;

        public RelayServerData(string address, ushort port)
        {
            Address = address;
            Port = port;
        }
    }
}
