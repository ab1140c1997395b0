// Stand-in for FishNet (FishNet.Managing.Client.ClientManager): starts and stops the client side of the
// transport, learns its own connection and the other clients from the server, and sends and dispatches broadcasts.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        private readonly NetworkManager _manager;
        private readonly NetworkConnection _unset;
        private readonly Dictionary<ushort, Action<Reader, Channel>> _dispatch = new Dictionary<ushort, Action<Reader, Channel>>();
        private readonly Dictionary<ushort, Delegate> _handlers = new Dictionary<ushort, Delegate>();

        // The clients on the server, this one included, as the server reports them.
        public Dictionary<int, NetworkConnection> Clients = new Dictionary<int, NetworkConnection>();
        public bool Started { get; private set; }
        // ClientId -1 and not active until the server has told this client its id.
        public NetworkConnection Connection { get; private set; }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        internal ClientManager(NetworkManager manager)
        {
            _manager = manager;
            Connection = _unset = new NetworkConnection(null, -1, false);
            RegisterBroadcast<ConnectedClientsBroadcast>(OnConnectedClients);
            RegisterBroadcast<ClientConnectionChangeBroadcast>(OnClientConnectionChange);
        }

        private Transport Transport => _manager.TransportManager.Transport;

        public bool StartConnection()
        {
            var t = Transport;
            return t != null && t.StartConnection(false);
        }

        public bool StopConnection()
        {
            var t = Transport;
            return t != null && t.StopConnection(false);
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            ushort key = BroadcastKey<T>.Value;
            _handlers.TryGetValue(key, out var current);
            _handlers[key] = Delegate.Combine(current, handler);
            if (_dispatch.ContainsKey(key)) return;
            _dispatch[key] = (reader, channel) =>
            {
                if (_handlers[key] is not Action<T, Channel> handlers) return;
                if (Framing.TryRead(reader.Read<T>, out T message)) handlers(message, channel);
            };
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            ushort key = BroadcastKey<T>.Value;
            if (_handlers.TryGetValue(key, out var current)) _handlers[key] = Delegate.Remove(current, handler);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            // A broadcast while the client is not started is dropped with no message, where
            // FishNet also logs a warning.
            if (!Started) return;
            Transport.SendToServer((byte)channel, Framing.Frame(message));
        }

        private NetworkConnection Known(int id) =>
            id == Connection.ClientId ? Connection : new NetworkConnection(null, id, false);

        private void OnConnectedClients(ConnectedClientsBroadcast msg, Channel channel)
        {
            Clients.Clear();
            if (msg.Values != null)
                foreach (int id in msg.Values) Clients[id] = Known(id);
        }

        private void OnClientConnectionChange(ClientConnectionChangeBroadcast msg, Channel channel)
        {
            if (msg.Connected) Clients[msg.Id] = Known(msg.Id);
            else if (Clients.Remove(msg.Id, out var gone)) gone.IsActive = false;
        }

        // ---- transport events (hooked by TransportManager) ----

        internal void OnTransportClientState(ClientConnectionStateArgs args)
        {
            Started = args.ConnectionState == LocalConnectionState.Started;
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                Connection.IsActive = false;
                Connection = _unset;
                foreach (var conn in Clients.Values) conn.IsActive = false;
                Clients.Clear();
            }
            OnClientConnectionState?.Invoke(args);
        }

        // Read at once: the transport reuses its buffer after this returns.
        internal void OnTransportReceived(ClientReceivedDataArgs args)
        {
            var reader = new Reader(args.Data);
            if (!Framing.TryRead(reader.ReadUInt16, out ushort key)) return;
            if (key == Framing.AuthenticatedKey)
            {
                if (!Framing.TryRead(reader.ReadInt32, out int id)) return;
                Connection = new NetworkConnection(_manager, id, false);
                Clients[id] = Connection;
                return;
            }
            if (_dispatch.TryGetValue(key, out var dispatch)) dispatch(reader, args.Channel);
        }
    }
}
