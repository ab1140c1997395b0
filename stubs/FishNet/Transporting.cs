// Stand-in for FishNet (FishNet.Transporting): the transport base class the plug-in's transports derive
// from, the connection-state enums, Channel and the event argument structs.
using System;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum LocalConnectionState
    {
        Stopped = 1,
        Stopping = 2,
        Starting = 4,
        Started = 8,
    }

    public enum RemoteConnectionState
    {
        Stopped = 0,
        Started = 2,
    }

    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    public struct ServerReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int ConnectionId;
        public int TransportIndex;

        public ServerReceivedDataArgs(ArraySegment<byte> data, Channel channel, int connectionId, int transportIndex)
        {
            Data = data;
            Channel = channel;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    public struct ClientReceivedDataArgs
    {
        public ArraySegment<byte> Data;
        public Channel Channel;
        public int TransportIndex;

        public ClientReceivedDataArgs(ArraySegment<byte> data, Channel channel, int transportIndex)
        {
            Data = data;
            Channel = channel;
            TransportIndex = transportIndex;
        }
    }

    // A transport moves bytes for one NetworkManager; the NetworkManager drives it each frame.
    public abstract class Transport : MonoBehaviour
    {
        public int Index { get; private set; }

        public virtual void Initialize(NetworkManager networkManager, int transportIndex)
        {
            // Only the index is kept; FishNet's Transport also stores the networkManager argument
            // in a NetworkManager property, which this stub does not have.
            Index = transportIndex;
        }

        public abstract event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public abstract event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public abstract event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        public abstract event Action<ClientReceivedDataArgs> OnClientReceivedData;
        public abstract event Action<ServerReceivedDataArgs> OnServerReceivedData;

        // Transports that connect to an address override these two.
        public virtual string GetClientAddress() => string.Empty;
        public virtual void SetClientAddress(string address) { }

        public abstract string GetConnectionAddress(int connectionId);
        public abstract LocalConnectionState GetConnectionState(bool server);
        public abstract RemoteConnectionState GetConnectionState(int connectionId);
        public abstract int GetMTU(byte channel);

        public abstract void HandleClientConnectionState(ClientConnectionStateArgs connectionStateArgs);
        public abstract void HandleServerConnectionState(ServerConnectionStateArgs connectionStateArgs);
        public abstract void HandleRemoteConnectionState(RemoteConnectionStateArgs connectionStateArgs);
        public abstract void HandleClientReceivedDataArgs(ClientReceivedDataArgs receivedDataArgs);
        public abstract void HandleServerReceivedDataArgs(ServerReceivedDataArgs receivedDataArgs);

        public abstract void IterateIncoming(bool asServer);
        public abstract void IterateOutgoing(bool asServer);

        public abstract void SendToServer(byte channelId, ArraySegment<byte> segment);
        public abstract void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId);

        public abstract bool StartConnection(bool server);
        public abstract bool StopConnection(bool server);
        public abstract bool StopConnection(int connectionId, bool immediately);
        public abstract void Shutdown();
    }
}
