/*
 * Keeps a registry of networked soldiers, keyed by network id (ById) and by game actor index
 * (ByIndex), plus a slot array that flags remotely driven puppets. OnGameStarted clears the
 * previous match, binds actors and starts two coroutines: DriveLoop applies buffered snapshots to
 * puppets every frame, and either HostSnapshotLoop (host) or OwnerSendLoop (client) sends poses.
 * Spawns and deaths go from the owner to the host; the host checks that the sender owns the
 * soldier, applies the packet, then relays the same raw bytes to the other connections. The
 * writers _w and _relay are shared and Reset for every packet, so each packet must be sent before
 * the next Reset.
 */
using System;
using System.Collections.Generic;
using MEC;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Security;
using ValsaVan.UI;

namespace ValsaVan.Sync
{
    /// <summary>
    /// Soldier state synchronisation between host and clients: roster, pose snapshots, spawns,
    /// deaths and departures. Remote soldiers are driven as puppets, corrected gradually and
    /// snapped only when the error exceeds the configured distance.
    /// </summary>
    public static class NetActors
    {
        /// <summary>
        /// Ids below this value are human players and ids from it upward are host-assigned bots
        /// taken from _nextBotId; LivePlayerIds and HighestPlayerId rely on this split.
        /// </summary>
        public const ushort BotIdBase = 1000;

        /// <summary>
        /// Bit flags packed into Snap.Flags: Capture sets them on the sender and DrivePuppets
        /// decodes them on the receiver.
        /// </summary>
        public const ushort F_FIRE = 1 << 0;
        public const ushort F_AIM = 1 << 1;
        public const ushort F_SPRINT = 1 << 2;
        public const ushort F_GROUND = 1 << 3;
        public const ushort F_RELOAD = 1 << 4;
        public const ushort F_DEAD = 1 << 5;
        public const ushort F_SEATED = 1 << 6;
        public const ushort F_PARA = 1 << 7;

        /// <summary>
        /// Entries are only removed by Clear; a departed soldier stays here with Retired set, so
        /// its id keeps resolving.
        /// </summary>
        private static readonly Dictionary<ushort, NetActor> ById = new Dictionary<ushort, NetActor>();
        /// <summary>
        /// Maps the game's actor index to its entry; Get(Actor) also compares the Actor reference,
        /// so a stale entry whose index has been reused yields null.
        /// </summary>
        private static readonly Dictionary<int, NetActor> ByIndex = new Dictionary<int, NetActor>();
        /// <summary>
        /// Slot array indexed by actorIndex that holds only puppets, grown in Bind so PuppetOf can
        /// look up without a dictionary.
        /// </summary>
        private static NetActor[] _puppets = new NetActor[512];
        /// <summary>
        /// Reused list whose contents are valid only within one call of SendFullStateTo or one
        /// recipient pass of HostSnapshotLoop.
        /// </summary>
        private static readonly List<NetActor> _scratch = new List<NetActor>(128);
        private static readonly PWriter _w = new PWriter();
        /// <summary>
        /// Separate writer for relaying raw packets in ServerReceiveSpawn and ServerReceiveDeath.
        /// </summary>
        private static readonly PWriter _relay = new PWriter();
        private static ushort _nextBotId = BotIdBase;

        private static bool _started;
        private static CoroutineHandle _drive;
        private static CoroutineHandle _send;
        /// <summary>
        /// Counts host snapshot ticks; only incremented in HostSnapshotLoop and reset by Clear.
        /// </summary>
        private static int _snapTick;

        public static bool Ready { get { return _started; } }
        public static int Count { get { return ById.Count; } }
        public static IEnumerable<NetActor> All { get { return ById.Values; } }

        /// <summary>
        /// Returns retired entries too, because Retire leaves them in ById.
        /// </summary>
        public static NetActor Get(ushort id) { NetActor a; return ById.TryGetValue(id, out a) ? a : null; }
        public static NetActor Get(Actor a)
        {
            if (a == null) return null;
            NetActor n;
            // Example: if slot 7 was rebound to a new Actor while the old Actor object is still
            // held, Get(oldActor) finds the entry but the reference check fails, so it returns
            // null.
            return (ByIndex.TryGetValue(a.actorIndex, out n) && n.Actor == a) ? n : null;
        }
        /// <summary>Non-null when <paramref name="a"/> is a remotely driven puppet. Non-allocating
        /// (slot-indexed array, not a dictionary).</summary>
        public static NetActor PuppetOf(Actor a)
        {
            if (a == null) return null;
            int i = a.actorIndex;
            // Negative indices and indices past the array's current length are never puppets.
            if (i < 0 || i >= _puppets.Length) return null;
            NetActor n = _puppets[i];
            return (n != null && n.Actor == a) ? n : null;
        }
        public static bool IsPuppet(Actor a) { return PuppetOf(a) != null; }

        /// <summary>Human players still in the match.</summary>
        public static IEnumerable<ushort> LivePlayerIds()
        {
            foreach (NetActor a in ById.Values)
            {
                // Skips retired entries and bots, which are recognised only by id being at least
                // BotIdBase.
                if (!a.Retired && a.Id < BotIdBase) yield return a.Id;
            }
        }

        public static int HighestPlayerId
        {
            get
            {
                int h = 0;
                // Example: keys {1, 3, 1000, 1001} give 3; with no human ids the result is 0.
                foreach (ushort k in ById.Keys) if (k < BotIdBase && k > h) h = k;
                return h;
            }
        }

        /// <summary>A player arrived mid-round: create their puppet and tell everyone.</summary>
        public static void AddLatePlayer(RvPlayer p)
        {
            // Ignored before OnGameStarted. SendToAll is given p.Conn here, as relays give the
            // sender's connection, while this class's own broadcasts give int.MinValue.
            if (!_started) return;
            // If the id is already registered, CreatePuppet returns the existing entry and it is
            // broadcast again.
            NetActor n = CreatePuppet(p.ActorId, p.Team, p.Name, p.Conn, true);
            if (n == null) return;
            // Same layout as a Roster packet (U16 count followed by entries), here with a count of
            // 1.
            PWriter w = _w.Reset(); w.U16(1); WriteRosterEntry(w, n);
            NetSession.I.SendToAll(Pk.ActorAdded, w, true, p.Conn);
        }

        /// <summary>Applies the host's bot-skill setting to a freshly created AI actor.</summary>
        private static void ApplyBotSkill(Actor a)
        {
            // A setting of 0, or no session, leaves the actor unchanged; 3 gives Pro, 2 gives
            // Medium, and any other positive value gives Noob.
            int s = NetSession.I != null ? NetSession.I.Settings.BotSkill : 0;
            if (s <= 0 || a == null || !a.aiControlled) return;
            AiActorController c = a.controller as AiActorController;
            if (c == null) return;
            c.skill = s == 3 ? AiActorController.SkillLevel.Pro
                    : s == 2 ? AiActorController.SkillLevel.Medium
                    : AiActorController.SkillLevel.Noob;
        }

        public static NetActor Mine
        {
            // Null before the local player has an ActorId bound in ById.
            get { NetSession s = NetSession.I; RvPlayer p = s != null ? s.Me : null; return p != null ? Get(p.ActorId) : null; }
        }

        private static NetActor Bind(Actor a, ushort id, int owner, bool isPlayer, bool puppet, string name)
        {
            // Team is clamped into byte range for the wire, and a null name falls back to the
            // actor's own name.
            NetActor n = new NetActor
            {
                Id = id, Actor = a, OwnerConn = owner, IsPlayer = isPlayer, Puppet = puppet,
                Name = name ?? a.name, Team = (byte)Mathf.Clamp(a.team, 0, 255),
            };
            // Writes over any existing entry with the same id or index without touching the old
            // entry's other map.
            ById[id] = n;
            ByIndex[a.actorIndex] = n;
            if (puppet)
            {
                // Growth example: length 512 and index 600 give max(1024, 664) = 1024; index 2000
                // gives max(1024, 2064) = 2064.
                if (a.actorIndex >= _puppets.Length) Array.Resize(ref _puppets, Math.Max(_puppets.Length * 2, a.actorIndex + 64));
                // A negative index still gets ById and ByIndex entries, but no puppet slot.
                if (a.actorIndex >= 0) _puppets[a.actorIndex] = n;
            }
            return n;
        }


        private static NetActor CreatePuppet(ushort id, int team, string name, int owner, bool isPlayer)
        {
            // Keyed by id, so repeated roster or join messages reuse the existing entry.
            if (ById.ContainsKey(id) || ActorManager.instance == null) return Get(id);
            Actor a;
            // Created inside a NetGuard scope; OnActorRegistered returns early while
            // NetGuard.Active, so this actor is not also registered as a host bot. Team is clamped
            // to 0 or 1.
            using (NetGuard.Scope g = NetGuard.Enter()) a = ActorManager.instance.CreateAIActor(Mathf.Clamp(team, 0, 1));
            if (a == null) return null;
            a.name = name;
            // Bound with puppet = true, so DriveLoop drives it and PuppetOf finds it.
            return Bind(a, id, owner, isPlayer, true, name);
        }

        public static void Clear()
        {
            // Clearing _started also ends the while loops of the coroutines, which are killed here
            // as well.
            _started = false;
            if (_drive.IsValid) Timing.KillCoroutines(_drive);
            if (_send.IsValid) Timing.KillCoroutines(_send);
            // The bot id counter restarts, so bot ids begin again at BotIdBase in every match.
            ById.Clear(); ByIndex.Clear(); Array.Clear(_puppets, 0, _puppets.Length);
            _nextBotId = BotIdBase; _snapTick = 0;
        }

        public static void OnGameStarted()
        {
            Clear();
            NetSession s = NetSession.I;
            Actor mine = ActorManager.instance != null ? ActorManager.instance.player : null;

            if (s.IsHost)
            {
                foreach (RvPlayer p in s.Players)
                {
                    // Conn -1 marks the host's own player, bound to the local actor as an owned
                    // soldier rather than as a puppet.
                    if (p.Conn == -1)
                    {
                        if (mine != null) Bind(mine, p.ActorId, -1, true, false, p.Name);
                    }
                    else CreatePuppet(p.ActorId, p.Team, p.Name, p.Conn, true);
                }
                // AI actors, GiveSpawnableActors spawns and anything created while we waited.
                foreach (Actor a in ActorManager.instance.actors.ToArray())
                {
                    // Iterates a copy of the actor list; actors already bound as players or
                    // puppets are skipped by Get(a).
                    if (a == null || Get(a) != null) continue;
                    // Bot ids follow the order of the actor list, starting at BotIdBase.
                    Bind(a, _nextBotId++, -1, false, false, a.name);
                    ApplyBotSkill(a);
                }
            }
            else
            {
                // A client binds only its own actor; every other soldier arrives as a puppet
                // through ClientReceiveRoster.
                RvPlayer me = s.Me;
                if (mine != null && me != null) Bind(mine, me.ActorId, s.LocalConn, true, false, me.Name);
            }

            // Set before the coroutines start, because both loop only while _started is true.
            _started = true;
            _drive = ValsaVanPlugin.Run(DriveLoop());
            // The host sends every soldier's pose; a client sends only its own.
            _send = ValsaVanPlugin.Run(s.IsHost ? HostSnapshotLoop() : OwnerSendLoop());
            ValsaVanPlugin.V("[ValsaVan] actors bound: " + ById.Count);
        }

        /// <summary>An actor that spawns after the match started (GiveSpawnableActors). Host only.</summary>
        public static void OnActorRegistered(Actor a)
        {
            NetSession s = NetSession.I;
            // Host only; NetGuard.Active skips actors that this class creates itself, and Get(a)
            // skips actors that are already bound.
            if (!_started || s == null || !s.IsHost || NetGuard.Active || a == null || Get(a) != null) return;
            NetActor n = Bind(a, _nextBotId++, -1, false, false, a.name);
            ApplyBotSkill(a);
            PWriter w = _w.Reset(); w.U16(1); WriteRosterEntry(w, n);
            s.SendToAll(Pk.ActorAdded, w, true, int.MinValue);
        }

        private static void WriteRosterEntry(PWriter w, NetActor n)
        {
            // Entry layout is id, team, IsPlayer, owner connection, then the name written with a
            // limit of 64; ClientReceiveRoster reads the fields in this order.
            w.U16(n.Id); w.U8(n.Team); w.Bool(n.IsPlayer); w.I32(n.OwnerConn); w.Str(n.Name, 64);
        }

        public static void ClientReceiveRoster(ref PReader r)
        {
            int n = r.U16();
            RvPlayer me = NetSession.I.Me;
            for (int i = 0; i < n; i++)
            {
                ushort id = r.U16(); byte team = r.U8(); bool human = r.Bool(); int owner = r.I32(); string name = r.Str();
                // The local actor was bound in OnGameStarted, so its own entry is skipped to avoid
                // creating a puppet of itself.
                if (me != null && id == me.ActorId) continue;
                // Entries that are already known are ignored, so overlapping roster chunks and
                // ActorAdded repeats change nothing.
                if (!ById.ContainsKey(id)) CreatePuppet(id, team, name, owner, human);
            }
        }

        /// <summary>Full roster + every live soldier's pose, for a client that just loaded.</summary>
        public static void SendFullStateTo(int conn)
        {
            // Sends the roster in chunks of 40 entries, e.g. 95 entries go out as 40, 40 and 15;
            // retired entries are included.
            NetSession s = NetSession.I;
            _scratch.Clear(); _scratch.AddRange(ById.Values);
            const int perChunk = 40;
            for (int i = 0; i < _scratch.Count; i += perChunk)
            {
                PWriter w = _w.Reset();
                int n = Math.Min(perChunk, _scratch.Count - i);
                w.U16((ushort)n);
                for (int k = i; k < i + n; k++) WriteRosterEntry(w, _scratch[k]);
                s.SendTo(conn, Pk.Roster, w, true);
            }
            // Then sends one reliable spawn per live soldier, so the new client's puppets get a
            // position and loadout; dead or retired soldiers are skipped.
            foreach (NetActor n in _scratch)
            {
                if (n.Retired || n.Actor == null || n.Actor.dead) continue;
                PWriter w = _w.Reset();
                WriteSpawn(w, n, n.Actor.Position(), n.Actor.transform.eulerAngles.y);
                s.SendTo(conn, Pk.ActorSpawn, w, true);
            }
        }

        // ================================================================ snapshot I/O

        private static Snap Capture(NetActor n)
        {
            Actor a = n.Actor;
            Snap s = new Snap();
            s.Pos = a.Position();
            ushort f = 0;

            // Each controller query is caught separately, so one failure loses only that field; a
            // failed OnGround counts as grounded and a failed facing falls back to
            // transform.forward.
            if (!a.dead)
            {
                s.Vel = a.Velocity();
                try { s.Facing = a.controller.FacingDirection(); } catch { s.Facing = a.transform.forward; }
                try { if (a.activeWeapon != null && a.controller.WantsToFire()) f |= F_FIRE; } catch { }
                try { if (a.controller.IsSprinting()) f |= F_SPRINT; } catch { }
                try { if (a.controller.OnGround()) f |= F_GROUND; } catch { f |= F_GROUND; }
                if (a.IsAiming()) f |= F_AIM;
                if (a.activeWeapon != null && a.activeWeapon.reloading) f |= F_RELOAD;
                if (a.IsSeated()) f |= F_SEATED;
                if (a.parachuteDeployed) f |= F_PARA;
            }
            else
            {
                // A dead soldier carries only F_DEAD and leaves Vel at its default of zero.
                f |= F_DEAD;
                s.Facing = a.transform.forward;
            }

            s.Flags = f;
            s.Stance = (byte)a.stance;
            s.Slot = (byte)Mathf.Clamp(a.activeWeaponSlot, 0, 255);
            // Health is scaled to a byte: 50 of 100 gives 127.5, which RoundToInt turns into 128.
            // maxHealth is floored at 1 so the division never divides by zero.
            s.Health = (byte)Mathf.Clamp(Mathf.RoundToInt(a.health / Mathf.Max(1f, a.maxHealth) * 255f), 0, 255);
            return s;
        }

        private static void WriteSnap(PWriter w, ushort id, Snap s)
        {
            // Field order here must match ReadSnap exactly.
            w.U16(id);
            w.V3(s.Pos); w.V3H(s.Vel); w.Dir(s.Facing);
            w.U16(s.Flags); w.U8(s.Stance); w.U8(s.Slot); w.U8(s.Health);
        }

        private static Snap ReadSnap(ref PReader r, out ushort id)
        {
            id = r.U16();
            // T is stamped with the receiver's Time.time on arrival, so interpolation works on
            // arrival times rather than sender times.
            return new Snap { Pos = r.V3(), Vel = r.V3H(), Facing = r.Dir(), Flags = r.U16(), Stance = r.U8(), Slot = r.U8(), Health = r.U8(), T = Time.time };
        }

        /// <summary>Client → host: what my own soldier is doing.</summary>
        private static IEnumerator<float> OwnerSendLoop()
        {
            NetSession s = NetSession.I;
            while (_started)
            {
                NetActor me = Mine;
                if (me != null && me.Actor != null)
                {
                    // A leading count byte of 1 keeps the same packet layout that
                    // ServerReceiveSnap reads.
                    PWriter w = _w.Reset(); w.U8(1);
                    WriteSnap(w, me.Id, Capture(me));
                    s.SendToServer(Pk.ActorSnap, w, false);
                }
                // The rate is clamped to 5..60 per second; e.g. a setting of 30 waits 1/30 s
                // between unreliable sends.
                yield return Timing.WaitForSeconds(1f / Mathf.Clamp(Cfg.ClientSendRate.Value, 5, 60));
            }
        }

        /// <summary>
        /// Start of the current statistics window and the bytes scheduled within it.
        /// </summary>
        private static float _statSince;
        private static long _statBytes;


        /// <summary>Host → clients: every soldier's pose, at a rate that degrades with player count and distance.</summary>
        private static IEnumerator<float> HostSnapshotLoop()
        {
            NetSession s = NetSession.I;
            _statSince = Time.unscaledTime; _statBytes = 0;
            while (_started)
            {
                _snapTick++;
                float now = Time.time;

                // Records each active soldier's position with this tick's time.
                foreach (NetActor n in ById.Values)
                    if (n.Actor != null && !n.Retired) n.Record(now, n.Actor.Position());

                // Owned soldiers are captured once per tick, so every recipient gets the same
                // snapshot; puppets forward their latest received snapshot instead.
                foreach (NetActor n in ById.Values)
                    if (n.Actor != null && !n.Retired && !n.Puppet) n.TickSnap = Capture(n);

                // mid is never below near, the far divisor is at least 1, and the rate is clamped
                // to 5..60 Hz.
                float near = Cfg.NearDistance.Value, mid = Math.Max(near, Cfg.MidDistance.Value);
                int far = Math.Max(1, Cfg.FarSnapshotDivisor.Value);
                int hz = Mathf.Clamp(Cfg.HostSnapshotRate.Value, 5, 60);

                // Counts loaded remote players; the host's own entry (Conn -1) is excluded. The
                // count is passed to the budget calculation.
                int nRecipients = 0;
                for (int i = 0; i < s.Players.Count; i++)
                    if (s.Players[i].Conn != -1 && s.Players[i].Loaded) nRecipients++;

                long budgetThisTick = 0;

                for (int pi = 0; pi < s.Players.Count; pi++)
                {
                    RvPlayer recipient = s.Players[pi];
                    if (recipient.Conn == -1 || !recipient.Loaded) continue;

                    NetActor mine = Get(recipient.ActorId);
                    bool hasSelf = mine != null && mine.Actor != null;
                    Vector3 mp = hasSelf ? mine.Actor.Position() : Vector3.zero;
                    Vehicle my = null;
                    // The recipient's vehicle, if any, used below to give fellow passengers full
                    // weight.
                    try { if (hasSelf && mine.Actor.IsSeated() && mine.Actor.seat != null) my = mine.Actor.seat.vehicle; } catch { }

                    int backlog, backlogFrames;
                    // Without a transport the backlog is treated as zero.
                    if (s.Transport != null) s.Transport.GetSendStatus(recipient.Conn, out backlog, out backlogFrames);
                    else { backlog = 0; backlogFrames = 0; }

                    int bytesPerSec = NetScale.RecipientBudgetBps(nRecipients, Cfg.HostUploadMbps.Value, Cfg.PlayerSnapshotKBps.Value, backlog, backlogFrames);
                    budgetThisTick += bytesPerSec;
                    // Token bucket per recipient: each tick adds bytesPerSec/hz and the total is
                    // capped at two ticks' worth; e.g. 20000 B/s at 20 Hz adds 1000 tokens, capped
                    // at 2000.
                    float allowance = (float)bytesPerSec / hz;
                    recipient.SnapTokens = Mathf.Min(recipient.SnapTokens + allowance, allowance * 2f);

                    _cands.Clear(); _candRef.Clear();
                    foreach (NetActor n in ById.Values)
                    {
                        if (n.Retired || n.Actor == null || n.Id == recipient.ActorId) continue;
                        // A puppet with no received snapshot has nothing to forward.
                        if (n.Puppet && n.Count == 0) continue;

                        // When the recipient has no actor, every distance is 0.
                        float d = hasSelf ? (n.Actor.Position() - mp).magnitude : 0f;
                        float w = NetScale.Weight(d, near, mid, far);
                        if (my != null)
                        {
                            // A passenger in the recipient's own vehicle gets weight 1 whatever
                            // its distance.
                            try { if (n.Actor.IsSeated() && n.Actor.seat != null && n.Actor.seat.vehicle == my) w = 1f; } catch { }
                        }
                        // Each soldier candidate is costed at 30 against the recipient's tokens.
                        _cands.Add(new SchedCand { Key = n.Id, Weight = w, Size = 30 });
                        _candRef.Add(n);
                    }

                    // Vehicles ride the same per-recipient budget as soldiers, so they can never
                    // starve the soldier snapshots.
                    NetVehicles.AddCandidates(recipient, hasSelf, mp, my, near, mid, far, _cands, _candRef);

                    // Schedule puts chosen indices into _chosen, which index into _candRef
                    // (soldiers and vehicles mixed), and returns the amount spent, which is then
                    // taken from the tokens.
                    int spent = NetScale.Schedule(_cands, recipient.SnapAcc, (int)recipient.SnapTokens, _chosen, _due);
                    recipient.SnapTokens -= spent;

                    _scratch.Clear();
                    // Only soldier picks go into these packets; vehicle picks are sent by
                    // NetVehicles.SendChosen.
                    foreach (int ci in _chosen) { NetActor n = _candRef[ci] as NetActor; if (n != null) _scratch.Add(n); }

                    // At most 36 snapshots per packet, so the count fits its byte; e.g. 80 chosen
                    // soldiers go out as 36, 36 and 8.
                    const int perPacket = 36;
                    for (int i = 0; i < _scratch.Count; i += perPacket)
                    {
                        int n = Math.Min(perPacket, _scratch.Count - i);
                        PWriter w = _w.Reset(); w.U8((byte)n);
                        for (int k = i; k < i + n; k++)
                        {
                            NetActor m = _scratch[k];
                            WriteSnap(w, m.Id, m.Puppet ? m.Latest : m.TickSnap);
                        }
                        s.SendTo(recipient.Conn, Pk.ActorSnap, w, false);
                    }
                    NetVehicles.SendChosen(recipient, _chosen, _candRef);
                    // Accumulates the scheduled spend rather than the packet bytes actually
                    // written.
                    _statBytes += spent;
                }

                // The budget statistic is the average per recipient, not the summed upload.
                float now2 = Time.unscaledTime;
                // Once per second of unscaled time; StatBudgetBps uses only the last tick's summed
                // budget divided by the recipient count.
                if (now2 - _statSince >= 1f)
                {
                    StatSentBps = (int)(_statBytes / (now2 - _statSince));
                    StatBudgetBps = nRecipients > 0 ? (int)(budgetThisTick / nRecipients) : 0;
                    StatRecipients = nRecipients;
                    _statBytes = 0; _statSince = Time.unscaledTime;
                }

                yield return Timing.WaitForSeconds(1f / hz);
            }
        }

        public static int StatBudgetBps, StatSentBps, StatRecipients;

        /// <summary>
        /// Scheduling buffers reused for every recipient in every tick.
        /// </summary>
        private static readonly List<SchedCand> _cands = new List<SchedCand>();
        private static readonly List<object> _candRef = new List<object>();
        private static readonly List<int> _chosen = new List<int>();
        private static readonly List<int> _due = new List<int>();


        public static void ServerReceiveSnap(RvPlayer from, ref PReader r)
        {
            // Each snapshot is read before the ownership check, so a rejected entry still advances
            // the reader to the next one.
            int n = r.U8();
            for (int i = 0; i < n; i++)
            {
                Snap s = ReadSnap(ref r, out ushort id);
                NetActor a = Get(id);
                if (a == null || !a.Puppet || a.OwnerConn != from.Conn)
                {   // You may only move YOUR soldier.
                    AntiCheat.AddViolation(from, 1, "snapshot for a soldier it does not own");
                    continue;
                }
                // ValidateMove receives the snapshot by ref and may change it before it is
                // buffered.
                AntiCheat.ValidateMove(from, a, ref s);
                a.Push(s);
            }
        }

        public static void ClientReceiveSnap(ref PReader r)
        {
            int n = r.U8();
            for (int i = 0; i < n; i++)
            {
                Snap s = ReadSnap(ref r, out ushort id);
                NetActor a = Get(id);
                // Unknown ids and non-puppets, including the client's own soldier, are ignored.
                if (a == null || !a.Puppet) continue;
                a.Push(s);
            }
        }

        // ================================================================ remote drive

        /// <summary>
        /// Applies the received state to every puppet, once per frame.
        /// </summary>
        private static IEnumerator<float> DriveLoop()
        {
            while (_started)
            {
                // An exception is logged and the loop carries on, so one faulty frame does not
                // stop puppet driving.
                try { DrivePuppets(); }
                catch (Exception e) { ValsaVanPlugin.V("DrivePuppets: " + e.Message); }
                // In MEC, yielding negative infinity waits one frame.
                yield return float.NegativeInfinity;
            }
        }

        /// <summary>
        /// Assumes At(0) is the oldest snapshot and Latest the newest. Past the newest, or with
        /// only one snapshot, it extrapolates along the newest velocity for at most extrap seconds;
        /// e.g. newest T 10.0, renderT 10.3 and extrap 0.25 give Pos + Vel * 0.25.
        /// </summary>
        private static void Sample(NetActor n, float renderT, float extrap, out Vector3 pos, out Vector3 vel, out Vector3 facing)
        {
            Snap newest = n.Latest;
            if (renderT >= newest.T || n.Count == 1)
            {
                float dt = Mathf.Clamp(renderT - newest.T, 0f, extrap);
                pos = newest.Pos + newest.Vel * dt; vel = newest.Vel; facing = newest.Facing;
                return;
            }
            Snap oldest = n.At(0);
            // A render time before the oldest buffered snapshot holds at the oldest pose.
            if (renderT <= oldest.T) { pos = oldest.Pos; vel = oldest.Vel; facing = oldest.Facing; return; }

            for (int i = 0; i < n.Count - 1; i++)
            {
                Snap a = n.At(i), b = n.At(i + 1);
                if (a.T <= renderT && renderT <= b.T)
                {
                    float d = b.T - a.T;
                    // A bracket shorter than 0.1 ms uses t = 1, taking the later snapshot and
                    // avoiding a near-zero division.
                    float t = d > 0.0001f ? (renderT - a.T) / d : 1f;
                    pos = Vector3.Lerp(a.Pos, b.Pos, t);
                    vel = Vector3.Lerp(a.Vel, b.Vel, t);
                    facing = Vector3.Slerp(a.Facing, b.Facing, t);
                    return;
                }
            }
            // Reached only if no bracket contains renderT, e.g. when buffered times are out of
            // order.
            pos = newest.Pos; vel = newest.Vel; facing = newest.Facing;
        }

        private static void DrivePuppets()
        {
            float now = Time.time;
            float delay = Cfg.InterpolationDelayMs.Value / 1000f;
            float extrap = Cfg.ExtrapolationLimitMs.Value / 1000f;
            float gain = Cfg.PositionCorrectionGain.Value;
            float snapD = Cfg.SnapDistance.Value;
            // Puppets are shown delay seconds in the past; e.g. 100 ms renders the pose at now -
            // 0.1.
            float render = now - delay;

            foreach (NetActor n in ById.Values)
            {
                if (!n.Puppet || n.Retired || n.Count == 0) continue;
                Actor a = n.Actor;
                if (a == null) continue;

                Sample(n, render, extrap, out Vector3 tPos, out Vector3 tVel, out Vector3 tFacing);
                // Discrete state comes from the newest snapshot rather than the sampled time.
                Snap s = n.Latest;

                n.Facing = tFacing.sqrMagnitude > 0.000001f ? tFacing : a.transform.forward;
                n.Fire = (s.Flags & F_FIRE) != 0;
                n.Aim = (s.Flags & F_AIM) != 0;
                n.Sprint = (s.Flags & F_SPRINT) != 0;
                n.OnGround = (s.Flags & F_GROUND) != 0;
                n.Seated = (s.Flags & F_SEATED) != 0;
                n.Parachute = (s.Flags & F_PARA) != 0;
                bool rel = (s.Flags & F_RELOAD) != 0;
                // ReloadEdge is true only on the frame the reload flag first appears.
                n.ReloadEdge = rel && !n.WasReloading;
                n.WasReloading = rel;
                n.Reloading = rel;
                n.Stance = s.Stance;
                n.Slot = s.Slot;
                n.Health01 = s.Health / 255f;

                // A dead puppet gets no movement and skips stance, weapon and health updates.
                if (a.dead)
                {
                    n.CorrVel = Vector3.zero;
                    continue;
                }

                // ---- position correction ----
                if (!a.IsSeated())
                {
                    // Example: with SnapDistance 5, an error of 6 m teleports the puppet; an error
                    // of 1 m with gain 4 gives a correction velocity of tVel + err * 4, capped at
                    // 60 m/s.
                    Vector3 err = tPos - a.Position();
                    if (err.sqrMagnitude > snapD * snapD)
                    {
                        // Rotation uses the facing flattened onto the horizontal plane; a
                        // near-vertical facing keeps the current rotation.
                        Vector3 f = new Vector3(n.Facing.x, 0f, n.Facing.z);
                        using (NetGuard.Scope g = NetGuard.Enter())
                            a.SetPositionAndRotation(tPos, f.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(f) : a.transform.rotation);
                        n.CorrVel = tVel;
                    }
                    else
                    {
                        Vector3 cv = tVel + err * gain;
                        n.CorrVel = cv.sqrMagnitude > 60f * 60f ? cv.normalized * 60f : cv;
                    }
                }
                else
                {
                    // A seated puppet's position is left to its seat, so no correction velocity is
                    // applied.
                    n.CorrVel = Vector3.zero;
                }

                // ---- state that must track exactly ----
                if ((byte)a.stance != n.Stance && n.Stance <= 2) a.ForceStance((Actor.Stance)n.Stance);
                // Switches weapons only to an occupied slot below 5 and never while seated.
                if (n.Slot < 5 && a.activeWeaponSlot != n.Slot && a.weapons[n.Slot] != null && !a.IsSeated()) a.SwitchWeapon(n.Slot);

                float want = n.Health01 * a.maxHealth;
                // Health of 0.5 or less is never applied here, so the puppet is only killed
                // through ReceiveDeath.
                if (want > 0.5f) a.health = want;

                Weapon w = a.activeWeapon;
                // An empty magazine is refilled at once unless the sender reports a reload, so the
                // puppet's ammo never stops it firing.
                if (w != null && w.ammo <= 0 && !w.reloading && !rel) w.InstantlyReload();
            }
        }

        // ================================================================ spawn

        private static void WriteSpawn(PWriter w, NetActor n, Vector3 pos, float yaw)
        {
            // Spawn layout is id, position, yaw, team byte, then five weapon entry names, written
            // as an empty string for empty slots and with a limit of 128 each.
            Actor a = n.Actor;
            w.U16(n.Id); w.V3(pos); w.F32(yaw);
            w.U8((byte)Mathf.Clamp(a.team, 0, 255));
            for (int i = 0; i < 5; i++)
            {
                Weapon wp = a.weapons != null && i < a.weapons.Length ? a.weapons[i] : null;
                w.Str(wp != null && wp.weaponEntry != null ? wp.weaponEntry.name : string.Empty, 128);
            }
        }

        public static void OnOwnedActorSpawned(Actor a)
        {
            // Skipped while NetGuard is active, which covers the puppet respawns done in
            // ReceiveSpawn, and skipped for puppets and unbound actors.
            if (!_started || NetGuard.Active) return;
            NetActor n = Get(a);
            if (n == null || n.Puppet) return;
            n.HasLast = false;
            PWriter w = _w.Reset(); WriteSpawn(w, n, a.Position(), a.transform.eulerAngles.y);
            NetSession s = NetSession.I;
            if (s.IsHost) s.SendToAll(Pk.ActorSpawn, w, true, int.MinValue);
            else s.SendToServer(Pk.ActorSpawn, w, true);
        }

        public static void ServerReceiveSpawn(RvPlayer from, ref PReader r, ArraySegment<byte> raw)
        {
            // Only the id is read for the ownership check; a fresh reader over the raw bytes lets
            // ReceiveSpawn parse the whole packet from its start.
            ushort id = r.U16();
            NetActor n = Get(id);
            if (n == null || n.OwnerConn != from.Conn) { AntiCheat.AddViolation(from, 1, "spawn for a soldier it does not own"); return; }
            PReader r2 = new PReader(raw); ReceiveSpawn(ref r2);
            n.HasLast = false;   // A spawn is a teleport; never interpolate across it.
            // The relay copies the original bytes unchanged and passes the sender's connection to
            // SendToAll.
            PWriter w = _relay.Reset(); w.Raw(raw);
            NetSession.I.SendToAll(Pk.ActorSpawn, w, true, from.Conn);
        }

        private static WeaponManager.WeaponEntry Entry(string name)
        {
            // An empty name, or a lookup that throws, gives a null entry, i.e. an empty loadout
            // slot.
            if (string.IsNullOrEmpty(name)) return null;
            try { return WeaponManager.GetWeaponEntryByName(name, null); } catch { return null; }
        }

        /// <summary>Client side of a spawn: respawn the puppet with the sender's loadout.</summary>
        public static void ReceiveSpawn(ref PReader r)
        {
            // The team byte is read only to keep the reader aligned; the puppet keeps its own
            // team.
            ushort id = r.U16(); Vector3 pos = r.V3(); float yaw = r.F32(); r.U8();
            string[] names = new string[5];
            for (int i = 0; i < 5; i++) names[i] = r.Str();

            NetActor n = Get(id);
            if (n == null || !n.Puppet || n.Retired) return;
            Actor a = n.Actor; if (a == null) return;

            WeaponManager.LoadoutSet ls = new WeaponManager.LoadoutSet
            {
                primary = Entry(names[0]), secondary = Entry(names[1]), gear1 = Entry(names[2]), gear2 = Entry(names[3]), gear3 = Entry(names[4]),
            };
            n.Loadout = ls;
            // The buffer is emptied and seeded with one grounded, full-health pose at the spawn
            // point, so Sample never blends across the respawn.
            n.ClearBuf();
            n.Push(new Snap { T = Time.time, Pos = pos, Facing = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, Flags = F_GROUND, Health = 255 });

            // KillSilently (not Kill): a respawn must not re-fire the corpse with the old killer.
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            using (NetGuard.Scope g = NetGuard.Enter())
            {
                if (!a.dead) a.KillSilently();
                // Done inside the guard so the respawn is not sent back out by
                // OnOwnedActorSpawned.
                a.SpawnAt(pos, rot, ls);
                a.SetPositionAndRotation(pos, rot);
            }
        }

        public static void OnOwnedActorDied(Actor a, DamageInfo info, bool silent)
        {
            if (!_started) return;
            // Only locally owned soldiers report their deaths; puppet deaths arrive through
            // ReceiveDeath.
            NetActor n = Get(a); if (n == null || n.Puppet) return;

            NetActor killer = info.sourceActor != null ? Get(info.sourceActor) : null;
            PWriter w = _w.Reset();
            // Killer id 0 is written when the source actor is missing or not bound.
            w.U16(n.Id); w.U16(killer != null ? killer.Id : (ushort)0); w.Bool(silent);
            // Death layout: id, killer id, silent flag, damage type, point, direction and impact
            // force, read in the same order by ReceiveDeath.
            w.U8((byte)info.type); w.V3(info.point); w.V3H(info.direction); w.V3H(info.impactForce);
            NetSession s = NetSession.I;
            if (s.IsHost) s.SendToAll(Pk.ActorDeath, w, true, int.MinValue);
            else s.SendToServer(Pk.ActorDeath, w, true);
        }

        public static void ServerReceiveDeath(RvPlayer from, ref PReader r, ArraySegment<byte> raw)
        {
            ushort id = r.U16();
            NetActor n = Get(id);
            // Same check-apply-relay pattern as ServerReceiveSpawn: ownership is checked on the
            // id, the full packet is re-parsed, and the raw bytes are relayed to everyone but the
            // sender.
            if (n == null || n.OwnerConn != from.Conn) { AntiCheat.AddViolation(from, 1, "death for a soldier it does not own"); return; }
            PReader r2 = new PReader(raw); ReceiveDeath(ref r2);
            PWriter w = _relay.Reset(); w.Raw(raw);
            NetSession.I.SendToAll(Pk.ActorDeath, w, true, from.Conn);
        }

        public static void ReceiveDeath(ref PReader r)
        {
            ushort id = r.U16(); ushort killerId = r.U16(); bool silent = r.Bool();
            // Every field is read before any early return; each death travels in its own packet,
            // so this reader is not used again afterwards.
            byte type = r.U8(); Vector3 point = r.V3(); Vector3 dir = r.V3H(); Vector3 force = r.V3H();

            NetActor n = Get(id);
            if (n == null || !n.Puppet) return;
            // A puppet that is already dead ignores repeated death messages.
            Actor a = n.Actor; if (a == null || a.dead) return;

            Actor killer = killerId != 0 ? Get(killerId)?.Actor : null;
            using (NetGuard.Scope g = NetGuard.Enter())
            {
                if (silent) { a.KillSilently(); return; }
                DamageInfo d = new DamageInfo((DamageInfo.DamageSourceType)type, killer, killer != null ? killer.activeWeapon : null);
                d.point = point; d.direction = dir; d.impactForce = force;
                // The damage always exceeds current health; e.g. health 40 gives 41, and health
                // 0.3 gives 2.
                d.healthDamage = Mathf.Max(a.health, 1f) + 1f;
                a.Kill(d);
            }
        }

        public static void OnPlayerLeft(RvPlayer p)
        {
            // Host side: the soldier is retired locally and PlayerLeft is then broadcast to every
            // client.
            NetActor n = Get(p.ActorId);
            if (n == null) return;
            Retire(n);
            PWriter w = _w.Reset(); w.U16(n.Id);
            NetSession.I.SendToAll(Pk.PlayerLeft, w, true, int.MinValue);
        }

        public static void ReceivePlayerLeft(ref PReader r)
        {
            NetActor n = Get(r.U16()); if (n != null) Retire(n);
        }

        /// <summary>
        /// Retired is set first, so the drive and snapshot loops skip the soldier even if no actor
        /// is attached. The entry stays in ById, and the seat exit and silent kill run inside the
        /// guard.
        /// </summary>
        private static void Retire(NetActor n)
        {
            n.Retired = true;
            Actor a = n.Actor; if (a == null) return;
            using (NetGuard.Scope g = NetGuard.Enter())
            {
                if (a.seat != null) a.LeaveSeat(false);
                if (!a.dead) a.KillSilently();
            }
            InGameUi.Toast(n.Name + " left the match.", 3f);
        }
    }
}
