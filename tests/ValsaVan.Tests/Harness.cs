using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using ValsaVan.Net;
using ValsaVanHost;
using Xunit;

namespace ValsaVan.Tests
{
    // The tests share one booted game in this process, so they run one at a time.
    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection { }

    /// <summary>The host program's start, in this process: the stand-ins and the plug-in booted once,
    /// frames run in real time, the screen read and clicked as the host program does.</summary>
    public static class Game
    {
        public const ulong SteamId = 76561190000000001UL;
        public static string ConfigDir;
        /// <summary>This run's LAN port, so that runs side by side keep apart.</summary>
        public static readonly int Port = 20000 + Environment.ProcessId % 30000;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _last;

        public static NetSession S => NetSession.I;

        public static void Boot()
        {
            if (ConfigDir != null) return;
            ConfigDir = Path.Combine(Path.GetTempPath(), "valsavan-tests-" + Guid.NewGuid().ToString("N"));
            HostProgram.Start(ConfigDir, SteamId, "Alice");
            Cfg.LanPort.Value = Port;
            _last = Clock.Elapsed.TotalSeconds;
            Run(0.3);
        }

        /// <summary>Boots if needed and brings the game back to a new main menu, offline.</summary>
        public static void Fresh()
        {
            Boot();
            if (S.Online) S.Leave(false);
            GameManager.ReturnToMenu();
            Run(0.2);
        }

        public static void Frame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            EngineLoop.Frame((float)Math.Min(0.1, now - _last));
            _last = now;
            Thread.Sleep(10);
        }

        public static void Run(double seconds)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            while (Clock.Elapsed.TotalSeconds < end) Frame();
        }

        /// <summary>Runs frames until the condition holds; false on timeout.</summary>
        public static bool Until(Func<bool> cond, double timeout = 10)
        {
            double end = Clock.Elapsed.TotalSeconds + timeout;
            while (!cond()) { if (Clock.Elapsed.TotalSeconds > end) return false; Frame(); }
            return true;
        }

        public static void Click(params string[] labels)
        {
            foreach (string l in labels) { Assert.True(HostProgram.Click(l), "no button " + l + " on:\n" + string.Join("\n", Screen())); Run(0.1); }
        }

        public static List<string> Screen() => HostProgram.Screen();
        public static bool Shows(string text) => Screen().Any(l => l.Contains(text));

        public static void Key(KeyCode k) { EngineLoop.SetKey(k, true); Frame(); EngineLoop.SetKey(k, false); Frame(); }

        /// <summary>Hosts a LAN lobby from the ONLINE page.</summary>
        public static void HostLan(Action<MatchSettings> edit = null)
        {
            Fresh();
            Click("PLAY", "ONLINE", "HOST GAME");
            while (!Shows("LAN (NO STEAM LOBBY)")) Click("<");
            Click("CREATE LOBBY");
            Assert.True(Until(() => S.Online && S.IsHost && S.Players.Count == 1));
            if (edit != null) { MatchSettings m = S.Settings.Clone(); edit(m); S.HostUpdateSettings(m); }
        }

        /// <summary>From the main menu, DIRECT CONNECT to this machine.</summary>
        public static void JoinLan()
        {
            Click("PLAY", "ONLINE", "DIRECT CONNECT");
            HostProgram.Type("127.0.0.1");
            Run(0.2);
            Click("OK", "OK");
        }
    }

    /// <summary>The other player: the host program in its own process, driven through its standard input.</summary>
    public sealed class Peer : IDisposable
    {
        readonly Process _p;
        readonly BlockingCollection<string> _out = new BlockingCollection<string>();
        public readonly List<string> Log = new List<string>();
        public readonly string ConfigDir;

        /// <summary>Starts the program with this run's LAN port and, in config, any further settings
        /// in the config file's own text form.</summary>
        public Peer(string name, ulong steamId, string config = "")
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            string cfg = ConfigDir = Path.Combine(Path.GetTempPath(), "valsavan-peer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cfg);
            File.WriteAllText(Path.Combine(cfg, ValsaVanPlugin.Guid + ".cfg"), "[13. LAN]\nLanPort = " + Game.Port + "\n" + config);
            var psi = new ProcessStartInfo("dotnet", "\"" + host + "\" --config \"" + cfg + "\" --steam-id " + steamId + " --name " + name)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            _p = Process.Start(psi);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) _out.Add(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) _out.Add(e.Data); };
            _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
            Assert.True(WaitFor("Host ready", 30), "the peer did not start:\n" + string.Join("\n", Log));
        }

        public void Send(params string[] commands) { foreach (string c in commands) _p.StandardInput.WriteLine(c); _p.StandardInput.Flush(); }

        /// <summary>Keeps this process's game running while it waits for a line of the peer's output.</summary>
        public bool WaitFor(string text, double timeout = 15)
        {
            int from = Log.Count;
            return Game.ConfigDir == null ? WaitRaw(text, timeout) : Game.Until(() => Drain(from, text), timeout);
        }

        bool WaitRaw(string text, double timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < timeout) { if (Drain(0, text)) return true; Thread.Sleep(20); }
            return false;
        }

        bool Drain(int from, string text)
        {
            while (_out.TryTake(out string l)) Log.Add(l);
            for (int i = from; i < Log.Count; i++) if (Log[i].Contains(text)) return true;
            return false;
        }

        /// <summary>The peer's screen as its host program prints it.</summary>
        public List<string> Screen()
        {
            int from = Log.Count;
            Send("screen");
            Assert.True(WaitFor("--- end ---", 10));
            int start = Log.FindLastIndex(l => l == "--- screen ---");
            int end = Log.FindLastIndex(l => l == "--- end ---");
            return Log.GetRange(start + 1, end - start - 1);
        }

        /// <summary>Runs frames until the peer's screen shows the text.</summary>
        public bool Shows(string text, double timeout = 15)
        {
            double end = Environment.TickCount64 + timeout * 1000;
            while (Environment.TickCount64 < end) { if (Screen().Any(l => l.Contains(text))) return true; Game.Run(0.3); }
            return false;
        }

        /// <summary>From the main menu, hosts a LAN lobby.</summary>
        public void HostLan()
        {
            Send("click PLAY", "click ONLINE", "wait 0.3", "click HOST GAME", "wait 0.3", "click <");
            Assert.True(Shows("LAN (NO STEAM LOBBY)"));
            Send("click CREATE LOBBY");
            Assert.True(Shows("[START MATCH]"));
        }

        /// <summary>From the main menu, DIRECT CONNECT to this machine.</summary>
        public void JoinLan(string password = "")
        {
            Send("click PLAY", "click ONLINE", "wait 0.3", "click DIRECT CONNECT", "wait 0.3", "type 127.0.0.1", "wait 0.2", "click OK", "wait 0.3");
            if (password.Length > 0) Send("type " + password, "wait 0.2");
            Send("click OK");
        }

        public void Dispose()
        {
            try { if (!_p.HasExited) { Send("quit"); if (!_p.WaitForExit(3000)) _p.Kill(true); } } catch { }
            _p.Dispose();
        }
    }
}
