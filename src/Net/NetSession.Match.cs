using System;
using System.Collections.Generic;
using System.Linq;
using Ravenfield.Configuration;
using Ravenfield.Mutator.Configuration;
using UnityEngine;
using ValsaVan.Combat;
using ValsaVan.Security;
using ValsaVan.Sync;
using ValsaVan.UI;

namespace ValsaVan.Net
{
    // The match: launch, load, go, join in progress, the end and the way back to the lobby.
    public sealed partial class NetSession
    {
        float _loadDeadline;
        int _wonBy = -1;                        // host: the team that won this round, -1 while it runs

        // ================================================================ what to launch

        /// <summary>The launch the lobby would start now: the cycle entry when the cycle is on, else the
        /// lobby's map and mode.</summary>
        public LaunchInfo ComputeLaunch()
        {
            if (Settings.UseCycle && Settings.Cycle.Count > 0)
                return LaunchFromCycle(Mathf.Clamp(Settings.CycleIndex, 0, Settings.Cycle.Count - 1));
            return MakeLaunch(Settings.MapName, Settings.ModeName, Settings.Night);
        }

        public LaunchInfo LaunchFromCycle(int index)
        {
            CycleEntry e = Settings.Cycle[Mathf.Clamp(index, 0, Settings.Cycle.Count - 1)];
            LaunchInfo l = MakeLaunch(e.Map, e.Mode, e.Night);
            l.CycleIndex = index;
            return l;
        }

        LaunchInfo MakeLaunch(string map, string mode, bool night)
        {
            MapEntryData m = FindMap(map);
            var l = new LaunchInfo
            {
                Map = m != null ? m.GetName() : map ?? "", Mode = mode ?? "", Night = night,
                Workshop = WorkshopOf(m), ModTitle = ModTitleOf(m),
            };
            foreach (ModeOpt o in Settings.OptionsFor(mode)) l.Options.Add(o.Clone());
            return l;
        }

        // The next playable cycle entry, or the current map again.
        LaunchInfo NextLaunch()
        {
            List<CycleEntry> cycle = Settings.Cycle;
            if (Settings.UseCycle && cycle.Count > 0)
            {
                int idx = VoteLogic.NextCycleEntry(Settings.CycleIndex, cycle.Count, i => FindMap(cycle[i].Map) != null && FindMode(cycle[i].Mode) != null);
                if (idx >= 0) return LaunchFromCycle(idx);
            }
            return Current ?? ComputeLaunch();
        }

        /// <summary>"Next: X" - the waiting vote result, else the next cycle map, else the current map.</summary>
        public string PeekNextName()
        {
            LaunchInfo l = VoteManager.PeekPending() ?? NextLaunch();
            return l.Map + " - " + (l.Mode ?? "").ToUpperInvariant();
        }

        // ================================================================ launch

        public void HostStartMatch()
        {
            if (!IsHost || !Online) return;
            Launch(VoteManager.TakePending() ?? ComputeLaunch());
        }

        public void HostNextMap()
        {
            if (!IsHost || !Online) return;
            Launch(NextLaunch());
        }

        void Launch(LaunchInfo l)
        {
            if (FindMap(l.Map) == null || FindMode(l.Mode) == null) { InGameUi.Toast("Cannot start: " + l.Map + " / " + l.Mode + " is not installed.", 5f); return; }
            if (l.CycleIndex >= 0) Settings.CycleIndex = l.CycleIndex;
            if (Phase == Phase.InGame || Phase == Phase.Loading) EndMatchParts();
            _startWhenReady = false; _autoStart.Reset();
            foreach (RvPlayer p in Players) { p.Loaded = false; p.NeedsState = false; p.ResetSnapshotState(); }
            BroadcastLobbyState();
            PWriter w = W(); l.Write(w);
            SendToAll(Pk.StartMatch, w, true);
            VoteManager.OnMatchLaunched(l);
            Load(l);
            _loadDeadline = Time.unscaledTime + Cfg.LoadTimeoutSeconds.Value;
            RefreshLobbyMeta();
        }

        void ClientStartMatch(LaunchInfo l)
        {
            if (IsHost) return;
            if (Phase == Phase.InGame || Phase == Phase.Loading) EndMatchParts();
            if (FindMap(l.Map) == null || FindMode(l.Mode) == null) { Fail("This match needs " + l.Map + " (" + l.Mode + "), which is not installed here."); return; }
            foreach (RvPlayer p in Players) p.Loaded = false;
            Load(l);
        }

        // Loads the level with the match settings; the game's StartGame then reports it loaded.
        void Load(LaunchInfo l)
        {
            Current = l;
            Phase = Phase.Loading;
            MatchGo = false; NextMapAt = 0f; _wonBy = -1;
            GameModeInfo mode = FindMode(l.Mode);
            ApplyOptions(mode, l.Options);
            var p = new GameModeParameters
            {
                gameMode = mode,
                actorCount = new[] { Settings.Bots0, Settings.Bots1 },
                respawnTime = Settings.Respawn, gameLength = Settings.GameLength, botSkill = Settings.BotSkill,
                nightMode = l.Night, allWeapons = Settings.AllWeapons, halloween = ModeOptionsCore.Halloween(l.Options),
                playerTeam = MyTeam,
            };
            Notify();
            ValsaVanPlugin.Log.LogInfo("[ValsaVan] loading " + l.Map + " - " + l.Mode);
            GameManager.StartLevel(FindMap(l.Map), p);
        }

        // The chosen mode's own options go into its configuration fields before the level starts.
        static void ApplyOptions(GameModeInfo mode, List<ModeOpt> opts)
        {
            if (mode == null || mode.configuration == null || opts == null) return;
            foreach (SortableConfigurationField f in mode.configuration.GetAllFields())
            {
                ModeOpt o = f != null ? opts.FirstOrDefault(x => x.Id == f.id) : null;
                if (o == null) continue;
                switch (o.Type)
                {
                    case 1: if (f is IntegerConfigurationField i) i.value = o.I; break;
                    case 2: if (f is FloatConfigurationField fl) fl.value = o.F; break;
                    case 3: if (f is RangeConfigurationField r && r.value != null) r.value.value = o.F; break;
                    case 4: if (f is StringConfigurationField s) s.value = o.S; break;
                    case 5: if (f is BoolConfigurationField b) b.value = o.B; break;
                    case 6: if (f is DropdownConfigurationField d && d.value != null) d.value.index = o.I; break;
                }
            }
        }

        // ================================================================ loaded and go

        /// <summary>The game's StartGame: the level is up. Offline play is left alone.</summary>
        public void OnLocalGameStarted()
        {
            if (!Online || Current == null) return;
            Phase = Phase.InGame;
            NetActors.OnGameStarted();
            NetVehicles.OnGameStarted();
            NetGameState.OnGameStarted();
            HitValidation.Init();
            AntiCheat.OnMatchStarted();
            InGameUi.OnMatchStarted();
            AutoSpawn.Reset();
            Killcam.Ensure();
            if (IsHost)
            {
                Me.Loaded = true;
                BroadcastPlayer(Me);
                // Players who loaded before the host get their state now.
                foreach (RvPlayer p in Players.Where(x => x.NeedsState).ToArray()) SendState(p);
            }
            else
            {
                SendToServer(Pk.Loaded, W(), true);
                if (Me != null) Me.Loaded = true;
            }
            Notify();
        }

        void HostLoaded(RvPlayer p)
        {
            if (Phase != Phase.InGame && Phase != Phase.Loading) return;
            p.Loaded = true;
            BroadcastPlayer(p);
            if (Phase == Phase.InGame) SendState(p); else p.NeedsState = true;
        }

        // A loaded client gets the players, soldiers, vehicles, game state, vote and a win already
        // decided; a player who came after the host's start gets a soldier first.
        void SendState(RvPlayer p)
        {
            p.NeedsState = false;
            if (NetActors.Get(p.ActorId) == null) NetActors.AddLatePlayer(p);
            foreach (RvPlayer q in Players) { PWriter w = W(); q.Write(w); SendTo(p.Conn, Pk.PlayerUpsert, w, true); }
            NetActors.SendFullStateTo(p.Conn);
            NetVehicles.SendFullStateTo(p.Conn);
            NetGameState.SendFullStateTo(p.Conn);
            VoteManager.SendStateTo(p);
            if (MatchGo) SendTo(p.Conn, Pk.MatchGo, W(), true);
            if (_wonBy >= 0) { PWriter w = W(); w.I32(_wonBy); SendTo(p.Conn, Pk.Win, w, true); }
        }

        // Host, every frame: the load wait, then MatchGo; the automatic next map.
        void MatchTick(float now)
        {
            if (Phase == Phase.InGame && !MatchGo)
            {
                LoadSecondsLeft = Mathf.Max(0, Mathf.CeilToInt(_loadDeadline - now));
                if (Players.All(p => p.Loaded) || LoadSecondsLeft <= 0)
                {
                    MatchGo = true;
                    SendToAll(Pk.MatchGo, W(), true);
                    Notify();
                }
            }
            if (NextMapAt > 0f && now >= NextMapAt) { NextMapAt = 0f; HostNextMap(); }
        }

        // ================================================================ end

        /// <summary>Host: the round is won. A vote or a waiting result may take over; else, with the
        /// cycle and AUTO NEXT MAP on, the next map is timed.</summary>
        public void OnHostMatchWon(int team)
        {
            if (!IsHost) return;
            _wonBy = team;
            bool taken = VoteManager.OnMatchWon();
            if (!taken && Settings.UseCycle && Settings.Cycle.Count > 0 && Settings.AutoNext > 0)
                NextMapAt = Time.unscaledTime + Settings.AutoNext;
            Notify();
        }

        public void HostReturnToLobby()
        {
            if (!IsHost || !Online) return;
            SendToAll(Pk.ReturnToLobby, W(), true);
            ReturnToLobbyLocal();
        }

        void ReturnToLobbyLocal()
        {
            bool inLevel = Phase == Phase.InGame || Phase == Phase.Loading;
            if (inLevel) EndMatchParts();
            VoteManager.OnReturnToLobby();
            Phase = Phase.Lobby;
            Current = null; MatchGo = false; NextMapAt = 0f;
            foreach (RvPlayer p in Players) { p.Loaded = false; p.NeedsState = false; p.ResetSnapshotState(); }
            RefreshLobbyMeta();
            if (inLevel) { ExpectMenu = true; GameManager.ReturnToMenu(); }
            Notify();
        }

        // What a match started, it stops.
        void EndMatchParts()
        {
            NetActors.Clear();
            NetVehicles.Clear();
            NetGameState.Clear();
            AntiCheat.OnMatchEnded();
            InGameUi.OnMatchEnded();
        }
    }
}
