using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValsaVan.Net;

namespace ValsaVan.Sync
{
    // Online, Spec Ops and Spook Ops end only when every player in the roster is down.
    public static class LastStand
    {
        static bool _ended;
        static bool _anyAlive;
        static bool _localDied;
        static bool _installed;
        static AccessTools.FieldRef<SpookOpsMode, bool> _gameWon;

        // True when the Spec Ops defeat-condition patch went in.
        public static bool SpecOpsPatched { get; private set; }

        public static bool Applies(GameModeBase m) { return m is SpecOpsMode || m is SpookOpsMode; }

        static bool Online()
        {
            NetSession s = NetSession.I;
            return s != null && s.Phase == Phase.InGame;
        }

        public static void Reset() { _ended = false; _anyAlive = false; _localDied = false; }
        internal static void NoteLocalDeath() { _localDied = true; }

        // Roster aliveness. `alive` for the players whose bodies this client can see, `total` for the
        // whole roster.
        public static int AlivePlayers(out int total)
        {
            total = 0;
            int alive = 0;
            bool localBodyCounted = false;
            NetSession s = NetSession.I;
            if (s == null) { return 0; }
            FpsActorController fac = FpsActorController.instance;
            Actor myActor = fac != null ? fac.actor : null;
            foreach (RvPlayer p in s.Players)
            {
                total++;
                NetActor na = NetActors.Get(p.ActorId);
                Actor a = na != null ? na.Actor : null;
                // Marks that the local body was matched through the roster, so it is not counted a
                // second time below.
                if (a != null && a == myActor) { localBodyCounted = true; }
                if (a != null && !a.dead) { alive++; }
            }
            // Our own body still counts when no roster entry maps to it.
            if (!localBodyCounted && myActor != null && !myActor.dead) { alive++; }
            // Clamped so a local body missing from the roster cannot report more players alive
            // than the roster holds.
            return Math.Min(alive, total);
        }

        // True when the roster is not empty and nobody in it is alive.
        public static bool AllPlayersDown()
        {
            int total;
            int alive = AlivePlayers(out total);
            // An empty roster is never reported as all down, so a match with no players cannot end
            // itself.
            return total > 0 && alive == 0;
        }

        internal static void Tick()
        {
            NetSession s = NetSession.I;
            GameModeBase m = GameModeBase.activeGameMode;
            // Leaving the match or returning to the lobby clears the latches, so the next match
            // can end again.
            if (s == null || s.Phase != Phase.InGame || !s.MatchGo || m == null) { Reset(); return; }
            if (!Applies(m)) { return; }
            // allowDefaultRespawn would have Update() spawn a replacement the moment anyone died.
            if (m is SpookOpsMode && m.allowDefaultRespawn) { m.allowDefaultRespawn = false; }

            int total, alive = AlivePlayers(out total);
            // _anyAlive latches once someone has been seen alive, so the match is not ended before
            // any player body has appeared.
            if (alive > 0) { _anyAlive = true; }
            if (!LastStandCore.ShouldEnd(true, s.IsHost, _anyAlive, alive, total, _ended, GameManager.gameOver)) { return; }
            // Latched before Win so a later frame cannot call Win a second time.
            _ended = true;

            // Spec Ops hands the win to its defending team; Spook Ops gives it to whichever of
            // teams 0 and 1 is not the player's.
            int winner = (m as SpecOpsMode) != null ? ((SpecOpsMode)m).defendingTeam : 1 - GameManager.PlayerTeam();
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] " + (m is SpecOpsMode ? "Spec Ops" : "Spook Ops")
                + ": the last player is down - mission failed");
            m.Win(winner);
        }

        // Spec Ops fails the moment `player.dead` goes true, regardless of the others; online that is ignored.
        public static bool SpecOpsDefeatFilter(bool playerDead)
        {
            // Returning false online makes the patched Update treat the player as alive, leaving
            // defeat to Tick.
            return playerDead && !Online();
        }

        // Spook Ops declares victory the moment the last wave is survived; online only the host ends it.
        internal static bool SpookEndGame(SpookOpsMode m)
        {
            if (!Online()) { return true; }
            NetSession s = NetSession.I;
            bool won = false;
            // A failed or missing field read counts as not won, so the mode never ends on a broken
            // lookup.
            try { won = _gameWon != null && _gameWon(m); } catch { won = false; }
            if (s.IsHost && won && !_ended && !GameManager.gameOver)
            {
                _ended = true;
                ValsaVanPlugin.Log.LogInfo("[ValsaVan] Spook Ops: every wave survived - mission won");
                m.Win(GameManager.PlayerTeam());
            }
            // Always false online, so the original end-game is skipped on every client, the host
            // included.
            return false;
        }

        // After the local player dies in a last-stand mode, nothing should ever put them back in the
        // game.
        internal static bool BlockRespawn(ref SpawnPoint result)
        {
            // Returning true lets the original spawn lookup run; false with a null result leaves
            // the player without a spawn point.
            if (!_localDied || !Online() || !Applies(GameModeBase.activeGameMode)) { return true; }
            result = null;
            return false;
        }

        public static void Install(Harmony h)
        {
            // Patching is done at most once, even if Install is called again.
            if (_installed) { return; }
            _installed = true;
            try
            {
                // Find the defeat check in the IL of SpecOpsMode.Update rather than hard-coding it.
                System.Reflection.MethodInfo su = AccessTools.Method(typeof(SpecOpsMode), "Update");
                if (su != null) { h.Patch(su, transpiler: new HarmonyMethod(typeof(LastStand), "SpecOpsUpdateTranspiler")); }
            }
            catch (Exception ex)
            {
                ValsaVanPlugin.Log.LogWarning("[ValsaVan] Spec Ops last stand not installed: " + ex.Message);
            }
            // A missing gameWon field leaves _gameWon null, and SpookEndGame then never reports a
            // win online.
            try { _gameWon = AccessTools.FieldRefAccess<SpookOpsMode, bool>("gameWon"); }
            catch (Exception ex)
            {
                ValsaVanPlugin.Log.LogWarning("[ValsaVan] Spook Ops: gameWon not found ("
                    + ex.Message + ") - wave victories online need the host to return to the lobby");
            }
        }

        // True when `c` reads `owner.<name>` - a field load or the property's accessor.
        static bool Is(CodeInstruction c, Type owner, string name)
        {
            if (c.opcode == OpCodes.Ldfld)
            {
                FieldInfo f = c.operand as FieldInfo;
                if (f != null && f.Name == name && f.DeclaringType == owner) { return true; }
            }
            if (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt)
            {
                MethodInfo mi = c.operand as MethodInfo;
                return mi != null && mi.Name == "get_" + name && mi.DeclaringType == owner;
            }
            return false;
        }

        // SpecOpsMode.Update() reads `ActorManager.player.dead` to decide defeat; that value is routed
        // through SpecOpsDefeatFilter.
        static IEnumerable<CodeInstruction> SpecOpsUpdateTranspiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> c = new List<CodeInstruction>(code);
            MethodInfo filter = AccessTools.Method(typeof(LastStand), "SpecOpsDefeatFilter");
            // Starts at 1 because each match also inspects the instruction before it.
            for (int i = 1; i < c.Count; i++)
            {
                if (Is(c[i], typeof(Actor), "dead") && Is(c[i - 1], typeof(ActorManager), "player"))
                {
                    // Leave `player.dead` on the stack and let the filter gate it.
                    c.Insert(i + 1, new CodeInstruction(OpCodes.Call, filter));
                    SpecOpsPatched = true;
                    // Only the first player-then-dead pair is rerouted.
                    break;
                }
            }
            if (!SpecOpsPatched)
            {
                ValsaVanPlugin.Log.LogWarning("[ValsaVan] Spec Ops: defeat check not found - one player's death ends the mission as in single player");
            }
            return c;
        }
    }
}
