// Stand-in for Unity Transport (Unity.Netcode.Transports.UTP, Unity.Networking.Transport,
// Unity.Networking.Transport.Relay). Plain: it keeps what it is given; no socket is opened.
using UnityEngine;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        public string Address { get; set; }
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        public RelayServerData(System.Guid allocationId, string connectionType)
        {
            AllocationId = allocationId;
            ConnectionType = connectionType;
        }

        public System.Guid AllocationId { get; }
        /// <summary>"wss" or "udp".</summary>
        public string ConnectionType { get; }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    using Unity.Networking.Transport.Relay;

    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public bool UseWebSockets { get; set; }
        public ConnectionAddressData ConnectionData;
        /// <summary>Set once the transport is switched to relay.</summary>
        public RelayServerData? RelayData { get; private set; }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress ?? ipv4Address };
        }

        /// <summary>
        /// This only stores the data, whereas Unity also switches the transport's protocol to
        /// relay.
        /// </summary>
        public void SetRelayServerData(RelayServerData serverData) => RelayData = serverData;
    }
}
