/*
 * Carries FishNet traffic over LiteNetLib UDP sockets, with one manager for the hosting side and
 * one for a joining client. When the client's address is empty or "loopback", the host's own
 * client opens no socket. Its packets are copied into pooled buffers and handed over on the next
 * IterateIncoming call. Remote peers are admitted through OnConnectionRequest, which checks a key,
 * protocol version and steam id. They get small integer ids that are reused after they leave.
 * Every state change sets the field first and then raises the matching FishNet event, so listeners
 * that query GetConnectionState see the new value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FishNet.Managing;
using FishNet.Transporting;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
namespace ValsaVan.Net {
// A FishNet transport over plain UDP, carrying the host's native connections with no relay:
//
//   internet -> port-forward UDP Port on the host's router
//   LAN      -> the host's local address
//
// The receive buffer is copied before every handoff because the library overwrites it in place.
public sealed class LanTransport : RvTransport {
  public const int ClientHostId = 32767;        // the host's own loopback client; GetConnectionAddress reports it as "loopback".
  public const string ConnectKey = "ValsaVan-LAN-1";   // names the protocol; the version makes it mean compatible
  private const int Mtu = 1199;
  /// <summary>
  /// Read only when a manager is created, so a change takes effect on the next StartServer or
  /// StartClient.
  /// </summary>
  public static bool IPv6;
  public static Func<LanInfo> InfoProvider;  // set by the session layer while a host is listening

    /// <summary>
    /// Null whenever the matching side is stopped or failed to start.
    /// </summary>
    NetManager _server, _client;
    EventBasedNetListener _sl, _cl;
    NetPeer _clientPeer;
    bool _clientIsLoopback;                    // a client that is also the host: no socket at all
  LocalConnectionState _serverState = LocalConnectionState.Stopped;
  LocalConnectionState _clientState = LocalConnectionState.Stopped;

  string _clientAddress = string.Empty;
  /// <summary>
  /// The two-way maps and the id-keyed steam and address maps are filled together in
  /// OnServerPeerConnected and emptied together in RemoveRemote.
  /// </summary>
  readonly Dictionary<NetPeer, int> _peerToId = new();
  readonly Dictionary<int, NetPeer> _idToPeer = new();
  readonly Dictionary<int, ulong> _idToSteam = new();
  readonly Dictionary<int, string> _idToAddr = new();
  /// <summary>
  /// Hold what OnConnectionRequest learned about a peer until LiteNetLib reports it connected,
  /// which is when it gets an id.
  /// </summary>
  readonly Dictionary<NetPeer, ulong> _pendingSteam = new();
  readonly Dictionary<NetPeer, string> _pendingAddr = new();
  /// <summary>
  /// Last discovery reply time per sender endpoint, used to throttle answers to repeated probes.
  /// </summary>
  readonly Dictionary<string, float> _lastReply = new();
  /// <summary>
  /// Ids of departed peers, handed out again before _nextId grows.
  /// </summary>
  readonly Queue<int> _freeIds = new();
  int _nextId = 1;

  readonly Queue<LoopPacket> _toServerLoop = new(), _toClientLoop = new();
  /// <summary>
  /// Buffers freed by drained loopback packets, reused by EnqueueLoop to avoid allocating per send.
  /// </summary>
  readonly Stack<byte[]> _loopPool = new();

  // FishNet reads the segment synchronously, and LiteNetLib's buffer gets overwritten by the next packet.
  byte[] _recv = new byte[4096];

  public long Promoted;             // unreliable packets too big for one datagram - raised to reliable
  public long DiscoveryAnswers;

  public override string KindName =>
    "LAN (UDP " + Port + ")";

  /// <summary>
  /// The steam id stored for a remote connection is whatever the client wrote into its own connect
  /// data.
  /// </summary>
  public override bool IdentityVerified => false;

  /// <summary>
  /// Also the default port when parsing a client address, and the one shown in KindName and
  /// AddressText.
  /// </summary>
  public static ushort Port = 48780;
  public static int TimeoutMs = 10000;
  public override void Initialize(NetworkManager networkManager, int transportIndex) {
    base.Initialize(networkManager, transportIndex);
  }

  private void OnDestroy() { Shutdown(); }

  // event Action handling ------------------------------------------------------------------------

    public override event Action<ClientConnectionStateArgs> OnClientConnectionState;
    public override event Action<ServerConnectionStateArgs> OnServerConnectionState;
    public override event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
    public override event Action<ClientReceivedDataArgs> OnClientReceivedData;
    public override event Action<ServerReceivedDataArgs> OnServerReceivedData;

    // accessors ------------------------------------------------------------------------------------

    public override string GetClientAddress() => _clientAddress;

  public override void SetClientAddress(string address) {
    _clientAddress = address ?? string.Empty;
  }

  public override string GetConnectionAddress(int connectionId) {
    if (connectionId == ClientHostId) return "loopback";
    return _idToAddr.TryGetValue(connectionId, out var a) ? a : string.Empty;
  }

  public override ulong GetConnectionSteamId(int connectionId) {
    // The loopback client is the host itself, so it reports the local steam id; unknown ids give
    // 0.
    if (connectionId == ClientHostId) return NetSession.MySteam;
    return _idToSteam.TryGetValue(connectionId, out var s) ? s : 0UL;
  }

  public override LocalConnectionState GetConnectionState(bool server) =>
    server ? _serverState : _clientState;

  public override RemoteConnectionState GetConnectionState(int connectionId) {
    // A loopback client has no socket: it counts as a remote connection while it is started.
    if (connectionId == ClientHostId) return _clientIsLoopback && _clientState == LocalConnectionState.Started
      ? RemoteConnectionState.Started : RemoteConnectionState.Stopped;
    // A remote id counts as started exactly while it has a peer in the map; RemoveRemote ends
    // that.
    return _idToPeer.ContainsKey(connectionId) ? RemoteConnectionState.Started : RemoteConnectionState.Stopped;
  }

  public override int GetMTU(byte channel) => Mtu;

  /// <summary>
  /// No send-rate or backlog figures are kept, so both outputs are zero and the result is false.
  /// </summary>
  public override bool GetSendStatus(int connectionId, out int sendRateBps, out int pendingBytes) {
    sendRateBps = 0; pendingBytes = 0; return false;
  }

  NetPeer PeerOf(int id, bool asServer) =>
    asServer ? (_idToPeer.TryGetValue(id, out var p) ? p : null) : _clientPeer;

  public override int GetPingMs(int connectionId, bool asServer) {
    // On the server side only the host's loopback id has no socket; on the client side it is the
    // whole client that is loopback. Both report zero ping.
    if (asServer ? connectionId == ClientHostId : _clientIsLoopback) return 0;
    var p = PeerOf(connectionId, asServer);
    // -1 means there is no peer to measure, for example an unknown id or a client that has not
    // connected.
    return p == null ? -1 : p.RoundTripTime;
  }

  public override int GetLossPercent(int connectionId, bool asServer) {
    if (asServer ? connectionId == ClientHostId : _clientIsLoopback) return 0;
    var p = PeerOf(connectionId, asServer);
    return p?.Statistics == null ? -1 : (int)p.Statistics.PacketLossPercent;
  }

  public override void HandleClientConnectionState(ClientConnectionStateArgs a) => OnClientConnectionState?.Invoke(a);
  public override void HandleServerConnectionState(ServerConnectionStateArgs a) => OnServerConnectionState?.Invoke(a);
  public override void HandleRemoteConnectionState(RemoteConnectionStateArgs a) => OnRemoteConnectionState?.Invoke(a);
  public override void HandleClientReceivedDataArgs(ClientReceivedDataArgs a) => OnClientReceivedData?.Invoke(a);
  public override void HandleServerReceivedDataArgs(ServerReceivedDataArgs a) => OnServerReceivedData?.Invoke(a);

  /// <summary>
  /// The field is written before the event is raised so handlers see the new state.
  /// </summary>
  void SetServerState(LocalConnectionState s) { _serverState = s; HandleServerConnectionState(new ServerConnectionStateArgs(s, Index)); }
  void SetClientState(LocalConnectionState s) { _clientState = s; HandleClientConnectionState(new ClientConnectionStateArgs(s, Index)); }

  // lifecycle ------------------------------------------------------------------------------------

  static NetDataWriter Text(string s) { var w = new NetDataWriter(); w.Put(s); return w; }

  /// <summary>
  /// Every reliable delivery mode maps to FishNet's reliable channel; everything else is
  /// unreliable.
  /// </summary>
  static Channel ToChannel(DeliveryMethod m) =>
    m is DeliveryMethod.ReliableOrdered or DeliveryMethod.ReliableUnordered or DeliveryMethod.ReliableSequenced
      ? Channel.Reliable : Channel.Unreliable;

  public override bool StartConnection(bool server) => server ? StartServer() : StartClient();

  bool StartServer() {
    // A second start while starting or started is refused rather than opening another socket.
    if (_serverState != LocalConnectionState.Stopped) return false;
    SetServerState(LocalConnectionState.Starting);
    try {
      _sl = new EventBasedNetListener();
      _sl.ConnectionRequestEvent += OnConnectionRequest;
      _sl.PeerConnectedEvent += OnServerPeerConnected;
      _sl.PeerDisconnectedEvent += OnServerPeerDisconnected;
      _sl.NetworkReceiveEvent += OnServerReceive;
      // Unconnected messages carry discovery probes, answered by OnUnconnected.
      _sl.NetworkReceiveUnconnectedEvent += OnUnconnected;

      _server = new NetManager(_sl) {
        UnconnectedMessagesEnabled = true,
        BroadcastReceiveEnabled = true,
        IPv6Enabled = IPv6,
        DisconnectTimeout = TimeoutMs,
        PingInterval = 1000,
        AutoRecycle = true,
        EnableStatistics = true,
      };
      // Start returns false when the port cannot be bound, and that is treated the same as an
      // exception.
      if (!_server.Start(Port)) {
        ValsaVanPlugin.Log.LogWarning("[ValsaVan] LAN: UDP port " + Port + " could not be opened (in use?).");
        _server = null;
      }
    } catch (Exception e) {
      ValsaVanPlugin.Log.LogError("[ValsaVan] LAN server start failed: " + e);
      _server = null;
    }
    // A failed start still walks through Stopping to Stopped, so listeners always see a closed
    // sequence after Starting.
    if (_server == null) { SetServerState(LocalConnectionState.Stopping); SetServerState(LocalConnectionState.Stopped); return false; }
    SetServerState(LocalConnectionState.Started);
    return true;
  }

  bool StartClient() {
    if (_clientState != LocalConnectionState.Stopped) return false;
    SetClientState(LocalConnectionState.Starting);
    LastClientDisconnectReason = string.Empty;

    // Host loopback: the host's own client connects to the local server and no socket is opened.
    if (string.IsNullOrEmpty(_clientAddress) || _clientAddress == "loopback") {
      // A loopback client needs a running server to talk to; otherwise it fails at once.
      if (_serverState != LocalConnectionState.Started) {
        SetClientState(LocalConnectionState.Stopping); SetClientState(LocalConnectionState.Stopped);
        return false;
      }
      _clientIsLoopback = true;
      SetClientState(LocalConnectionState.Started);
      // The server side is told the host's client joined under ClientHostId, just as a remote peer
      // would be.
      HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, ClientHostId, Index));
      return true;
    }

    _clientIsLoopback = false;
    // An address without a port falls back to Port.
    if (!LanCore.TryParseAddress(_clientAddress, Port, out var host, out var port)) {
      LastClientDisconnectReason = "not an address: " + _clientAddress;
      SetClientState(LocalConnectionState.Stopping); SetClientState(LocalConnectionState.Stopped);
      return false;
    }
    try {
      _cl = new EventBasedNetListener();
      // The client stays in Starting until this fires for the current peer, which moves it to
      // Started; a late event for an older peer is ignored.
      _cl.PeerConnectedEvent += p => {
        if (p == _clientPeer && _clientState == LocalConnectionState.Starting) SetClientState(LocalConnectionState.Started);
      };
      _cl.PeerDisconnectedEvent += OnClientDisconnected;
      _cl.NetworkReceiveEvent += OnClientReceive;
      _client = new NetManager(_cl) {
        IPv6Enabled = IPv6 || host.IndexOf(':') >= 0,
        DisconnectTimeout = TimeoutMs,
        PingInterval = 1000,
        AutoRecycle = true,
        EnableStatistics = true,
      };
      if (!_client.Start()) throw new InvalidOperationException("no UDP socket could be opened");
      var w = new NetDataWriter();
      // The order string, int, ulong must match the reads in OnConnectionRequest, or every join is
      // rejected as not a client.
      w.Put(ConnectKey); w.Put(ValsaVanPlugin.ProtocolVersion); w.Put(NetSession.MySteam);
      _clientPeer = _client.Connect(host, port, w);
    } catch (Exception e) {
      LastClientDisconnectReason = e.Message;
      ValsaVanPlugin.Log.LogWarning("[ValsaVan] LAN connect to " + _clientAddress + " failed: " + e.Message);
      _clientPeer = null;
    }
    // Both an exception and a null result from Connect end up here, and a started socket is
    // stopped so nothing is left running.
    if (_clientPeer == null) {
      if (_client != null) { try { _client.Stop(false); } catch { } _client = null; }
      SetClientState(LocalConnectionState.Stopping); SetClientState(LocalConnectionState.Stopped);
      return false;
    }
    return true;
  }

  public override bool StopConnection(bool server) => server ? StopServer() : StopClient();

  bool StopServer() {
    if (_serverState == LocalConnectionState.Stopped) return false;
    SetServerState(LocalConnectionState.Stopping);
    // The keys are copied first because StopConnection removes entries from _idToPeer while this
    // loops.
    foreach (var id in new List<int>(_idToPeer.Keys)) StopConnection(id, true);
    // The loopback client cannot outlive the server it talks to.
    if (_clientIsLoopback && _clientState != LocalConnectionState.Stopped) StopClient();
    if (_server != null) {
      try { _server.Stop(true); } catch (Exception e) { ValsaVanPlugin.V("LAN server stop: " + e.Message); }
      _server = null;
    }
    _toServerLoop.Clear();
    _freeIds.Clear(); _nextId = 1;   // next host starts fresh; ids never cross session boundaries
    _pendingSteam.Clear(); _pendingAddr.Clear();
    _lastReply.Clear();
    // Peers removed above raise no remote-stopped events, because RemoveRemote only raises them
    // while the state is Started and it is Stopping here.
    SetServerState(LocalConnectionState.Stopped);
    return true;
  }

  bool StopClient() {
    if (_clientState == LocalConnectionState.Stopped) return false;
    SetClientState(LocalConnectionState.Stopping);
    if (_clientIsLoopback) {
      _clientIsLoopback = false;
      _toClientLoop.Clear();
      // The server is told the host's client left only while it is still running; during
      // StopServer it is already Stopping.
      if (_serverState == LocalConnectionState.Started)
        HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, ClientHostId, Index));
    } else if (_client != null) {
      try { _client.Stop(true); } catch (Exception e) { ValsaVanPlugin.V("LAN client stop: " + e.Message); }
      _client = null;
      _clientPeer = null;
    }
    SetClientState(LocalConnectionState.Stopped);
    return true;
  }

  public override bool StopConnection(int connectionId, bool immediately) {
    // Kicking the host's own id stops the loopback client instead of a socket peer.
    if (connectionId == ClientHostId) { StopClient(); return true; }
    if (!_idToPeer.TryGetValue(connectionId, out var p)) return false;
    try { _server?.DisconnectPeer(p); } catch (Exception e) { ValsaVanPlugin.V("LAN kick: " + e.Message); }
    // The maps are cleared right away, so a later LiteNetLib disconnect event for this peer finds
    // no id and raises nothing twice.
    RemoveRemote(p, connectionId, raise: true);
    return true;
  }

  /// <summary>
  /// The client stops first, so a loopback client's leave is reported while the server is still
  /// running.
  /// </summary>
  public override void Shutdown() { StopConnection(false); StopConnection(true); }

  void RemoveRemote(NetPeer p, int id, bool raise) {
    _peerToId.Remove(p); _idToPeer.Remove(id); _idToSteam.Remove(id); _idToAddr.Remove(id);
    // The id is queued for reuse.
    _freeIds.Enqueue(id);
    if (raise && _serverState == LocalConnectionState.Started)
      HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, id, Index));
  }

  // server side ---------------------------------------------------------------------------------

  void OnConnectionRequest(ConnectionRequest req) {
    // Requests that arrive while starting or stopping are refused with a readable reason.
    if (_serverState != LocalConnectionState.Started) { req.Reject(Text("The host is not accepting players.")); return; }
    var r = req.Data;
    // Any missing or malformed field rejects the request; TryGet reads stop at the first failure.
    if (r == null || !r.TryGetString(out var key) || key != ConnectKey
        || !r.TryGetInt(out var version) || !r.TryGetULong(out var steam)) { req.Reject(Text("Not a ValsaVan LAN client.")); return; }
    if (version != ValsaVanPlugin.ProtocolVersion) {
      req.Reject(Text("Version mismatch: the host runs ValsaVan " + ValsaVanPlugin.Version + " (protocol " + ValsaVanPlugin.ProtocolVersion + ")."));
      return;
    }
    // The rejection text travels in the disconnect data and is shown by the client via
    // OnClientDisconnected.
    if (AccessGate != null && !AccessGate(steam)) { req.Reject(Text("You are banned from this host.")); return; }

    var p = req.Accept();
    // Nothing is stored when Accept returns no peer.
    if (p == null) return;
    _pendingSteam[p] = steam;
    _pendingAddr[p] = req.RemoteEndPoint?.ToString() ?? string.Empty;
  }

  void OnServerPeerConnected(NetPeer p) {
    // A repeated connect event for a known peer keeps its existing id.
    if (_peerToId.ContainsKey(p)) return;
    // Freed ids come back in the order they were released. For example, peers 1, 2 and 3 join and
    // 2 leaves, so the next peer gets 2, and the one after that gets 4.
    var id = _freeIds.Count > 0 ? _freeIds.Dequeue() : _nextId++;
    _peerToId[p] = id;
    _idToPeer[id] = p;
    // A peer with no pending entry still gets an id, with steam id 0 and an empty address.
    _idToSteam[id] = _pendingSteam.TryGetValue(p, out var s) ? s : 0UL;
    _idToAddr[id] = _pendingAddr.TryGetValue(p, out var a) ? a : string.Empty;
    _pendingSteam.Remove(p);
    _pendingAddr.Remove(p);
    HandleRemoteConnectionState(new RemoteConnectionStateArgs(RemoteConnectionState.Started, id, Index));
  }

  void OnServerPeerDisconnected(NetPeer p, DisconnectInfo info) {
    // This also covers peers that were accepted but dropped before they were ever connected and
    // given an id.
    _pendingSteam.Remove(p);
    _pendingAddr.Remove(p);
    if (_peerToId.TryGetValue(p, out var id)) RemoveRemote(p, id, raise: true);
  }

  // Copies the segment into the transport's own receive buffer, growing it when a packet does not fit.
  bool Copy(NetPacketReader reader, out ArraySegment<byte> data) {
    var seg = reader.GetRemainingBytesSegment();
    // Empty packets are dropped, and nothing is counted for them.
    if (seg.Count <= 0 || seg.Array == null) { data = default; return false; }
    // The buffer grows to the larger of the packet size and double its length. For example, 4096
    // bytes with a 5000-byte packet becomes 8192, and with a 10000-byte packet it becomes 10000.
    if (_recv.Length < seg.Count) _recv = new byte[Math.Max(seg.Count, _recv.Length * 2)];
    Buffer.BlockCopy(seg.Array, seg.Offset, _recv, 0, seg.Count);
    data = new ArraySegment<byte>(_recv, 0, seg.Count);
    BytesReceived += seg.Count;
    PacketsReceived++;
    return true;
  }

  void OnServerReceive(NetPeer p, NetPacketReader reader, byte channel, DeliveryMethod method) {
    // Data from a peer that has no id yet, or no longer has one, is discarded.
    if (!_peerToId.TryGetValue(p, out var id)) return;
    if (!Copy(reader, out var data)) return;
    HandleServerReceivedDataArgs(new ServerReceivedDataArgs(data, ToChannel(method), id, Index));
  }

  void OnUnconnected(IPEndPoint from, NetPacketReader reader, UnconnectedMessageType type) {
    // Discovery is answered only while hosting and only when the session layer provides the info.
    if (_serverState != LocalConnectionState.Started || _server == null || InfoProvider == null || from == null) return;
    if (!LanCore.TryDecodeProbe(reader.GetRemainingBytes(), out var token, out _)) return;

    var fromKey = from.ToString();
    var now = Time.unscaledTime;
    // Replies are throttled per endpoint to one per 0.2 s of unscaled time. For example, probes at
    // 1.00 s and 1.10 s get one answer, and a probe at 1.25 s gets another.
    if (_lastReply.TryGetValue(fromKey, out var last) && now - last < 0.2f) return;
    _lastReply[fromKey] = now;
    // Once more than 512 senders are tracked, the whole table is dropped rather than pruned, which
    // also resets every throttle.
    if (_lastReply.Count > 512) _lastReply.Clear();

    LanInfo info = null;
    try { info = InfoProvider(); } catch (Exception e) { ValsaVanPlugin.V("LAN info: " + e.Message); }
    if (info == null) return;
    // The reply carries the probe's token back to the sender.
    info.Token = token;
    _server.SendUnconnectedMessage(LanCore.EncodeInfo(info), from);
    DiscoveryAnswers++;
  }

  // client side ---------------------------------------------------------------------------------

  void OnClientDisconnected(NetPeer p, DisconnectInfo info) {
    // Events for a peer that is no longer current, such as one from an earlier attempt, are
    // ignored.
    if (p != _clientPeer) return;
    // A refusal is written as a string in the disconnect data; prefer it over LiteNetLib's bare reason.
    string reason = null;
    if (info.AdditionalData != null && info.AdditionalData.TryGetString(out var text) && !string.IsNullOrEmpty(text))
      reason = text;
    // Used only when the disconnect data held no non-empty string.
    reason ??= info.Reason switch {
      DisconnectReason.ConnectionRejected => "the host refused the connection",
      DisconnectReason.RemoteConnectionClose => "the host closed the connection",
      DisconnectReason.Timeout => "the connection timed out",
      DisconnectReason.ConnectionFailed => "no answer from that address - check the address and port, and that the host's firewall allows Ravenfield",
      DisconnectReason.HostUnreachable => "the host is unreachable from this network",
      DisconnectReason.NetworkUnreachable => "the host is unreachable from this network",
      _ => info.Reason.ToString(),
    };
    LastClientDisconnectReason = reason;
    _clientPeer = null;
    // The dropped client's socket and thread go with it, so a retry does not orphan them.
    if (_client != null) { try { _client.Stop(false); } catch { } _client = null; }
    // Stopping and Stopped are raised only if the client is not already stopped, so an explicit
    // StopClient that came first is not reported twice.
    if (_clientState != LocalConnectionState.Stopped) { SetClientState(LocalConnectionState.Stopping); SetClientState(LocalConnectionState.Stopped); }
  }

  void OnClientReceive(NetPeer p, NetPacketReader reader, byte channel, DeliveryMethod method) {
    // A loopback client gets its data from _toClientLoop in IterateIncoming, never from this
    // socket.
    if (p != _clientPeer || _clientIsLoopback) return;
    if (!Copy(reader, out var data)) return;
    HandleClientReceivedDataArgs(new ClientReceivedDataArgs(data, ToChannel(method), Index));
  }

  // outgoing: loopback is queued and delivered on the next incoming iteration; real peers go through LiteNetLib -

  public override void SendToServer(byte channelId, ArraySegment<byte> segment) {
    if (_clientState != LocalConnectionState.Started) return;
    // Queued packets reach the server in the next IterateIncoming(true), not during this call.
    if (_clientIsLoopback) { EnqueueLoop(_toServerLoop, channelId, segment); return; }
    if (_clientPeer != null) SendRaw(_clientPeer, channelId, segment);
  }

  public override void SendToClient(byte channelId, ArraySegment<byte> segment, int connectionId) {
    if (_serverState != LocalConnectionState.Started) return;
    if (connectionId == ClientHostId) {
      // Data for the host's id is silently dropped when the local client is not in loopback mode.
      if (_clientIsLoopback) EnqueueLoop(_toClientLoop, channelId, segment);
      return;
    }
    if (_idToPeer.TryGetValue(connectionId, out var p)) SendRaw(p, channelId, segment);
  }

  /// <summary>
  /// Length is kept apart from Data.Length because pooled buffers can be larger than the packet
  /// they hold.
  /// </summary>
  struct LoopPacket { public byte[] Data; public int Length; public Channel Channel; }

  void EnqueueLoop(Queue<LoopPacket> q, byte channelId, ArraySegment<byte> segment) {
    var buffer = _loopPool.Count > 0 ? _loopPool.Pop() : null;
    // A pooled buffer that is too small is discarded and a new one is allocated, at least 1024
    // bytes. For example, a 3000-byte segment over a 1024-byte pooled buffer gets a fresh
    // 3000-byte array.
    if (buffer == null || buffer.Length < segment.Count) buffer = new byte[Math.Max(segment.Count, 1024)];
    Buffer.BlockCopy(segment.Array, segment.Offset, buffer, 0, segment.Count);
    // The FishNet channel byte is cast straight to Channel, so 0 stays reliable just as in
    // SendRaw.
    q.Enqueue(new LoopPacket { Data = buffer, Length = segment.Count, Channel = (Channel)channelId });
  }

  void SendRaw(NetPeer p, byte channelId, ArraySegment<byte> segment) {
    // Channel 0 is reliable ordered, and any other channel is sent unreliable.
    var method = channelId == 0 ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
    try {
      // An unreliable packet larger than one datagram is sent reliable ordered, which LiteNetLib
      // can fragment, and it is counted in Promoted.
      if (method == DeliveryMethod.Unreliable && segment.Count > p.GetMaxSinglePacketSize(DeliveryMethod.Unreliable)) {
        method = DeliveryMethod.ReliableOrdered;
        Promoted++;
      }
      p.Send(segment.Array, segment.Offset, segment.Count, method);
      BytesSent += segment.Count;
      PacketsSent++;
    } catch (Exception e) {
      SendFailures++;
      ValsaVanPlugin.V("LAN send: " + e.Message);
    }
  }

  // FishNet drives these once per frame.

  public override void IterateIncoming(bool asServer) {
    if (asServer) {
      if (_serverState == LocalConnectionState.Started) {
        // Loopback packets are drained before socket events, and each buffer goes back to the pool
        // only after the handler returns, since handlers read the segment synchronously.
        while (_toServerLoop.Count > 0) {
          var pkt = _toServerLoop.Dequeue();
          HandleServerReceivedDataArgs(new ServerReceivedDataArgs(
            new ArraySegment<byte>(pkt.Data, 0, pkt.Length), pkt.Channel, ClientHostId, Index));
          _loopPool.Push(pkt.Data);
        }
        // PollEvents runs the listener callbacks, so all connect, disconnect and receive handling
        // happens on this thread inside this call.
        _server?.PollEvents();
      }
    } else {
      if (_clientIsLoopback) {
        if (_clientState == LocalConnectionState.Started) {
          while (_toClientLoop.Count > 0) {
            var pkt = _toClientLoop.Dequeue();
            HandleClientReceivedDataArgs(new ClientReceivedDataArgs(
              new ArraySegment<byte>(pkt.Data, 0, pkt.Length), pkt.Channel, Index));
            _loopPool.Push(pkt.Data);
          }
        }
      } else _client?.PollEvents();
    }
  }

  public override void IterateOutgoing(bool asServer) {
    // TriggerUpdate lets LiteNetLib run its send and update work now instead of waiting for its
    // own timer.
    if (asServer) _server?.TriggerUpdate();
    else _client?.TriggerUpdate();
  }

  // helpers ------------------------------------------------------------------------------------

  public static List<KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>> LocalIPv4() {
    var list = new List<KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>>();
    try {
      // Only adapters that are up and not loopback are listed, and of those only their IPv4
      // unicast addresses.
      foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
        if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
        foreach (var u in ni.GetIPProperties().UnicastAddresses) {
          if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
          System.Net.IPAddress mask = null;
          // The mask is left null where the platform throws when reading it, so callers must allow
          // a null value.
          try { mask = u.IPv4Mask; } catch { mask = null; }
          list.Add(new KeyValuePair<System.Net.IPAddress, System.Net.IPAddress>(u.Address, mask));
        }
      }
    } catch (Exception e) { ValsaVanPlugin.V("LAN adapters: " + e.Message); }
    // An enumeration failure is logged and whatever was gathered so far is returned.
    return list;
  }

  public static string AddressText() {
    var addrs = new List<string>(LocalIPv4().ConvertAll(x => x.Key.ToString()).Distinct());
    return addrs.Count == 0 ? "this PC's address" : string.Join(", ", addrs.ConvertAll(x => x + ":" + Port));
  }
}
}
