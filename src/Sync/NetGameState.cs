/*
 * Keeps match state in step between host and clients. When a match starts, it collects the capture
 * points and picks the active game mode's mutable int, float, bool, int[] and float[] fields in a
 * fixed order, with a signature hash of that list. The host then broadcasts the points and those
 * field values on a timer, and sends a full snapshot plus clock packet to one connection on
 * request. Clients apply the values only when their own field list matches. The host's first win
 * is announced once, and clients replay it under NetGuard.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MEC;
using ValsaVan.Net;
using ValsaVan.UI;
using UnityEngine;

namespace ValsaVan.Sync
{
    /// <summary>
    /// Host-authoritative match state: capture points and the active game mode's plain fields are streamed
    /// host->client, late joiners get a full snapshot plus the match clock, and the host's win is announced once.
    /// </summary>
    public static class NetGameState
    {
        private static bool _started, _won;
        private static CoroutineHandle _loop;
        /// <summary>
        /// Stops the host loop and empties the point list and field mirror, so a stale list is
        /// never bound to a later mode.
        /// </summary>
        public static void Clear() { _started = false; _won = false; if (_loop.IsValid) Timing.KillCoroutines(_loop); _fields = new FieldInfo[0]; _signature = 0; _points.Clear(); }
        static readonly PWriter _w = new PWriter();
        static FieldInfo[] _fields = new FieldInfo[0];
        static int _signature;
        static readonly List<CapturePoint> _points = new List<CapturePoint>();
        // GameModeBase.startTime/GameManager.gameStartTime are set at scene time, so clients get them re-based
        // from the host's elapsed values (see SendFullStateTo).
        static readonly HarmonyLib.AccessTools.FieldRef<GameModeBase, float> ModeStartRef = HarmonyLib.AccessTools.FieldRefAccess<GameModeBase, float>("startTime");
        static readonly HarmonyLib.AccessTools.FieldRef<GameManager, float> GameStartRef = HarmonyLib.AccessTools.FieldRefAccess<GameManager, float>("gameStartTime");

        // ===================== custom modes: point sync + host authority ==================================
        // We replicate CapturePoints (owner/pending owner/control/contested/dominant team) host->client, plus
        // the mode's own int/float/bool fields and arrays, and let the host's GameMode.Win decide the winners.
        public static void OnGameStarted()
        {
            // Resetting _won here lets OnHostWin announce exactly one win per match.
            _started = true; _won = false; _points.Clear();
            if (ActorManager.instance != null && ActorManager.instance.spawnPoints != null)
                foreach (var sp in ActorManager.instance.spawnPoints) { var cp = sp as CapturePoint; if (cp != null) _points.Add(cp); }
            BuildMirror();
            // Only the host runs the broadcast loop; clients just receive.
            if (NetSession.I.IsHost) _loop = ValsaVanPlugin.Run(HostLoop());
        }
        static void BuildMirror()
        {
            var list = new List<FieldInfo>();
            var mode = GameModeBase.activeGameMode;
            if (mode != null)
                for (var t = mode.GetType(); t != null && t != typeof(GameModeBase) && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Readonly and const fields are skipped because the client writes each
                        // mirrored field with SetValue.
                        if (f.IsInitOnly || f.IsLiteral) continue;
                        if (f.Name.Contains("<")) continue; // compiler-generated fields
                        var ft = f.FieldType;
                        // Only these five types have matching encode and decode branches in Write
                        // and ClientReceive.
                        if (ft != typeof(int) && ft != typeof(float) && ft != typeof(bool) && ft != typeof(int[]) && ft != typeof(float[])) continue;
                        string nm = f.Name.ToLowerInvariant();
                        // never clobber a client's reads of their own clock
                        if (nm.Contains("time") || nm.Contains("stamp") || nm.Contains("last") || nm.Contains("random") || nm.Contains("seed") || nm.Contains("cooldown") || nm.Contains("delay")) continue;
                        list.Add(f);
                    }
            // Sorting by declaring type and name gives host and client the same order, so index i
            // means the same field on both sides.
            list.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.Name + "." + a.Name, b.DeclaringType.Name + "." + b.Name));
            _fields = list.ToArray();
            unchecked
            {
                // Each key's characters are xor-ed into h, and h is multiplied, with wrapping
                // allowed by unchecked. Any change in field names, types or order gives the client
                // a different signature.
                int h = (int)2166136261;
                foreach (var f in _fields)
                {
                    string key = f.DeclaringType.Name + "." + f.Name + ":" + f.FieldType.Name;
                    for (int i = 0; i < key.Length; i++) h = (h ^ key[i]) * 16777619;
                }
                _signature = h;
            }
            ValsaVanPlugin.V("[ValsaVan] game mode mirror: " + _fields.Length + " fields");
        }
        static void Write(PWriter w)
        {
            // Counts are sent as one byte, so at most 255 points and 255 fields are written.
            w.U8((byte)Mathf.Min(_points.Count, 255));
            for (int i = 0; i < _points.Count && i < 255; i++)
            {
                var cp = _points[i];
                // Team values are shifted up by one so neutral (-1) fits in a byte as 0; owner 2
                // is sent as 3 and decoded back by subtracting 1.
                w.U8((byte)(cp.owner + 1));           // -1 neutral
                w.U8((byte)(cp.pendingOwner + 1));
                w.Unit(Mathf.Clamp01(cp.control));
                w.Bool(cp.isContested);
                w.U8((byte)(cp.dominantTeam + 1));
            }
            var m = GameModeBase.activeGameMode;
            // The signature lets ClientReceive refuse to apply values when its field layout
            // differs.
            w.I32(_signature);
            w.U8((byte)Mathf.Min(_fields.Length, 255));
            for (int i = 0; i < _fields.Length && i < 255; i++)
            {
                // With no active mode, default values are still written, so the stream keeps the
                // same shape.
                var f = _fields[i]; object v = m != null ? f.GetValue(m) : null;
                if (f.FieldType == typeof(int)) w.I32(v is int ? (int)v : 0);
                else if (f.FieldType == typeof(float)) w.F32(v is float ? (float)v : 0f);
                else if (f.FieldType == typeof(bool)) { bool b = v is bool && (bool)v; w.Bool(b); }
                else if (f.FieldType == typeof(int[]))
                { var a = v as int[]; int n = a == null ? 0 : Mathf.Min(a.Length, 255); w.U8((byte)n); for (int k = 0; k < n; k++) w.I32(a[k]); }
                else { var a = v as float[]; int n = a == null ? 0 : Mathf.Min(a.Length, 255); w.U8((byte)n); for (int k = 0; k < n; k++) w.F32(a[k]); }
            }
        }
        static System.Collections.Generic.IEnumerator<float> HostLoop()
        {
            while (_started)
            {
                var w = _w.Reset(); Write(w);
                // The periodic broadcast passes false, where the one-off snapshot in
                // SendFullStateTo passes true.
                NetSession.I.SendToAll(Pk.GameState, w, false);
                // The wait between sends is scaled by the number of connected, loaded players.
                int n = 0; foreach (var p in NetSession.I.Players) if (p.Conn != -1 && p.Loaded) n++;
                yield return Timing.WaitForSeconds(NetScale.GameStateInterval(Cfg.GameStateRate.Value, n));
            }
        }
        public static void SendFullStateTo(int conn)
        {
            var w = _w.Reset(); Write(w);
            NetSession.I.SendTo(conn, Pk.GameState, w, true);
            // startTime/gameStartTime are scene time, not match start: send elapsed values (not wall times),
            // which survive the clock-base difference.
            var mode = GameModeBase.activeGameMode;
            var c = _w.Reset();
            c.F32(mode != null ? mode.ElapsedTime() : 0f);
            c.F32(GameManager.instance != null ? GameManager.instance.ElapsedGameTime() : 0f);
            NetSession.I.SendTo(conn, Pk.Clock, c, true);
        }

        // client: restore the remote match clock (see SendFullStateTo for why)
        public static void ClientReceiveClock(ref PReader r)
        {
            float modeElapsed = r.F32(), gameElapsed = r.F32();
            var mode = GameModeBase.activeGameMode;
            // Setting the start to local Time.time minus the host's elapsed value keeps the same
            // elapsed span on this client. With elapsed 30 and Time.time 100, the start becomes
            // 70.
            if (mode != null) ModeStartRef(mode) = Time.time - modeElapsed;
            if (GameManager.instance != null) GameStartRef(GameManager.instance) = Time.time - gameElapsed;
        }

        // client: apply the host's capture points and mode fields
        public static void ClientReceive(ref PReader r)
        {
            int nPoints = r.U8();
            for (int i = 0; i < nPoints; i++)
            {
                // All five values are read before any check, so the stream stays aligned even when
                // this client lacks point i.
                int owner = r.U8() - 1, pending = r.U8() - 1; float ctrl = r.Unit(); bool contested = r.Bool(); int dom = r.U8() - 1;
                if (i >= _points.Count) continue;
                var cp = _points[i]; if (cp == null) continue;
                // SetOwner runs only when ownership actually changes, and inside a NetGuard scope.
                if (cp.owner != owner) using (NetGuard.Enter()) cp.SetOwner(owner); // ownership flip under guard
                cp.pendingOwner = pending; cp.control = ctrl; cp.isContested = contested; cp.dominantTeam = dom;
            }
            int signature = r.I32();
            int n = r.U8();
            var m = GameModeBase.activeGameMode;
            // fields differ: keep reading the stream, never bind stale fields
            bool apply = signature == _signature && n == _fields.Length && m != null;
            for (int i = 0; i < n; i++)
            {
                var f = i < _fields.Length ? _fields[i] : null;
                // Without a local field, the type and so the size of the remaining values is
                // unknown, so reading stops here.
                if (f == null) return;
                if (f.FieldType == typeof(int)) { int v = r.I32(); if (apply) f.SetValue(m, v); }
                else if (f.FieldType == typeof(float)) { float v = r.F32(); if (apply) f.SetValue(m, v); }
                else if (f.FieldType == typeof(bool)) { bool v = r.Bool(); if (apply) f.SetValue(m, v); }
                else if (f.FieldType == typeof(int[]))
                { int c = r.U8(); var a = apply ? f.GetValue(m) as int[] : null; for (int k = 0; k < c; k++) { int v = r.I32(); if (a != null && k < a.Length) a[k] = v; } }
                else { int c = r.U8(); var a = apply ? f.GetValue(m) as float[] : null; for (int k = 0; k < c; k++) { float v = r.F32(); if (a != null && k < a.Length) a[k] = v; } }
            }
        }

        /// <summary>The match is decided by the host's GameMode.Win: announce it to clients once.</summary>
        public static void OnHostWin(int team)
        {
            // Returns inside a NetGuard scope, which ClientReceiveWin opens around mode.Win, and
            // on non-hosts or before the match starts.
            var ns = NetSession.I; if (!_started || ns == null || !ns.IsHost || NetGuard.Active) return;
            if (_won) return; _won = true;
            var w = _w.Reset(); w.I32(team); ns.SendToAll(Pk.Win, w, true);
            InGameUi.OnMatchWon(team);
            ns.OnHostMatchWon(team);
        }
        public static void ClientReceiveWin(ref PReader r)
        {
            // The local mode's Win runs under NetGuard, so the host-only announcement path in
            // OnHostWin ignores it.
            int team = r.I32();
            { var mode = GameModeBase.activeGameMode; if (mode != null) using (NetGuard.Enter()) mode.Win(team); }
            InGameUi.OnMatchWon(team);
        }
    }
}
