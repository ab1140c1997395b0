// Stand-in for FishNet (FishNet.Managing.NetworkManager, .Transporting.TransportManager, .Timing.TimeManager):
// the component that owns the server and client managers, hands them its transport and drives it each frame.
using System;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public TransportManager TransportManager { get; private set; }

        private void Awake()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            TimeManager = new TimeManager();
            TransportManager = new TransportManager(this);
            // A transport already on this GameObject is the one used.
            var transport = GetComponent<Transport>();
            // With no Transport component on the GameObject, no transport is set and Update and
            // LateUpdate drive nothing; FishNet instead adds its default Tugboat transport.
            if (transport != null) TransportManager.Transport = transport;
        }

        private void Update()
        {
            var t = TransportManager.Transport;
            if (t != null)
            {
                if (t.GetConnectionState(true) != LocalConnectionState.Stopped) t.IterateIncoming(true);
                if (t.GetConnectionState(false) != LocalConnectionState.Stopped) t.IterateIncoming(false);
            }
            TimeManager.Advance(Time.unscaledDeltaTime);
        }

        private void LateUpdate()
        {
            var t = TransportManager.Transport;
            if (t == null) return;
            if (t.GetConnectionState(true) != LocalConnectionState.Stopped) t.IterateOutgoing(true);
            if (t.GetConnectionState(false) != LocalConnectionState.Stopped) t.IterateOutgoing(false);
        }
    }
}

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        private readonly NetworkManager _manager;
        private Transport _transport;

        internal TransportManager(NetworkManager manager) { _manager = manager; }

        // Setting a transport initializes it as index 0 and routes its events to the server and client managers.
        public Transport Transport
        {
            get => _transport;
            set
            {
                if (ReferenceEquals(_transport, value)) return;
                if (!ReferenceEquals(_transport, null)) Hook(_transport, false);
                _transport = value;
                if (value == null) return;
                value.Initialize(_manager, 0);
                Hook(value, true);
            }
        }

        private void Hook(Transport t, bool on)
        {
            var server = _manager.ServerManager;
            var client = _manager.ClientManager;
            if (on)
            {
                t.OnServerConnectionState += server.OnTransportServerState;
                t.OnRemoteConnectionState += server.OnTransportRemoteState;
                t.OnServerReceivedData += server.OnTransportReceived;
                t.OnClientConnectionState += client.OnTransportClientState;
                t.OnClientReceivedData += client.OnTransportReceived;
            }
            else
            {
                t.OnServerConnectionState -= server.OnTransportServerState;
                t.OnRemoteConnectionState -= server.OnTransportRemoteState;
                t.OnServerReceivedData -= server.OnTransportReceived;
                t.OnClientConnectionState -= client.OnTransportClientState;
                t.OnClientReceivedData -= client.OnTransportReceived;
            }
        }
    }
}

namespace FishNet.Managing.Timing
{
    // The tick counts whole tick intervals of unscaled time since the NetworkManager woke.
    public sealed class TimeManager
    {
        private double _elapsed;   // time into the current tick

        public ushort TickRate { get; private set; } = 30;
        public uint Tick { get; private set; }
        public double TickDelta => 1d / TickRate;

        internal TimeManager() { }

        public void SetTickRate(ushort value) => TickRate = Math.Max((ushort)1, value);

        public double GetTickPercentAsDouble() => _elapsed / TickDelta;

        internal void Advance(float deltaTime)
        {
            _elapsed += deltaTime;
            uint ticks = (uint)(_elapsed / TickDelta);
            Tick += ticks;
            _elapsed -= ticks * TickDelta;
        }
    }
}
