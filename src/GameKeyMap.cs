/*
 * Checks ValsaVan's configured hotkeys against Ravenfield's key bindings and built-in shortcuts,
 * and moves any that collide. CurrentGameBindings builds a key-to-action map, from SteelInput once
 * it reports itself initialized and otherwise from the parallel default arrays. Conflict judges
 * one key against the reserved keys, that map and the hard-coded list. Resolve uses Conflict to
 * keep free keys in place and reassign the rest from Candidates. ResolveValsaVanHotkeys runs this
 * over the live config entries, writes back moved values, saves and logs. UsedByOtherValsaVanKey
 * checks a key against the other entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValsaVan
{
    // Keeps ValsaVan off keys Ravenfield already uses.
    public static class GameKeyMap
    {
        // Never accepted as a ValsaVan hotkey - clicks, menu/chat navigation and the Steam overlay.
        public static readonly KeyCode[] ReservedKeys = {
            KeyCode.None, KeyCode.Escape, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Tab, KeyCode.F12, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };
        // Probed in order when a binding collides.
        public static readonly KeyCode[] Candidates = {
            KeyCode.U, KeyCode.J, KeyCode.P, KeyCode.Insert, KeyCode.H, KeyCode.K, KeyCode.O, KeyCode.BackQuote, KeyCode.Backslash,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0 };
        /// <summary>
        /// A new array is built on each access from the Cfg entries. Its order must match Labels
        /// index for index, because Resolve and UsedByOtherValsaVanKey look up a label by the same
        /// index as the entry.
        /// </summary>
        private static ConfigEntry<KeyCode>[] Entries => new[] {
            Cfg.ChatKey, Cfg.TeamChatKey, Cfg.PlayerListKey, Cfg.NetStatsKey, Cfg.VoteKey,
            Cfg.VoicePushToTalkKey, Cfg.VoiceRadioKey, Cfg.KillcamSkipKey };
        /// <summary>
        /// Parallel to Entries: Labels[i] names Entries[i] in change messages and in conflict text.
        /// </summary>
        private static readonly string[] Labels = {
            "Chat key", "Team chat key", "Player list key", "Net stats key", "Vote key", "Push-to-talk key", "Team radio key", "Killcam skip key" };

        // Keys Ravenfield reacts to directly, regardless of its bindings.
        public static readonly KeyCode[] HardcodedGameKeys = {
            KeyCode.A, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.B, KeyCode.C, KeyCode.D, KeyCode.Delete, KeyCode.DownArrow,
            KeyCode.E, KeyCode.End, KeyCode.Escape, KeyCode.F, KeyCode.F10, KeyCode.F11, KeyCode.F7, KeyCode.F8, KeyCode.F9,
            KeyCode.Home, KeyCode.I, KeyCode.L, KeyCode.LeftArrow, KeyCode.LeftControl, KeyCode.LeftShift,
            KeyCode.M, KeyCode.Q, KeyCode.Return, KeyCode.RightArrow, KeyCode.RightShift,
            KeyCode.S, KeyCode.Space, KeyCode.T, KeyCode.Tab, KeyCode.UpArrow, KeyCode.V, KeyCode.W,
            KeyCode.X, KeyCode.Y, KeyCode.Z
        };

        // Ravenfield's default bindings, used until the game's input system is ready.
        public static readonly KeyCode[] DefaultBindingKeys = {
            KeyCode.A, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.B, KeyCode.C, KeyCode.CapsLock, KeyCode.D,
            KeyCode.E, KeyCode.F, KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7,
            KeyCode.G, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.M,
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse3, KeyCode.Mouse4, KeyCode.N,
            KeyCode.PageDown, KeyCode.PageUp, KeyCode.Q, KeyCode.R, KeyCode.Return,
            KeyCode.S, KeyCode.Space, KeyCode.T, KeyCode.Tab,
            KeyCode.V, KeyCode.W, KeyCode.X, KeyCode.Z
        };
        /// <summary>
        /// Parallel to DefaultBindingKeys, with entry i naming the action or actions bound to
        /// DefaultBindingKeys[i]. Both arrays have 41 entries. The default loop in
        /// CurrentGameBindings indexes this array by the key array's length, so both must keep the
        /// same length and order.
        /// </summary>
        public static readonly string[] DefaultBindingActions = {
            "CarSteer/HeliRoll/HeliYaw/Horizontal/PlaneRoll/PlaneYaw", "Weapon1", "Weapon2", "Weapon3", "Weapon4", "Weapon5",
            "SquadLeaderKit", "ThirdPersonToggle", "Slowmotion", "CarSteer/HeliRoll/HeliYaw/Horizontal/PlaneRoll/PlaneYaw",
            "AutoHover/Lean", "Use", "Seat1", "Seat2", "Seat3", "Seat4", "Seat5", "Seat6", "Seat7",
            "Call", "Crouch", "Sprint", "Map", "Fire", "Aim", "PreviousScope", "NextScope", "Goggles",
            "ReloadScripts", "Console", "Lean", "Reload", "OpenLoadout", "CarThrottle/HeliThrottle/PlaneThrottle/Vertical",
            "Jump", "ScopeModifier", "Scoreboard", "Kick", "CarThrottle/HeliThrottle/PlaneThrottle/Vertical",
            "Countermeasures/FireMode", "Prone"
        };

        // The game's current bindings, or its defaults when the input system is not ready yet.
        public static Dictionary<KeyCode, string> CurrentGameBindings()
        {
            // Keys mapped to one or more action names, with several actions joined by "/".
            var map = new Dictionary<KeyCode, string>();
            // Any exception from the readiness check counts as not ready, so the defaults are used
            // instead.
            bool ready = false; try { ready = SteelInput.IsInitialized(); } catch { ready = false; }
            if (ready)
            {
                // For each KeyBinds value, both the positive and the negative key of its axis are
                // recorded. A bind that throws is skipped on its own, so the other binds are still
                // read.
                foreach (SteelInput.KeyBinds bind in Enum.GetValues(typeof(SteelInput.KeyBinds)))
                    try { var ax = SteelInput.GetInput(bind); Add(map, ax.posKeyCode, bind.ToString()); Add(map, ax.negKeyCode, bind.ToString()); }
                    catch { }
                // A live pass that finds no keys at all falls through to the defaults.
                if (map.Count > 0) return map;
            }
            // Add merges keys that appear twice. A and D both carry the same steering string, so
            // the second Add leaves it unchanged.
            for (int i = 0; i < DefaultBindingKeys.Length; i++) Add(map, DefaultBindingKeys[i], DefaultBindingActions[i]);
            return map;
        }

        /// <summary>
        /// Merges one action into the map; KeyCode.None never becomes an entry.
        /// </summary>
        private static void Add(Dictionary<KeyCode, string> d, KeyCode k, string action)
        {
            if (k == KeyCode.None) return;
            // An existing key gets the new action appended after "/" unless its text already
            // contains it. For example, "Horizontal" plus "CarSteer" gives "Horizontal/CarSteer",
            // and adding "Lean" to "AutoHover/Lean" changes nothing.
            string have; d[k] = d.TryGetValue(k, out have) ? (have.Contains(action) ? have : have + "/" + action) : action;
        }

        // Why a key can not be used by ValsaVan, or null when it is free.
        public static string Conflict(KeyCode k, IDictionary<KeyCode, string> gameBindings)
        {
            // Reserved keys are checked first, so None reports "no key" even when it has game
            // bindings.
            if (Array.IndexOf(ReservedKeys, k) >= 0) return k == KeyCode.None ? "no key" : "reserved for menus, chat or the Steam overlay";
            // A null binding map skips this check and leaves only the reserved and hard-coded
            // tests.
            string action; if (gameBindings != null && gameBindings.TryGetValue(k, out action)) return "Ravenfield control (" + action + ")";
            // Hard-coded keys are caught even when the game's binding map does not list them.
            if (Array.IndexOf(HardcodedGameKeys, k) >= 0) return "Ravenfield built-in shortcut";
            return null;
        }

        // Moves every conflicting binding to the first candidate that is free and not already taken by another
        // ValsaVan hotkey. Bindings that are free keep their position, so the list stays where the user left it.
        public static KeyCode[] Resolve(KeyCode[] current, IDictionary<KeyCode, string> gameBindings, string[] labels, List<string> changes)
        {
            // The input array is cloned and never changed. labels must have at least
            // current.Length entries, and changes may be null.
            var result = (KeyCode[])current.Clone();
            var keep = new bool[current.Length];
            var used = new HashSet<KeyCode>();
            // First pass: a key is kept only if it has no conflict and is the first index holding
            // it. used collects kept keys, so a later duplicate fails used.Add and is left for the
            // second pass.
            for (int i = 0; i < current.Length; i++)
                if (Conflict(current[i], gameBindings) == null && used.Add(current[i])) keep[i] = true;
            for (int i = 0; i < current.Length; i++)
                if (keep[i]) continue;
                else
                {
                    // Conflict is null here only for a duplicate index. For example, {U, U} keeps
                    // index 0, and index 1 gets this text and moves to J.
                    string why = Conflict(current[i], gameBindings) ?? "same key as another ValsaVan hotkey";
                    KeyCode free = KeyCode.None;
                    // Candidates are tried in order, and the first one that is neither in use nor
                    // conflicting is taken.
                    foreach (var c in Candidates) if (!used.Contains(c) && Conflict(c, gameBindings) == null) { free = c; break; }
                    // With no free candidate the original key stays in result, and only a note is
                    // recorded.
                    if (free == KeyCode.None) { changes?.Add(labels[i] + ": no free key available for " + current[i] + " (" + why + ")"); continue; }
                    // Marking the new key as used stops two moved bindings from landing on the
                    // same candidate.
                    used.Add(free); result[i] = free;
                    changes?.Add(labels[i] + ": " + current[i] + " -> " + free + " (" + why + ")");
                }
            return result;
        }

        // Game methods that read keys directly: type, method and, for overloads, the parameter type.
        public static readonly string[][] GatedMethods = {
            new[] { "MB_SwitchBakedObjectsTexture", "Update" },
            new[] { "OrderManager", "Update" },
            new[] { "PathfindingManager", "Update" },
            new[] { "DialogPlayerBase", "GetFastForwardKey" },
            new[] { "DialogPlayerBase", "GetNextLineInput" },
            new[] { "SpookOpsMode", "Update" },
            new[] { "GameManager", "Update" },
            new[] { "NoGameplayScene", "Update" },
            new[] { "DropdownSwitchOnKey", "Update" },
            new[] { "EntryPaintingTool", "HandleHotkeys" },
            new[] { "MultipleSlotPicker", "Update" },
            new[] { "SkinPicker", "Update" },
            new[] { "TabSwitchSelectedField", "Update" },
            new[] { "TeamConfigPanel", "Update" },
            new[] { "MainMenu", "Update" },
            new[] { "ModPanel", "Update" },
            new[] { "FpsActorController", "UpdateUI" },
            new[] { "FpsActorController", "TogglePauseMenuInput" },
            new[] { "SpectatorCamera", "UpdateScroll" },
            new[] { "SpectatorCamera", "LateUpdate" },
            new[] { "SpectatorCamera", "OnGUI" },
            new[] { "TakeScreenshot", "Update" },
            new[] { "RestartLevel", "Update" },
            new[] { "Spawner", "Update" },
            new[] { "SynchronizeEditorTransforms", "Update" },
            new[] { "SteelInput/Axis", "GetValueUnity" },
            new[] { "SteelInputBinder", "Update" },
            new[] { "Lua.Proxy.InputProxy", "GetKey", "UnityEngine.KeyCode" },
            new[] { "Lua.Proxy.InputProxy", "GetKey", "System.String" },
            new[] { "Lua.Proxy.InputProxy", "GetKeyDown", "UnityEngine.KeyCode" },
            new[] { "Lua.Proxy.InputProxy", "GetKeyDown", "System.String" },
            new[] { "Lua.Proxy.InputProxy", "GetKeyUp", "UnityEngine.KeyCode" },
            new[] { "Lua.Proxy.InputProxy", "GetKeyUp", "System.String" },
            new[] { "Ravenfield.Trigger.TriggerOnKey", "UpdateSpecificKey" },
            new[] { "DialogPlayerBase/<PrintTextCoroutine>d__21", "MoveNext" },
        };

        // Moves conflicting ValsaVan hotkeys, saves the config and returns the change list.
        public static List<string> ResolveValsaVanHotkeys()
        {
            // Collects both moves and "no free key" notes. It is returned even when the check
            // fails partway.
            var changes = new List<string>();
            try
            {
                // Entries is read once so that the values, the resolve result and the write-back
                // all use the same entry array by index.
                var entries = Entries;
                var current = entries.Select(e => e.Value).ToArray();
                var resolved = Resolve(current, CurrentGameBindings(), Labels, changes);
                // Only indexes whose key changed are assigned back to their config entries.
                for (int i = 0; i < entries.Length; i++)
                    if (resolved[i] != current[i]) entries[i].Value = resolved[i];
                // The config is saved whenever changes has any line, including notes where no key
                // was moved.
                if (changes.Count > 0)
                {
                    ValsaVanPlugin.Instance.Config.Save();
                    foreach (var c in changes) ValsaVanPlugin.Log.LogInfo("[ValsaVan] hotkey moved to avoid Ravenfield's controls - " + c);
                }
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("[ValsaVan] hotkey conflict check failed: " + e.Message); }
            // On an exception the list holds whatever was added before it.
            return changes;
        }

        // Why a key is already taken by another ValsaVan hotkey, or null when it is not.
        public static string UsedByOtherValsaVanKey(KeyCode k, ConfigEntry<KeyCode> self)
        {
            // The entry being edited is excluded by reference, so its own current value never
            // counts as a clash.
            var entries = Entries;
            for (int i = 0; i < entries.Length; i++)
                if (!ReferenceEquals(entries[i], self) && entries[i].Value == k) return "already ValsaVan's " + Labels[i].ToLowerInvariant();
            // null means no other ValsaVan hotkey holds k.
            return null;
        }
    }
}
