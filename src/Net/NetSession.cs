/*
 * Runs the networked session for one game run. Awake starts Steam if it can, and Update pumps
 * Steam callbacks, voice chat and, on the host, HostTick. StartNet builds a child object holding a
 * LAN or Steam transport plus FishNet's NetworkManager and subscribes the packet and connection
 * handlers. Every packet is an RvPacket: a Pk kind byte and the bytes of the shared scratch
 * writer. It goes out through SendTo, SendToAll or SendToServer, and comes in through
 * OnServerPacket or OnClientPacket, which switch on the kind to the handler for it. IsHost must
 * already be set when StartNet runs, because it decides whether a server is started before the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;
using ValsaVan.Combat;
using ValsaVan.Security;
using ValsaVan.Sync;
using ValsaVan.UI;

namespace ValsaVan.Net
{
    /// <summary>
    /// The session hub: hosting and joining, the lobby and its roster, the match cycle, and the
    /// dispatch of every received packet to the part that handles its kind. One lives on the
    /// plug-in's root for the whole game run; NetSession.I reaches it.
    /// </summary>
    public sealed partial class NetSession : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this instance.
        /// </summary>
        public static NetSession I;
        /// <summary>Steam is up and logged in. LAN play never needs it.</summary>
        public static bool SteamReady;
        /// <summary>The own SteamID64; 0 without Steam.</summary>
        public static ulong MySteam;

        /// <summary>Raised on every lobby or roster change.</summary>
        public event Action Changed;

        /// <summary>
        /// Every session state hangs off this value: Online is simply any phase but Offline, and
        /// InGame and IsClient build on Online.
        /// </summary>
        public Phase Phase { get; private set; } = Phase.Offline;
        /// <summary>In a session: the lobby, a load and a match alike, and already while connecting.</summary>
        public bool Online => Phase != Phase.Offline;
        public bool InGame => Online && Phase == Phase.InGame;
        public bool IsHost { get; private set; }
        public bool IsClient => Online && !IsHost;
        public bool Lan { get; private set; }
        public bool Busy { get; private set; }
        public bool MatchGo { get; private set; }
        /// <summary>Set before the session itself returns the game to the menu, so the return is not
        /// taken for the player leaving.</summary>
        public bool ExpectMenu { get; set; }
        /// <summary>
        /// Recomputed by MatchTick each frame until MatchGo, as the whole seconds left before
        /// _loadDeadline, never below 0.
        /// </summary>
        public int LoadSecondsLeft { get; private set; }
        /// <summary>Host: Time.unscaledTime of the automatic next map; 0 or less when off.</summary>
        public float NextMapAt { get; private set; }

        public MatchSettings Settings { get; private set; } = new MatchSettings();
        public LaunchInfo Current { get; private set; }
        public List<RvPlayer> Players { get; } = new List<RvPlayer>();
        /// <summary>The host's enabled mods: received from the host, or the host's own.</summary>
        public List<WsItem> HostMods { get; private set; } = new List<WsItem>();
        /// <summary>Own connection id: -1 on the host, the host's id for this client once welcomed.</summary>
        public int LocalConn { get; private set; } = NoConn;
        public RvPlayer Me => Find(LocalConn);
        public byte MyTeam => Me != null ? Me.Team : (byte)0;
        public string LocalName
        {
            get
            {
                // Three sources are tried in order: the config override, the Steam persona name,
                // then the OS user name. Each is sanitized and clipped to 32 characters, and an
                // empty result moves on to the next source.
                string n = Sanitize(Cfg.PlayerNameOverride.Value, 32);
                if (n.Length > 0) return n;
                // If the Steam call throws, the name is left empty, so the OS user name is used
                // instead.
                if (SteamReady) { try { n = Sanitize(SteamFriends.GetPersonaName(), 32); } catch { n = ""; } }
                return n.Length > 0 ? n : Sanitize(Environment.UserName, 32);
            }
        }

        public RvTransport Transport { get; private set; }
        public NetworkManager Nm { get; private set; }

        /// <summary>
        /// Also the default for SendToAll's exceptConn, so the default skips nobody extra.
        /// </summary>
        const int NoConn = int.MinValue;
        /// <summary>
        /// The host's own player entry uses this id. SendTo refuses any conn below 0, and SendToAll
        /// skips this id, so the host never sends to itself by these paths.
        /// </summary>
        const int HostConn = -1;

        GameObject _net;
        /// <summary>
        /// One writer is shared by every send. A second W() call before the first writer is sent
        /// resets the pending data.
        /// </summary>
        readonly PWriter _w = new PWriter();
        /// <summary>
        /// Holding the reference keeps the invite callback registered; OnDestroy disposes it.
        /// </summary>
        Callback<GameLobbyJoinRequested_t> _inviteCb;

        void Awake()
        {
            I = this;
            try
            {
                // If Init fails or throws, SteamReady stays false and MySteam is 0, so only LAN
                // play remains; the invite callback is only created when Steam is up.
                SteamReady = SteamAPI.Init();
                MySteam = SteamReady ? SteamUser.GetSteamID().m_SteamID : 0UL;
                if (SteamReady) _inviteCb = Callback<GameLobbyJoinRequested_t>.Create(c => OnlineMenu.JoinFromInvite(c.m_steamIDLobby.m_SteamID));
            }
            catch (Exception e) { SteamReady = false; MySteam = 0UL; ValsaVanPlugin.V("Steam: " + e.Message); }
            ValsaVanPlugin.Log.LogInfo(SteamReady ? "[ValsaVan] Steam is running." : "[ValsaVan] Steam is not running - LAN play only.");
        }

        void Update()
        {
            // RunCallbacks must be called every frame for Steam callbacks such as the invite to
            // fire. An exception there is logged and does not stop the rest of Update.
            if (SteamReady) { try { SteamAPI.RunCallbacks(); } catch (Exception e) { ValsaVanPlugin.V("Steam callbacks: " + e.Message); } }
            // Ticked before the Online check, so it runs offline too.
            VoiceChat.Tick();
            if (!Online) return;
            if (IsHost) HostTick();
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            _inviteCb?.Dispose();
        }

        public void Notify()
        {
            // An exception in a subscriber is logged and swallowed, so the caller that changed
            // state carries on past Notify.
            try { Changed?.Invoke(); } catch (Exception e) { ValsaVanPlugin.Log.LogError(e); }
        }

        public RvPlayer Find(int conn)
        {
            // A linear scan that returns the first match. Null for NoConn or for a connection with
            // no player yet.
            foreach (RvPlayer p in Players) if (p.Conn == conn) return p;
            return null;
        }

        // ================================================================ statics

        public static MapEntryData FindMap(string name)
        {
            // Matching ignores case and takes the first available map with the name. Launch and
            // ClientStartMatch treat null as not installed.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (MapEntryData m in ModManager.AllAvailableMaps())
                if (m != null && string.Equals(m.GetName(), name, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        public static GameModeInfo FindMode(string name)
        {
            // Same rule as FindMap, matched against the game mode's name.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameModeInfo g in GameManager.AvailableGameModes())
                if (g != null && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        // Workshop id of the mod a map comes from; 0 for official and local maps.
        public static ulong WorkshopOf(MapEntryData m) => m != null && m.sourceMod != null ? m.sourceMod.workshopItemId.m_PublishedFileId : 0UL;

        /// <summary>
        /// Empty for maps without a source mod, and empty for a mod whose title is null.
        /// </summary>
        public static string ModTitleOf(MapEntryData m) => m != null && m.sourceMod != null ? m.sourceMod.title ?? "" : "";

        /// <summary>User text for names: control characters and rich-text tags out, trimmed, clipped.</summary>
        public static string Sanitize(string text, int maxLength)
        {
            // Null or empty input gives an empty string. Control characters are dropped before
            // tags are stripped.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char c in text) if (!char.IsControl(c)) sb.Append(c);
            // Removal repeats until no tag is left, since a removal can join the pieces around it
            // into a new tag.
            string s = sb.ToString(), prev;
            // Worked case: "<<b>b>x" loses the inner "<b>" and becomes "<b>x"; the next pass gives
            // "x", and a third pass finds no change and stops.
            do { prev = s; s = System.Text.RegularExpressions.Regex.Replace(prev, "<[^<>]*>", ""); } while (s != prev);
            s = s.Trim();
            // Clipping can expose trailing spaces, so the result is trimmed again and can end up
            // shorter than maxLength.
            if (s.Length > maxLength) s = s.Substring(0, maxLength).Trim();
            return s;
        }

        // ================================================================ sending

        /// <summary>A reset scratch writer; the caller fills it and hands it straight to a Send.</summary>
        public PWriter W() => _w.Reset();

        static Channel Ch(bool reliable) => reliable ? Channel.Reliable : Channel.Unreliable;

        // The writer's segment is only valid until its next write, so every send serialises at once.
        static RvPacket Packet(Pk kind, PWriter w) => new RvPacket { Kind = (byte)kind, Data = w.Segment };

        /// <summary>Host to one client.</summary>
        public void SendTo(int conn, Pk kind, PWriter w, bool reliable)
        {
            // Only the host sends, and only to a connection the server manager still knows.
            // Anything else is dropped silently.
            if (Nm == null || !IsHost || conn < 0) return;
            if (Nm.ServerManager.Clients.TryGetValue(conn, out NetworkConnection c))
                Nm.ServerManager.Broadcast(c, Packet(kind, w), true, Ch(reliable));
        }

        /// <summary>Host to every client but exceptConn; includeSelf also hands it to the host's own
        /// loopback client, which then runs the client-side handler.</summary>
        public void SendToAll(Pk kind, PWriter w, bool reliable, int exceptConn = int.MinValue, bool includeSelf = false)
        {
            if (Nm == null || !IsHost) return;
            // The packet is built once, from the writer's current segment, and reused for every
            // recipient.
            RvPacket pkt = Packet(kind, w);
            foreach (RvPlayer p in Players)
            {
                if (p.Conn == HostConn || p.Conn == exceptConn) continue;
                if (Nm.ServerManager.Clients.TryGetValue(p.Conn, out NetworkConnection c)) Nm.ServerManager.Broadcast(c, pkt, true, Ch(reliable));
            }
            // The host's loopback client gets the packet only when includeSelf is set, so the host
            // runs the client-side handler only when asked.
            if (includeSelf && Nm.ServerManager.Clients.TryGetValue(LoopbackId, out NetworkConnection self))
                Nm.ServerManager.Broadcast(self, pkt, true, Ch(reliable));
        }

        /// <summary>Client to host.</summary>
        public void SendToServer(Pk kind, PWriter w, bool reliable)
        {
            // A client's sends before its ClientManager has started are dropped, not queued.
            if (Nm == null || IsHost || !Nm.ClientManager.Started) return;
            Nm.ClientManager.Broadcast(Packet(kind, w), Ch(reliable));
        }

        /// <summary>
        /// The host's own client connection id on the server side. Its value depends on which
        /// transport class is in use.
        /// </summary>
        int LoopbackId => Transport is SteamSocketsTransport ? SteamSocketsTransport.ClientHostId : LanTransport.ClientHostId;

        // ================================================================ transport

        // One object holds the transport and FishNet's manager for the length of a session.
        bool StartNet(bool lan, string clientAddress)
        {
            // Any previous session's object and manager are torn down first, so a second start
            // never leaves two NetworkManagers running.
            StopNet();
            _net = new GameObject("ValsaVan Net");
            _net.transform.SetParent(transform, false);
            if (lan)
            {
                // The LAN settings are static fields set before the component is added. The port
                // is clamped, so a configured 80 becomes 1024. The timeout is converted from
                // seconds to milliseconds, so 15 becomes 15000.
                LanTransport.Port = (ushort)Mathf.Clamp(Cfg.LanPort.Value, 1024, 65535);
                LanTransport.IPv6 = Cfg.LanIPv6.Value;
                LanTransport.TimeoutMs = Cfg.LanTimeoutSeconds.Value * 1000;
                Transport = _net.AddComponent<LanTransport>();
            }
            else Transport = _net.AddComponent<SteamSocketsTransport>();
            // Each connecting id is checked against AntiCheat's ban list.
            RvTransport.AccessGate = id => !AntiCheat.IsBanned(id);
            Nm = _net.AddComponent<NetworkManager>();
            Nm.TransportManager.Transport = Transport;
            // The tick rate is clamped to 10–120: a configured 200 runs at 120.
            Nm.TimeManager.SetTickRate((ushort)Mathf.Clamp(Cfg.TickRate.Value, 10, 120));
            Nm.ServerManager.RegisterBroadcast<RvPacket>(OnServerPacket);
            Nm.ServerManager.OnRemoteConnectionState += OnRemoteState;
            Nm.ClientManager.RegisterBroadcast<RvPacket>(OnClientPacket);
            Nm.ClientManager.OnClientConnectionState += OnClientState;
            if (IsHost)
            {
                // The host starts the server first, then its own client with an empty address. A
                // client gets the address it was given. Whichever connection start fails decides
                // the false result.
                if (!Nm.ServerManager.StartConnection()) return false;
                Transport.SetClientAddress("");
            }
            else Transport.SetClientAddress(clientAddress);
            return Nm.ClientManager.StartConnection();
        }

        void StopNet()
        {
            if (Nm != null)
            {
                // Unsubscribing before the stop keeps the stop from running HostPlayerGone or Fail
                // for this session's own connections.
                Nm.ClientManager.OnClientConnectionState -= OnClientState;
                Nm.ServerManager.OnRemoteConnectionState -= OnRemoteState;
                // A throw while stopping is only logged. The object is destroyed and the
                // references are nulled either way.
                try { Nm.ClientManager.StopConnection(); Nm.ServerManager.StopConnection(true); }
                catch (Exception e) { ValsaVanPlugin.V("net stop: " + e.Message); }
            }
            if (_net != null) Destroy(_net);
            _net = null; Nm = null; Transport = null;
        }

        void OnRemoteState(NetworkConnection c, RemoteConnectionStateArgs a)
        {
            // When a remote connection stops, its player leaves through HostPlayerGone; the other
            // states are ignored.
            if (a.ConnectionState == RemoteConnectionState.Stopped) HostPlayerGone(c.ClientId);
        }

        void OnClientState(ClientConnectionStateArgs a)
        {
            // The host's loopback client's states are ignored here.
            if (IsHost) return;
            // Hello is sent as soon as the connection starts. Losing the connection while online
            // fails the session with the transport's reason, or a generic message when it has
            // none.
            if (a.ConnectionState == LocalConnectionState.Started) SendHello();
            else if (a.ConnectionState == LocalConnectionState.Stopped && Online)
            {
                string why = Transport != null && !string.IsNullOrEmpty(Transport.LastClientDisconnectReason)
                    ? Transport.LastClientDisconnectReason : "The connection to the host was lost.";
                Fail(why);
            }
        }

        // ================================================================ receiving

        void OnServerPacket(NetworkConnection c, RvPacket pkt, Channel ch)
        {
            // The host's own loopback client is ignored here; the host acts on its state directly.
            if (c.ClientId == LoopbackId) return;
            var r = new PReader(pkt.Data);
            try
            {
                // Hello is the only kind accepted from a connection that has no player yet.
                if ((Pk)pkt.Kind == Pk.Hello) { HostHello(c.ClientId, ref r); return; }
                // Packets from a connection with no player yet are ignored.
                RvPlayer p = Find(c.ClientId);
                if (p == null) return;
                HostDispatch(p, (Pk)pkt.Kind, ref r, pkt.Data);
            }
            catch (Exception e) { ValsaVanPlugin.V("packet " + (Pk)pkt.Kind + " from " + c.ClientId + ": " + e.Message); }
        }

        void HostDispatch(RvPlayer p, Pk kind, ref PReader r, ArraySegment<byte> raw)
        {
            switch (kind)
            {
                case Pk.LobbyCmd: HostLobbyCmd(p, ref r); break;
                // The client writes the name and team fields, but they are read and discarded: the
                // host uses the sender's own player. The reads keep the layout that ClientDispatch
                // reads: name, team, teamOnly, text.
                case Pk.Chat: { r.Str(); r.U8(); bool team = r.Bool(); HostChat(p, r.Str(), team); break; }
                case Pk.Loaded: HostLoaded(p); break;
                // A late joiner's stream may start before his Loaded made his soldier here: not a cheat.
                case Pk.ActorSnap: if (NetActors.Get(p.ActorId) != null) NetActors.ServerReceiveSnap(p, ref r); break;
                case Pk.ActorSpawn: NetActors.ServerReceiveSpawn(p, ref r, raw); break;
                case Pk.ActorDeath: NetActors.ServerReceiveDeath(p, ref r, raw); break;
                case Pk.SeatEvent: NetVehicles.ServerReceiveSeat(p, ref r, raw); break;
                case Pk.VehicleSnap: NetVehicles.ServerReceiveSnap(p, ref r, raw); break;
                case Pk.DamageReq: HitValidation.ServerReceiveDamageRequest(p, ref r); break;
                case Pk.VehicleDamageReq: HitValidation.ServerReceiveVehicleDamageRequest(p, ref r); break;
                // The report carries a single byte code.
                case Pk.CheatReport: AntiCheat.ServerReceiveReport(p, r.U8()); break;
                case Pk.VoteCmd: VoteManager.HostReceive(p, ref r); break;
                case Pk.VoiceUp: VoiceChat.HostReceive(p, ref r); break;
            }
        }

        void OnClientPacket(RvPacket pkt, Channel ch)
        {
            var r = new PReader(pkt.Data);
            try { ClientDispatch((Pk)pkt.Kind, ref r); }
            catch (Exception e) { ValsaVanPlugin.V("packet " + (Pk)pkt.Kind + ": " + e.Message); }
        }

        void ClientDispatch(Pk kind, ref PReader r)
        {
            // The host's own loopback client only gets what was sent with includeSelf.
            switch (kind)
            {
                case Pk.Welcome: ClientWelcome(ref r); break;
                // Reject and Kick both end the session with the host's text as the reason.
                case Pk.Reject: Fail(r.Str()); break;
                case Pk.Kick: Fail(r.Str()); break;
                case Pk.LobbyState: ClientLobbyState(ref r); break;
                case Pk.PlayerUpsert: ClientUpsert(RvPlayer.Read(ref r)); break;
                case Pk.PlayerRemove: ClientRemove(r.I32()); break;
                case Pk.PingBatch: NetScale.ReadPings(ref r, Players); break;
                // The host's mod list is replaced whole, not merged, and then listeners are told.
                case Pk.HostMods: HostMods = WorkshopCore.ReadItems(ref r); Notify(); break;
                case Pk.Chat:
                {
                    string name = r.Str(); byte team = r.U8(); bool teamOnly = r.Bool(); string text = r.Str();
                    // An empty sender name marks a system line rather than a player's chat.
                    if (name.Length == 0) InGameUi.SystemChat(text); else InGameUi.Chat(name, team, text, teamOnly);
                    break;
                }
                case Pk.Notice: InGameUi.Toast(r.Str(), 1.2f); break;
                case Pk.StartMatch: ClientStartMatch(LaunchInfo.Read(ref r)); break;
                // Sent by the host's MatchTick once every player has loaded or the load time runs
                // out.
                case Pk.MatchGo: MatchGo = true; Notify(); break;
                // The guard keeps a host that receives this through its loopback client from
                // running ReturnToLobbyLocal a second time.
                case Pk.ReturnToLobby: if (!IsHost) ReturnToLobbyLocal(); break;
                case Pk.Roster: NetActors.ClientReceiveRoster(ref r); break;
                // ActorAdded has the same layout as a roster, so the same reader handles both.
                case Pk.ActorAdded: NetActors.ClientReceiveRoster(ref r); break;
                case Pk.ActorSnap: NetActors.ClientReceiveSnap(ref r); break;
                case Pk.ActorSpawn: NetActors.ReceiveSpawn(ref r); break;
                case Pk.ActorDeath: NetActors.ReceiveDeath(ref r); break;
                case Pk.PlayerLeft: NetActors.ReceivePlayerLeft(ref r); break;
                case Pk.SeatEvent: NetVehicles.ReceiveSeat(ref r); break;
                case Pk.SeatDenied: NetVehicles.ClientReceiveSeatDenied(ref r); break;
                case Pk.VehicleBind: NetVehicles.ClientReceiveBind(ref r); break;
                case Pk.VehicleSnap: NetVehicles.ReceiveSnap(ref r); break;
                case Pk.VehicleHealth: NetVehicles.ClientReceiveHealth(ref r); break;
                case Pk.VehicleDeath: NetVehicles.ClientReceiveDeath(ref r); break;
                case Pk.DamageApply: HitValidation.ClientReceiveDamageApply(ref r); break;
                case Pk.GameState: NetGameState.ClientReceive(ref r); break;
                case Pk.Clock: NetGameState.ClientReceiveClock(ref r); break;
                case Pk.Win: NetGameState.ClientReceiveWin(ref r); break;
                case Pk.VoteState: VoteManager.ClientReceive(ref r); break;
                case Pk.VoiceDown: VoiceChat.ClientReceive(ref r); break;
            }
        }
    }
}
