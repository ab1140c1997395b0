/*
 * Protects a match against modified clients in three ways. On each machine, ACTk detectors and a
 * polled health shadow raise local detections through Report. Report sends them to the host, or
 * only shows a toast when the machine is the host. On the host, client reports and movement checks
 * add weighted violations to a player, and reaching the configured limit triggers a kick, a ban or
 * a chat notice. Banned ids live in a set that is loaded from, and appended to, a text file in the
 * config directory.
 */
namespace ValsaVan.Security
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using BepInEx.Logging;
    using CodeStage.AntiCheat.Detectors;
    using CodeStage.AntiCheat.ObscuredTypes;
    using HarmonyLib;
    using MEC;
    using UnityEngine;
    using ValsaVan.Net;
    using ValsaVan.Sync;
    using ValsaVan.UI;

    /// <summary>
    /// Protection against modified clients. Three layers:
    ///
    ///  1. Local detection (ACTk): the speed-hack detector watches the realtime/unscaled clock
    ///     relationship and the Obscured detector alarms when any Obscured* anti-cheat memory value
    ///     is written outside its API.
    ///  2. Local health check: an obscured shadow of the local player's health is kept and any
    ///     unexplained increase is reset to the shadow value and reported.
    ///  3. Authority validation on the host: movement speed is checked against the configured limit
    ///     and counted as a violation; enough violations lead to the configured action.
    /// </summary>
    public static class AntiCheat
    {
        /// <summary>
        /// Holds banned ids in memory and mirrors them to the ban file; LoadBans only adds to it
        /// and never clears it.
        /// </summary>
        readonly static HashSet<ulong> _bans = new HashSet<ulong>();
        static string BanFile => Path.Combine(ValsaVanPlugin.ConfigDir ?? ".", "ValsaVan_bans.txt");

        public static void LoadBans()
        {
            try
            {
                if (!File.Exists(BanFile)) return;
                foreach (var l in File.ReadAllLines(BanFile))
                {
                    // Only the text before the first '#' is read as the id, so the name and
                    // timestamp that Ban writes after it are ignored, and blank or non-numeric
                    // lines are skipped.
                    var part = l.Split('#')[0].Trim();
                    if (ulong.TryParse(part, out var id)) _bans.Add(id);
                }
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Reading bans: " + e.Message); }
        }

        public static bool IsBanned(ulong id) => _bans.Contains(id);

        public static void Ban(ulong id, string name)
        {
            // The file is appended to only when the id is new, so banning the same id twice writes
            // one line; the in-memory ban stays even if the write fails.
            if (!_bans.Add(id)) return;
            try { File.AppendAllText(BanFile, id + " # " + name + " banned " + DateTime.Now.ToString("s") + Environment.NewLine); }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Writing bans: " + e.Message); }
        }

        #region Local side

        static SpeedHackDetector _speed;
        static ObscuredCheatingDetector _obscured;
        static ObscuredFloat _hpShadow;
        static bool _shadowValid;
        static CoroutineHandle _loop;
        public static int LocalDetections;
        static float _lastReport = -999f;

        public static void OnMatchStarted()
        {
            // Tearing down first means a second start without an end still leaves only one loop
            // and one set of detectors.
            OnMatchEnded();
            if (!Cfg.EnableAntiCheat.Value) return;
            try
            {
                // The clamp keeps the configured false-positive count inside the 1–255 range of
                // the byte the detector takes.
                if (Cfg.SpeedHackDetection.Value)
                    _speed = SpeedHackDetector.StartDetection(() => Report(1), Cfg.SpeedHackInterval.Value, (byte)Mathf.Clamp(Cfg.SpeedHackMaxFalsePositives.Value, 1, 255));
                if (Cfg.ObscuredValueDetection.Value)
                    _obscured = ObscuredCheatingDetector.StartDetection(() => Report(2));
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Starting ACTk detectors: " + e); }
            // Clearing the shadow makes the first health check adopt the current health instead of
            // comparing it against the previous match.
            _shadowValid = false;
            _loop = ValsaVanPlugin.Run(Loop());
        }

        public static void OnMatchEnded()
        {
            if (_loop.IsValid) Timing.KillCoroutines(_loop);
            if (_speed != null) { UnityEngine.Object.Destroy(_speed); _speed = null; }
            if (_obscured != null) { UnityEngine.Object.Destroy(_obscured); _obscured = null; }
            _shadowValid = false;
        }

        static IEnumerator<float> Loop()
        {
            while (true)
            {
                // Health is polled every 0.25 s, and an exception is logged while the loop keeps
                // running.
                yield return Timing.WaitForSeconds(0.25f);
                try { CheckHealth(); }
                catch (Exception e) { ValsaVanPlugin.V("AntiCheat health: " + e.Message); }
            }
        }

        // detect increases the shadow does not account for; OnLegitHealthChange resyncs the
        // shadow whenever a legitimate change lands
        static void CheckHealth()
        {
            if (!Cfg.HealthTamperProtection.Value || ActorManager.instance == null) return;
            var p = ActorManager.instance.player;
            if (p == null) return;
            // Death clears the shadow, so the health gained on respawn re-seeds it instead of
            // being reported.
            if (p.dead) { _shadowValid = false; return; }

            if (!_shadowValid) { _hpShadow = p.health; _shadowValid = true; return; }
            var shadow = (float)_hpShadow;
            // A rise of up to 0.5 above the shadow is tolerated and not absorbed, while any drop
            // lowers the shadow. For example, with a shadow of 80, health of 81 is reset to 80 and
            // reported, but 80.4 is left alone.
            if (p.health > shadow + 0.5f)
            {
                // health was edited up: put the shadowed value back
                p.health = shadow;
                Report(3);
            }
            else if (p.health < shadow)
            {
                _hpShadow = p.health;
            }
        }

        // keeps the shadow in step with every legitimate change
        public static void OnLegitHealthChange(Actor a)
        {
            if (a == null || ActorManager.instance == null || a != ActorManager.instance.player) return;
            _hpShadow = a.health;
            // The shadow counts as valid only while the player is alive.
            _shadowValid = !a.dead;
        }

        static string KindName(byte k) => k == 1 ? "speed hack" : k == 2 ? "protected-memory tampering" : k == 3 ? "health memory edit" : "unknown";

        static void Report(byte kind)
        {
            LocalDetections++;
            // Every detection is counted, but the log line and the network send happen at most
            // once per 2 s of unscaled time; the initial -999 lets the first one through.
            if (Time.unscaledTime - _lastReport < 2f) return;
            _lastReport = Time.unscaledTime;
            ValsaVanPlugin.Log.LogWarning("[ValsaVan AntiCheat] local detection: " + KindName(kind));
            var s = NetSession.I;
            if (s == null || !s.Online) return;
            // Detections on the host's own machine only produce a toast and never add violations.
            if (s.IsHost)
            {
                InGameUi.Toast("Anti-cheat: " + KindName(kind) + " detected on the host machine.", 5f);
            }
            else
            {
                var w = new PWriter(); w.U8(kind);
                s.SendToServer(Pk.CheatReport, w, true);
            }
        }

        /// <summary>
        /// A client report weighs 5, while one fast movement sample weighs 1.
        /// </summary>
        public static void ServerReceiveReport(RvPlayer p, byte kind) => AddViolation(p, 5, "client detector: " + KindName(kind));

        #endregion

        #region Authority validation (host)

        public static void AddViolation(RvPlayer p, int weight, string reason)
        {
            if (p == null || p.Conn == -1 || !Cfg.EnableAntiCheat.Value) return;
            p.Violations += weight;
            ValsaVanPlugin.V("[ValsaVan AntiCheat] " + p.Name + ": " + reason + " (" + p.Violations + "/" + Cfg.MaxViolationsBeforeAction.Value + ")");
            // For example, with a limit of 10, either two client reports or ten fast samples
            // trigger the action; the counter is then reset, so the next action needs the full
            // count again.
            if (p.Violations < Cfg.MaxViolationsBeforeAction.Value) return;
            p.Violations = 0;
            var act = Cfg.Action.Value;
            ValsaVanPlugin.Log.LogWarning("[ValsaVan AntiCheat] " + act + " -> " + p.Name + " (" + p.Steam + "): " + reason);
            // Any configured action other than "Kick" or "Ban" only posts a chat message.
            if (act == "Kick") NetSession.I.Kick(p.Conn, "Anti-cheat: " + reason, false);
            else if (act == "Ban") NetSession.I.Kick(p.Conn, "Anti-cheat: " + reason, true);
            else InGameUi.SystemChat("Anti-cheat flagged " + p.Name + ": " + reason);
        }

        /// <summary>Host-side movement plausibility. Too fast on-foot movement counts as a violation.</summary>
        public static void ValidateMove(RvPlayer p, NetActor n, ref Snap s)
        {
            // Clearing HasLast while checks are off means that turning them back on never compares
            // against a stale position.
            if (!Cfg.EnableAntiCheat.Value || !Cfg.ServerMovementValidation.Value) { n.HasLast = false; return; }
            var now = Time.time;
            // Skipped samples leave HasLast false at the end, so the next grounded sample only
            // sets a new baseline.
            bool skip = (s.Flags & (NetActors.F_DEAD | NetActors.F_SEATED | NetActors.F_PARA)) != 0 || (s.Flags & NetActors.F_GROUND) == 0;   // airborne/driving: bouncy by design
            if (n.HasLast && !skip)
            {
                var dt = now - n.LastPosT;
                // Gaps of 0.05 s or less are not measured, but the stored position and time are
                // still replaced below.
                if (dt > 0.05f)
                {
                    var d = s.Pos - n.LastPos; d.y = 0;
                    var speed = d.magnitude / dt;
                    // Only horizontal distance counts. For example, with a limit of 7 m/s the
                    // threshold is 9.45; moving 3 m in 0.25 s gives 12 m/s and counts, while a 1.5
                    // m hop is ignored by the 2 m floor.
                    if (speed > Cfg.MaxOnFootSpeed.Value * 1.35f && d.magnitude > 2f)
                        AddViolation(p, 1, "movement speed " + speed.ToString("0.0") + " m/s");
                }
            }
            n.LastPos = s.Pos; n.LastPosT = now; n.HasLast = !skip;
        }
        #endregion
    }
}
