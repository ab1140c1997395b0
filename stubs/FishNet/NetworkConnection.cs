// Stand-in for FishNet (FishNet.Connection.NetworkConnection): one client as the server or a client sees it.
using FishNet.Managing;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        private readonly NetworkManager _manager;   // null for the other clients a client knows of
        private readonly bool _asServer;

        public int ClientId { get; }
        public bool IsActive { get; internal set; }

        internal NetworkConnection(NetworkManager manager, int clientId, bool asServer)
        {
            _manager = manager;
            _asServer = asServer;
            ClientId = clientId;
            IsActive = clientId >= 0;
        }

        // On the server this kicks the client through the transport; on a client, its own connection stops it.
        public void Disconnect(bool immediately)
        {
            if (!IsActive || _manager == null) return;
            if (!_asServer) { _manager.ClientManager.StopConnection(); return; }
            var transport = _manager.TransportManager.Transport;
            if (transport != null) transport.StopConnection(ClientId, immediately);
        }
    }
}
