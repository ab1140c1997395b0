/*
 * Bridges FishNet to Steam Networking Sockets. The server side opens a P2P listen socket and
 * accepts peers in the status callback. It gives each peer a small integer id, reusing freed ids
 * first, and keeps three maps from id to handle and to SteamID in step. The client side either
 * dials the host's SteamID over P2P or, when the address is unparsable or its own ID, exchanges
 * packets in-process with the local server through two queues of pooled buffers. Every outgoing
 * Steam message carries a trailing channel byte. All state changes reach FishNet through the
 * Handle methods, which raise the matching events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Steamworks;

namespace ValsaVan.Net;

/// <summary>
/// FishNet transport over Steam Networking Sockets (P2P). Every message sent
/// carries its channel as a trailing byte after the payload. Sole client
/// address = host's SteamID64; an unparsable or own ID means loopback to the
/// local server.
/// </summary>
public sealed partial class SteamSocketsTransport : RvTransport
{
    /// <summary>
    /// Id that stands for the in-process host client on the server side; each lookup checks for it
    /// before consulting the dictionaries.
    /// </summary>
    public const int ClientHostId = 32767;

    /// <summary>
    /// Written only through SetServerState, so every change raises a server state event.
    /// </summary>
    private LocalConnectionState _serverState = LocalConnectionState.Stopped;
    /// <summary>
    /// Written only through SetClientState, so every change raises a client state event.
    /// </summary>
    private LocalConnectionState _clientState = LocalConnectionState.Stopped;
    /// <summary>
    /// Steam handles stay Invalid while unused, and the stop paths reset them so later checks skip
    /// the Steam calls.
    /// </summary>
    private HSteamListenSocket _listen = HSteamListenSocket.Invalid;
    private HSteamNetPollGroup _pollGroup = HSteamNetPollGroup.Invalid;
    private HSteamNetConnection _clientConn = HSteamNetConnection.Invalid;
    /// <summary>
    /// Parsed as a SteamID64 in StartClient; anything that fails to parse selects loopback.
    /// </summary>
    private string _clientAddress = string.Empty;
    /// <summary>
    /// True only while the host is acting as its own client; it routes sends and receives through
    /// the loop queues instead of Steam.
    /// </summary>
    private bool _clientIsLoopback;

    /// <summary>
    /// These three maps are filled together when a peer reaches Connected and cleared together in
    /// RemoveRemote, so an id present in one is present in all.
    /// </summary>
    private readonly Dictionary<HSteamNetConnection, int> _connToId = new();
    private readonly Dictionary<int, HSteamNetConnection> _idToConn = new();
    private readonly Dictionary<int, CSteamID> _idToSteam = new();
    /// <summary>
    /// Freed ids are reused in FIFO order before _nextId grows; with ids 1, 2 and 3 given out and 2
    /// removed, the next peer gets 2 and the one after gets 4.
    /// </summary>
    private readonly Queue<int> _freeIds = new();
    private int _nextId = 1;

    // Loopback (host doubling as client)
    private readonly Queue<LoopPacket> _toServerLoop = new();
    /// <summary>
    /// Each queue is drained in IterateIncoming; delivered arrays go back to _loopPool for
    /// EnqueueLoop to reuse.
    /// </summary>
    private readonly Queue<LoopPacket> _toClientLoop = new();
    private readonly Stack<byte[]> _loopPool = new();

    /// <summary>
    /// Shared by the server and client receive loops; Steam fills it with message pointers, and
    /// each pointer is released after use.
    /// </summary>
    private readonly IntPtr[] _msgPtrs = new IntPtr[MaxMessagesPerPoll];
    private byte[] _recvBuffer = new byte[4096];
    /// <summary>
    /// Unmanaged send buffer that SendRaw grows on demand and OnDestroy frees.
    /// </summary>
    private IntPtr _sendBuffer = IntPtr.Zero;
    private int _sendBufferSize;
    private Callback<SteamNetConnectionStatusChangedCallback_t> _statusCallback;

    public override event Action<ClientConnectionStateArgs> OnClientConnectionState;
    public override event Action<ServerConnectionStateArgs> OnServerConnectionState;
    public override event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
    public override event Action<ClientReceivedDataArgs> OnClientReceivedData;
    public override event Action<ServerReceivedDataArgs> OnServerReceivedData;

    public override string KindName => "Steam P2P";
    public override bool IdentityVerified => true;

    private const int MaxMessagesPerPoll = 256;
    private const int Mtu = 1199;

    public override void Initialize(NetworkManager networkManager, int transportIndex)
    {
        base.Initialize(networkManager, transportIndex);
        // The ??= keeps a repeated Initialize from registering a second status callback.
        _statusCallback ??= Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatusChanged);
        // A relay setup failure is only logged, so initialization still completes.
        try { SteamNetworkingUtils.InitRelayNetworkAccess(); }
        catch (Exception ex) { UnityEngine.Debug.LogWarning("[RFO] Relay init: " + ex.Message); }
    }

    /// <summary>
    /// Shutdown runs before the callback is disposed and the send buffer is freed, so closing
    /// connections can still use both.
    /// </summary>
    private void OnDestroy()
    {
        Shutdown();
        _statusCallback?.Dispose();
        _statusCallback = null;
        if (_sendBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(_sendBuffer); _sendBuffer = IntPtr.Zero; }
    }

    // ---- addressing ---------------------------------------------------------

    public override string GetClientAddress() => _clientAddress;
    /// <summary>
    /// Null is stored as empty, which fails to parse in StartClient and therefore means loopback.
    /// </summary>
    public override void SetClientAddress(string address) => _clientAddress = address ?? string.Empty;

    /// <summary>
    /// The host client reports the local user's own SteamID; unknown ids give an empty string.
    /// </summary>
    public override string GetConnectionAddress(int connectionId)
    {
        if (connectionId == ClientHostId)
        {
            return SteamUser.GetSteamID().m_SteamID.ToString();
        }
        return _idToSteam.TryGetValue(connectionId, out var id) ? id.m_SteamID.ToString() : string.Empty;
    }

    public override ulong GetConnectionSteamId(int connectionId)
    {
        if (connectionId == ClientHostId) return SteamUser.GetSteamID().m_SteamID;
        // Unknown ids give 0 rather than throwing.
        return _idToSteam.TryGetValue(connectionId, out var id) ? id.m_SteamID : 0UL;
    }

    public override LocalConnectionState GetConnectionState(bool server) => server ? _serverState : _clientState;

    /// <summary>
    /// The host-client id counts as started only while a loopback client is running; other ids are
    /// started while they are mapped.
    /// </summary>
    public override RemoteConnectionState GetConnectionState(int connectionId)
    {
        if (connectionId == ClientHostId)
        {
            return (_clientIsLoopback && _clientState == LocalConnectionState.Started)
                ? RemoteConnectionState.Started : RemoteConnectionState.Stopped;
        }
        return _idToConn.ContainsKey(connectionId) ? RemoteConnectionState.Started : RemoteConnectionState.Stopped;
    }

    public override int GetMTU(byte channel) => Mtu;

    /// <summary>
    /// Returns false for the host client and unknown ids. Pending bytes add the reliable and
    /// unreliable queues, and a lane count of 0 asks for no per-lane data.
    /// </summary>
    public override bool GetSendStatus(int connectionId, out int sendRateBps, out int pendingBytes)
    {
        sendRateBps = 0; pendingBytes = 0;
        if (connectionId == ClientHostId || !_idToConn.TryGetValue(connectionId, out var c)) return false;
        var status = default(SteamNetConnectionRealTimeStatus_t);
        var lanes = default(SteamNetConnectionRealTimeLaneStatus_t);
        if (SteamNetworkingSockets.GetConnectionRealTimeStatus(c, ref status, 0, ref lanes) != EResult.k_EResultOK) return false;
        sendRateBps = status.m_nSendRateBytesPerSecond;
        pendingBytes = status.m_cbPendingUnreliable + status.m_cbPendingReliable;
        return true;
    }

    /// <summary>
    /// In-process paths report 0 ms. A missing connection or a failed status query reports -1.
    /// </summary>
    public override int GetPingMs(int connectionId, bool asServer)
    {
        HSteamNetConnection c;
        if (asServer)
        {
            if (connectionId == ClientHostId) return 0;
            if (!_idToConn.TryGetValue(connectionId, out c)) return -1;
        }
        else
        {
            if (_clientIsLoopback) return 0;
            c = _clientConn;
            if (c == HSteamNetConnection.Invalid) return -1;
        }
        var status = default(SteamNetConnectionRealTimeStatus_t);
        var lanes = default(SteamNetConnectionRealTimeLaneStatus_t);
        if (SteamNetworkingSockets.GetConnectionRealTimeStatus(c, ref status, 0, ref lanes) != EResult.k_EResultOK) return -1;
        return status.m_nPing;
    }

    // ---- UI / incoming event queues (FishNet consumes these in PostFrame) ---

    public override void HandleClientConnectionState(ClientConnectionStateArgs a) => OnClientConnectionState?.Invoke(a);
    public override void HandleServerConnectionState(ServerConnectionStateArgs a) => OnServerConnectionState?.Invoke(a);
    public override void HandleRemoteConnectionState(RemoteConnectionStateArgs a) => OnRemoteConnectionState?.Invoke(a);
    public override void HandleClientReceivedDataArgs(ClientReceivedDataArgs a) => OnClientReceivedData?.Invoke(a);
    public override void HandleServerReceivedDataArgs(ServerReceivedDataArgs a) => OnServerReceivedData?.Invoke(a);

    /// <summary>
    /// The field is assigned before the event fires, so listeners that call GetConnectionState see
    /// the new value.
    /// </summary>
    private void SetServerState(LocalConnectionState s)
    {
        _serverState = s;
        HandleServerConnectionState(new ServerConnectionStateArgs(s, Index));
    }

    private void SetClientState(LocalConnectionState s)
    {
        _clientState = s;
        HandleClientConnectionState(new ClientConnectionStateArgs(s, Index));
    }

    // ---- connect ------------------------------------------------------------

    public override bool StartConnection(bool server) => server ? StartServer() : StartClient();

    /// <summary>
    /// Works only from Stopped. Exceptions from socket creation are logged and not rethrown, so
    /// failure is detected by the Invalid listen handle that follows. A failed start walks through
    /// Stopping to Stopped, so listeners see a complete sequence.
    /// </summary>
    private bool StartServer()
    {
        if (_serverState != LocalConnectionState.Stopped) return false;
        SetServerState(LocalConnectionState.Starting);
        try
        {
            _listen = SteamNetworkingSockets.CreateListenSocketP2P(0, 0, Array.Empty<SteamNetworkingConfigValue_t>());
            _pollGroup = SteamNetworkingSockets.CreatePollGroup();
        }
        catch (Exception ex) { UnityEngine.Debug.LogError("[RFO] CreateListenSocketP2P failed: " + ex); }
        if (_listen == HSteamListenSocket.Invalid)
        {
            SetServerState(LocalConnectionState.Stopping);
            SetServerState(LocalConnectionState.Stopped);
            return false;
        }
        // Peers can now connect; they are accepted and given ids in OnStatusChanged.
        SetServerState(LocalConnectionState.Started);
        return true;
    }

    private bool StartClient()
    {
        if (_clientState != LocalConnectionState.Stopped) return false;
        SetClientState(LocalConnectionState.Starting);
        // Loopback is chosen for any unparsable address, including empty, and for the local user's
        // own SteamID; "76561..." for another user dials out instead.
        if (!ulong.TryParse(_clientAddress, out var hostId) || hostId == SteamUser.GetSteamID().m_SteamID)
        {
            // Host doubling as its own client: loopback, no Steam round-trip.
            if (_serverState != LocalConnectionState.Started)
            {
                // Loopback needs a started server to talk to, so the start fails without one.
                SetClientState(LocalConnectionState.Stopping);
                SetClientState(LocalConnectionState.Stopped);
                return false;
            }
            _clientIsLoopback = true;
            SetClientState(LocalConnectionState.Started);
            // The server learns of the host client as a remote connection with ClientHostId.
            HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, ClientHostId, Index));
            return true;
        }
        _clientIsLoopback = false;
        var identity = default(SteamNetworkingIdentity);
        identity.SetSteamID(new CSteamID(hostId));
        // ConnectP2P returns at once; the client stays Starting until the Connected callback
        // promotes it.
        _clientConn = SteamNetworkingSockets.ConnectP2P(ref identity, 0, 0, Array.Empty<SteamNetworkingConfigValue_t>());
        if (_clientConn == HSteamNetConnection.Invalid)
        {
            SetClientState(LocalConnectionState.Stopping);
            SetClientState(LocalConnectionState.Stopped);
            return false;
        }
        // Returns true while the state is still Starting.
        return true;
    }

    public override bool StopConnection(bool server) => server ? StopServer() : StopClient();

    private bool StopServer()
    {
        if (_serverState == LocalConnectionState.Stopped) return false;
        SetServerState(LocalConnectionState.Stopping);
        // Keys are copied because StopConnection removes entries during the loop. Since the state
        // is already Stopping, RemoveRemote raises no per-peer Stopped events here.
        foreach (var id in new List<int>(_idToConn.Keys)) StopConnection(id, true);
        // The loopback client cannot outlive the server. With the server Stopping, StopClient
        // skips its remote Stopped event.
        if (_clientIsLoopback && _clientState != LocalConnectionState.Stopped) StopClient();
        if (_listen != HSteamListenSocket.Invalid) { SteamNetworkingSockets.CloseListenSocket(_listen); _listen = HSteamListenSocket.Invalid; }
        if (_pollGroup != HSteamNetPollGroup.Invalid) { SteamNetworkingSockets.DestroyPollGroup(_pollGroup); _pollGroup = HSteamNetPollGroup.Invalid; }
        _toServerLoop.Clear();
        // The id allocator resets so the next server session hands out ids starting from 1.
        _freeIds.Clear();
        _nextId = 1;
        SetServerState(LocalConnectionState.Stopped);
        return true;
    }

    private bool StopClient()
    {
        if (_clientState == LocalConnectionState.Stopped) return false;
        SetClientState(LocalConnectionState.Stopping);
        if (_clientIsLoopback)
        {
            _clientIsLoopback = false;
            _toClientLoop.Clear();
            // A remote Stopped event for the host client is raised only when the client stops
            // while the server keeps running.
            if (_serverState == LocalConnectionState.Started)
                HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, ClientHostId, Index));
        }
        else if (_clientConn != HSteamNetConnection.Invalid)
        {
            // Lingering lets queued reliable data drain before the connection closes.
            SteamNetworkingSockets.CloseConnection(_clientConn, 0, "client stop", true);
            _clientConn = HSteamNetConnection.Invalid;
        }
        SetClientState(LocalConnectionState.Stopped);
        return true;
    }

    public override bool StopConnection(int connectionId, bool immediately)
    {
        // Kicking the host client stops the loopback client itself.
        if (connectionId == ClientHostId) { StopClient(); return true; }
        if (!_idToConn.TryGetValue(connectionId, out var c)) return false;
        // When not immediate, linger is on and pending data is sent first. The mapping is dropped
        // now, without waiting for the close callback.
        SteamNetworkingSockets.CloseConnection(c, 0, "kicked", !immediately);
        RemoveRemote(c, connectionId, true);
        return true;
    }

    /// <summary>
    /// The client is stopped first, then the server, which also covers a loopback client.
    /// </summary>
    public override void Shutdown()
    {
        StopConnection(false);
        StopConnection(true);
    }

    /// <summary>
    /// The id goes back to _freeIds for reuse. The Stopped event fires only while the server is
    /// Started, which keeps StopServer quiet.
    /// </summary>
    private void RemoveRemote(HSteamNetConnection c, int id, bool raise)
    {
        _connToId.Remove(c);
        _idToConn.Remove(id);
        _idToSteam.Remove(id);
        _freeIds.Enqueue(id);
        if (raise && _serverState == LocalConnectionState.Started)
            HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, id, Index));
    }

    private void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t cb)
    {
        var conn = cb.m_hConn;
        var state = cb.m_info.m_eState;

        // Connections accepted on the listen socket report its handle; everything else is treated
        // as the outgoing client connection.
        if (_listen != HSteamListenSocket.Invalid && cb.m_info.m_hListenSocket == _listen)
        {
            switch (state)
            {
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    // Peers are rejected when the server is not running or when the optional
                    // AccessGate refuses their SteamID; with a null gate every peer passes.
                    if (_serverState != LocalConnectionState.Started ||
                        (AccessGate != null && !AccessGate(cb.m_info.m_identityRemote.GetSteamID().m_SteamID)))
                    {
                        SteamNetworkingSockets.CloseConnection(conn, 0, "rejected", false);
                    }
                    else if (SteamNetworkingSockets.AcceptConnection(conn) != EResult.k_EResultOK)
                    {
                        SteamNetworkingSockets.CloseConnection(conn, 0, "accept failed", false);
                    }
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                    // Guards against a repeated Connected event for the same handle allocating a
                    // second id.
                    if (!_connToId.ContainsKey(conn))
                    {
                        var id = _freeIds.Count > 0 ? _freeIds.Dequeue() : _nextId++;
                        _connToId[conn] = id;
                        _idToConn[id] = conn;
                        _idToSteam[id] = cb.m_info.m_identityRemote.GetSteamID();
                        // Joining the poll group is what makes this peer's messages appear in
                        // ReceiveMessagesOnPollGroup in IterateIncoming.
                        if (_pollGroup != HSteamNetPollGroup.Invalid)
                            SteamNetworkingSockets.SetConnectionPollGroup(conn, _pollGroup);
                        HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, id, Index));
                    }
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    // The mapping is removed first; the handle is still closed afterwards so Steam
                    // releases it even when the peer ended the connection.
                    if (_connToId.TryGetValue(conn, out var cid)) RemoveRemote(conn, cid, true);
                    SteamNetworkingSockets.CloseConnection(conn, 0, "closed", false);
                    break;
            }
            return;
        }

        // Callbacks for any connection other than the current client connection are ignored.
        if (conn != _clientConn) return;
        switch (state)
        {
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                // Only a client still Starting is promoted, so a late Connected after a stop
                // changes nothing.
                if (_clientState == LocalConnectionState.Starting) SetClientState(LocalConnectionState.Started);
                break;
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
            case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                // Steam's end-debug text is kept for display as the disconnect reason.
                LastClientDisconnectReason = cb.m_info.m_szEndDebug;
                SteamNetworkingSockets.CloseConnection(conn, 0, "closed", false);
                _clientConn = HSteamNetConnection.Invalid;
                // The guard avoids raising a second pair of events when StopClient has already
                // run.
                if (_clientState != LocalConnectionState.Stopped)
                {
                    SetClientState(LocalConnectionState.Stopping);
                    SetClientState(LocalConnectionState.Stopped);
                }
                break;
        }
    }

    // ---- send ---------------------------------------------------------------

    public override void SendToServer(byte channelId, ArraySegment<byte> segment)
    {
        // Sends made before the client has started, or after it has stopped, are dropped silently.
        if (_clientState != LocalConnectionState.Started) return;
        if (_clientIsLoopback) { EnqueueLoop(_toServerLoop, channelId, segment); return; }
        SendRaw(_clientConn, channelId, segment);
    }

    public override void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId)
    {
        if (_serverState != LocalConnectionState.Started) return;
        // The host client never goes through Steam; its data is queued only while a loopback
        // client is active.
        if (connectionId == ClientHostId) { if (_clientIsLoopback) EnqueueLoop(_toClientLoop, channelId, segment); return; }
        if (_idToConn.TryGetValue(connectionId, out var c)) SendRaw(c, channelId, segment);
    }

    /// <summary>
    /// Length marks the used bytes, because pooled arrays can be larger than the payload.
    /// </summary>
    private struct LoopPacket { public byte[] Data; public int Length; public FishNet.Transporting.Channel Channel; }

    /// <summary>
    /// The payload is copied because the caller may reuse its segment. For example, a pooled
    /// 1024-byte array serves a 300-byte packet, while a 2000-byte packet gets a new 2000-byte
    /// array and the popped smaller one is discarded.
    /// </summary>
    private void EnqueueLoop(Queue<LoopPacket> q, byte channelId, ArraySegment<byte> segment)
    {
        var buf = _loopPool.Count > 0 ? _loopPool.Pop() : null;
        if (buf == null || buf.Length < segment.Count) buf = new byte[Math.Max(segment.Count, 1024)];
        Buffer.BlockCopy(segment.Array, segment.Offset, buf, 0, segment.Count);
        q.Enqueue(new LoopPacket { Data = buf, Length = segment.Count, Channel = (FishNet.Transporting.Channel)channelId });
    }

    /// <summary>
    /// The wire layout is the payload followed by one channel byte. A 100-byte payload sends 101
    /// bytes, with the channel at offset 100.
    /// </summary>
    private unsafe void SendRaw(HSteamNetConnection c, byte channelId, ArraySegment<byte> segment)
    {
        int total = segment.Count + 1;
        // The buffer is reallocated only when too small, and is at least 8192 bytes; the first
        // 100-byte send allocates 8192.
        if (_sendBuffer == IntPtr.Zero || _sendBufferSize < total)
        {
            if (_sendBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_sendBuffer);
            _sendBufferSize = Math.Max(total, 8192);
            _sendBuffer = Marshal.AllocHGlobal(_sendBufferSize);
        }
        Marshal.Copy(segment.Array, segment.Offset, _sendBuffer, segment.Count);
        *((byte*)_sendBuffer + segment.Count) = channelId;

        // Channel 0 goes reliable with no Nagle delay; every other channel goes unreliable with no
        // delay.
        int flags = channelId == 0 ? Constants.k_nSteamNetworkingSend_ReliableNoNagle : Constants.k_nSteamNetworkingSend_UnreliableNoDelay;
        var result = SteamNetworkingSockets.SendMessageToConnection(c, _sendBuffer, (uint)total, flags, out _);
        if (result == EResult.k_EResultOK)
        {
            BytesSent += total;
            PacketsSent++;
            return;
        }
        // These two results are treated as backpressure; any other failure is only counted.
        if (result == EResult.k_EResultLimitExceeded || result == EResult.k_EResultIgnored)
        {
            // Backpressure: drop unreliable (snapshots go stale, next send is newer),
            // but retry reliable once as a plain (nagled) reliable send.
            SendFailures++;
            // The retry's result is not checked, and it is not counted in BytesSent or
            // PacketsSent.
            if (channelId == (byte)FishNet.Transporting.Channel.Reliable)
                SteamNetworkingSockets.SendMessageToConnection(c, _sendBuffer, (uint)total, Constants.k_nSteamNetworkingSend_Reliable, out _);
        }
        else SendFailures++;
    }

    // ---- receive ------------------------------------------------------------

    public override void IterateIncoming(bool asServer)
    {
        // Loopback packets are delivered before Steam messages on each server pass.
        if (asServer)
        {
            if (_serverState != LocalConnectionState.Started) return;
            while (_toServerLoop.Count > 0)
            {
                var p = _toServerLoop.Dequeue();
                HandleServerReceivedDataArgs(new ServerReceivedDataArgs(new ArraySegment<byte>(p.Data, 0, p.Length), p.Channel,
                    ClientHostId, Index));
                // The array returns to the pool right after the handler, so handlers must not keep
                // the segment.
                _loopPool.Push(p.Data);
            }
            if (_pollGroup == HSteamNetPollGroup.Invalid) return;
            int n;
            // Receiving repeats while full batches arrive. With 300 messages waiting, it reads
            // 256, then 44, then stops.
            while ((n = SteamNetworkingSockets.ReceiveMessagesOnPollGroup(_pollGroup, _msgPtrs, MaxMessagesPerPoll)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    var msg = Marshal.PtrToStructure<SteamNetworkingMessage_t>(_msgPtrs[i]);
                    // Messages from connections that have no id, such as ones already removed, are
                    // skipped but still released.
                    if (_connToId.TryGetValue(msg.m_conn, out var cid) && TryCopy(msg, out var seg, out var ch))
                        HandleServerReceivedDataArgs(new ServerReceivedDataArgs(seg, ch, cid, Index));
                    // Every message is released, whether it was delivered or not, so Steam can
                    // reclaim it.
                    SteamNetworkingMessage_t.Release(_msgPtrs[i]);
                }
                if (n < MaxMessagesPerPoll) break;
            }
        }
        else
        {
            // A loopback client drains only its own queue and never polls Steam.
            if (_clientState != LocalConnectionState.Started) return;
            if (_clientIsLoopback)
            {
                while (_toClientLoop.Count > 0)
                {
                    var p = _toClientLoop.Dequeue();
                    HandleClientReceivedDataArgs(new ClientReceivedDataArgs(new ArraySegment<byte>(p.Data, 0, p.Length), p.Channel, Index));
                    _loopPool.Push(p.Data);
                }
                return;
            }
            if (_clientConn == HSteamNetConnection.Invalid) return;
            int n;
            while ((n = SteamNetworkingSockets.ReceiveMessagesOnConnection(_clientConn, _msgPtrs, MaxMessagesPerPoll)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    var msg = Marshal.PtrToStructure<SteamNetworkingMessage_t>(_msgPtrs[i]);
                    if (TryCopy(msg, out var seg, out var ch))
                        HandleClientReceivedDataArgs(new ClientReceivedDataArgs(seg, ch, Index));
                    SteamNetworkingMessage_t.Release(_msgPtrs[i]);
                }
                // A short batch means the queue is empty, which saves one more empty receive call.
                if (n < MaxMessagesPerPoll) break;
            }
        }
    }

    /// <summary>
    /// Flushing pushes out any messages Steam is still holding, so each frame's sends leave now.
    /// The loopback path has nothing to flush.
    /// </summary>
    public override void IterateOutgoing(bool asServer)
    {
        if (asServer)
        {
            foreach (var kv in _idToConn)
                SteamNetworkingSockets.FlushMessagesOnConnection(kv.Value);
        }
        else if (!_clientIsLoopback && _clientConn != HSteamNetConnection.Invalid)
        {
            SteamNetworkingSockets.FlushMessagesOnConnection(_clientConn);
        }
    }
}
