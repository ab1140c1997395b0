using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using LiteNetLib;
namespace ValsaVan.Net {
// The server browser's half of LAN discovery; LanTransport answers on the host's side:
//
//   Probe -> the broadcast address, each adapter's directed broadcast and each LanRecent address, on LanPort
//   Poll  -> the answers to the latest probe become Servers; a host silent for DropSeconds leaves
//
// Answers are taken on LiteNetLib's own thread, so PingMs runs from the send to the arrival, not to the next Poll.
public static class LanDiscovery {
  public sealed class Found {
    public LanInfo Info;
    public string Address;        // ip:GamePort, what JoinLan takes
    public int PingMs;
    internal uint Token;          // the probe it last answered
    internal long SeenAt;         // Stopwatch ticks
  }

  struct Reply { public IPEndPoint From; public byte[] Data; public long At; }

  const double DropSeconds = 10;   // about three missed probes at the browser's 3 s rate
  const int MaxInbox = 256;

  public static bool Changed;
  // Replaced, never edited, when the list changes: an enumeration the menu holds is not broken by a Poll.
  public static IReadOnlyList<Found> Servers => _servers;

  static List<Found> _servers = new();
  static readonly Dictionary<ulong, Found> _byId = new();
  static readonly List<Reply> _inbox = new();
  static readonly System.Random _rng = new();
  static NetManager _net;
  static bool _warned;
  static uint _token;
  static long _sentAt;

  public static void Probe() {
    if (_net == null && !Start()) return;
    _token = (uint)_rng.Next();
    _sentAt = Stopwatch.GetTimestamp();
    var probe = LanCore.EncodeProbe(_token, ValsaVanPlugin.ProtocolVersion);
    int port = Cfg.LanPort.Value;

    var targets = new HashSet<IPEndPoint>();
    foreach (var a in LanTransport.LocalIPv4()) {
      if (a.Value == null) continue;
      var b = LanCore.DirectedBroadcast(a.Key.GetAddressBytes(), a.Value.GetAddressBytes());
      if (b != null) targets.Add(new IPEndPoint(new IPAddress(b), port));
    }
    // Names are not resolved: a DNS lookup every few seconds would stall the menu.
    foreach (var r in LanCore.SplitRecent(Cfg.LanRecent.Value))
      if (LanCore.TryParseAddress(r, port, out var host, out var p) && IPAddress.TryParse(host, out var ip))
        targets.Add(new IPEndPoint(ip, p));

    try { _net.SendBroadcast(probe, port); } catch (Exception e) { ValsaVanPlugin.V("LAN discovery broadcast: " + e.Message); }
    foreach (var t in targets) {
      try { _net.SendUnconnectedMessage(probe, t); } catch (Exception e) { ValsaVanPlugin.V("LAN discovery " + t + ": " + e.Message); }
    }
  }

  public static void Poll() {
    List<Reply> got;
    lock (_inbox) {
      got = new List<Reply>(_inbox);
      _inbox.Clear();
    }
    bool changed = false;
    foreach (var r in got) {
      if (r.From == null || !LanCore.TryDecodeInfo(r.Data, out var info) || info.Token != _token) continue;
      // A host reached by several routes answers each; the first answer to a probe is the one kept.
      if (_byId.TryGetValue(info.ServerId, out var had) && had.Token == _token) continue;
      var ip = r.From.Address.IsIPv4MappedToIPv6 ? r.From.Address.MapToIPv4() : r.From.Address;
      _byId[info.ServerId] = new Found {
        Info = info,
        Address = LanCore.FormatAddress(ip.ToString(), info.GamePort),
        PingMs = (int)Math.Round((r.At - _sentAt) * 1000.0 / Stopwatch.Frequency),
        Token = _token,
        SeenAt = r.At,
      };
      changed = true;
    }
    long now = Stopwatch.GetTimestamp();
    foreach (var id in new List<ulong>(_byId.Keys)) {
      if (now - _byId[id].SeenAt > DropSeconds * Stopwatch.Frequency) { _byId.Remove(id); changed = true; }
    }
    if (!changed) return;
    _servers = new List<Found>(_byId.Values);
    Changed = true;
  }

  static bool Start() {
    var l = new EventBasedNetListener();
    l.NetworkReceiveUnconnectedEvent += OnReply;
    var net = new NetManager(l) {
      UnconnectedMessagesEnabled = true,
      UnsyncedEvents = true,
      IPv6Enabled = LanTransport.IPv6,
      AutoRecycle = true,
    };
    try {
      if (net.Start()) { _net = net; return true; }
    } catch (Exception e) { ValsaVanPlugin.V("LAN discovery start: " + e.Message); }
    if (!_warned) ValsaVanPlugin.Log.LogWarning("[ValsaVan] LAN discovery: no UDP socket could be opened; LAN games will not be listed.");
    _warned = true;
    return false;
  }

  // LiteNetLib's thread: only copy and stamp; Poll does the rest on the main thread.
  static void OnReply(IPEndPoint from, NetPacketReader reader, UnconnectedMessageType type) {
    var r = new Reply { From = from, Data = reader.GetRemainingBytes(), At = Stopwatch.GetTimestamp() };
    lock (_inbox) {
      if (_inbox.Count < MaxInbox) _inbox.Add(r);
    }
  }
}
}
