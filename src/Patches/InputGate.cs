using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValsaVan.Patches
{
    /// <summary>
    /// Keeps the game from reading keys while chat or the vote panel holds the keyboard: inside
    /// every method GameKeyMap.GatedMethods lists, each Input read is passed through a gate that
    /// answers false, 0 or "" while InGameUi.BlockGameInput is true.
    /// </summary>
    public static class InputGate
    {
        public static int Gated, Failed;
        private static int _reads;

        private static readonly Dictionary<Type, MethodInfo> Gates = new Dictionary<Type, MethodInfo>
        {
            { typeof(bool), AccessTools.Method(typeof(InputGate), nameof(Bool)) },
            { typeof(float), AccessTools.Method(typeof(InputGate), nameof(Float)) },
            { typeof(string), AccessTools.Method(typeof(InputGate), nameof(Text)) },
        };

        // The Input members that read keys, buttons, axes or typed text, found by name so that
        // every overload the engine has (KeyCode or string keys...) is covered.
        private static readonly HashSet<MethodInfo> Reads = new HashSet<MethodInfo>(
            typeof(Input).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(IsRead));

        private static bool IsRead(MethodInfo m)
        {
            string n = m.Name;
            bool read = n.StartsWith("GetKey") || n.StartsWith("GetButton") || n.StartsWith("GetAxis") || n.StartsWith("GetMouseButton")
                || n == "get_anyKey" || n == "get_anyKeyDown" || n == "get_inputString";
            return read && Gates.ContainsKey(m.ReturnType);
        }

        public static void Apply(Harmony h)
        {
            Gated = 0; Failed = 0;
            int reads = 0, empty = 0;
            HarmonyMethod transpiler = new HarmonyMethod(typeof(InputGate), nameof(Transpiler));
            foreach (string[] g in GameKeyMap.GatedMethods)
            {
                string name = g[0] + "." + g[1];
                MethodBase m = Find(g);
                if (m == null) { Failed++; ValsaVanPlugin.Log.LogError("Input gate target missing: " + name); continue; }
                try
                {
                    _reads = 0;
                    h.Patch(m, transpiler: transpiler);
                    Gated++;
                    reads += _reads;
                    // A method with no direct Input read is patched anyway; the summary counts it
                    // because the game then reads its keys somewhere this list does not name.
                    if (_reads == 0) empty++;
                }
                catch (Exception e) { Failed++; ValsaVanPlugin.Log.LogError("Input gate " + name + " failed: " + e); }
            }
            ValsaVanPlugin.Log.LogInfo("Input gate: " + Gated + " game methods gated, " + reads + " key reads, "
                + empty + " without a key read, " + Failed + " missing or failed.");
        }

        /// <summary>
        /// Resolves one GatedMethods entry: "A/B" is the nested type B of A (compiler-generated
        /// iterators included), and a third element names the parameter type of an overload.
        /// </summary>
        private static MethodBase Find(string[] g)
        {
            try
            {
                string[] path = g[0].Split('/');
                Type t = AccessTools.TypeByName(path[0]);
                for (int i = 1; t != null && i < path.Length; i++) t = AccessTools.Inner(t, path[i]);
                if (t == null) return null;
                if (g.Length < 3) return AccessTools.Method(t, g[1]);
                Type arg = AccessTools.TypeByName(g[2]);
                return arg == null ? null : AccessTools.Method(t, g[1], new[] { arg });
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("Input gate lookup " + g[0] + "." + g[1] + ": " + e.Message); return null; }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction ci in code)
            {
                yield return ci;
                // The read itself stays and its answer goes through the gate, so jump labels and
                // the stack are left as they were.
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodInfo m && Reads.Contains(m))
                {
                    _reads++;
                    yield return new CodeInstruction(OpCodes.Call, Gates[m.ReturnType]);
                }
            }
        }

        // Called by the patched methods; public so the patched code may call them.
        public static bool Bool(bool read) => read && !UI.InGameUi.BlockGameInput;
        public static float Float(float read) => UI.InGameUi.BlockGameInput ? 0f : read;
        public static string Text(string read) => UI.InGameUi.BlockGameInput ? "" : read;
    }
}
