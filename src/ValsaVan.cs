/*
 * Sets up the plugin when the game loads it and holds small state helpers for the wait screen.
 * Awake binds config, stops early when the plugin is disabled, and otherwise builds one persistent
 * root object carrying the coroutine runner, session and UI components before applying Harmony
 * patches. Later code reaches these through the static fields set there. ReadyCore counts ready
 * guests, rate-limits ready toggles and compares match settings by serialising both.
 * ReadyCountdown turns repeated per-frame calls into a countdown that fires exactly once per wait.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MEC;
using ValsaVan.Net;
using ValsaVan.Patches;
using ValsaVan.Security;
using ValsaVan.UI;
using UnityEngine;

namespace ValsaVan
{
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInProcess("ravenfield.exe")]
    public sealed class ValsaVanPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.jalvarix.valsavan";
        public const string PluginName = "ValsaVan";
        public const string Version = "1.7.1";
        public const string Author = "JalvaRix (MelvaTec)";
        public const int ProtocolVersion = 8;

        /// <summary>
        /// These statics are set in Awake so other code can reach the logger, root object,
        /// coroutine runner and Harmony instance without holding the component; Root, Mec and
        /// HarmonyInstance stay null when the plugin is disabled.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ValsaVanPlugin Instance;
        internal static GameObject Root;
        internal static Timing Mec;
        internal static Harmony HarmonyInstance;
        internal static string ConfigDir;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config must be bound before the enable flag below is read, and ConfigDir comes from
            // the same config file path.
            Cfg.Bind(Config);
            ConfigDir = System.IO.Path.GetDirectoryName(Config.ConfigFilePath);
            // Disabled means nothing is created or patched, so Run, which calls through Mec,
            // cannot be used in that state.
            if (!Cfg.EnableValsaVan.Value)
            {
                Log.LogInfo("ValsaVan is disabled in the config (1. General / EnableValsaVan).");
                return;
            }
            // An exception from here on is logged, not rethrown, so whatever was created before
            // the failing step stays in place and the later statics stay unset.
            try
            {
                Root = new GameObject("ValsaVan Root");
                // DontDestroyOnLoad keeps the root and every component added to it alive across
                // scene loads.
                UnityEngine.Object.DontDestroyOnLoad(Root);
                Mec = Root.AddComponent<Timing>();
                // SlowUpdateHz is floored at 1 before inverting, so the interval is at most one
                // second; 4 Hz gives 0.25 s.
                Mec.TimeBetweenSlowUpdateCalls = 1f / Mathf.Max(1f, Cfg.SlowUpdateHz.Value);
                RvSerializers.RegisterOnce();
                Root.AddComponent<NetSession>();
                Root.AddComponent<InGameUi>();
                AntiCheat.LoadBans();
                // Patches go on last, after the root and its components exist; the applied and
                // failed counts are read right after for the log line.
                HarmonyInstance = new Harmony(Guid);
                GamePatches.ApplyAll(HarmonyInstance);
                Log.LogInfo($"ValsaVan {Version} by {Author} loaded: ungodly madly vastly enhanced, advanced, and improved online play " +
                    $"(FishNet Pro + Steam P2P, Multiplayer Engine Pro lobbies, SensorToolkit 2 hit validation, Projectile Factory ballistics, " +
                    $"Anti-Cheat Toolkit, Ultimate Chat Box, MEC Pro). Patches applied: {GamePatches.Applied}, failed: {GamePatches.Failed}.");
            }
            catch (Exception e) { Log.LogError($"ValsaVan failed to initialise: {e}"); }
        }

        /// <summary>
        /// Logs only while VerboseLogging is on; otherwise the message is dropped.
        /// </summary>
        internal static void V(string msg) { if (Cfg.VerboseLogging.Value) Log.LogInfo(msg); }
        /// <summary>
        /// Every routine runs on the root's Timing instance, so it lives as long as that object.
        /// </summary>
        internal static CoroutineHandle Run(IEnumerator<float> routine) => Mec.RunCoroutineOnInstance(routine);

        static Sprite _onlineSprite;
        /// <summary>
        /// The test uses Unity's object truthiness, which also fails for a destroyed sprite, so one
        /// that was destroyed is loaded again on the next read.
        /// </summary>
        internal static Sprite OnlineSprite => _onlineSprite
            ? _onlineSprite : _onlineSprite = LoadSprite("ValsaVan.OnlineTile.png", "Online");

        static Sprite _chatSendSprite;
        internal static Sprite ChatSendSprite => _chatSendSprite
            ? _chatSendSprite : _chatSendSprite = LoadSprite("ValsaVan.ChatSend.png", "ChatSend");

        // Button sprites ride along as embedded PNG resources.
        static Sprite LoadSprite(string resource, string name)
        {
            // The 2x2 texture is replaced by LoadImage when the resource exists; a missing
            // resource leaves this placeholder in the returned sprite.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (s != null)
                {
                    var bytes = new byte[s.Length];
                    int got = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (got < bytes.Length) { int n = s.Read(bytes, got, bytes.Length - got); if (n <= 0) break; got += n; }
                    tex.LoadImage(bytes, false);
                }
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "ValsaVan " + name;
            // The sprite covers the whole texture with a centred pivot at 100 pixels per unit.
            var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
            sp.name = name;
            return sp;
        }
    }
    // Nesting counter; Active while any Scope is open.
    public static class NetGuard
    {
        public static int Depth;
        public static bool Active { get { return Depth > 0; } }
        /// <summary>
        /// Meant for a using block: each Enter raises Depth and the returned Scope lowers it on
        /// Dispose, so nested scopes keep Active true until the outermost one closes.
        /// </summary>
        public static Scope Enter() { Depth++; return new Scope(); }
        public struct Scope : System.IDisposable { public void Dispose() { Depth--; } }
    }

    // Ready state of the guests on the wait screen, kept free of game objects.
    public static class ReadyCore
    {
        public const int TogglesPerWindow = 6;             // toggles allowed per window
        public const float ToggleWindowSeconds = 10f;      // length of the toggle window
        public const float AutoStartSeconds = 5f;
        public const float VoteStartSeconds = 3f;

        // Ready guests, the host left out. total gets the guest count and waiting, when
        // given, the names of the guests not yet ready.
        public static int Count(IList<RvPlayer> players, int hostConn, out int total, List<string> waiting)
        {
            // Players are matched to the host by Conn, null entries are skipped, and waiting is
            // cleared first so a reused list holds only this call's names.
            int ready = 0;
            total = 0;
            if (waiting != null) waiting.Clear();
            foreach (var p in players)
            {
                if (p == null || p.Conn == hostConn) continue;
                total++;
                if (p.Ready) ready++;
                else if (waiting != null) waiting.Add(p.Name);
            }
            return ready;
        }

        // Every guest has readied; also true when there are no guests.
        public static bool AllReady(IList<RvPlayer> players, int hostConn)
        {
            int total;
            // With no guests both counts are zero, so a host alone counts as all ready.
            return Count(players, hostConn, out total, null) == total;
        }

        // The wait screen's readiness line: who is in, who the round is waiting on.
        // maxNames caps the listed names.
        public static string Summary(int ready, int total, IList<string> waiting, int maxNames)
        {
            if (total <= 0) return "No other players yet";
            var sb = new System.Text.StringBuilder(96);
            sb.Append("READY ").Append(ready).Append('/').Append(total);
            if (waiting == null || waiting.Count == 0) return sb.ToString();
            // show is at least 1 even when maxNames is 0; ready 2, total 5, waiting A, B, C and
            // maxNames 2 gives "READY 2/5", then "Waiting: A, B +1" on the next line.
            int show = Math.Max(1, Math.Min(maxNames, waiting.Count));
            sb.Append("\nWaiting: ").Append(waiting[0]);
            for (int i = 1; i < show; i++) sb.Append(", ").Append(waiting[i]);
            if (waiting.Count > show) sb.Append(" +").Append(waiting.Count - show);
            return sb.ToString();
        }

        // Rate limit for ready toggles. A toggle that fits the current window is admitted and
        // counted; the seventh inside ten seconds is refused; a toggle after the window has
        // rolled past restarts the count.
        public static bool AllowToggle(ref float windowStart, ref int count, float now)
        {
            // With a window opened at 0, toggles at 1 to 6 s pass, a seventh at 8 s is refused,
            // and one at 10 s opens a new window and passes.
            if (now - windowStart >= ToggleWindowSeconds) { windowStart = now; count = 0; }
            if (count >= TogglesPerWindow) return false;
            count++;
            return true;
        }

        // Whether two settings differ in any field the projection below covers.
        public static bool MatchChanged(MatchSettings a, MatchSettings b)
        {
            // Two nulls compare as unchanged; a single null always counts as a change.
            if (a == null || b == null) return !ReferenceEquals(a, b);
            var pa = Projection(a);
            var pb = Projection(b);
            if (pa.Count != pb.Count) return true;
            for (int i = 0; i < pa.Count; i++)
                if (pa.Array[pa.Offset + i] != pb.Array[pb.Offset + i]) return true;
            return false;
        }

        /// <summary>
        /// Both settings go through this same byte writer, so any field written here is compared
        /// byte for byte and any field left out never counts as a change.
        /// </summary>
        static ArraySegment<byte> Projection(MatchSettings m)
        {
            var w = new PWriter();
            w.Str(m.MapName ?? "", 256);
            w.Str(m.ModeName ?? "", 128);
            w.Bool(m.Night); w.I32(m.Bots0); w.I32(m.Bots1);
            w.I32(m.Respawn); w.I32(m.GameLength); w.I32(m.BotSkill); w.Bool(m.AllWeapons);
            // Only the options of the current mode are written, so options stored for other modes
            // never register as a change.
            var opts = m.OptionsFor(m.ModeName);
            w.I32(opts.Count);
            foreach (var o in opts) o.Write(w);
            w.Bool(m.UseCycle);
            // The cycle list and index are written only while the cycle is in use, so cycle edits
            // made while it is off are ignored.
            if (m.UseCycle)
            {
                w.I32(m.Cycle.Count);
                foreach (var e in m.Cycle) e.Write(w);
                w.I32(m.CycleIndex);
            }
            return w.Segment;
        }
    }

    // Start countdown for the wait screen.
    public sealed class ReadyCountdown
    {
        float _fireAt = -1f;       // time the countdown ends, -1 when none is running
        /// <summary>
        /// Set when the countdown fires, and blocks a restart until want drops to false.
        /// </summary>
        bool _latched;

        public bool Counting { get { return _fireAt >= 0f; } }

        // While want holds, counts `seconds` down from the first call and returns the whole
        // seconds left; fire is set once, on the call that reaches zero. -1 when idle or fired.
        public int Update(bool want, float now, float seconds, out bool fire)
        {
            fire = false;
            // Dropping want clears both the deadline and the latch, so the next wait starts a
            // fresh countdown.
            if (!want) { _fireAt = -1f; _latched = false; return -1; }
            if (_latched) return -1;
            // The deadline is fixed on the first call with want set; later seconds values are
            // ignored until the countdown ends.
            if (_fireAt < 0f) _fireAt = now + Math.Max(0f, seconds);
            float left = _fireAt - now;
            if (left <= 0f)
            {
                _fireAt = -1f; _latched = true; fire = true;
                return 0;
            }
            // Rounded up, so with a 5 s countdown started at 10.0 a call at 11.2 returns 4, and 0
            // appears only on the firing call.
            return (int)Math.Ceiling(left);
        }

        // A new wait: nothing from the old one may carry into it.
        public void Reset() { _fireAt = -1f; _latched = false; }
    }

}
