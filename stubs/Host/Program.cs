// The host program: stands in for the game's executable with BepInEx's loader. It boots the engine
// and the game stand-ins, loads the plug-in as BepInEx does, shows the main menu and runs frames in
// real time. Standard input stands in for the player's mouse, keyboard and screen, one command a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValsaVan;

namespace ValsaVanHost
{
    public static class HostProgram
    {
        const string Help =
            "Commands: click <label> [#n] | type <text> | type <placeholder>: <text> | press <key> | hold <key> | release <key>\n" +
            "          screen | wait <seconds> | quit";

        public static int Main(string[] args)
        {
            string config = "BepInEx/config", name = "";
            ulong steam = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--config") config = args[i + 1];
                else if (args[i] == "--steam-id") steam = ulong.Parse(args[i + 1]);
                else if (args[i] == "--name") name = args[i + 1];
                else { Console.WriteLine("Options: --config <dir> [--steam-id N --name NAME]"); return 2; }
            }
            Start(config, steam, name);
            Console.WriteLine("Host ready. " + Help);

            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            var release = new List<KeyCode>();
            while (!EngineLoop.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                foreach (KeyCode k in release) EngineLoop.SetKey(k, false);
                release.Clear();
                while (now >= waitUntil && lines.TryTake(out string line))
                {
                    double wait = Run(line.Trim(), release);
                    if (wait < 0) return 0;
                    waitUntil = now + wait;
                    // A press lasts one frame, and typed text reaches the field on the next frame.
                    if (release.Count > 0 || line.TrimStart().StartsWith("type", StringComparison.OrdinalIgnoreCase)) break;
                }
                if (lines.IsCompleted && now >= waitUntil) return 0;
                EngineLoop.Frame((float)Math.Min(0.1, now - last));
                last = now;
                Thread.Sleep(15);
            }
            return 0;
        }

        /// <summary>Boots the engine and the game, loads the plug-in as BepInEx does, shows the main menu.</summary>
        public static void Start(string configDir, ulong steamId, string name)
        {
            EngineLoop.Boot();
            SteamStandIn.SteamId = steamId;
            SteamStandIn.PersonaName = name;
            Paths.ConfigPath = System.IO.Path.GetFullPath(configDir);
            System.IO.Directory.CreateDirectory(Paths.ConfigPath);
            GameStandIn.Boot();
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<ValsaVanPlugin>();
            GameStandIn.ShowMainMenu();
        }

        // Runs one command; returns the seconds to wait before the next, or -1 to quit.
        static double Run(string line, List<KeyCode> release)
        {
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "": return 0;
                case "quit": return -1;
                case "wait": return double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 0;
                case "screen": Console.WriteLine("--- screen ---\n" + string.Join("\n", Screen()) + "\n--- end ---"); return 0;
                case "click": Console.WriteLine(Click(arg) ? "clicked " + arg : "no button " + arg); return 0;
                case "type": Type(arg); return 0;
                case "press": case "hold": case "release":
                    if (!Enum.TryParse(arg, true, out KeyCode k)) { Console.WriteLine("no key " + arg); return 0; }
                    EngineLoop.SetKey(k, cmd != "release");
                    if (cmd == "press") release.Add(k);
                    return 0;
                default: Console.WriteLine(Help); return 0;
            }
        }

        static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();

        static IEnumerable<T> Visible<T>() where T : Component =>
            EngineLoop.Roots.SelectMany(r => r.GetComponentsInChildren<T>(false));

        /// <summary>The visible texts, top to bottom in the hierarchy: buttons in [brackets], input fields
        /// as {placeholder: text}.</summary>
        public static List<string> Screen()
        {
            var outp = new List<string>();
            foreach (GameObject root in EngineLoop.Roots)
                foreach (Component c in root.GetComponentsInChildren<Component>(false))
                {
                    if (c is InputField f) outp.Add("{" + Plain(f.placeholder is Text p ? p.text : "") + ": " + f.text + "}");
                    else if (c is TMP_InputField tf) outp.Add("{" + Plain(tf.placeholder is TMP_Text tp ? tp.text : "") + ": " + tf.text + "}");
                    else if ((c is Text || c is TMP_Text) && ((Graphic)c).enabled && c.GetComponentInParent<InputField>() == null && c.GetComponentInParent<TMP_InputField>() == null)
                    {
                        string t = Plain(c is Text x ? x.text : ((TMP_Text)c).text);
                        if (t.Length == 0) continue;
                        outp.Add(c.transform.parent != null && c.transform.parent.GetComponent<Button>() != null ? "[" + t + "]" : t);
                    }
                }
            return outp;
        }

        /// <summary>Clicks the visible, interactable button whose label is the given text; "label #n" clicks
        /// the n-th of several such buttons (rows of arrows all read &lt; and &gt;).</summary>
        public static bool Click(string label)
        {
            Match nth = Regex.Match(label, @"^(.*) #(\d+)$");
            int skip = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
            if (nth.Success) label = nth.Groups[1].Value;
            foreach (Button b in Visible<Button>())
            {
                Text t = b.GetComponentInChildren<Text>(false);
                TMP_Text tt = t == null ? b.GetComponentInChildren<TMP_Text>(false) : null;
                string l = Plain(t != null ? t.text : tt != null ? tt.text : "");
                if (!string.Equals(l, label, StringComparison.OrdinalIgnoreCase) || !b.isActiveAndEnabled || !b.IsInteractable() || skip-- > 0) continue;
                // A click selects what it presses, as the event system does with the mouse.
                if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(b.gameObject);
                b.onClick.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>Types into the field named by its placeholder ("placeholder: text"), else into the focused one.</summary>
        public static void Type(string arg)
        {
            int colon = arg.IndexOf(':');
            if (colon > 0)
            {
                string ph = arg.Substring(0, colon).Trim();
                foreach (InputField f in Visible<InputField>())
                    if (f.placeholder is Text p && string.Equals(Plain(p.text), ph, StringComparison.OrdinalIgnoreCase))
                    { f.ActivateInputField(); f.text = ""; EngineLoop.TypeText(arg.Substring(colon + 1).Trim()); return; }
            }
            EngineLoop.TypeText(arg);
        }
    }
}
