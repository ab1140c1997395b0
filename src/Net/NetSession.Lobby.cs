/*
 * Runs the lobby side of a session: hosting a Steam or LAN game, joining one, the Hello/Welcome
 * handshake, the roster, ready and team commands, chat, kicks, leaving, the Steam lobby browser
 * and the host's per-frame tick. A host either creates a Steam lobby and waits for Steam's answer,
 * or goes straight to HostOpen on LAN; a guest calls BeginJoin, starts the transport, and its
 * Hello is answered with Reject or with Welcome, the host's mods and, in a running match,
 * StartMatch. The host owns Players and Settings and pushes every change out as PlayerUpsert or
 * LobbyState; guests only replace their copies in the Client* handlers. Busy marks a host or join
 * still in flight, and Leave returns all shared state to Offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MEC;
using Steamworks;
using UnityEngine;
using ValsaVan.Security;
using ValsaVan.Sync;
using ValsaVan.UI;

namespace ValsaVan.Net
{
    // Hosting, joining, the handshake, the roster and everything said and done in the lobby.
    public sealed partial class NetSession
    {
        const string LobbyTag = "valsavan";     // lobby data "game": tells ValsaVan lobbies from others

        ulong _lobby;                           // the Steam lobby this session lives in, 0 for LAN
        ulong _serverId;                        // LAN discovery: tells servers apart
        string _joinHash = "";                  // client: the password hash sent in Hello
        /// <summary>
        /// Unscaled time of the next ping batch; HostTick recomputes the interval from the player
        /// count each time it sends.
        /// </summary>
        float _nextPing;
        /// <summary>
        /// Countdown driven by AutoStartTick; StartWhenReady and Leave reset it.
        /// </summary>
        readonly ReadyCountdown _autoStart = new ReadyCountdown();
        /// <summary>
        /// Set by StartWhenReady and cleared when the countdown fires or on Leave; while set, the
        /// countdown runs even without AUTO START and uses VoteStartSeconds.
        /// </summary>
        bool _startWhenReady;
        /// <summary>
        /// Last whole second announced, so the notice goes out once per second rather than every
        /// tick; -1 lets the first value through.
        /// </summary>
        int _autoShown = -1;
        /// <summary>
        /// Held in fields so a pending Steam call keeps its callback; a new Host, Join or
        /// QueryLobbies replaces the previous one.
        /// </summary>
        CallResult<LobbyCreated_t> _created;
        CallResult<LobbyEnter_t> _entered;
        CallResult<LobbyMatchList_t> _listed;

        /// <summary>
        /// Null or empty gives "", which everywhere means no password; otherwise the SHA-256 of the
        /// UTF-8 bytes as uppercase hex without dashes, so host and guest compare plain strings.
        /// </summary>
        static string Hash(string password)
        {
            if (string.IsNullOrEmpty(password)) return "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password))).Replace("-", "");
        }

        // ================================================================ host

        public void Host(MatchSettings s, string password)
        {
            // A second Host while one is starting or a session is up does nothing.
            if (Busy || Online || s == null) return;
            Settings = s;
            Settings.PasswordHash = Hash(password);
            IsHost = true; Lan = s.Vis == Visibility.Lan; Busy = true;
            LocalConn = HostConn;
            // Mixes a random number with the clock so two servers started at the same moment still
            // get different ids.
            _serverId = ((ulong)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ (ulong)DateTime.UtcNow.Ticks;
            // LAN never touches Steam, so _lobby stays 0 and RefreshLobbyMeta does nothing.
            if (Lan) { HostOpen(); return; }
            if (!SteamReady) { Fail("Steam is not running - host a LAN game instead."); return; }
            ELobbyType type = s.Vis == Visibility.Public ? ELobbyType.k_ELobbyTypePublic
                            : s.Vis == Visibility.FriendsOnly ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePrivate;
            _created = CallResult<LobbyCreated_t>.Create((c, io) =>
            {
                // Ignores an answer that arrives after Leave or a switch to joining.
                if (!Busy || !IsHost) return;
                // io is true when the Steam call itself failed, in which case the result code is
                // not meaningful.
                if (io || c.m_eResult != EResult.k_EResultOK) { Fail("Steam could not create the lobby (" + c.m_eResult + ")."); return; }
                _lobby = c.m_ulSteamIDLobby;
                HostOpen();
            });
            _created.Set(SteamMatchmaking.CreateLobby(type, NetScale.ClampMaxPlayers(s.MaxPlayers)));
        }

        // The listen side is up: the host's own player joins its own lobby.
        void HostOpen()
        {
            // An empty address means the listen side.
            if (!StartNet(Lan, "")) { Fail(Lan ? "UDP port " + LanTransport.Port + " could not be opened - is another game using it?" : "The Steam server could not be started."); return; }
            // LAN discovery answers are built when a probe arrives, from the state at that moment.
            if (Lan) LanTransport.InfoProvider = LanInfoNow;
            var me = new RvPlayer { Conn = HostConn, Steam = MySteam, Name = LocalName, Loaded = false };
            // The host's own player also goes through PickTeam, so auto balance and "no
            // preference" apply to it too.
            me.Team = PickTeam(PreferredTeam());
            me.ActorId = FreeActorId();
            Players.Add(me);
            // The mod list is taken once here; HostHello and RefreshLobbyMeta reuse it.
            HostMods = OwnMods();
            Phase = Phase.Lobby;
            // Busy is cleared only after the roster and phase are set, so the menu never sees a
            // half-opened lobby.
            Busy = false;
            RefreshLobbyMeta();
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] hosting " + (Lan ? "a LAN game on UDP " + LanTransport.Port : "Steam lobby " + _lobby) + ": " + Settings.LobbyName);
            Notify();
        }

        public void HostUpdateSettings(MatchSettings s)
        {
            if (!IsHost || !Online || s == null) return;
            bool changed = ReadyCore.MatchChanged(Settings, s);
            Settings = s;
            // NetScale clamps the new limit, given the current roster size.
            Settings.MaxPlayers = NetScale.ClampMaxPlayers(s.MaxPlayers, Players.Count);
            // A different map, mode or rule set asks everyone to ready again, and is what the next
            // launch takes instead of a vote's waiting result.
            if (changed)
            {
                VoteManager.ClearPending();
                // Each un-readied player is broadcast on its own before the new settings follow.
                foreach (RvPlayer p in Players.Where(x => x.Ready)) { p.Ready = false; BroadcastPlayer(p); }
            }
            BroadcastLobbyState();
            RefreshLobbyMeta();
            Notify();
        }

        public void BroadcastLobbyState()
        {
            if (!IsHost) return;
            PWriter w = W(); Settings.Write(w);
            SendToAll(Pk.LobbyState, w, true);
        }

        public void BroadcastPlayer(RvPlayer p)
        {
            if (!IsHost || p == null) return;
            PWriter w = W(); p.Write(w);
            // Guests match the upsert by connection id in ClientUpsert, so it updates or adds.
            SendToAll(Pk.PlayerUpsert, w, true);
            Notify();
        }

        /// <summary>Republishes what the browser shows: the Steam lobby's data, or (LAN) the answer to the
        /// next discovery probe, which is built when asked.</summary>
        public void RefreshLobbyMeta()
        {
            // Nothing to publish for LAN, before Steam has created the lobby, or without Steam.
            if (!IsHost || Lan || _lobby == 0 || !SteamReady) return;
            var id = new CSteamID(_lobby);
            LanInfo i = LanInfoNow();
            // The "game" key is what QueryLobbies filters on; without it the lobby would not be
            // listed.
            SteamMatchmaking.SetLobbyData(id, "game", LobbyTag);
            SteamMatchmaking.SetLobbyData(id, "name", i.Name);
            SteamMatchmaking.SetLobbyData(id, "host", i.Host);
            SteamMatchmaking.SetLobbyData(id, "map", i.Map);
            SteamMatchmaking.SetLobbyData(id, "mode", i.Mode);
            SteamMatchmaking.SetLobbyData(id, "bots", i.Bots);
            SteamMatchmaking.SetLobbyData(id, "state", i.State);
            SteamMatchmaking.SetLobbyData(id, "players", i.Players.ToString());
            SteamMatchmaking.SetLobbyData(id, "max", i.Max.ToString());
            SteamMatchmaking.SetLobbyData(id, "ver", i.Protocol.ToString());
            SteamMatchmaking.SetLobbyData(id, "cycle", i.CycleMaps.ToString());
            // Flags are written as "1" or "0"; RowOf treats anything but "1" as false.
            SteamMatchmaking.SetLobbyData(id, "rvpw", i.Password ? "1" : "0");
            SteamMatchmaking.SetLobbyData(id, "jip", i.Jip ? "1" : "0");
            SteamMatchmaking.SetLobbyData(id, "mods", WorkshopCore.PackMeta(HostMods, 4000, out int included));
            // The full mod count goes out beside the packed list, whose length is limited.
            SteamMatchmaking.SetLobbyData(id, "modcount", HostMods.Count.ToString());
            MapEntryData map = FindMap(i.Map);
            SteamMatchmaking.SetLobbyData(id, "mapws", WorkshopCore.PackMap(WorkshopOf(map), ModTitleOf(map)));
            SteamMatchmaking.SetLobbyMemberLimit(id, Settings.MaxPlayers);
        }

        LanInfo LanInfoNow()
        {
            // In the lobby, or with no match yet, the map and mode are what the next launch would
            // take; in a match, the running one.
            LaunchInfo li = Phase == Phase.Lobby || Current == null ? ComputeLaunch() : Current;
            return new LanInfo
            {
                Protocol = ValsaVanPlugin.ProtocolVersion, Version = ValsaVanPlugin.Version,
                Name = Settings.LobbyName, Host = LocalName, Map = li.Map, Mode = li.Mode,
                State = Phase == Phase.Lobby ? "lobby" : "ingame", Bots = Settings.Bots0 + " vs " + Settings.Bots1,
                Players = Players.Count, Max = Settings.MaxPlayers, CycleMaps = Settings.UseCycle ? Settings.Cycle.Count : 0,
                GamePort = LanTransport.Port, ServerId = _serverId,
                Password = !string.IsNullOrEmpty(Settings.PasswordHash), Jip = Settings.AllowJip,
            };
        }

        // The host's enabled mods, as the missing-content window of a guest lists them.
        static List<WsItem> OwnMods()
        {
            var items = new List<WsItem>();
            if (ModManager.instance == null) return items;
            foreach (ModInformation mod in ModManager.instance.mods)
            {
                if (mod == null || !mod.enabled) continue;
                // A mod's maps are those whose sourceMod is it; only the first map's name is
                // shown, and the count is capped at 255 to fit a byte.
                List<MapEntryData> maps = ModManager.AllCustomMaps().Where(m => m.sourceMod == mod).ToList();
                items.Add(new WsItem
                {
                    Id = mod.workshopItemId.m_PublishedFileId, Title = mod.title ?? "", MapName = maps.Count > 0 ? maps[0].GetName() : "",
                    Kinds = maps.Count > 0 ? WsKind.Map : WsKind.None, Maps = (byte)Mathf.Min(maps.Count, 255),
                });
            }
            return WorkshopCore.Merge(items);
        }

        // ================================================================ join

        public void Join(ulong lobbyId, string password)
        {
            if (Busy || Online) return;
            if (!SteamReady) { OnlineMenu.ShowMessage("Steam is not running."); return; }
            // BeginJoin sets Busy before Steam is asked, so a second Join in the meantime is
            // ignored.
            BeginJoin(false, password);
            _lobby = lobbyId;
            _entered = CallResult<LobbyEnter_t>.Create((e, io) =>
            {
                if (!Busy || IsHost) return;
                if (io || e.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                { Fail("The lobby could not be joined - it may be gone or full."); return; }
                // On Steam the host is reached through the lobby owner's Steam id, passed as the
                // address.
                ulong owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(_lobby)).m_SteamID;
                // The transport's own disconnect reason, if it has one, is more precise than the
                // generic message.
                if (!StartNet(false, owner.ToString())) Fail(Transport != null && Transport.LastClientDisconnectReason.Length > 0 ? Transport.LastClientDisconnectReason : "The host could not be reached.");
            });
            _entered.Set(SteamMatchmaking.JoinLobby(new CSteamID(lobbyId)));
        }

        public void JoinLan(string address, string password)
        {
            if (Busy || Online) return;
            // An address that does not parse stops here, before any state is changed.
            if (!LanCore.TryParseAddress(address, Cfg.LanPort.Value, out string host, out int port))
            { OnlineMenu.ShowMessage("\"" + address + "\" is not an address."); return; }
            // The server browser and DIRECT CONNECT offer these again.
            Cfg.LanRecent.Value = string.Join(",", LanCore.RememberAddress(LanCore.SplitRecent(Cfg.LanRecent.Value), address, 8).ToArray());
            BeginJoin(true, password);
            if (!StartNet(true, LanCore.FormatAddress(host, port)))
                Fail(Transport != null && Transport.LastClientDisconnectReason.Length > 0 ? Transport.LastClientDisconnectReason : "The host could not be reached.");
        }

        // Online from here on, with no name and no players until the host's welcome.
        void BeginJoin(bool lan, string password)
        {
            IsHost = false; Lan = lan; Busy = true;
            // Kept only until SendHello puts it into the Hello packet.
            _joinHash = Hash(password);
            Settings = new MatchSettings { LobbyName = "" };
            // The real connection id arrives in the Welcome; until then the guest has none.
            LocalConn = NoConn;
            Phase = Phase.Lobby;
            Notify();
        }

        void SendHello()
        {
            PWriter w = W();
            // Field order must match HostHello's reads: protocol, version, name, Steam id,
            // password hash, team.
            w.I32(ValsaVanPlugin.ProtocolVersion); w.Str(ValsaVanPlugin.Version, 32); w.Str(LocalName, 64);
            w.U64(MySteam); w.Str(_joinHash, 128); w.U8(PreferredTeam());
            SendToServer(Pk.Hello, w, true);
        }

        static byte PreferredTeam()
        {
            string t = Cfg.PreferredTeam.Value;
            // 0 is Eagle, 1 is Raven, 255 is no preference, which PickTeam turns into the smaller
            // side.
            return t == "Eagle" ? (byte)0 : t == "Raven" ? (byte)1 : byte.MaxValue;
        }

        // The asked-for team, unless auto balance puts the newcomer on the smaller side.
        byte PickTeam(byte wanted)
        {
            int eagle = Players.Count(p => p.Team == 0), raven = Players.Count(p => p.Team == 1);
            // Ties go to team 0: with 2 and 2 the smaller side is 0, with 3 and 2 it is 1.
            byte smaller = eagle <= raven ? (byte)0 : (byte)1;
            if (Settings.AutoBalance || wanted > 1) return smaller;
            return wanted;
        }

        ushort FreeActorId()
        {
            var used = new HashSet<ushort>(Players.Select(p => p.ActorId));
            foreach (ushort id in NetActors.LivePlayerIds()) used.Add(id);
            // In a match, ids of players who left stay with their retired soldiers.
            if (Phase != Phase.Lobby) for (int i = 1; i <= NetActors.HighestPlayerId; i++) used.Add((ushort)i);
            // The ids of the roster, of live player actors and, in a match, 1 up to
            // HighestPlayerId are all excluded.
            return NetScale.FreePlayerId(used, NetActors.BotIdBase);
        }

        void HostHello(int conn, ref PReader r)
        {
            // A repeated Hello from a connection already on the roster is ignored.
            if (!IsHost || Find(conn) != null) return;
            // The version string is read only to move past it; the protocol number decides
            // compatibility.
            int protocol = r.I32(); r.Str(); string name = Sanitize(r.Str(), 32); ulong steam = r.U64(); string hash = r.Str(); byte team = r.U8();
            // The transport knows who connected; the id in the packet is only taken where it cannot tell.
            ulong known = Transport.GetConnectionSteamId(conn);
            // With a verified transport its id wins even when it is 0; e.g. on unverified LAN
            // where the transport knows 0, the packet's id is kept.
            if (known != 0 || Transport.IdentityVerified) steam = known;
            // The first failing check gives the reason: protocol, password, ban, full lobby, then
            // joining in progress. A guest without a password sends "", which fails against any
            // set hash.
            string refuse = protocol != ValsaVanPlugin.ProtocolVersion ? "Version mismatch: the host runs ValsaVan " + ValsaVanPlugin.Version + " (protocol " + ValsaVanPlugin.ProtocolVersion + ")."
                : !string.IsNullOrEmpty(Settings.PasswordHash) && hash != Settings.PasswordHash ? "Wrong password."
                : steam != 0 && AntiCheat.IsBanned(steam) ? "You are banned from this host."
                : Players.Count >= Settings.MaxPlayers ? "The lobby is full."
                : Phase != Phase.Lobby && !Settings.AllowJip ? "The match is in progress and the host does not allow joining in progress."
                : null;
            // The refusal goes out raw because no player exists for this connection, and the close
            // is delayed so the reason can arrive first.
            if (refuse != null)
            {
                PWriter rw = W(); rw.Str(refuse, 256);
                SendRaw(conn, Pk.Reject, rw);
                DropLater(conn);
                ValsaVanPlugin.Log.LogInfo("[ValsaVan] refused " + name + ": " + refuse);
                return;
            }
            // A name that sanitizes to nothing becomes e.g. "Player 3" for connection 3.
            if (name.Length == 0) name = "Player " + conn;
            var p = new RvPlayer { Conn = conn, Steam = steam, Name = name, Team = PickTeam(team), ActorId = FreeActorId() };
            p.ResetSnapshotState();
            Players.Add(p);

            PWriter w = W();
            // Welcome layout: the guest's connection id, settings, count, then every player
            // including the newcomer; ClientWelcome reads it in this order.
            w.I32(conn); Settings.Write(w);
            w.U16((ushort)Players.Count);
            foreach (RvPlayer q in Players) q.Write(w);
            SendTo(conn, Pk.Welcome, w, true);
            w = W(); WorkshopCore.WriteItems(w, HostMods);
            SendTo(conn, Pk.HostMods, w, true);
            w = W(); p.Write(w);
            // Everyone except the newcomer learns of it; the newcomer already has itself in the
            // Welcome roster.
            SendToAll(Pk.PlayerUpsert, w, true, conn);
            VoteManager.SendStateTo(p);
            // Join in progress: the newcomer loads the running match at once.
            if (Phase != Phase.Lobby && Current != null)
            {
                w = W(); Current.Write(w);
                SendTo(conn, Pk.StartMatch, w, true);
            }
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] " + name + " joined (connection " + conn + ").");
            RefreshLobbyMeta();
            Notify();
        }

        // Sends to a connection that has no player yet.
        void SendRaw(int conn, Pk kind, PWriter w)
        {
            // An unknown connection or no network manager sends nothing.
            if (Nm != null && Nm.ServerManager.Clients.TryGetValue(conn, out var c))
                Nm.ServerManager.Broadcast(c, Packet(kind, w), true, FishNet.Transporting.Channel.Reliable);
        }

        // The reason goes out first; the connection is closed once it had time to arrive.
        void DropLater(int conn) => ValsaVanPlugin.Run(DropAfter(conn, Transport));

        static IEnumerator<float> DropAfter(int conn, RvTransport t)
        {
            // The transport is captured when scheduled, so this closes the connection on that
            // transport even if the session's own field has changed by then.
            yield return Timing.WaitForSeconds(0.5f);
            if (t != null) t.StopConnection(conn, false);
        }

        void ClientWelcome(ref PReader r)
        {
            if (IsHost) return;
            LocalConn = r.I32();
            Settings = MatchSettings.Read(ref r);
            // The roster is replaced wholesale by the host's copy.
            Players.Clear();
            int n = r.U16();
            for (int i = 0; i < n; i++) Players.Add(RvPlayer.Read(ref r));
            // Clearing Busy ends the join started in BeginJoin.
            Busy = false;
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] joined " + Settings.LobbyName + " as " + LocalName + ".");
            Notify();
        }

        void ClientLobbyState(ref PReader r)
        {
            Settings = MatchSettings.Read(ref r);
            Notify();
        }

        void ClientUpsert(RvPlayer p)
        {
            // Matching by connection id means an upsert for a known player replaces it instead of
            // adding a duplicate.
            int i = Players.FindIndex(x => x.Conn == p.Conn);
            if (i >= 0) Players[i] = p; else Players.Add(p);
            Notify();
        }

        void ClientRemove(int conn)
        {
            Players.RemoveAll(p => p.Conn == conn);
            VoiceChat.OnPlayerLeft(conn);
            Notify();
        }

        // A failed or refused join, a kick, or a lost host: leave and say why.
        void Fail(string why)
        {
            // Taken before Leave resets the phase; from inside a match Leave also returns to the
            // menu.
            bool inMatch = Phase == Phase.InGame || Phase == Phase.Loading;
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] session ended: " + why);
            Leave(inMatch);
            InGameUi.Toast(why, 6f);
            OnlineMenu.ShowMessage(why);
        }

        // ================================================================ lobby commands

        public void RequestReady(bool ready)
        {
            if (!Online) return;
            // The host applies the change to its own player directly, with no packet.
            if (IsHost) { SetReady(Me, ready); return; }
            // Subcommand 1 is ready and 2 is team; HostLobbyCmd reads the same codes.
            PWriter w = W(); w.U8(1); w.Bool(ready);
            SendToServer(Pk.LobbyCmd, w, true);
        }

        public void RequestTeam(byte team)
        {
            if (!Online || team > 1) return;
            if (IsHost) { SetTeam(Me, team); return; }
            PWriter w = W(); w.U8(2); w.U8(team);
            SendToServer(Pk.LobbyCmd, w, true);
        }

        void HostLobbyCmd(RvPlayer p, ref PReader r)
        {
            byte sub = r.U8();
            // A team change from a guest is honoured only with Settings.TeamSwitch on; the host's
            // own RequestTeam skips that check. Unknown subcommands are dropped.
            if (sub == 1) SetReady(p, r.Bool());
            else if (sub == 2 && Settings.TeamSwitch) SetTeam(p, r.U8());
        }

        void SetReady(RvPlayer p, bool ready)
        {
            // Only in the lobby, and an unchanged value is not broadcast again.
            if (p == null || Phase != Phase.Lobby || p.Ready == ready) return;
            // ReadyCore.AllowToggle limits how often a player may toggle; a refused toggle is
            // dropped without a reply.
            if (!ReadyCore.AllowToggle(ref p.ReadyWindowStart, ref p.ReadyToggles, Time.unscaledTime)) return;
            p.Ready = ready;
            BroadcastPlayer(p);
        }

        void SetTeam(RvPlayer p, byte team)
        {
            if (p == null || Phase != Phase.Lobby || team > 1 || p.Team == team) return;
            p.Team = team;
            BroadcastPlayer(p);
        }

        /// <summary>Starts the match once every guest is ready (a vote result waiting on REQUIRE READY).</summary>
        public void StartWhenReady()
        {
            if (!IsHost) return;
            _startWhenReady = true;
            // Any countdown already running starts over.
            _autoStart.Reset();
        }

        // ================================================================ chat

        public void SendChat(string text, bool teamOnly)
        {
            // Local voice commands never reach anyone else.
            if (string.IsNullOrWhiteSpace(text) || VoiceChat.TryCommand(text)) return;
            if (!Online) return;
            if (IsHost) { HostChat(Me, text, teamOnly); return; }
            PWriter w = W();
            // The name field stays empty; the host relays with the player's own name and team, not
            // the guest's.
            w.Str("", 1024); w.U8(MyTeam); w.Bool(teamOnly); w.Str(text, 1024);
            SendToServer(Pk.Chat, w, true);
        }

        void HostChat(RvPlayer p, string text, bool teamOnly)
        {
            if (p == null || string.IsNullOrWhiteSpace(text)) return;
            float now = Time.unscaledTime;
            // A fixed 10-second window per player: with a limit of 5, a sixth message inside the
            // window gets a warning and is not counted.
            if (now - p.ChatWindowStart >= 10f) { p.ChatWindowStart = now; p.ChatCount = 0; }
            if (p.ChatCount >= Cfg.AntiSpamMessagesPer10s.Value) { Reply(p, "Slow down - at most " + Cfg.AntiSpamMessagesPer10s.Value + " messages in 10 seconds."); return; }
            p.ChatCount++;
            text = text.Trim();
            // Trimmed first, then cut to the configured maximum length.
            if (text.Length > Cfg.MaxMessageLength.Value) text = text.Substring(0, Cfg.MaxMessageLength.Value);
            // Vote commands are consumed and never relayed.
            if (VoteManager.HostChatCommand(p, text)) return;
            PWriter w = W();
            w.Str(p.Name, 1024); w.U8(p.Team); w.Bool(teamOnly); w.Str(text, 1024);
            foreach (RvPlayer q in Players)
                if (q.Conn != HostConn && (!teamOnly || q.Team == p.Team)) SendTo(q.Conn, Pk.Chat, w, true);
            if (!teamOnly || MyTeam == p.Team) InGameUi.Chat(p.Name, p.Team, text, teamOnly);
        }

        void Reply(RvPlayer p, string text)
        {
            if (p.Conn == HostConn) { InGameUi.SystemChat(text); return; }
            SendTo(p.Conn, Pk.Chat, SystemLine(text), true);
        }

        // A chat line with no sender is a system line.
        PWriter SystemLine(string text)
        {
            // An empty name marks a system line; team 0 and all-chat are fixed values.
            PWriter w = W(); w.Str("", 1024); w.U8(0); w.Bool(false); w.Str(text, 1024);
            return w;
        }

        /// <summary>A system line to everyone, the host's own chat included.</summary>
        public void Announce(string text)
        {
            if (!IsHost) return;
            SendToAll(Pk.Chat, SystemLine(text), true);
            InGameUi.SystemChat(text);
        }

        // ================================================================ kick, leave

        public void Kick(int conn, string reason, bool ban)
        {
            RvPlayer p = Find(conn);
            // The host cannot kick itself, and only a player on the roster can be kicked.
            if (!IsHost || p == null || conn == HostConn) return;
            // The ban is recorded by Steam id before the message goes out; Kick itself does not
            // remove the player from Players.
            if (ban) AntiCheat.Ban(p.Steam, p.Name);
            PWriter w = W(); w.Str(reason ?? "", 256);
            SendTo(conn, Pk.Kick, w, true);
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] " + (ban ? "banned " : "kicked ") + p.Name + ": " + reason);
            DropLater(conn);
        }

        // Host: a connection closed. Its player leaves the roster and every part forgets it.
        void HostPlayerGone(int conn)
        {
            RvPlayer p = Find(conn);
            if (!IsHost || p == null || conn == HostConn) return;
            Players.Remove(p);
            // The player leaves the roster first, then the actor, vote and voice parts forget it.
            NetActors.OnPlayerLeft(p);
            VoteManager.OnPlayerLeft(conn);
            VoiceChat.OnPlayerLeft(conn);
            PWriter w = W(); w.I32(conn);
            SendToAll(Pk.PlayerRemove, w, true);
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] " + p.Name + " left.");
            RefreshLobbyMeta();
            Notify();
        }

        /// <summary>Ends the session: the network stops, every part is reset, the phase is Offline.
        /// toMenu also returns the game to the main menu (from inside a level).</summary>
        public void Leave(bool toMenu)
        {
            bool inLevel = Phase == Phase.InGame || Phase == Phase.Loading;
            // Match parts end while the phase still says a level is running.
            if (inLevel) EndMatchParts();
            VoteManager.Reset();
            VoiceChat.Reset();
            // A Steam error on leaving is logged and ignored so the rest of the reset still runs.
            if (SteamReady && _lobby != 0) { try { SteamMatchmaking.LeaveLobby(new CSteamID(_lobby)); } catch (Exception e) { ValsaVanPlugin.V("leave lobby: " + e.Message); } }
            _lobby = 0;
            LanTransport.InfoProvider = null;
            StopNet();
            Phase = Phase.Offline;
            IsHost = false; Lan = false; Busy = false; MatchGo = false;
            LocalConn = NoConn; LoadSecondsLeft = 0; NextMapAt = 0f;
            Players.Clear(); HostMods = new List<WsItem>();
            Settings = new MatchSettings(); Current = null;
            _startWhenReady = false; _autoStart.Reset();
            // inLevel was taken before the reset, since the phase is Offline by now.
            if (toMenu && inLevel) GameManager.ReturnToMenu();
            Notify();
        }

        // ================================================================ browser

        public Task<List<LobbyRow>> QueryLobbies()
        {
            var done = new TaskCompletionSource<List<LobbyRow>>();
            // Without Steam the task completes at once with an empty list.
            if (!SteamReady) { done.SetResult(new List<LobbyRow>()); return done.Task; }
            // Steam applies these filters to the next RequestLobbyList call only, so they are set
            // again on every query.
            SteamMatchmaking.AddRequestLobbyListStringFilter("game", LobbyTag, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(Cfg.MaxBrowserResults.Value);
            _listed = CallResult<LobbyMatchList_t>.Create((list, io) =>
            {
                // A failed search faults the task instead of giving an empty list.
                if (io) { done.TrySetException(new Exception("Steam did not answer the lobby search.")); return; }
                var rows = new List<LobbyRow>();
                for (int i = 0; i < list.m_nLobbiesMatching; i++) rows.Add(RowOf(SteamMatchmaking.GetLobbyByIndex(i)));
                done.TrySetResult(rows);
            });
            _listed.Set(SteamMatchmaking.RequestLobbyList());
            return done.Task;
        }

        static LobbyRow RowOf(CSteamID id)
        {
            // Missing keys read as "" and unparsable numbers as 0, so a lobby with partial data is
            // still listed.
            Func<string, string> d = k => SteamMatchmaking.GetLobbyData(id, k) ?? "";
            Func<string, int> n = k => int.TryParse(d(k), out int v) ? v : 0;
            var row = new LobbyRow
            {
                Id = id.m_SteamID, Name = d("name"), Host = d("host"), Map = d("map"), Mode = d("mode"), Bots = d("bots"),
                State = d("state"), Players = n("players"), Max = n("max"), Version = n("ver"), CycleMaps = n("cycle"),
                Password = d("rvpw") == "1", Jip = d("jip") == "1", ModCount = n("modcount"),
                Mods = WorkshopCore.UnpackMeta(d("mods")),
            };
            WorkshopCore.UnpackMap(d("mapws"), out row.MapWorkshop, out row.MapModTitle);
            return row;
        }

        public void InviteFriends()
        {
            if (SteamReady && _lobby != 0) SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(_lobby));
        }

        // ================================================================ host tick

        void HostTick()
        {
            float now = Time.unscaledTime;
            // E.g. a ping batch at now = 10 sets the next one at 10 plus the interval for the
            // current roster size.
            if (now >= _nextPing) { _nextPing = now + NetScale.PingInterval(Players.Count); SendPings(now); }
            AutoStartTick(now);
            MatchTick(now);
        }

        void SendPings(float now)
        {
            foreach (RvPlayer p in Players.ToArray())
            {
                if (p.Conn == HostConn) continue;
                // A negative ping from the transport counts as 0.
                p.Ping = Mathf.Max(0, Transport.GetPingMs(p.Conn, true));
                // MAX PING: a player above it for 15 s in a row is kicked.
                if (Settings.MaxPing <= 0 || p.Ping <= Settings.MaxPing) { p.HighPingSince = 0f; continue; }
                // The first high sample starts the timer and any sample within the limit resets
                // it: with MaxPing 200, 250 ms at t = 10 and still high at t = 25 means a kick.
                if (p.HighPingSince <= 0f) p.HighPingSince = now;
                else if (now - p.HighPingSince >= 15f) Kick(p.Conn, "Your ping stayed above the host's limit of " + Settings.MaxPing + " ms.", false);
            }
            PWriter w = W(); NetScale.WritePings(w, Players);
            // Sent unreliably; the next batch replaces a lost one.
            SendToAll(Pk.PingBatch, w, false);
        }

        // AUTO START WHEN READY, or a vote result waiting for the ready rules: a short countdown once
        // every guest (at least one) is ready; un-readying or a join stops it.
        void AutoStartTick(float now)
        {
            // More than one player means at least one guest besides the host.
            bool want = Phase == Phase.Lobby && (Settings.AutoStartReady || _startWhenReady)
                        && Players.Count > 1 && ReadyCore.AllReady(Players, HostConn);
            int left = _autoStart.Update(want, now, _startWhenReady ? ReadyCore.VoteStartSeconds : ReadyCore.AutoStartSeconds, out bool fire);
            // A value of 0 or less shows nothing, and each new second is announced once to
            // everyone and to the host.
            if (left > 0 && left != _autoShown)
            {
                PWriter w = W(); w.Str("Match starts in " + left + " s", 1024);
                SendToAll(Pk.Notice, w, true);
                InGameUi.Toast("Match starts in " + left + " s", 1.2f);
            }
            _autoShown = left;
            // The vote flag is cleared before the launch so it cannot fire twice.
            if (fire) { _startWhenReady = false; HostStartMatch(); }
        }
    }
}
