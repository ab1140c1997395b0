// Stand-in for FishNet (FishNet.Managing.Server.ServerManager): starts and stops the server side of the
// transport, keeps the connected clients, and sends and dispatches broadcasts.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<ushort, Action<NetworkConnection, Reader, Channel>> _dispatch = new Dictionary<ushort, Action<NetworkConnection, Reader, Channel>>();
        private readonly Dictionary<ushort, Delegate> _handlers = new Dictionary<ushort, Delegate>();

        // Every connection is authenticated as soon as it starts: there is no authenticator.
        public Dictionary<int, NetworkConnection> Clients = new Dictionary<int, NetworkConnection>();
        public bool Started { get; private set; }

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        internal ServerManager(NetworkManager manager) { _manager = manager; }

        private Transport Transport => _manager.TransportManager.Transport;

        public bool StartConnection()
        {
            var t = Transport;
            return t != null && t.StartConnection(true);
        }

        // The transports tell their peers when the server stops, so sendDisconnectMessage changes nothing here.
        public bool StopConnection(bool sendDisconnectMessage)
        {
            var t = Transport;
            return t != null && t.StopConnection(true);
        }

        // requireAuthentication: every known connection is authenticated, and data from unknown ones is dropped.
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            ushort key = BroadcastKey<T>.Value;
            _handlers.TryGetValue(key, out var current);
            _handlers[key] = Delegate.Combine(current, handler);
            if (_dispatch.ContainsKey(key)) return;
            _dispatch[key] = (conn, reader, channel) =>
            {
                if (_handlers[key] is not Action<NetworkConnection, T, Channel> handlers) return;
                if (Framing.TryRead(reader.Read<T>, out T message)) handlers(conn, message, channel);
            };
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            ushort key = BroadcastKey<T>.Value;
            if (_handlers.TryGetValue(key, out var current)) _handlers[key] = Delegate.Remove(current, handler);
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive) return;
            Transport.SendToClient((byte)channel, Framing.Frame(message), connection.ClientId);
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) return;
            var data = Framing.Frame(message);
            foreach (var conn in new List<NetworkConnection>(Clients.Values))
                Transport.SendToClient((byte)channel, data, conn.ClientId);
        }

        private void SendToOthers<T>(int exceptId, T message) where T : struct, IBroadcast
        {
            var data = Framing.Frame(message);
            foreach (var conn in new List<NetworkConnection>(Clients.Values))
                if (conn.ClientId != exceptId) Transport.SendToClient((byte)Channel.Reliable, data, conn.ClientId);
        }

        // ---- transport events (hooked by TransportManager) ----

        internal void OnTransportServerState(ServerConnectionStateArgs args)
        {
            Started = args.ConnectionState == LocalConnectionState.Started;
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                foreach (var conn in Clients.Values) conn.IsActive = false;
                Clients.Clear();
            }
            OnServerConnectionState?.Invoke(args);
        }

        internal void OnTransportRemoteState(RemoteConnectionStateArgs args)
        {
            int id = args.ConnectionId;
            if (args.ConnectionState == RemoteConnectionState.Started)
            {
                var conn = new NetworkConnection(_manager, id, true);
                Clients[id] = conn;
                OnRemoteConnectionState?.Invoke(conn, args);
                if (!conn.IsActive) return;   // a handler kicked it
                // As FishNet does for a newly authenticated client: its id, who is here and no start scenes
                // to it, and the news to everybody else.
                Transport.SendToClient((byte)Channel.Reliable, Framing.AuthenticatedFrame(id), id);
                Broadcast(conn, new ConnectedClientsBroadcast { Values = new List<int>(Clients.Keys) });
                Broadcast(conn, new EmptyStartScenesBroadcast());
                // These broadcasts go out on every connect in this stub, while FishNet sends the
                // connected-ids and connection-change broadcasts only while ServerManager.ShareIds
                // is on, which is its default.
                SendToOthers(id, new ClientConnectionChangeBroadcast { Connected = true, Id = id });
            }
            else if (Clients.Remove(id, out var conn))
            {
                conn.IsActive = false;
                OnRemoteConnectionState?.Invoke(conn, args);
                if (Started) SendToOthers(id, new ClientConnectionChangeBroadcast { Connected = false, Id = id });
            }
        }

        // Read at once: the transport reuses its buffer after this returns.
        internal void OnTransportReceived(ServerReceivedDataArgs args)
        {
            if (!Clients.TryGetValue(args.ConnectionId, out var conn)) return;
            var reader = new Reader(args.Data);
            if (!Framing.TryRead(reader.ReadUInt16, out ushort key)) return;
            if (_dispatch.TryGetValue(key, out var dispatch)) dispatch(conn, reader, args.Channel);
        }
    }
}
