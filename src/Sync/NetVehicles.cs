using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MEC;
using ValsaVan.Net;
using ValsaVan.Security;
using ValsaVan.UI;
using UnityEngine;

namespace ValsaVan.Sync
{
    /// <summary>
    /// Vehicle replication.
    ///   - the host numbers every vehicle and announces it; a client spawns it through the same spawner and
    ///     prefab, or matches a vehicle it already loaded by prefab name and position.
    ///   - ownership is <b>soldier-driven</b>: whoever owns the soldier currently sitting in the driver seat
    ///     drives the vehicle and pushes its snapshots.
    ///   - the authority client keeps stepping physics and pushes Pos/Rot/Vel/AngVel; every other client
    ///     goes kinematic and interpolates.
    /// </summary>
    public static class NetVehicles
    {
        private static readonly Dictionary<ushort, NetVehicle> ById = new Dictionary<ushort, NetVehicle>();
        private static readonly Dictionary<Vehicle, NetVehicle> ByV = new Dictionary<Vehicle, NetVehicle>();

        /// <summary>Spawn coordinates we learned locally (spawner path inside the map, prefab name), so a client can
        /// instantiate the same vehicle the host did.</summary>
        private static readonly Dictionary<Vehicle, KeyValuePair<string, string>> SpawnInfo =
            new Dictionary<Vehicle, KeyValuePair<string, string>>();

        /// <summary>Vehicles bound on the host that still have to be announced; sent next frame.</summary>
        private static readonly List<Vehicle> PendingBind = new List<Vehicle>();

        /// <summary>Bind packets that found no local match yet; re-tried for a few seconds.</summary>
        private static readonly List<KeyValuePair<float, byte[]>> Unresolved =
            new List<KeyValuePair<float, byte[]>>();

        private static readonly PWriter _w = new PWriter();
        private static readonly PWriter _relay = new PWriter();
        private static readonly List<NetVehicle> _scratch = new List<NetVehicle>();
        private static readonly List<NetVehicle> _sendScratch = new List<NetVehicle>();
        private static ushort _next = 1;
        private static CoroutineHandle _loop, _send, _health;

        public static int Count { get { return ById.Count; } }
        public static NetVehicle Get(ushort id) { NetVehicle v; return ById.TryGetValue(id, out v) ? v : null; }
        public static NetVehicle Get(Vehicle v) { if (v == null) return null; NetVehicle m; return ByV.TryGetValue(v, out m) ? m : null; }

        public static void Clear()
        {
            _started = false;
            if (_loop.IsValid) Timing.KillCoroutines(_loop);
            if (_send.IsValid) Timing.KillCoroutines(_send);
            if (_health.IsValid) Timing.KillCoroutines(_health);
            ById.Clear(); ByV.Clear(); SpawnInfo.Clear();
            PendingBind.Clear();
            Unresolved.Clear();
            _spawners = null; _prefabs = null; _next = 1;
        }

        // ------------------------------------------------------------------ host side

        /// <summary>On the host, vehicles already on the field are numbered and queued for announcement.</summary>
        public static void OnGameStarted()
        {
            _started = true;
            NetSession s = NetSession.I;
            if (s.IsHost && ActorManager.instance != null && ActorManager.instance.vehicles != null)
                foreach (Vehicle v in ActorManager.instance.vehicles.ToArray())
                    if (v != null && Get(v) == null) { Bind(v, _next++); PendingBind.Add(v); }
            _loop = ValsaVanPlugin.Run(FrameLoop());
            _send = ValsaVanPlugin.Run(SendLoop());
            if (s.IsHost) _health = ValsaVanPlugin.Run(HealthLoop());
        }

        private static NetVehicle Bind(Vehicle v, ushort id)
        {
            NetVehicle n = new NetVehicle { Id = id, V = v, Rb = v.GetComponent<Rigidbody>() };
            ById[id] = n; ByV[v] = n;
            return n;
        }

        /// <summary>Host hook: a vehicle joined ActorManager.</summary>
        public static void OnVehicleRegistered(Vehicle v)
        {
            NetSession s = NetSession.I;
            if (!_started || s == null || !s.IsHost || v == null || Get(v) != null) return;
            Bind(v, _next++);
            PendingBind.Add(v);
        }

        /// <summary>Host hook: a spawner instantiated a vehicle prefab; remember where it came from.</summary>
        public static void OnSpawnerSpawned(VehicleSpawner sp, GameObject prefab, Vehicle v)
        {
            if (v == null || sp == null || prefab == null) return;
            SpawnInfo[v] = new KeyValuePair<string, string>(PathOf(sp.transform), prefab.name);
        }

        /// <summary>Stable coordinates for a spawner inside the loaded map.</summary>
        public static string PathOf(Transform t)
        {
            StringBuilder sb = new StringBuilder();
            // Each level also records its sibling index, so spawners with identical names under
            // the same parent still get distinct paths.
            for (; t != null; t = t.parent) sb.Insert(0, "/" + t.name + "#" + t.GetSiblingIndex());
            return sb.ToString();
        }

        /// <summary>The runtime keeps "(Clone)" on names; the prefab list is keyed by the clean name.</summary>
        private static string Clean(string n) { return String.IsNullOrEmpty(n) ? string.Empty : n.Replace("(Clone)", string.Empty).Trim(); }

        // ------------------------------------------------------------------ lookups, every client

        private static Dictionary<string, VehicleSpawner> _spawners;
        private static Dictionary<string, Vehicle> _prefabs;
        private static bool _started;

        private static VehicleSpawner FindSpawner(string path)
        {
            // The cache is rebuilt on any miss, so spawners that appear after the first lookup are
            // still found. The cost is a full scene scan for every unknown path.
            if (_spawners == null || !_spawners.ContainsKey(path))
            {
                _spawners = new Dictionary<string, VehicleSpawner>();
                foreach (VehicleSpawner sp in GameObject.FindObjectsOfType<VehicleSpawner>()) _spawners[PathOf(sp.transform)] = sp;
            }
            VehicleSpawner r; return _spawners.TryGetValue(path, out r) ? r : null;
        }

        private static Vehicle FindPrefab(string name)
        {
            if (_prefabs == null || !_prefabs.ContainsKey(name))
            {
                _prefabs = new Dictionary<string, Vehicle>();
                foreach (Vehicle v in Resources.FindObjectsOfTypeAll<Vehicle>())
                    if (v != null && !v.gameObject.scene.IsValid() && !_prefabs.ContainsKey(v.name)) _prefabs[v.name] = v;
            }
            Vehicle r; return _prefabs.TryGetValue(name, out r) ? r : null;
        }

        private static void WriteBind(PWriter w, NetVehicle n)
        {
            bool spawnKnown = SpawnInfo.TryGetValue(n.V, out KeyValuePair<string, string> si);
            w.U16(n.Id);
            // Kind 0 means the client should spawn the vehicle from a spawner path and prefab.
            // Kind 1 means it should match a vehicle it already loaded, by clean name and
            // position.
            w.U8((byte)(spawnKnown ? 0 : 1));
            w.Str(spawnKnown ? si.Key : string.Empty, 1024);
            // For matching, the clean runtime name stands in for the prefab name, because clients
            // compare it with Clean(cand.name).
            w.Str(spawnKnown ? si.Value : Clean(n.V.name), 256);
            w.V3(n.V.transform.position);
            w.Quat(n.V.transform.rotation);
        }

        /// <summary>Per-client late-join burst: every bound vehicle plus its health and death.</summary>
        public static void SendFullStateTo(int conn)
        {
            foreach (NetVehicle n in ById.Values)
            {
                if (n.V == null) continue;
                PWriter w = _w.Reset(); WriteBind(w, n);
                NetSession.I.SendTo(conn, Pk.VehicleBind, w, true);
                PWriter h = _w.Reset(); h.U8(1); h.U16(n.Id); h.F32(n.V.health);
                NetSession.I.SendTo(conn, Pk.VehicleHealth, h, true);
                if (n.V.dead)
                {
                    PWriter d = _w.Reset(); d.U16(n.Id);
                    NetSession.I.SendTo(conn, Pk.VehicleDeath, d, true);
                }
            }
        }

        // ------------------------------------------------------------------ bind, client side

        public static void ClientReceiveBind(ref PReader r)
        {
            bool retry;
            TryBind(ref r, out retry);
        }

        private static bool TryBind(ref PReader r, out bool retry)
        {
            retry = false;
            ushort id = r.U16(); byte kind = r.U8();
            string path = r.Str(); string prefabName = r.Str();
            Vector3 pos = r.V3(); Quaternion rot = r.Quat();

            // An id that is already bound is treated as success, so a duplicate announcement is
            // harmless. This covers a late-join burst that repeats a broadcast bind.
            if (ById.ContainsKey(id)) return true;

            Vehicle v = null;
            if (kind == 0)
            {
                Vehicle prefab = FindPrefab(prefabName);
                // Returning false without setting retry means a missing prefab is not queued for
                // another try.
                if (prefab == null) { ValsaVanPlugin.Log.LogWarning("[ValsaVan] vehicle prefab not found locally: " + prefabName); return false; }

                VehicleSpawner sp = FindSpawner(path);
                // The spawn runs inside the guard, so the local spawn hooks do not report this
                // vehicle back as a new local vehicle.
                using (NetGuard.Scope guard = NetGuard.Enter())
                {
                    if (sp != null) v = sp.SpawnVehicle(prefab.gameObject);
                    // If the spawner path is not found, or the spawner returns nothing, fall back
                    // to a plain instantiate at the host's pose.
                    if (v == null) v = UnityEngine.Object.Instantiate(prefab.gameObject, pos, rot).GetComponent<Vehicle>();
                }
                // Force the host's pose even after a spawner spawn, because the spawner places the
                // vehicle at its own position.
                if (v != null) v.transform.SetPositionAndRotation(pos, rot);
            }
            else
            {
                // Vehicles the client already loaded itself: match by prefab + position.
                float best = 36.0f; // 6 m
                if (ActorManager.instance != null && ActorManager.instance.vehicles != null)
                    foreach (Vehicle cand in ActorManager.instance.vehicles)
                    {
                        // A candidate already bound to another id is skipped, so two announcements
                        // can never claim the same local vehicle.
                        if (cand == null || Get(cand) != null) continue;
                        if (Clean(cand.name) != prefabName) continue;
                        float d = (cand.transform.position - pos).sqrMagnitude;
                        if (d < best) { best = d; v = cand; }
                    }
                if (v == null)
                {
                    retry = true;
                    // Re-encode the fields already read, in the layout TryBind reads, so the
                    // stored row can be replayed later through the same path.
                    PWriter copy = _w.Reset();
                    copy.U16(id); copy.U8(kind); copy.Str(path, 1024); copy.Str(prefabName, 256); copy.V3(pos); copy.Quat(rot);
                    // Copy out of the shared writer's buffer, because _w is reset and overwritten
                    // by the next packet.
                    byte[] data = new byte[copy.Length];
                    System.Buffer.BlockCopy(copy.Segment.Array, 0, data, 0, copy.Length);
                    Unresolved.Add(new KeyValuePair<float, byte[]>(Time.time, data));
                    return false;
                }
            }

            if (v == null) return false;
            Bind(v, id);
            return true;
        }

        // ------------------------------------------------------------------ authority

        /// <summary>The connection owning the soldier in the driver seat, or -1 when nobody drives.</summary>
        public static int AuthorityConn(NetVehicle n)
        {
            if (n.V == null || n.V.seats == null) return -1;
            // The driver's owner decides authority. If the driver's soldier is not replicated, the
            // result is -1, the same as having no driver.
            for (int i = 0; i < n.V.seats.Count; i++)
            {
                Seat seat = n.V.seats[i];
                if (seat != null && seat.occupant != null && seat.occupant.IsDriver())
                {
                    NetActor a = NetActors.Get(seat.occupant);
                    return a == null ? -1 : a.OwnerConn;
                }
            }
            return -1;
        }

        public static bool IsLocalAuthority(NetVehicle n)
        {
            // When nobody drives, -1 never equals a real local connection. The vehicle is then
            // interpolated everywhere, and no one sends snapshots for it.
            return AuthorityConn(n) == NetSession.I.LocalConn;
        }

        // ------------------------------------------------------------------ frame loop (both roles)

        /// <summary>
        /// The host announces freshly bound vehicles; a client retries binds that had no local match yet;
        /// everyone then drives the vehicles it does not own.
        /// </summary>
        private static IEnumerator<float> FrameLoop()
        {
            while (_started)
            {
                try
                {
                    NetSession s = NetSession.I;
                    if (s.IsHost && PendingBind.Count > 0)
                    {
                        foreach (Vehicle v in PendingBind)
                        {
                            NetVehicle n = Get(v);
                            if (n == null || v == null) continue;
                            PWriter w = _w.Reset(); WriteBind(w, n);
                            s.SendToAll(Pk.VehicleBind, w, true, int.MinValue, true);
                        }
                        PendingBind.Clear();
                    }
                    if (!s.IsHost && Unresolved.Count > 0)
                    {
                        // Walk backwards because every row is removed before it is retried, and a
                        // retry that still finds no match appends a new row at the end, past the
                        // current index.
                        for (int i = Unresolved.Count - 1; i >= 0; i--)
                        {
                            KeyValuePair<float, byte[]> row = Unresolved[i];
                            Unresolved.RemoveAt(i);
                            // Rows older than 15 seconds are dropped without another try, so a
                            // bind with no local match is eventually abandoned.
                            if (Time.time - row.Key > 15.0f) continue;
                            PReader rr = new PReader(new ArraySegment<byte>(row.Value));
                            bool retry;
                            if (!TryBind(ref rr, out retry) && retry)
                            {
                                // Keep the original arrival time so a retried packet still expires.
                                Unresolved[Unresolved.Count - 1] = new KeyValuePair<float, byte[]>(row.Key, Unresolved[Unresolved.Count - 1].Value);
                            }
                        }
                    }
                    Drive();
                }
                catch (Exception e) { ValsaVanPlugin.V("NetVehicles frame: " + e.Message); }
                yield return float.NegativeInfinity;
            }
        }

        private static void Drive()
        {
            // Render a fixed delay behind real time so there are samples on both sides to blend between.
            float now = Time.time - Cfg.InterpolationDelayMs.Value / 1000.0f;
            foreach (NetVehicle n in ById.Values)
            {
                if (n.V == null || n.Rb == null) continue;

                if (IsLocalAuthority(n))
                {
                    // Give physics back the instant we drive again, and only once per handoff.
                    if (n.KinematicSet) { n.Rb.isKinematic = n.OrigKinematic; n.KinematicSet = false; n.Count = 0; }
                    continue;
                }
                // Until the first sample arrives, or once the vehicle is a wreck, physics is left
                // alone.
                if (n.Count == 0 || n.V.dead) continue;

                // The original kinematic flag is saved only on the first takeover, so re-entering
                // this branch cannot overwrite it with true.
                if (!n.KinematicSet) { n.OrigKinematic = n.Rb.isKinematic; n.Rb.isKinematic = true; n.KinematicSet = true; }

                VSnap a = n.Latest;
                Vector3 pos; Quaternion rot;
                // One sample, or render time at or past the newest sample, means there is nothing
                // to blend. The vehicle coasts on that sample's velocity for at most
                // ExtrapolationLimitMs. For example, 5 m/s capped at 0.25 s moves it 1.25 m.
                if (now >= a.T || n.Count == 1)
                {
                    // Past the newest sample: extrapolate by its own velocity, but only briefly.
                    float dt = Mathf.Clamp(now - a.T, 0.0f, Cfg.ExtrapolationLimitMs.Value / 1000.0f);
                    pos = a.Pos + a.Vel * dt;
                    rot = a.Rot;
                }
                else
                {
                    // If render time falls before the oldest buffered sample, no pair brackets it,
                    // and the newest pose is used.
                    pos = a.Pos; rot = a.Rot;
                    for (int i = 0; i < n.Count - 1; i++)
                    {
                        VSnap x = n.At(i), y = n.At(i + 1);
                        if (x.T <= now && now <= y.T)
                        {
                            float span = y.T - x.T;
                            // Two samples with the same timestamp would divide by zero, so the
                            // later sample is taken instead.
                            float t = span > 0.0001f ? (now - x.T) / span : 1.0f;
                            pos = Vector3.Lerp(x.Pos, y.Pos, t);
                            rot = Quaternion.Slerp(x.Rot, y.Rot, t);
                            break;
                        }
                    }
                }
                n.Rb.position = pos;
                n.Rb.rotation = rot;
                // The rigidbody and the transform are both set, so the visible transform follows
                // immediately even while the body is kinematic.
                n.V.transform.SetPositionAndRotation(pos, rot);
            }
        }

        /// <summary>
        /// The authority's client drives physics, so its transform is the truth. Push it only when it actually
        /// moved, or once a second as a heartbeat. The host keeps it as the latest state for the fan-out.
        /// </summary>
        private static IEnumerator<float> SendLoop()
        {
            while (_started)
            {
                NetSession s = NetSession.I;
                _scratch.Clear();
                float now = Time.time;
                foreach (NetVehicle n in ById.Values)
                {
                    if (n.V == null || n.V.dead || !IsLocalAuthority(n)) continue;
                    Transform t = n.V.transform;
                    // The thresholds are 0.0004 squared, which is 2 cm of movement, or 0.2 degrees
                    // of turn. Otherwise the vehicle is resent as a heartbeat once a second.
                    if ((t.position - n.LastSentPos).sqrMagnitude > 0.0004f ||
                        Quaternion.Angle(t.rotation, n.LastSentRot) > 0.2f ||
                        now - n.LastSentTime >= 1.0f)
                    {
                        n.LastSentPos = t.position; n.LastSentRot = t.rotation; n.LastSentTime = now;
                        _scratch.Add(n);
                    }
                }

                // The host does not send here. It stamps the state and bumps Version, and the
                // proximity scheduler decides per recipient what goes out.
                if (s.IsHost)
                {
                    foreach (NetVehicle n in _scratch)
                    {
                        Transform t = n.V.transform;
                        n.HostLatest = new VSnap { T = now, Pos = t.position, Rot = t.rotation,
                            Vel = n.Rb != null ? n.Rb.velocity : Vector3.zero, AngVel = n.Rb != null ? n.Rb.angularVelocity : Vector3.zero };
                        n.Version++;
                    }
                }
                else
                {
                    // Entries go in packets of up to 30 each, so the one-byte count header never
                    // overflows.
                    for (int i = 0; i < _scratch.Count; i += 30)
                    {
                        int count = Math.Min(30, _scratch.Count - i);
                        PWriter w = _w.Reset(); w.U8((byte)count);
                        for (int j = i; j < i + count; j++)
                        {
                            NetVehicle n = _scratch[j]; Transform t = n.V.transform;
                            w.U16(n.Id); w.V3(t.position); w.Quat(t.rotation);
                            w.V3H(n.Rb != null ? n.Rb.velocity : Vector3.zero); w.V3H(n.Rb != null ? n.Rb.angularVelocity : Vector3.zero);
                        }
                        // A fresher snapshot supersedes a missed one, so this goes unreliable.
                        s.SendToServer(Pk.VehicleSnap, w, false);
                    }
                }
                // The send rate is clamped to 5–60 Hz, so a bad setting cannot stall the loop or
                // flood the link.
                yield return Timing.WaitForSeconds(1.0f / Mathf.Clamp(Cfg.VehicleSendRate.Value, 5, 60));
            }
        }

        // ------------------------------------------------------------------ proximity fan-out server (host only)

        /// <summary>
        /// Adds every vehicle whose latest state this recipient has not seen yet to the shared per-recipient
        /// scheduler, weighted by distance. The recipient's own vehicle always gets full weight, and a vehicle
        /// the recipient drives itself is never sent back.
        /// </summary>
        internal static void AddCandidates(RvPlayer p, bool hasViewer, Vector3 vpos, Vehicle inVehicle,
                                           float near, float mid, int far,
                                           List<SchedCand> cands, List<object> refs)
        {
            foreach (NetVehicle n in ById.Values)
            {
                // Version 0 means the host has no state yet. The current driver's own connection
                // is skipped, so its snapshot is never echoed back to it.
                if (n.V == null || n.V.dead || n.Version == 0 || AuthorityConn(n) == p.Conn) continue;
                int sent;
                // VehSent holds the version each recipient last received, so an unchanged vehicle
                // costs nothing.
                if (p.VehSent.TryGetValue(n.Id, out sent) && sent == n.Version) continue;
                float dist = hasViewer ? (n.HostLatest.Pos - vpos).magnitude : 0.0f;
                float weight = n.V == inVehicle ? 1.0f : NetScale.Weight(dist, near, mid, far);
                // The 65536 bit keeps vehicle keys apart from other kinds sharing the scheduler,
                // since a ushort id alone stays below 65536.
                cands.Add(new SchedCand { Key = 65536 | n.Id, Weight = weight, Size = 35 });
                refs.Add(n);
            }
        }

        /// <summary>Sends only candidates that survived the shared byte budget; absent rows stay due.</summary>
        internal static void SendChosen(RvPlayer p, List<int> chosen, List<object> refs)
        {
            _sendScratch.Clear();
            foreach (int idx in chosen) { NetVehicle n = refs[idx] as NetVehicle; if (n != null) _sendScratch.Add(n); }
            for (int i = 0; i < _sendScratch.Count; i += 30)
            {
                int count = Math.Min(30, _sendScratch.Count - i);
                PWriter w = _w.Reset(); w.U8((byte)count);
                for (int j = i; j < i + count; j++)
                {
                    NetVehicle n = _sendScratch[j]; VSnap s = n.HostLatest;
                    w.U16(n.Id); w.V3(s.Pos); w.Quat(s.Rot); w.V3H(s.Vel); w.V3H(s.AngVel);
                    // The version is recorded only for rows actually written. Rows the budget
                    // dropped keep their old version and are offered again next pass.
                    p.VehSent[n.Id] = n.Version;
                }
                NetSession.I.SendTo(p.Conn, Pk.VehicleSnap, w, false);
            }
        }

        // ------------------------------------------------------------------ health + deaths (host only)

        /// <summary>Health is host-owned state; pushed on change or every five seconds.</summary>
        private static IEnumerator<float> HealthLoop()
        {
            while (_started)
            {
                _scratch.Clear();
                float now = Time.time;
                foreach (NetVehicle n in ById.Values)
                {
                    if (n.V == null || n.V.dead) continue;
                    // NaN marks health that was never sent, so every vehicle goes out on the first
                    // pass. After that, a change above 0.5 or a 5-second gap triggers a send.
                    if (float.IsNaN(n.LastHealthSent) || Mathf.Abs(n.V.health - n.LastHealthSent) > 0.5f || now - n.LastHealthTime > 5.0f)
                    { n.LastHealthSent = n.V.health; n.LastHealthTime = now; _scratch.Add(n); }
                }
                // Groups of 100 keep the count within the one-byte header.
                for (int i = 0; i < _scratch.Count; i += 100)
                {
                    int count = Math.Min(100, _scratch.Count - i);
                    PWriter w = _w.Reset(); w.U8((byte)count);
                    for (int j = i; j < i + count; j++) { w.U16(_scratch[j].Id); w.F32(_scratch[j].V.health); }
                    NetSession.I.SendToAll(Pk.VehicleHealth, w, true, int.MinValue, true);
                }
                yield return Timing.WaitForSeconds(0.5f);
            }
        }

        private static void ReadEntries(ref PReader r, int count, int requireAuthority, out bool allValid)
        {
            allValid = true;
            for (int i = 0; i < count; i++)
            {
                ushort id = r.U16();
                VSnap s = new VSnap { T = Time.time, Pos = r.V3(), Rot = r.Quat(), Vel = r.V3H(), AngVel = r.V3H() };
                NetVehicle n = Get(id);
                if (n == null) continue; // the sender names a vehicle this side never bound — skipped
                // With an authority required, a vehicle this sender does not drive is rejected and
                // the whole packet is flagged. The other entries are still applied.
                if (requireAuthority != int.MinValue && AuthorityConn(n) != requireAuthority) allValid = false;
                else if (!IsLocalAuthority(n)) { n.Push(s); if (NetSession.I.IsHost) { n.HostLatest = s; n.Version++; } }
            }
        }

        /// <summary>A client may only push the vehicle driven by its own soldier — otherwise any client could move anything.</summary>
        public static void ServerReceiveSnap(RvPlayer from, ref PReader r, ArraySegment<byte> raw)
        {
            int count = r.U8();
            bool valid;
            ReadEntries(ref r, count, from.Conn, out valid);
            if (!valid) { ValsaVanPlugin.V("vehicle snapshot from " + from.Name + " contained a vehicle it does not drive (ignored)"); }
        }

        public static void ReceiveSnap(ref PReader r)
        {
            int count = r.U8();
            bool valid;
            ReadEntries(ref r, count, int.MinValue, out valid);
        }

        public static void ClientReceiveHealth(ref PReader r)
        {
            int count = r.U8();
            for (int i = 0; i < count; i++)
            {
                NetVehicle n = Get(r.U16()); float hp = r.F32();
                // Health is not applied to wrecks, so a late health packet cannot bring a dead
                // vehicle back.
                if (n != null && n.V != null && !n.V.dead) n.V.health = hp;
            }
        }

        /// <summary>Host side: the vehicle's own death path already ran here; replicate the wreck.</summary>
        public static void OnHostVehicleDied(Vehicle v)
        {
            NetSession s = NetSession.I;
            if (!_started || s == null || !s.IsHost) return;
            NetVehicle n = Get(v); if (n == null) return;
            PWriter w = _w.Reset(); w.U16(n.Id);
            s.SendToAll(Pk.VehicleDeath, w, true, int.MinValue, true);
        }

        /// <summary>
        /// Client side: run the vehicle's own death path so its wreck and effects play exactly like a local
        /// blow-up, but inside the guard so it does not echo back onto the network.
        /// </summary>
        public static void ClientReceiveDeath(ref PReader r)
        {
            NetVehicle n = Get(r.U16());
            // A duplicate death, for example from both the broadcast and the late-join burst, is
            // ignored.
            if (n == null || n.V == null || n.V.dead) return;

            // Hand the rigidbody back to physics so the wreck can fall and settle.
            if (n.KinematicSet && n.Rb != null) { n.Rb.isKinematic = n.OrigKinematic; n.KinematicSet = false; }
            using (NetGuard.Scope guard = NetGuard.Enter())
                n.V.Die(DamageInfo.Default);
        }

        // ------------------------------------------------------------------ occupants

        /// <summary>Owner-side seat hook fed by <c>Actor.EnterSeat</c>: the driver's intent drives vehicle ownership.</summary>
        public static void OnOwnedEnteredSeat(Actor a, Seat seat)
        {
            if (!_started || NetGuard.Active || a == null || seat == null) return;
            NetActor n = NetActors.Get(a);
            // Puppets are remote soldiers. Their seat moves arrive from the network, so reporting
            // them again would echo.
            if (n == null || n.Puppet) return;                 // only our own soldier reports in
            NetVehicle nv = Get(seat.vehicle); if (nv == null) return;
            int idx = nv.V.seats.IndexOf(seat); if (idx < 0) return;

            PWriter w = _w.Reset(); w.U16(n.Id); w.U16(nv.Id); w.U8((byte)idx); w.Bool(true);
            NetSession s = NetSession.I;
            if (s.IsHost) s.SendToAll(Pk.SeatEvent, w, true, int.MinValue, true);
            else s.SendToServer(Pk.SeatEvent, w, true);
        }

        public static void OnOwnedLeftSeat(Actor a)
        {
            // Reported inside NetGuard too: a wreck from the network throws the owner's own soldier
            // out, and only puppets' moves would echo.
            if (!_started || a == null) return;
            NetActor n = NetActors.Get(a);
            if (n == null || n.Puppet) return;
            // For a leave event the vehicle and seat fields are zero placeholders. Receivers read
            // only the flag.
            PWriter w = _w.Reset(); w.U16(n.Id); w.U16(0); w.U8(0); w.Bool(false);
            NetSession s = NetSession.I;
            if (s.IsHost) s.SendToAll(Pk.SeatEvent, w, true, int.MinValue, true);
            else s.SendToServer(Pk.SeatEvent, w, true);
        }

        public static void ServerReceiveSeat(RvPlayer from, ref PReader r, ArraySegment<byte> raw)
        {
            ushort actorId = r.U16(), vehicleId = r.U16(); byte seatIndex = r.U8(); bool entering = r.Bool();

            NetActor a = NetActors.Get(actorId);
            // The soldier's owner has to match the sender. Otherwise a client could move other
            // players' soldiers between seats.
            if (a == null || a.OwnerConn != from.Conn)
            {
                AntiCheat.AddViolation(from, 1, "seat event for a soldier it does not own");
                return;
            }

            // A seat that is already somebody else's is refused and snapped back: otherwise two clients both
            // believe they drive, and the vehicle silently belongs to whichever packet landed last.
            if (entering)
            {
                NetVehicle nv = Get(vehicleId);
                Seat seat = nv != null && nv.V != null && seatIndex < nv.V.seats.Count ? nv.V.seats[seatIndex] : null;
                // A re-entry by the same soldier is allowed. Only a seat held by a different
                // occupant is refused.
                if (seat == null || (seat.occupant != null && seat.occupant != a.Actor))
                {
                    PWriter w = _w.Reset(); w.U16(actorId); NetSession.I.SendTo(from.Conn, Pk.SeatDenied, w, true);
                    return;
                }
            }

            // The host applies the original bytes locally, then relays them unchanged to everyone
            // except the sender, who already applied them.
            PReader c = new PReader(raw); ReceiveSeat(ref c);
            PWriter relay = _relay.Reset(); relay.Raw(raw);
            NetSession.I.SendToAll(Pk.SeatEvent, relay, true, from.Conn, true);
        }

        public static void ReceiveSeat(ref PReader r)
        {
            ushort actorId = r.U16(); ushort vehicleId = r.U16(); byte seatIndex = r.U8(); bool entering = r.Bool();
            NetActor n = NetActors.Get(actorId);
            // Only puppets are moved, and the owner's own soldier has already changed seats
            // locally.
            if (n == null || !n.Puppet || n.Actor == null) return;

            Actor a = n.Actor;
            using (NetGuard.Scope guard = NetGuard.Enter())
            {
                if (!entering)
                {
                    if (a.seat != null) a.LeaveSeat(false);       // owner dismounted
                    return;
                }
                NetVehicle nv = Get(vehicleId);
                if (nv == null || nv.V == null || seatIndex >= nv.V.seats.Count || a.dead) return;
                // The soldier leaves the current seat before entering the new one, so a seat
                // switch never leaves it in two seats.
                if (a.seat != null) a.LeaveSeat(false);
                a.EnterSeat(nv.V.seats[seatIndex], true, true);
            }
        }

        /// <summary>Client side: my own entry was refused (another player got there first). Put me back on foot.</summary>
        public static void ClientReceiveSeatDenied(ref PReader r)
        {
            NetActor n = NetActors.Get(r.U16());
            if (n == null || n.Puppet || n.Actor == null) return;
            // The leave is reported like any other, so the soldier is on foot on the host too.
            using (NetGuard.Scope guard = NetGuard.Enter()) { if (n.Actor.seat != null) n.Actor.LeaveSeat(false); }
            InGameUi.Toast("That seat is already taken.", 2.5f);
        }
    }
}
