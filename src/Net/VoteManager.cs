/*
 * Runs the host's vote state machine for picking the next map and/or game mode, and mirrors it on
 * every client. Clients send requests (cast, nominate, withdraw, rock-the-vote, missing-map
 * reports) as VoteCmd packets or chat commands. The host checks each one in a Host* method,
 * changes the shared static state and marks it dirty. A coroutine loop moves the stage by the
 * clock (Idle, Open, then Runoff or HostPick, Decided, back to Idle) and rebroadcasts a per-player
 * snapshot. Finish resolves the ballots through the tie rules, Apply turns the winners into a
 * LaunchInfo, and Deliver either keeps it pending for the lobby or starts a countdown that ends in
 * the host's match start. Clients keep only the last snapshot in View, extrapolate its timers
 * locally and raise Changed/Opened for the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MEC;
using ValsaVan.UI;
using UnityEngine;

namespace ValsaVan.Net
{
    /// <summary>The voting system - the host's brains; everyone else renders.
    ///  Map votes, game-mode votes, or MAP+MODE votes (one vote that picks both);
    ///  nominations; rock-the-vote; end-of-match; no-vote fallback to the map
    ///  cycle; tie modes (runoff / host decides / list order / random); the new
    ///  load broadcast as it counts down.  Every number and rule the host sets
    ///  (HOST GAME > VOTING) is enforced here, with server-side checks on every
    ///  command - the clients only send requests.</summary>
    public static class VoteManager
    {
        // ---------------------------------------------------- client state
        public static VoteSnapshot View = new VoteSnapshot();
        /// <summary>
        /// Raised after every SetView, on Reset and after an optimistic local Cast; a throwing
        /// handler is only logged, so later handlers in other code paths still run.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Raised once per vote id, only when a snapshot shows the Open stage for an id not seen
        /// before; a runoff of the same vote does not raise it again.
        /// </summary>
        public static event Action<VoteKind> Opened;

        /// <summary>
        /// Host-side counter: each successful HostStart takes the next value, so real vote ids
        /// start at 1 and 0 is free to mean "no vote" in snapshots.
        /// </summary>
        static int _nextId = 1;
        static VoteStage _stage = VoteStage.Idle;
        /// <summary>
        /// Set in SetView; SecondsLeft and RtvOpensIn subtract the time since then. For example, a
        /// snapshot with 20 s left received 3.5 s ago reads 16.5.
        /// </summary>
        static float _viewAt;                              // view-received time, for smooth timers

        /// <summary>Client extrapolation of the snapshot's timers between state packets.</summary>
        public static float SecondsLeft =>
            Mathf.Max(0, View.SecondsLeft - (Time.unscaledTime - _viewAt));
        /// <summary>
        /// Same extrapolation for the rock-the-vote delay, clamped so it never goes below 0 between
        /// packets.
        /// </summary>
        public static float RtvOpensIn =>
            Mathf.Max(0, View.RtvOpensIn - (Time.unscaledTime - _viewAt));
        /// <summary>
        /// HostAvail compares reports against this id, so a missing-map report for an older vote is
        /// ignored.
        /// </summary>
        static int _id;                                    // 0 = no vote
        static int _lastOpenedSeen;                        // last open id announced
        static VoteKind _kind;
        static float _endsAt;
        /// <summary>
        /// Loop moves a Decided vote back to Idle once the clock passes this.
        /// </summary>
        static float _clearAt;
        static string _result = "";
        /// <summary>
        /// Allows a single runoff per vote: a runoff that ties again is broken by the fallback
        /// rules instead of starting another.
        /// </summary>
        static bool _runoffDone;
        /// <summary>
        /// Set on each match launch; -1 until the first launch after Reset, and then the RTV delay
        /// is not enforced.
        /// </summary>
        static float _matchStartedAt = -1;                 // RTV delay clock
        static bool _matchOver;

        // the vote being held
        static List<VoteBallot> _ballots = new List<VoteBallot>();
        /// <summary>
        /// Nominations outlive matches until a vote starts (HostStart clears them), their player
        /// leaves, or Reset.
        /// </summary>
        static readonly List<Nomination> _noms = new List<Nomination>();
        /// <summary>
        /// Connection ids that asked to rock the vote; a set, so each player counts once.
        /// </summary>
        static readonly HashSet<int> _rtv = new HashSet<int>();
        /// <summary>
        /// Indexes of the ballots the current runoff decides; other ballots keep their first-round
        /// winner.
        /// </summary>
        static readonly HashSet<int> _runoffSet = new HashSet<int>();       // ballot indexes of the runoff
        /// <summary>
        /// Per connection: keys packed as (ballot &lt;&lt; 8) | candidate index that the player
        /// reported as not installed, e.g. ballot 1, candidate 3 gives 259.
        /// </summary>
        static readonly Dictionary<int, HashSet<int>> _missing = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Pool, modes and current map/mode are captured at vote start so Apply resolves against
        /// what was offered, not what changed since.
        /// </summary>
        static List<VoteMapInfo> _pool = new List<VoteMapInfo>();
        static List<string> _modes = new List<string>();
        static string _curMap = "", _curMode = "";
        static readonly System.Random _rng = new System.Random();

        // the load that runs once the vote closes
        static LaunchInfo _pending;
        /// <summary>
        /// _loop is the host engine (Loop); _launchLoop is the "loads in N s" countdown
        /// (LaunchAfter). Each is replaced or killed before a new one starts.
        /// </summary>
        static MEC.CoroutineHandle _loop, _launchLoop;
        /// <summary>
        /// Set by every state change; Loop sends the change at a throttled rate, while paths that
        /// pass force: true send at once.
        /// </summary>
        static bool _dirty;
        static float _lastSent;

        /// <summary>
        /// History loaded lazily through Stats; _reportedFor is client-side and holds the last vote
        /// id for which missing maps were reported.
        /// </summary>
        static VoteStats _stats;
        static int _reportedFor;

        static NetSession S => NetSession.I;

        static VoteRules Rules => S.Settings.Vote;

        /// <summary>
        /// Only stages that still take input or wait for the host count; Decided just shows the
        /// result until _clearAt.
        /// </summary>
        public static bool Active => _stage == VoteStage.Open || _stage == VoteStage.Runoff || _stage == VoteStage.HostPick;
        public static bool HasPending => _pending != null;
        /// <summary>A waiting result's "loads in N s" countdown runs (host).</summary>
        public static bool CountingDown => _pending != null && Timing.IsRunning(_launchLoop);

        /// <summary>
        /// Kept in the BepInEx config folder so the play history survives restarts.
        /// </summary>
        static string StatsPath => Path.Combine(Paths.ConfigPath, "ValsaVan_VoteStats.txt");

        /// <summary>The map play history, loaded on first use.</summary>
        static VoteStats Stats
        {
            get
            {
                if (_stats != null) return _stats;
                // A missing file gives an empty history; an unreadable or unparsable one is logged
                // and replaced by an empty history, which the next save overwrites.
                try { _stats = File.Exists(StatsPath) ? VoteStats.Load(File.ReadAllText(StatsPath)) : new VoteStats(); }
                catch (Exception e)
                {
                    ValsaVanPlugin.Log.LogWarning("[ValsaVan] vote history unreadable (" + e.Message + ") - starting fresh.");
                    _stats = new VoteStats();
                }
                return _stats;
            }
        }

        // ============================================================== start

        /// <summary>Open a vote now (host only) - what is VOTED ON comes from the vote's
        ///  own rules (HOST GAME > VOTING > WHAT GETS VOTED ON).</summary>
        public static bool HostStart(VoteKind kind)
        {
            // Only an online host opens votes; clients get false without any message.
            var net = S;
            if (net == null || !net.IsHost || !net.Online) return false;
            var r = Rules;
            if (!r.On) { Reply(net.Me, "Voting is OFF (HOST GAME > VOTING)."); return false; }
            if (Active) { Reply(net.Me, "A vote is already running."); return false; }
            // Lobby votes need both the VOTE IN LOBBY rule and the session actually being in its
            // lobby phase.
            if (kind == VoteKind.Lobby && (!r.InLobby || net.Phase != Phase.Lobby))
            { Reply(net.Me, "Lobby votes are off (HOST GAME > VOTING > VOTE IN LOBBY)."); return false; }

            // In a match or while loading this is the running launch; in the lobby it is what the
            // lobby would launch next, so the ballots can leave out or mark the current map.
            CurrentLaunch(out string curMap, out string curMode);
            var cycleMaps = net.Settings.Cycle.Select(c => c.Map).ToList();
            var pool = VotePool();
            var modes = AllowedModes();

            // what to vote ON: two ballots (a map vote AND a mode vote) or one combined
            var ballots = new List<VoteBallot>();
            if (r.IsCombined || r.HasMapBallot)
            {
                // A copy is handed to the ballot builder because _noms is cleared further down
                // once the vote commits.
                var noms = _noms.ToList();
                // A combined ballot carries a map and a mode on each candidate, so one pick
                // decides both; otherwise this is a map-only ballot and a separate mode ballot may
                // follow.
                var b = new VoteBallot { Type = r.IsCombined ? BallotType.Combined : BallotType.Map };
                b.Cands = VoteLogic.BuildMapBallot(pool, r, kind, curMap, Stats.Recent, Stats.Plays,
                    noms, cycleMaps, net.Settings.CycleIndex, _rng);
                // Only the combined ballot gets modes attached to its map candidates; a separate
                // mode ballot is built below.
                if (r.IsCombined) VoteLogic.AssignModes(b.Cands, modes, curMode, _rng);   // combined: real modes
                ballots.Add(b);
            }
            if (r.HasModeBallot)
                ballots.Add(new VoteBallot { Type = BallotType.Mode,
                    Cands = VoteLogic.BuildModeBallot(modes, r, curMode, _rng) });

            // Each ballot needs at least two candidates. The message names game modes if the mode
            // ballot is the short one, otherwise maps.
            if (ballots.Count == 0 || ballots.Any(b => b.Cands.Count < 2))
            {
                Announce("Not enough " + (ballots.Any(b => b.Type == BallotType.Mode && b.Cands.Count < 2) ? "game modes" : "maps") +
                         " for a vote (check the VOTING map pool / modes).");
                return false;
            }

            // State is committed only after validation, so a refused start leaves the previous
            // vote data untouched.
            _ballots = ballots; _pool = pool; _modes = modes; _curMap = curMap; _curMode = curMode;
            _kind = kind;
            _id = _nextId++;
            _stage = VoteStage.Open;
            _runoffDone = false;
            _result = "";
            // The deadline is in unscaled time so pausing or slow motion does not stretch the
            // vote.
            _endsAt = Time.unscaledTime + r.Seconds;
            _missing.Clear();
            _noms.Clear();                                  // nominations are spent by the vote
            _runoffSet.Clear();
            // RTV requests are spent only by the RTV vote they triggered; a lobby or end-of-match
            // vote keeps them.
            if (kind == VoteKind.RockTheVote) _rtv.Clear();

            var what = r.IsCombined ? "MAP + MODE" : r.What == VoteWhat.MapAndMode ? "MAP & MODE" :
                r.What == VoteWhat.Map ? "MAP" : "GAME MODE";
            Announce(what + " VOTE started (" + r.Seconds + " s)" +
                     (kind == VoteKind.RockTheVote ? " - the players rocked the vote" : "") +
                     ". Vote in the VOTE tab, or press " + Cfg.VoteKey.Value + " in a match.");
            // The loop is started before the forced broadcast so the deadline is watched from the
            // first frame.
            EnsureLoop();
            Broadcast(force: true);
            return true;
        }

        /// <summary>
        /// Ends an Open or Runoff vote at once through the normal resolution; a HostPick tie is
        /// left to HostPickWinner or its own clock.
        /// </summary>
        public static void HostEndNow()
        {
            if (!S.IsHost) return;
            if (_stage == VoteStage.Open || _stage == VoteStage.Runoff) Finish();
        }

        public static void HostCancel()
        {
            if (!S.IsHost || !Active) return;
            // Cancelling sets no pending launch and leaves the ballots as they are; Loop returns
            // to Idle 4 s later.
            _stage = VoteStage.Decided;
            _result = "Vote cancelled by the host.";
            _clearAt = Time.unscaledTime + 4;
            Announce(_result);
            Broadcast(force: true);
        }

        /// <summary>Tie mode "host picks": the host's pick for one ballot (any of the
        ///  tied first-round leaders); once every tied ballot has a pick the result
        ///  is applied.  The clock runs out before applying -> random break.</summary>
        public static void HostPickWinner(int ballot, int idx)
        {
            // Only valid while waiting on the host's tie pick, and only for an existing ballot
            // index.
            if (!S.IsHost || _stage != VoteStage.HostPick || ballot < 0 || ballot >= _ballots.Count) return;
            var b = _ballots[ballot];
            // The pick must be one of the tied leaders, recomputed from the current choices;
            // anything else is silently ignored.
            if (!VoteLogic.Leaders(b).Contains(idx)) return;
            b.Winner = idx;
            // Ballots that were not tied already got their winner in Finish, so this waits only
            // for the tied ones.
            if (_ballots.All(x => x.Winner >= 0)) Apply("host decided the tie");
            else Broadcast(force: true);
        }

        // ============================================================ host engine

        static void EnsureLoop()
        {
            // Restarts the engine only if it is not running; Loop stops itself once the stage is
            // Idle and nothing is dirty.
            if (!_loop.IsValid || !Timing.IsRunning(_loop)) _loop = ValsaVanPlugin.Run(Loop());
        }

        static IEnumerator<float> Loop()
        {
            // The loop ends on its own when the session is gone, goes offline or this peer stops
            // being host.
            while (S != null && S.IsHost && S.Online)
            {
                var now = Time.unscaledTime;
                if (_stage == VoteStage.Open || _stage == VoteStage.Runoff)
                {
                    // Ends at the deadline, or earlier when VoteLogic.CanEndEarly accepts the
                    // current ballots for the current player list.
                    if (now >= _endsAt || VoteLogic.CanEndEarly(Rules, _ballots, Voters())) Finish();
                }
                else if (_stage == VoteStage.HostPick)
                {
                    // The host-pick clock ran out: every tied ballot still without a pick gets a
                    // random leader, then the result is applied.
                    if (now >= _endsAt)             // nobody decided well enough
                    {
                        foreach (var b in _ballots)
                            if (b.Winner < 0) b.Winner = VoteLogic.BreakTie(VoteLogic.Leaders(b), VoteTie.Random, _rng);
                        Apply("the host did not pick - random among the tied");
                    }
                }
                else if (_stage == VoteStage.Decided)
                {
                    // Going Idle marks the state dirty so the cleared snapshot is still sent once
                    // before the loop may exit.
                    if (now >= _clearAt) { _stage = VoteStage.Idle; _dirty = true; }
                }

                // && binds tighter than ||: a dirty state is sent once the player-count-based
                // interval has passed, and an active vote is resent at least every second to keep
                // the clients' clocks in step.
                if (_dirty && now - _lastSent > NetScale.VoteBroadcastInterval(S.Players.Count) ||
                    Active && now - _lastSent > 1f)
                    Broadcast(force: false);

                // Exit only when idle and fully sent; EnsureLoop starts a fresh loop on the next
                // change.
                if (_stage == VoteStage.Idle && !_dirty) yield break;
                // A 0.1 s tick bounds how late a deadline is noticed.
                yield return Timing.WaitForSeconds(0.1f);
            }
        }

        static void Finish()
        {
            // no voters at all -> keep the map cycle (or keep the current map/mode)
            if (_stage == VoteStage.Open && VoteLogic.NoVotes(_ballots))
            {
                // With no votes at all, the next usable map-cycle entry wins first; only without
                // one do the ballots fall back to NoVoteWinner.
                if (NoVotesCycle()) return;
                // A negative winner here means the ballot had no usable option, which fails the
                // whole vote below.
                foreach (var b in _ballots) b.Winner = VoteLogic.NoVoteWinner(b, Rules.Tie, _rng);
                if (_ballots.Any(b => b.Winner < 0))
                {
                    _stage = VoteStage.Decided; _result = "Vote failed: every option is unavailable to some players.";
                    _clearAt = Time.unscaledTime + 6; Announce(_result); Broadcast(force: true);
                    return;
                }
                Apply("no votes and no map cycle - " +
                      (Rules.Tie == VoteTie.FirstListed ? "the first option" : "a random option"));
                return;
            }

            // resolve the ballots that are decided; collect the undecided ones
            var undecided = new List<int>();
            // First round: all ballots. Runoff: only the runoff ballots, plus any ballot that
            // somehow has no winner yet.
            for (int i = 0; i < _ballots.Count; i++)
            {
                if (_stage == VoteStage.Runoff && !_runoffSet.Contains(i) && _ballots[i].Winner >= 0)
                    continue;                       // the runoff decides only its own ballots
                var lead = VoteLogic.Leaders(_ballots[i]);
                // One leader wins outright; several leaders are a tie to break; no leader means
                // nobody voted on this part and it stays at -1.
                if (lead.Count == 1) _ballots[i].Winner = lead[0];
                else if (lead.Count > 1) { _ballots[i].Winner = -1; undecided.Add(i); }
                else _ballots[i].Winner = -1;       // nobody voted this part
            }

            if (undecided.Count > 0)
            {
                var tie = Rules.Tie;
                // A runoff happens once and only from the first round; a tied runoff falls through
                // to the breaks below, where the Runoff mode counts as random.
                if (tie == VoteTie.Runoff && !_runoffDone && _stage != VoteStage.Runoff)
                {
                    // a runoff between the tied first-round leaders (up to 15 s, but never
                    // longer than the vote itself): leaders stay possible, votes restart,
                    // missing-card records follow the leaders, everything else stands
                    _runoffSet.Clear();
                    foreach (var i in undecided) _runoffSet.Add(i);
                    foreach (var i in undecided)
                    {
                        var b = _ballots[i];
                        var lead = VoteLogic.Leaders(b);
                        // The candidate list shrinks to clones of the leaders in leader order, so
                        // indexes change: leaders [1, 4] become candidates 0 and 1.
                        b.Cands = lead.Select(x => b.Cands[x].Clone()).ToList();
                        foreach (var c in b.Cands) c.Votes = 0;
                        // Every choice on this ballot is cleared, so all players vote again,
                        // including those who already picked a leader.
                        b.Choice.Clear();
                        b.Winner = -1;
                        // missing-card records on the round's candidates follow the move
                        foreach (var set in _missing.Values)
                        {
                            var moved = new List<int>();
                            foreach (var key in set)
                            {
                                // Keys of other ballots stay; keys of this ballot move to the
                                // leader's new position and non-leaders are dropped. With leaders
                                // [1, 4], key (2 << 8) | 4 = 516 becomes (2 << 8) | 1 = 513.
                                if (key >> 8 != i) { moved.Add(key); continue; }
                                int o = lead.IndexOf(key & 255);
                                if (o >= 0) moved.Add((i << 8) | o);
                            }
                            set.Clear();
                            foreach (var k in moved) set.Add(k);
                        }
                    }
                    _stage = VoteStage.Runoff; _runoffDone = true;
                    // The runoff lasts min(15, Seconds): a 10 s vote gets a 10 s runoff, a 60 s
                    // vote a 15 s one.
                    _endsAt = Time.unscaledTime + Mathf.Min(15, Rules.Seconds);
                    Announce("TIE - runoff vote between the tied options (" + Mathf.Min(15, Rules.Seconds) + " s).");
                    Broadcast(force: true);
                    return;
                }
                // The host gets HOSTPICK_SEC to pick; the HostPick stage guard keeps this from
                // being entered twice.
                if (tie == VoteTie.HostDecides && _stage != VoteStage.HostPick)
                {
                    _stage = VoteStage.HostPick; _endsAt = Time.unscaledTime + HOSTPICK_SEC;
                    Announce("TIE - the host picks the winner (" + HOSTPICK_SEC + " s).");
                    Broadcast(force: true);
                    return;
                }
                // Remaining ties are broken by list order only in FirstListed mode; every other
                // mode (including a tied runoff) breaks them at random.
                foreach (var i in undecided)
                    _ballots[i].Winner = VoteLogic.BreakTie(VoteLogic.Leaders(_ballots[i]),
                        tie == VoteTie.FirstListed ? VoteTie.FirstListed : VoteTie.Random, _rng);
            }

            // a ballot still without a winner -> the vote fails
            if (_ballots.Any(b => b.Winner < 0))
            {
                // Reached when a ballot has no winner, e.g. nobody voted on that part or no option
                // was usable.
                _stage = VoteStage.Decided; _result = "Vote failed: every option is unavailable to some players.";
                _clearAt = Time.unscaledTime + 6; Announce(_result); Broadcast(force: true);
                return;
            }
            // The note shows in the result line only when a tie had to be broken.
            Apply(undecided.Count > 0 ? "tie broken " +
                  (Rules.Tie == VoteTie.FirstListed ? "by list order" : "at random") : null);
        }

        /// <summary>Turn the per-ballot winners into the next load (or keep the map).</summary>
        static void Apply(string note)
        {
            // Resolve turns the ballot winners into a map and a mode, and sets keep when the
            // winning choice is to stay on the current map.
            VoteLogic.Resolve(_ballots, _curMap, _curMode, _pool, _modes, _rng,
                out var map, out var mode, out bool keep);
            _stage = VoteStage.Decided;
            // The result stays on screen 8 s before Loop clears it.
            _clearAt = Time.unscaledTime + 8;

            // Keeping the map sets no pending launch, so the current game simply goes on.
            if (keep)
            {
                _result = "KEEP PLAYING " + map + " won - the map stays.";
                Announce(_result);
                Broadcast(force: true);
                return;
            }

            // MakeLaunch gives null when the map or mode can no longer be found, e.g. a mod was
            // removed during the vote.
            LaunchInfo l = MakeLaunch(map, mode);
            if (l == null)
            {
                _result = "The winning map '" + map + "' is no longer available.";
                Announce(_result);
                Broadcast(force: true);
                return;
            }
            _result = "NEXT: " + l.Map + "  -  " + l.Mode.ToUpperInvariant() + (note != null ? "  (" + note + ")" : "");
            Announce("Vote result - " + _result);
            Broadcast(force: true);
            // Announced before delivery so the result line goes out before any countdown notices.
            Deliver(l);
        }

        /// <summary>Nobody voted: take the next map cycle entry.  False = no cycle.</summary>
        static bool NoVotesCycle()
        {
            var net = S;
            var cycle = net.Settings.Cycle;
            // The next cycle entry after CycleIndex whose map and mode both still exist; a
            // negative index means none is usable.
            int idx = VoteLogic.NextCycleEntry(net.Settings.CycleIndex, cycle.Count, i =>
                NetSession.FindMap(cycle[i].Map) != null && NetSession.FindMode(cycle[i].Mode) != null);
            if (idx < 0) return false;
            // The cycle launch is delivered exactly like a vote winner, per vote kind.
            var l = net.LaunchFromCycle(idx);
            _stage = VoteStage.Decided; _clearAt = Time.unscaledTime + 8;
            _result = "NO VOTES - next in the map cycle: " + l.Map + "  -  " + l.Mode.ToUpperInvariant();
            Announce(_result);
            Broadcast(force: true);
            Deliver(l);
            return true;
        }

        /// <summary>What to do with the winner, per vote kind.</summary>
        static void Deliver(LaunchInfo l)
        {
            var net = S;
            // Lobby votes set the lobby selection; end-of-match votes load at once; rock-the-vote
            // loads now or at match end.
            switch (_kind)
            {
                case VoteKind.Lobby:
                    // selection only; an armed auto-start fires once everyone is ready
                    net.Settings.MapName = l.Map;
                    net.Settings.ModeName = l.Mode;
                    // Stored as pending so the lobby's next launch uses the vote's result through
                    // TakePending, until the host changes the lobby's settings.
                    _pending = l;
                    net.BroadcastLobbyState();
                    net.RefreshLobbyMeta();
                    net.Notify();
                    // With AutoStart the 5 s countdown runs; LaunchAfter still waits for ready-up
                    // when the lobby requires it.
                    if (Rules.AutoStart) Launch(l, 5);
                    break;
                // The match is already over, so the winner loads after a 5 s countdown.
                case VoteKind.EndOfMatch:
                    Launch(l, 5);
                    break;
                case VoteKind.RockTheVote:
                    // Loads at once if RtvNow is set or there is no running match; otherwise it
                    // waits in _pending until OnMatchWon launches it.
                    if (Rules.RtvNow || !net.InGame || _matchOver) Launch(l, 5);
                    else { _pending = l; Announce("The new map loads when this match ends."); }
                    break;
            }
        }

        static LaunchInfo MakeLaunch(string map, string mode)
        {
            var net = S;
            // Both must resolve; the map name is then taken from the found entry so the launch
            // uses its canonical name.
            if (NetSession.FindMap(map) == null || NetSession.FindMode(mode) == null) return null;
            var l = new LaunchInfo
            {
                Map = NetSession.FindMap(map).GetName(),
                Mode = mode,
                Night = net.Settings.Night,
                Workshop = NetSession.WorkshopOf(NetSession.FindMap(map)),
                ModTitle = NetSession.ModTitleOf(NetSession.FindMap(map)),
            };
            // Each of the host's options for the winning mode goes into the launch as a clone,
            // taken at the moment the vote resolves.
            foreach (var o in net.Settings.OptionsFor(mode)) l.Options.Add(o.Clone());
            return l;
        }

        /// <summary>Launch a winning vote: a live countdown (announced in chat) the host
        ///  can cancel with ESC, then the normal host launch - ready-up aware.</summary>
        static void Launch(LaunchInfo l, int seconds)
        {
            // A new countdown replaces any running one; _pending is overwritten with the new
            // launch.
            if (_launchLoop.IsValid) Timing.KillCoroutines(_launchLoop);
            _pending = l;
            _launchLoop = ValsaVanPlugin.Run(LaunchAfter(seconds));
        }

        static IEnumerator<float> LaunchAfter(int seconds)
        {
            // The deadline is fixed once; CeilToInt shows 4.3 s as "5 s", so the first notice
            // reads the full count.
            float end = Time.unscaledTime + seconds;
            int shown = -1;
            // Clearing _pending (ClearPending, TakePending) ends the countdown early without
            // launching.
            while (S != null && S.IsHost && S.Online && _pending != null)
            {
                int left = Mathf.CeilToInt(end - Time.unscaledTime);
                if (left <= 0) break;
                // A notice goes out only when the whole-second value changes, so about one per
                // second despite the 0.1 s tick.
                if (left != shown)
                {
                    shown = left;
                    Notice(_pending.Map + " - " + _pending.Mode.ToUpperInvariant() + " loads in " + left + " s");
                }
                yield return Timing.WaitForSeconds(0.1f);
            }
            // Conditions are checked again since the host may have left or cancelled during the
            // last wait.
            if (S != null && S.IsHost && S.Online && _pending != null)
            {
                // a map change in the lobby waits for the lobby's armed ready rules
                if (S.Phase == Phase.Lobby && S.Settings.RequireReady &&
                    !ReadyCore.AllReady(S.Players, -1)) { S.StartWhenReady(); yield break; }
                // HostStartMatch is expected to pick up the pending launch through TakePending.
                S.HostStartMatch();
            }
        }

        /// <summary>The launch the lobby should use for the next match (vote winner or
        ///  the cycle slot the vote settled on); consumed on use.</summary>
        public static LaunchInfo TakePending()
        {
            // Read and cleared in one step so a launch is used once; any running countdown is
            // stopped too.
            var l = _pending;
            _pending = null;
            if (_launchLoop.IsValid) Timing.KillCoroutines(_launchLoop);
            return l;
        }

        /// <summary>The load about to run, without consuming it.</summary>
        public static LaunchInfo PeekPending() => _pending;

        /// <summary>The host's ESC on the load countdown, or a later change of the lobby's settings:
        ///  stop the countdown AND the fallback -
        ///  the launch falls back to the lobby's own map/mode/options.</summary>
        public static void ClearPending()
        {
            // Unlike OnReturnToLobby, this drops the result itself, not just the countdown.
            _pending = null;
            if (_launchLoop.IsValid) Timing.KillCoroutines(_launchLoop);
            _dirty = true;                         // the menus drop the NEXT line
        }

        /// <summary>The host really loaded a map: record the history, close the vote.</summary>
        public static void OnMatchLaunched(LaunchInfo l)
        {
            // History is host-only; each real launch counts as one play of its map.
            if (!S.IsHost) return;
            Stats.Played(l.Map);
            // A failed save is logged only; the in-memory history stays and is written again on
            // the next launch.
            try { File.WriteAllText(StatsPath, Stats.Save()); } catch (Exception e) { ValsaVanPlugin.V("vote history save: " + e.Message); }
            _rtv.Clear();
            _matchStartedAt = Time.unscaledTime;
            _matchOver = false;
            _result = "";
            // An active lobby vote survives the launch; any other running vote is dropped without
            // a result.
            if (Active && _kind != VoteKind.Lobby) { _stage = VoteStage.Idle; _result = ""; }
            _dirty = true;
            EnsureLoop();
        }

        /// <summary>The match ended (host side): open the configured end-of-match
        ///  vote / deliver the pending next map.  True = a vote window is open.</summary>
        public static bool OnMatchWon()
        {
            if (!S.IsHost) return false;
            _matchOver = true;
            _rtv.Clear();
            _dirty = true;
            // Keeps the loop alive so the match-over state reaches clients. A pending result then
            // relaunches with AutoNext seconds, 10 when AutoNext is 0, clamped to 5-60: AutoNext
            // 90 gives 60.
            EnsureLoop();
            // the vote that ran the match decided what comes next: show it on
            // the end screen, return to the lobby once it has been seen
            if (_pending != null && !Active)
            { Launch(_pending, Mathf.Clamp(S.Settings.AutoNext > 0 ? S.Settings.AutoNext : 10, 5, 60)); return true; }
            // A still-running vote (from RTV) decides the next map itself; no end-of-match vote is
            // opened on top.
            if (Active) return true;                 // the RTV vote is already running
            // Otherwise an end-of-match vote opens only if the rules ask for one.
            if (Rules.On && Rules.AtEnd) return HostStart(VoteKind.EndOfMatch);
            return false;
        }

        /// <summary>Back in a lobby: forget everything but Maps and Nominate.</summary>
        public static void OnReturnToLobby()
        {
            // Returning to the lobby drops any non-lobby vote without a result, as OnMatchLaunched
            // does.
            if (Active && _kind != VoteKind.Lobby) { _stage = VoteStage.Idle; _result = ""; }
            _rtv.Clear();
            _matchOver = false;
            // Only the countdown stops; _pending stays for the lobby's next launch.
            if (_launchLoop.IsValid) Timing.KillCoroutines(_launchLoop);   // cancel a load countdown
            // _pending is kept: the lobby still launches the vote's last result
            _dirty = true;
        }

        /// <summary>A player left: drop their ballots (runoff keeps the other votes).</summary>
        public static void OnPlayerLeft(int conn)
        {
            // The leaver's choices, RTV request, nominations and missing-map report all go, so
            // none of them keeps counting.
            foreach (var b in _ballots) b.Choice.Remove(conn);
            _rtv.Remove(conn);
            _noms.RemoveAll(n => n.Conn == conn);
            _missing.Remove(conn);
            // Recounting may unblock candidates that only this player was missing.
            RecountMissing();
            _dirty = true;
            CheckRtv();     // the needed count drops - a pile of RTV votes may win now
        }

        /// <summary>Back to the main menu: stop everything and clear the local state.</summary>
        public static void Reset()
        {
            // Clears host and client state alike and stops both coroutines.
            _stage = VoteStage.Idle;
            _ballots = new List<VoteBallot>();
            _noms.Clear();
            _rtv.Clear();
            _missing.Clear();
            _pending = null;
            _result = "";
            _matchStartedAt = -1; _matchOver = false;
            if (_loop.IsValid) Timing.KillCoroutines(_loop);
            if (_launchLoop.IsValid) Timing.KillCoroutines(_launchLoop);
            // _lastOpenedSeen and _reportedFor are reset so the next vote, from whichever host,
            // announces itself and gets its missing maps reported whatever its id.
            View = new VoteSnapshot(); _viewAt = Time.unscaledTime; _lastOpenedSeen = 0; _reportedFor = 0;
            // Raised so the UI redraws from the empty snapshot.
            Raise();
        }

        // ======================================================== commands in

        public static void HostCast(RvPlayer p, int ballot, int idx)
        {
            // Votes count only while Open or Runoff; HostPick and Decided ignore casts.
            if (p == null || (_stage != VoteStage.Open && _stage != VoteStage.Runoff)) return;
            if (ballot < 0 || ballot >= _ballots.Count) return;
            var b = _ballots[ballot];
            // idx -1 withdraws the vote; anything outside -1..count-1 is dropped silently.
            if (idx < -1 || idx >= b.Cands.Count) return;
            // Blocked candidates are the ones some player lacks while only-shared maps are
            // required.
            if (idx >= 0 && b.Cands[idx].Is(CandFlags.Blocked)) { Reply(p, "That option is unavailable: some players do not have the map."); return; }
            if (_stage == VoteStage.Runoff && !_runoffSet.Contains(ballot))
            { Reply(p, "That part of the vote is decided - vote on the runoff."); return; }
            // With ChangeVote off a second cast is refused, and that includes withdrawing with -1.
            bool was = b.Choice.ContainsKey(p.Conn), can = Rules.ChangeVote;
            if (was && !can) { Reply(p, "Votes cannot be changed in this lobby."); return; }
            if (idx < 0) b.Choice.Remove(p.Conn); else b.Choice[p.Conn] = idx;
            _dirty = true;
        }

        public static void HostNominate(RvPlayer p, string map, string mode)
        {
            if (p == null) return;
            var r = Rules;
            // Needs voting on, a positive nomination limit and a ballot that offers maps.
            if (!r.On || r.Nominations <= 0 || (!r.IsCombined && !r.HasMapBallot)) { Reply(p, "Nominations are off in this lobby."); return; }
            CurrentLaunch(out string curMap, out _);
            var pool = VotePool();
            var modes = AllowedModes();
            if (!pool.Any(m => m.Name == map)) { Reply(p, "'" + map + "' is not in this lobby's vote pool."); return; }
            if (map == curMap) { Reply(p, "'" + map + "' is the current map."); return; }
            // The first SkipRecent + 1 entries of the recent history are refused: with SkipRecent
            // 2, three entries are checked.
            if (Stats.Recent.Take(r.SkipRecent + 1).Contains(map)) { Reply(p, "'" + map + "' was played recently."); return; }
            // A map nominated by another player is refused; the same player nominating it again
            // just replaces it.
            var taken = _noms.FirstOrDefault(n => n.Map == map && n.Conn != p.Conn);
            if (taken != null) { Reply(p, "'" + map + "' is already nominated by " + taken.By + "."); return; }
            // An unknown mode is dropped to "" rather than refusing the whole nomination.
            if (!string.IsNullOrEmpty(mode) && !modes.Contains(mode)) mode = "";
            _noms.RemoveAll(n => n.Conn == p.Conn && n.Map == map);
            var mine = _noms.Where(n => n.Conn == p.Conn).ToList();
            // At the limit the oldest of this player's nominations makes room: with a limit of 2,
            // a third drops the first.
            if (mine.Count >= r.Nominations) _noms.Remove(mine[0]);    // oldest makes room
            _noms.Add(new Nomination { Conn = p.Conn, By = p.Name, Map = map, Mode = mode ?? "" });
            Announce(p.Name + " nominated " + map + (string.IsNullOrEmpty(mode) ? "" : " (" + mode.ToUpperInvariant() + ")") + " for the next vote.");
            _dirty = true;
            EnsureLoop();
        }

        public static void HostUnnominate(RvPlayer p)
        {
            if (p == null) return;
            // Withdraws every nomination of this player at once; nothing is replied when there
            // were none.
            if (_noms.RemoveAll(n => n.Conn == p.Conn) > 0) { Reply(p, "Nomination withdrawn."); _dirty = true; }
        }

        public static void HostRtv(RvPlayer p)
        {
            if (p == null) return;
            var r = Rules;
            var net = S;
            if (!r.On || !r.Rtv) { Reply(p, "Rock the vote is off in this lobby."); return; }
            // RTV is only for a running match that is not yet over.
            if (!net.InGame || _matchOver) { Reply(p, "Rock the vote works during a match."); return; }
            if (Active) { Reply(p, "A vote is already running."); return; }
            if (_pending != null) { Reply(p, "The next map is already decided: " + _pending.Map + "."); return; }
            float wait = r.RtvDelay - (Time.unscaledTime - _matchStartedAt);
            // Inside RtvDelay after the launch the request is refused: with a 60 s delay and 45 s
            // played it reports 15 s; a -1 start time skips this check.
            if (_matchStartedAt >= 0 && wait > 0) { Reply(p, "Rock the vote opens in " + Mathf.CeilToInt(wait) + " s."); return; }
            // The threshold comes from the current player count and RtvPercent, so it moves as
            // players join or leave.
            int need = VoteLogic.RtvNeeded(net.Players.Count, r.RtvPercent);
            // HashSet.Add returns false for a repeat request, which is answered with the current
            // count instead.
            if (!_rtv.Add(p.Conn)) { Reply(p, "You already want a new map (" + _rtv.Count + "/" + need + ")."); return; }
            Announce(p.Name + " wants to change the map (" + _rtv.Count + "/" + need + ") - type !rtv or use the VOTE window to agree.");
            _dirty = true;
            EnsureLoop();
            CheckRtv();
        }

        static void CheckRtv()
        {
            var net = S;
            // The same gates as HostRtv, checked again because OnPlayerLeft calls this outside a
            // request.
            if (net == null || !net.IsHost || !net.InGame || _matchOver || Active || _rtv.Count == 0) return;
            if (!Rules.On || !Rules.Rtv) return;
            // Once the requests reach the threshold, HostStart opens the RTV vote, which clears
            // _rtv.
            if (_rtv.Count >= VoteLogic.RtvNeeded(net.Players.Count, Rules.RtvPercent)) HostStart(VoteKind.RockTheVote);
        }

        public static void HostAvail(RvPlayer p, int id, List<int> missing)
        {
            // Reports count only for the vote whose id they carry, and only while it is active.
            if (p == null || id != _id || !Active) return;
            // Each report replaces the player's previous one rather than adding to it.
            _missing[p.Conn] = new HashSet<int>(missing);
            RecountMissing();
            _dirty = true;
        }

        static void RecountMissing()
        {
            // For each candidate, counts the players missing it. With OnlyShared it is blocked
            // when any player lacks it, and choices already on it are removed so they stop
            // counting.
            for (int b = 0; b < _ballots.Count; b++)
                for (int c = 0; c < _ballots[b].Cands.Count; c++)
                {
                    var cand = _ballots[b].Cands[c];
                    int key = (b << 8) | c;
                    cand.Missing = _missing.Values.Count(set => set.Contains(key));
                    // The flag is recomputed both ways, so a candidate is unblocked once its last
                    // missing player leaves.
                    if (Rules.OnlyShared && cand.Missing > 0) cand.Flags |= CandFlags.Blocked;
                    else cand.Flags &= ~CandFlags.Blocked;
                    if (cand.Is(CandFlags.Blocked))         // a vote that became dead no longer counts
                        foreach (var key2 in _ballots[b].Choice.Where(kv => kv.Value == c).Select(kv => kv.Key).ToList())
                            _ballots[b].Choice.Remove(key2);
                }
        }

        /// <summary>Host-side chat interception: returns true when the line was a vote
        ///  command.</summary>
        public static bool HostChatCommand(RvPlayer p, string text)
        {
            // Returns false for ordinary chat so it goes on as a normal message.
            if (p == null || !VoteLogic.ParseCommand(text, out var cmd, out var arg)) return false;
            switch (cmd)
            {
                case "vote":
                    if (!Active) { Reply(p, "No vote is running."); break; }
                    // The numbers are 1-based, one per ballot in order: "!vote 2 3" casts
                    // candidate 1 on ballot 0 and candidate 2 on ballot 1.
                    var nums = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < _ballots.Count && i < nums.Length; i++)
                    {
                        // The first bad number stops with usage help; numbers before it have
                        // already been cast.
                        if (!int.TryParse(nums[i], out var n) || n < 1 || n > _ballots[i].Cands.Count)
                            { Reply(p, "Usage: !vote <number>" + (_ballots.Count > 1 ? " <number>" : "") + " - see the VOTE window."); return true; }
                        HostCast(p, i, n - 1);
                    }
                    break;
                case "nominate":
                    var maps = VotePool().Select(m => m.Name).ToList();
                    // Without an argument, the usage line lists at most 12 pool maps, with "..."
                    // when there are more.
                    if (arg.Length == 0) { Reply(p, "Usage: !nominate <map> [mode].  Maps: " + string.Join(", ", maps.Take(12).ToArray()) + (maps.Count > 12 ? " ..." : "")); break; }
                    if (VoteLogic.ParseNomination(arg, maps, AllowedModes(), out var map, out var mode, out var err))
                        HostNominate(p, map, mode);
                    else Reply(p, err);
                    break;
                case "unnominate":
                    HostUnnominate(p);
                    break;
                case "rtv":
                    HostRtv(p);
                    break;
                case "votes":
                    Reply(p, StatusLine());
                    break;
                case "nextmap":
                    // A pending result wins; else the running vote; else the session's own
                    // next-map name.
                    Reply(p, _pending != null ? "Next map: " + _pending.Map + " - " + _pending.Mode.ToUpperInvariant() :
                        (Active ? "A vote is running: " + StatusLine() : "Next map: " + S.PeekNextName()));
                    break;
                default:
                    Reply(p, "Vote commands: !rtv, !nominate <map> [mode], !unnominate, !vote <n> [n], !votes, !nextmap");
                    break;
            }
            return true;
        }

        /// <summary>One-line text of the current state (host-side reporting).</summary>
        static string StatusLine()
        {
            // When idle, the line lists the nominations waiting for the next vote.
            if (!Active) return "No vote is running." +
                (_noms.Count > 0 ? " Nominated: " + string.Join(", ", _noms.Select(n => n.Map).ToArray()) + "." : "");
            var parts = new List<string>();
            foreach (var b in _ballots)
            {
                // Counts appear only with LiveResults, so players cannot see the tally from chat
                // either.
                var t = VoteLogic.Tally(b);
                parts.Add(b.Heading + ": " + string.Join(", ", b.Cands.Select((c, i) =>
                    (i + 1) + ". " + c.Title(b.Type) + (Rules.LiveResults ? " [" + t[i] + "]" : "")).ToArray()));
            }
            // The time left is rounded up and never negative.
            return string.Join("   |   ", parts.ToArray()) + "   (" + Mathf.CeilToInt(Mathf.Max(0, _endsAt - Time.unscaledTime)) + " s left)";
        }

        // ============================================================ pools

        static List<VoteMapInfo> AllMaps()
        {
            // An exception while listing is logged and whatever was gathered so far is kept.
            var all = new List<VoteMapInfo>();
            try
            {
                foreach (var m in ModManager.AllBuiltInMaps()) Add(all, m, builtIn: true);
                foreach (var m in ModManager.AllCustomMaps()) Add(all, m, builtIn: false);
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("[ValsaVan] vote map list: " + e.Message); }
            return all;
        }

        /// <summary>
        /// The cycle's maps go to the filter alongside the rules.
        /// </summary>
        static List<VoteMapInfo> VotePool() =>
            VoteLogic.FilterPool(AllMaps(), Rules, S.Settings.Cycle.Select(c => c.Map).ToList());

        static List<string> AllowedModes()
        {
            var all = new List<string>();
            try
            {
                foreach (var g in GameManager.AvailableGameModes())
                    if (g != null && !string.IsNullOrEmpty(g.name)) all.Add(g.name);
            }
            catch (Exception e) { ValsaVanPlugin.Log.LogError("[ValsaVan] vote mode list: " + e.Message); }
            // An empty allow-list allows all modes; a list that matches no available mode also
            // falls back to all, so the vote is not left empty.
            var allowed = S.Settings.Vote.Modes;
            var use = allowed.Count == 0 ? all : all.Where(allowed.Contains).ToList();
            return use.Count > 0 ? use : all;
        }

        static void CurrentLaunch(out string map, out string mode)
        {
            // Same choice as HostStart: the running launch in game or loading, otherwise what the
            // lobby would launch.
            var c = S.InGame || S.Phase == Phase.Loading ? S.Current : S.ComputeLaunch();
            map = c.Map ?? "";
            mode = c.Mode ?? "";
        }

        static void Add(List<VoteMapInfo> all, MapEntryData m, bool builtIn)
        {
            // Scenes without gameplay are never offered.
            if (m == null || m.isNoGameplayScene) return;
            MapMetaData md;
            // If loading metadata throws, the already loaded metaData field is used instead.
            try { md = m.GetOrLoadMetadata(); } catch { md = m.metaData; }
            all.Add(new VoteMapInfo
            {
                Name = m.GetName(),
                Workshop = NetSession.WorkshopOf(m),
                ModTitle = NetSession.ModTitleOf(m),
                BuiltIn = builtIn,
                Scripted = md.hasBuiltInGameMode,
                Visible = md.visibleInInstantAction,
            });
        }

        /// <summary>
        /// The whole session player list, passed to CanEndEarly.
        /// </summary>
        static List<int> Voters() => S.Players.Select(p => p.Conn).ToList();

        // ============================================================= snapshot

        static VoteSnapshot SnapshotFor(int conn)
        {
            // Builds one player's view: shared counts plus that player's own choices, RTV flag and
            // nomination count; conn -1 is the host's own view.
            var net = S;
            var r = Rules;
            float now = Time.unscaledTime;
            var v = new VoteSnapshot
            {
                Id = _stage == VoteStage.Idle ? 0 : _id,
                Kind = _kind, Stage = _stage,
                SecondsLeft = Active ? Mathf.Max(0, _endsAt - now) : 0,
                Eligible = net.Players.Count,
                LiveResults = r.LiveResults, ChangeVote = r.ChangeVote,
                Result = _result,
                RtvOn = r.On && r.Rtv && net.InGame && !_matchOver && !Active && _pending == null,
                RtvVotes = _rtv.Count,
                RtvNeeded = VoteLogic.RtvNeeded(net.Players.Count, r.RtvPercent),
                RtvOpensIn = _matchStartedAt < 0 ? 0 : Mathf.Max(0, r.RtvDelay - (now - _matchStartedAt)),
                MyRtv = _rtv.Contains(conn),
                MyNominations = _noms.Count(n => n.Conn == conn),
                MaxNominations = r.Nominations,
            };
            // An idle snapshot carries no ballots, only RTV and nomination data.
            if (_stage != VoteStage.Idle)
            {
                // Counts are hidden during voting unless LiveResults is on; a decided vote or a
                // host pick shows them.
                bool showVotes = r.LiveResults || _stage == VoteStage.Decided || _stage == VoteStage.HostPick;
                int voted = 0;
                foreach (var p in net.Players)
                    if (_ballots.All(b => b.Choice.ContainsKey(p.Conn))) voted++;
                v.Voted = voted;
                foreach (var b in _ballots)
                {
                    var tally = VoteLogic.Tally(b);
                    var sb = new VoteBallot { Type = b.Type, Winner = b.Winner };
                    for (int i = 0; i < b.Cands.Count; i++)
                    {
                        // Candidates are cloned so hiding the counts does not touch the host's own
                        // tally.
                        var c = b.Cands[i].Clone();
                        c.Votes = showVotes ? tally[i] : 0;
                        sb.Cands.Add(c);
                    }
                    v.Ballots.Add(sb);
                    // -1 marks a ballot this player has not voted on.
                    v.Mine.Add(b.Choice.TryGetValue(conn, out var ci) ? ci : -1);
                }
            }
            foreach (var n in _noms)
            {
                v.NomTitles.Add(n.Map + (string.IsNullOrEmpty(n.Mode) ? "" : " (" + n.Mode.ToUpperInvariant() + ")"));
                v.NomBy.Add(n.By);
            }
            return v;
        }

        /// <summary>
        /// Clears the dirty flag first; every remote player gets their own snapshot over a reliable
        /// send.
        /// </summary>
        static void Broadcast(bool force)
        {
            var net = S;
            if (net == null || !net.IsHost) return;
            _dirty = false;
            _lastSent = Time.unscaledTime;
            foreach (var p in net.Players)
            {
                // Connection -1 is the host itself, which is served locally below.
                if (p.Conn == -1) continue;
                var w = net.W();
                SnapshotFor(p.Conn).Write(w);
                net.SendTo(p.Conn, Pk.VoteState, w, reliable: true);
            }
            // The host's window is fed the same way as a client's, through SetView.
            SetView(SnapshotFor(-1));       // the host's own window
        }

        /// <summary>Everyone-less: push the current snapshot to one player (join time).</summary>
        public static void SendStateTo(RvPlayer p)
        {
            // Lets a joining player see a running vote without waiting for the next broadcast.
            var net = S;
            if (net == null || !net.IsHost || p == null || p.Conn == -1) return;
            var w = net.W();
            SnapshotFor(p.Conn).Write(w);
            net.SendTo(p.Conn, Pk.VoteState, w, reliable: true);
        }

        // =========================================================== messages

        static void Reply(RvPlayer p, string text)
        {
            var net = S;
            if (net == null || p == null) return;
            // The local player, or a call on a non-host, gets the line in local chat instead of a
            // packet.
            if (p.Conn == -1 || !net.IsHost) { InGameUi.SystemChat(text); return; }
            var w = net.W();
            // The fields are written in the same order as Announce's chat packet, with the text
            // last.
            w.Str("", 1024); w.U8(0); w.Bool(false); w.Str(text, 1024);
            net.SendTo(p.Conn, Pk.Chat, w, true);
        }

        /// <summary>Lines the host reports into the chat stream, to everyone and
        ///  into its own chat.</summary>
        static void Announce(string text)
        {
            var net = S;
            if (net == null || !net.IsHost) return;
            var w = net.W();
            w.Str("", 1024); w.U8(0); w.Bool(false); w.Str(text, 1024);
            // Sent to the others with includeSelf false; the host shows the line itself below.
            net.SendToAll(Pk.Chat, w, true, exceptConn: int.MinValue, includeSelf: false);
            InGameUi.SystemChat(text);
        }

        /// <summary>Big countdown line over the game.</summary>
        static void Notice(string text)
        {
            // Unlike Announce this has no host check; LaunchAfter calls it only while the host is
            // online.
            var net = S;
            var w = net.W();
            w.Str(text, 1024);
            net.SendToAll(Pk.Notice, w, true, exceptConn: int.MinValue, includeSelf: false);
            InGameUi.Toast(text, 1.2f);
        }

        // ============================================================= network

        public static void HostReceive(RvPlayer p, ref PReader r)
        {
            // Sub-codes: 1 cast, 2 nominate, 3 withdraw, 4 rock the vote, 5 missing-map report;
            // other values are ignored.
            byte sub = r.U8();
            switch (sub)
            {
                case 1: { int b = r.U8(), i = r.I16(); HostCast(p, b, i); break; }
                case 2: { var map = r.Str(); var mode = r.Str(); HostNominate(p, map, mode); break; }
                case 3: HostUnnominate(p); break;
                case 4: HostRtv(p); break;
                // A count byte, then a ballot byte and candidate byte per entry, repacked as
                // (ballot << 8) | candidate.
                case 5: { int id = r.I32(); int n = r.U8(); var keys = new List<int>(n);
                          for (int i = 0; i < n; i++) { int b2 = r.U8(), c2 = r.U8(); keys.Add((b2 << 8) | c2); }
                          HostAvail(p, id, keys); break; }
            }
        }

        public static void ClientReceive(ref PReader r)
        {
            // Clients replace their whole view with each snapshot, then report missing maps for a
            // new vote.
            var v = VoteSnapshot.Read(ref r);
            SetView(v);
            ReportMissing(v);
        }

        static void SetView(VoteSnapshot v)
        {
            View = v; _viewAt = Time.unscaledTime;
            // Only an Open snapshot with a new nonzero id raises Opened.
            if (v.Active && v.Id != 0 && v.Id != _lastOpenedSeen && v.Stage == VoteStage.Open)
            { _lastOpenedSeen = v.Id; try { Opened?.Invoke(v.Kind); } catch (Exception e) { ValsaVanPlugin.Log.LogError(e); } }
            Raise();
        }

        static void Raise()
        {
            try { Changed?.Invoke(); } catch (Exception e) { ValsaVanPlugin.Log.LogError(e); }
        }

        /// <summary>Report the offered map candidates this game has not installed -
        ///  the host computes the counts and the lock.</summary>
        static void ReportMissing(VoteSnapshot v)
        {
            var net = S;
            // Clients only, once per vote id, so a runoff of the same vote is not reported again.
            if (net == null || net.IsHost || !v.Active || v.Id == 0 || v.Id == _reportedFor) return;
            _reportedFor = v.Id;
            var keys = new List<int>();
            for (int b = 0; b < v.Ballots.Count; b++)
                for (int c = 0; c < v.Ballots[b].Cands.Count; c++)
                {
                    var cand = v.Ballots[b].Cands[c];
                    // Only map candidates that name a map, are not random picks and are not found
                    // locally are reported.
                    if (v.Ballots[b].Type != BallotType.Mode && !cand.Is(CandFlags.RandomPick) &&
                        !string.IsNullOrEmpty(cand.Map) && NetSession.FindMap(cand.Map) == null)
                        keys.Add((b << 8) | c);
                }
            var w = net.W();
            w.U8(5); w.I32(v.Id);
            // The count goes in one byte, so at most 255 keys are sent.
            w.U8((byte)Mathf.Min(keys.Count, 255));
            foreach (var k in keys.Take(255)) { w.U8((byte)(k >> 8)); w.U8((byte)(k & 255)); }
            net.SendToServer(Pk.VoteCmd, w, true);
        }

        // ------------------------------------------------------ client actions

        const int HOSTPICK_SEC = 20;       // the tie-break clock for "host decides"

        /// <summary>
        /// Client entry point; the host applies its own vote directly and broadcasts.
        /// </summary>
        public static void Cast(int ballot, int idx)
        {
            var net = S;
            if (net == null || !net.Online || !View.Active) return;
            if (ballot < 0 || ballot >= View.Mine.Count) return;
            // The host casts as its own player and broadcasts at once, without waiting for the
            // loop.
            if (net.IsHost) { HostCast(net.Me, ballot, idx); Broadcast(false); return; }
            // The local view shows the pick at once; the next snapshot replaces it, including when
            // the host refused it.
            View.Mine[ballot] = idx;        // optimistic; the snapshot corrects it
            Raise();
            // Matches sub-code 1 in HostReceive: ballot as a byte, index as a 16-bit value.
            var w = net.W(); w.U8(1); w.U8((byte)ballot); w.I16((short)idx);
            net.SendToServer(Pk.VoteCmd, w, true);
        }

        public static void Nominate(string map, string mode)
        {
            var net = S;
            if (net == null || !net.Online) return;
            if (net.IsHost) { HostNominate(net.Me, map, mode); Broadcast(false); return; }
            // Map and mode are sent with length limits; the host validates both against its own
            // pool.
            var w = net.W(); w.U8(2); w.Str(map ?? "", 256); w.Str(mode ?? "", 128);
            net.SendToServer(Pk.VoteCmd, w, true);
        }

        public static void Unnominate()
        {
            var net = S;
            if (net == null || !net.Online) return;
            if (net.IsHost) { HostUnnominate(net.Me); Broadcast(false); return; }
            var w = net.W(); w.U8(3);
            net.SendToServer(Pk.VoteCmd, w, true);
        }

        public static void Rtv()
        {
            var net = S;
            if (net == null || !net.Online) return;
            if (net.IsHost) { HostRtv(net.Me); Broadcast(false); return; }
            var w = net.W(); w.U8(4);
            net.SendToServer(Pk.VoteCmd, w, true);
        }

        /// <summary>Nominate dialog options: every map in the pool, by name (client-side
        ///  view of what the lobby's vote would offer; the host validates).</summary>
        public static List<string> NominationChoices()
        {
            // Built from this game's own pool and rules, so it may differ from the host's list; a
            // failure is logged and gives an empty list.
            try { return VotePool().Select(m => m.Name).OrderBy(x => x).ToList(); }
            catch (Exception e) { ValsaVanPlugin.V("nomination list: " + e.Message); return new List<string>(); }
        }

        /// <summary>
        /// Mode choices come from the same allow-list filter the host uses for ballots.
        /// </summary>
        public static List<string> ModeChoices() => AllowedModes();
    }
}
