/*
 * Pure vote logic with no shared state, covering ballot building, tallying, early-close checks,
 * winner resolution and chat command parsing. A ballot's candidates come from FilterPool and then
 * BuildMapBallot or BuildModeBallot, and AssignModes gives map candidates a mode on combined
 * ballots. While the vote runs, CanEndEarly checks whether the result can still change. At close
 * the caller picks a winner with Leaders and BreakTie, or with NoVoteWinner when NoVotes holds,
 * and Resolve turns the stored winners into a map and mode. FindName, ParseNomination and
 * ParseCommand read chat input for nominations and commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValsaVan.Net
{
    public static partial class VoteLogic
    {
        // ---------------- tally / resolution ----------------

        public static int[] Tally(VoteBallot b)
        {
            // Each ballot entry maps a voter to a candidate index, and any index outside the
            // candidate list is ignored. The counts are also written back into each candidate's
            // Votes, so every caller of Tally refreshes the displayed totals.
            int[] c = new int[b.Cands.Count];
            foreach (int v in b.Choice.Values)
                if (v >= 0 && v < c.Length) c[v]++;
            for (int i = 0; i < c.Length; i++) b.Cands[i].Votes = c[i];
            return c;
        }

        public static bool NoVotes(IList<VoteBallot> ballots)
        {
            // Any vote on any ballot returns false. An empty ballot list counts as no votes and
            // returns true.
            foreach (VoteBallot b in ballots)
                foreach (int v in Tally(b))
                    if (v > 0) return false;
            return true;
        }

        /// <summary>Index of the next playable cycle entry after position 'current' (wraps the map cycle).</summary>
        public static int NextCycleEntry(int current, int count, Func<int, bool> playable)
        {
            if (count <= 0) return -1;
            // An out-of-range 'current' is clamped, so a negative index starts the search at
            // entry 0.
            int start = Math.Max(-1, Math.Min(current, count - 1));
            // The search runs count steps, so 'current' itself is checked last. For example, with
            // count 4 and current 2 the order is 3, 0, 1, 2. A null predicate takes the very next
            // entry, and -1 means nothing is playable.
            for (int step = 1; step <= count; step++)
            {
                int idx = (start + step) % count;
                if (playable == null || playable(idx)) return idx;
            }
            return -1;
        }

        /// <summary>Winner when the ballot drew no votes at all. Prefers an
        /// ordinary candidate (no random option, no replay or keep-playing of
        /// the current map, nothing blocked) and breaks the draw per the
        /// ballot's tie rule.</summary>
        public static int NoVoteWinner(VoteBallot b, VoteTie tie, System.Random rng)
        {
            List<int> viable = new List<int>();
            for (int i = 0; i < b.Cands.Count; i++)
                if ((b.Cands[i].Flags & (CandFlags.RandomPick | CandFlags.PlayAgain | CandFlags.Blocked | CandFlags.KeepPlaying)) == 0)
                    viable.Add(i);
            // If only special candidates are left, any one that isn't blocked may win, including
            // the random option.
            if (viable.Count == 0)
            {
                for (int i = 0; i < b.Cands.Count; i++)
                    if (!b.Cands[i].Is(CandFlags.Blocked)) viable.Add(i);
            }
            if (viable.Count == 0) return -1;
            // The rng is read only for the random tie rule.
            return tie == VoteTie.FirstListed ? viable[0] : viable[rng.Next(viable.Count)];
        }

        /// <summary>Leaders of a ballot, tied ones in display order. Blocked
        /// candidates never lead.</summary>
        public static List<int> Leaders(VoteBallot b)
        {
            int[] t = Tally(b);
            // Starting below zero lets zero-vote candidates lead, so with no votes every unblocked
            // candidate is returned. For example, tallies [2,3,3] give [1,2]. If every candidate
            // is blocked the list is empty.
            int best = -1;
            var leaders = new List<int>();
            for (int i = 0; i < t.Length; i++)
            {
                if (b.Cands[i].Is(CandFlags.Blocked)) continue;
                if (t[i] > best) { best = t[i]; leaders.Clear(); leaders.Add(i); }
                else if (t[i] == best) leaders.Add(i);
            }
            return leaders;
        }

        /// <summary>
        /// True once the outcome of the open vote can no longer change, so the host may
        /// close it early. Returns false outright unless the host enabled end early - when off,
        /// the vote always runs its full clock.
        /// </summary>
        public static bool CanEndEarly(VoteRules r, IList<VoteBallot> ballots, ICollection<int> voters)
        {
            if (!r.EndEarly) return false;
            if (voters.Count == 0 || ballots.Count == 0) return false;

            // A vote can close only when every listed voter has a choice on every ballot.
            if (ballots.All(b => voters.All(v => b.Choice.ContainsKey(v)))) return true;     // everyone voted
            if (r.ChangeVote) return false;                     // leader could still be overtaken

            foreach (VoteBallot b in ballots)
            {
                int[] t = Tally(b);
                // A tie at the top also fills 'second', because the equal value fails the first
                // test and passes the second.
                int best = 0, second = 0;
                for (int i = 0; i < t.Length; i++)
                {
                    if (b.Cands[i].Is(CandFlags.Blocked)) continue;
                    if (t[i] > best) { second = best; best = t[i]; }
                    else if (t[i] > second) second = t[i];
                }
                int unvotedHere = voters.Count(v => !b.Choice.ContainsKey(v));
                // A ballot is settled only if its leader stays ahead even when all remaining
                // voters back the runner-up. For example, with best 5 and second 2, three unvoted
                // players keep it open (5 <= 5), while two settle it (5 > 4).
                if (best <= second + unvotedHere) return false; // someone here could still take the lead
            }
            return true;
        }

        /// <summary>Resolves a tied set of leaders per the ballot's tie rule.</summary>
        public static int BreakTie(List<int> leaders, VoteTie tie, System.Random rng)
        {
            if (leaders == null || leaders.Count == 0) return -1;
            if (leaders.Count == 1) return leaders[0];
            // Taking Min gives the lowest display index whatever order the list is in.
            return tie == VoteTie.FirstListed ? leaders.Min() : leaders[rng.Next(leaders.Count)];
        }

        public static int RtvNeeded(int players, int percent)
        {
            // This is the ceiling of players times percent over 100, with percent clamped to
            // 1..100 and at least one vote required. For example, 7 players at 60% give (420 + 99)
            // / 100 = 5, and 0 players still need 1.
            return Math.Max(1, (Math.Max(players, 0) * Mathf.Clamp(percent, 1, 100) + 99) / 100);
        }

        // ---------------- candidate building ----------------

        public static List<VoteMapInfo> FilterPool(IEnumerable<VoteMapInfo> all, VoteRules r, ICollection<string> cycleMaps)
        {
            // Scripted maps pass only when the rules allow them. A MapCycle pool with a null cycle
            // list comes out empty.
            IEnumerable<VoteMapInfo> q = all.Where(m => m.Visible && !string.IsNullOrEmpty(m.Name) && (r.Scripted || !m.Scripted));
            if (r.Pool == VotePool.BuiltIn) q = q.Where(m => m.BuiltIn);
            else if (r.Pool == VotePool.Custom) q = q.Where(m => !m.BuiltIn);
            else if (r.Pool == VotePool.MapCycle) q = q.Where(m => cycleMaps != null && cycleMaps.Contains(m.Name));
            // Each name keeps its first entry in input order.
            return q.GroupBy(m => m.Name).Select(g => g.First()).ToList();   // dedupe by name
        }

        static List<T> Shuffled<T>(IEnumerable<T> src, System.Random rng)
        {
            // A Fisher-Yates shuffle runs on a new list, so the source is left unchanged.
            List<T> l = src.ToList();
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                T t = l[i]; l[i] = l[j]; l[j] = t;
            }
            return l;
        }

        static VoteCandidate FromMap(VoteMapInfo m, CandFlags extra)
        {
            // A null mod title becomes empty, and a nonzero workshop id adds the Workshop flag.
            return new VoteCandidate
            {
                Map = m.Name, Workshop = m.Workshop, ModTitle = m.ModTitle ?? "",
                Flags = extra | (m.Workshop != 0 ? CandFlags.Workshop : CandFlags.None)
            };
        }

        public static List<VoteCandidate> BuildMapBallot(List<VoteMapInfo> pool, VoteRules r, VoteKind kind,
            string currentMap, IList<string> recent, IDictionary<string, int> plays,
            IList<Nomination> noms, IList<string> cycleOrder, int cycleIndex, System.Random rng)
        {
            var cands = new List<VoteCandidate>();
            var used = new HashSet<string>();
            // Recent is newest first. For example, SkipRecent 2 takes the three newest entries.
            var recentSet = new HashSet<string>((recent ?? new List<string>()).Take(r.SkipRecent + 1));   // SkipRecent back + the current map
            var byName = pool.GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First());

            // 1) nominations first
            foreach (Nomination n in noms ?? new List<Nomination>())
            {
                if (cands.Count >= r.MapChoices) break;
                VoteMapInfo m;
                if (!byName.TryGetValue(n.Map, out m)) continue;          // no longer in the pool
                // Current and recent maps are rejected before the map is added to 'used', so only
                // accepted nominations reserve a name.
                if (n.Map == currentMap || recentSet.Contains(n.Map) || !used.Add(n.Map)) continue;
                VoteCandidate c = FromMap(m, CandFlags.Nominated);
                c.NominatedBy = n.By; c.Mode = n.Mode ?? "";
                cands.Add(c);
            }

            var eligible = pool.Where(m => !used.Contains(m.Name) && m.Name != currentMap && !recentSet.Contains(m.Name)).ToList();
            // The entry right after cycleIndex scores 1. This is called only when cycleOrder is
            // non-empty, so the modulo is safe.
            int Ahead(string name)                       // display position after current+1
            {
                for (int k = 1; k <= cycleOrder.Count; k++)
                    if (cycleOrder[(cycleIndex + k) % cycleOrder.Count] == name) return k;
                return int.MaxValue;                     // off-cycle sorts last
            }
            int Count(VoteMapInfo m)
            {
                int c; return plays != null && plays.TryGetValue(m.Name, out c) ? c : 0;
            }

            IEnumerable<VoteMapInfo> fill;
            if (r.Pick == VotePick.Random)
                fill = Shuffled(eligible, rng);
            else if (r.Pick == VotePick.CycleOrder && cycleOrder != null && cycleOrder.Count > 0)
                fill = Shuffled(eligible, rng).OrderBy(m => Ahead(m.Name));   // shuffle first so equal slots still vary
            else
            {
                // This branch covers any other Pick value. OrderBy is a stable sort, so maps with
                // equal play counts keep their shuffled order.
                fill = Shuffled(eligible, rng).OrderBy(m => Count(m));        // least-played with seeded ties
            }

            foreach (VoteMapInfo m in fill)
            {
                if (cands.Count >= r.MapChoices) break;
                if (!used.Add(m.Name)) continue;
                cands.Add(FromMap(m, CandFlags.None));
            }
            // 2) if the rules are too tight to fill, recentish maps (oldest first) rather than too few choices
            if (cands.Count < r.MapChoices)
            {
                // At this point the maps still unused are those skipped as recent. A map's index
                // in 'rec' sorts older plays first, and names not in 'rec' get -1 and sort last.
                List<string> rec = (recent ?? new List<string>()).ToList();
                foreach (VoteMapInfo m in pool.Where(x => !used.Contains(x.Name) && x.Name != currentMap)
                                              .OrderByDescending(x => rec.IndexOf(x.Name)))
                {
                    if (cands.Count >= r.MapChoices) break;
                    if (!used.Add(m.Name)) continue;
                    cands.Add(FromMap(m, CandFlags.Recent));
                }
            }

            // The listed map count is taken before extras are added, so the random-option check
            // compares against real choices only.
            int listed = cands.Count;                                // can the pool offer a map beyond those listed?
            VoteMapInfo cur = default;
            bool hasCur = !string.IsNullOrEmpty(currentMap) && byName.TryGetValue(currentMap, out cur);
            if (hasCur)
            {
                if (kind == VoteKind.EndOfMatch && r.PlayAgain) cands.Add(FromMap(cur, CandFlags.PlayAgain));
                if (kind == VoteKind.RockTheVote) cands.Add(FromMap(cur, CandFlags.KeepPlaying));
            }
            else if (kind == VoteKind.RockTheVote && !string.IsNullOrEmpty(currentMap))
            {
                // current map isn't in the pool - still offer to stay
                cands.Add(new VoteCandidate { Map = currentMap, Flags = CandFlags.KeepPlaying });
            }
            // A random option is offered only when the pool holds more non-current maps than are
            // listed. For example, 6 such maps with 5 listed add it, and 5 with 5 do not.
            if (r.RandomOption && pool.Count(m => m.Name != currentMap) > listed) cands.Add(new VoteCandidate { Flags = CandFlags.RandomPick });

            return cands;
        }

        public static List<VoteCandidate> BuildModeBallot(IList<string> allowed, VoteRules r, string currentMode, System.Random rng)
        {
            var modes = allowed.Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
            var cands = new List<VoteCandidate>();
            // The current mode, when allowed, is listed first and counts toward ModeChoices.
            if (modes.Contains(currentMode)) cands.Add(new VoteCandidate { Mode = currentMode });
            foreach (string m in Shuffled(modes.Where(x => x != currentMode), rng))
            {
                if (cands.Count >= r.ModeChoices) break;
                cands.Add(new VoteCandidate { Mode = m });
            }
            return cands;
        }

        /// <summary>Assigns modes to a combined ballot's map candidates, keeping
        /// current-map "keep it" on the live mode.</summary>
        public static void AssignModes(List<VoteCandidate> cands, IList<string> allowed, string currentMode, System.Random rng)
        {
            var modes = Shuffled(allowed.Where(m => !string.IsNullOrEmpty(m)).Distinct(), rng);
            int j = 0; bool gave = true;
            foreach (VoteCandidate c in cands)
            {
                // Staying on the current map keeps the live mode.
                if (c.Is(CandFlags.PlayAgain) || c.Is(CandFlags.KeepPlaying)) { c.Mode = currentMode ?? ""; continue; }
                if (c.Is(CandFlags.RandomPick)) { c.Mode = ""; continue; }
                // A candidate keeps its mode, such as a nominated one, only if that mode is in the
                // allowed list.
                if (string.IsNullOrEmpty(c.Mode) || !modes.Contains(c.Mode))
                {
                    // The first candidate needing a mode gets the current mode if it is allowed,
                    // and later ones go round the shuffled list. For example, with shuffled
                    // [A,B,C] and current B, three such candidates get B, A, B. With no allowed
                    // modes they fall back to the current mode or empty.
                    c.Mode = gave && modes.Contains(currentMode) ? currentMode : (modes.Count > 0 ? modes[j++ % modes.Count] : (currentMode ?? ""));
                    gave = false;
                }
            }
        }

        /// <summary>Winners of the ballots resolved into (map, mode).</summary>
        public static void Resolve(IList<VoteBallot> ballots, string currentMap, string currentMode,
            List<VoteMapInfo> pool, IList<string> allowedModes, System.Random rng,
            out string map, out string mode, out bool keepPlaying)
        {
            // Ballots are applied in order, so a later ballot overwrites an earlier one's map or
            // mode. A ballot with no valid winner changes nothing.
            map = currentMap; mode = currentMode; keepPlaying = false;
            foreach (VoteBallot b in ballots)
            {
                if (b.Winner < 0 || b.Winner >= b.Cands.Count) continue;
                VoteCandidate c = b.Cands[b.Winner];
                if (b.Type == BallotType.Mode) { mode = c.Mode; continue; }
                // Keep playing also restores the current mode, undoing any earlier mode ballot.
                if (c.Is(CandFlags.KeepPlaying)) { keepPlaying = true; map = currentMap; mode = currentMode; continue; }
                if (c.Is(CandFlags.RandomPick))
                {
                    // The random pick prefers maps not shown on the ballot and then any
                    // non-current map. If the pool holds only the current map, the map is left as
                    // it was.
                    var exclude = new HashSet<string>(b.Cands.Select(x => x.Map));
                    var pickable = pool.Where(m => m.Name != currentMap && !exclude.Contains(m.Name)).ToList();
                    if (pickable.Count == 0) pickable = pool.Where(m => m.Name != currentMap).ToList();
                    if (pickable.Count > 0) map = pickable[rng.Next(pickable.Count)].Name;
                    if (b.Type == BallotType.Combined && allowedModes.Count > 0) mode = allowedModes[rng.Next(allowedModes.Count)];
                    continue;
                }
                map = c.Map;
                if (b.Type == BallotType.Combined && !string.IsNullOrEmpty(c.Mode)) mode = c.Mode;
            }
        }

        // ---------------- name matching (nominations / !nominate) ----------------

        /// <summary>Exact > prefix > substring. Ambiguous unless exactly one wins.</summary>
        public static string FindName(string query, IEnumerable<string> names, out bool ambiguous)
        {
            ambiguous = false;
            string q = Norm(query);
            // When Norm leaves the query empty, the result is null and not ambiguous.
            if (q.Length == 0) return null;
            var list = names.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            string exact = list.FirstOrDefault(n => Norm(n) == q);
            if (exact != null) return exact;
            var pre = list.Where(n => Norm(n).StartsWith(q)).ToList();
            if (pre.Count == 1) return pre[0];
            var sub = list.Where(n => Norm(n).Contains(q)).ToList();
            if (sub.Count == 1) return sub[0];
            // When several names share the prefix they also match as substrings, so both steps
            // fail and the result is flagged ambiguous.
            ambiguous = pre.Count > 1 || sub.Count > 1;
            return null;
        }

        /// <summary>Splits "<map> [mode]" by matching the trailing words to a mode,
        /// so multi-word map names still work. Returns false with a message when
        /// nothing (or too much) matches.</summary>
        public static bool ParseNomination(string arg, IList<string> maps, IList<string> modes,
            out string map, out string mode, out string error)
        {
            map = null; mode = string.Empty; error = null;
            string[] words = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { error = "Usage: !nominate <map> [mode]"; return false; }
            bool ambMap = false;
            // The longest run of leading words is tried first. For example, "a b c" tries map "a b
            // c", then map "a b" with mode "c", then map "a" with mode "b c".
            for (int split = words.Length; split >= 1; split--)
            {
                bool a;
                string m = FindName(string.Join(" ", words.Take(split)), maps, out a);
                ambMap |= a;
                if (m == null) continue;
                if (split == words.Length) { map = m; return true; }              // just a map
                bool ambMode;
                string mo = FindName(string.Join(" ", words.Skip(split)), modes, out ambMode);
                // Once a map matches with words left over, those words must name a mode, and
                // shorter splits are not tried.
                if (mo == null) { error = ambMode ? "More than one game mode matches '" + string.Join(" ", words.Skip(split)) + "'." : "No game mode matches '" + string.Join(" ", words.Skip(split)) + "'."; return false; }
                map = m; mode = mo; return true;
            }
            // The error says ambiguous when any split attempt matched several maps.
            error = ambMap ? "More than one map matches '" + arg + "' - type more of the name." : "No map in the vote pool matches '" + arg + "'.";
            return false;
        }

        /// <summary>Classifies a chat line as a vote command: !rtv, !nominate /
        /// !nom &lt;name&gt;, !unnominate, !vote, !votestatus, !nextmap, !votehelp.
        /// Without the ! or / prefix only a bare "rtv" and "nominate" count,
        /// so normal chat isn't eaten.</summary>
        public static bool ParseCommand(string text, out string cmd, out string arg)
        {
            cmd = string.Empty; arg = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // The string is trimmed and non-blank here, so t[0] exists. A lone "!" leaves an empty
            // word, which falls to the default case.
            bool bang = t[0] == '!' || t[0] == '/';
            string body = bang ? t.Substring(1) : t;
            int sp = body.IndexOf(' ');
            string word = (sp < 0 ? body : body.Substring(0, sp)).ToLowerInvariant();
            arg = sp < 0 ? string.Empty : body.Substring(sp + 1).Trim();
            switch (word)
            {
                // Without a prefix, "rtv" or "rockthevote" counts only when nothing follows it.
                // 'cmd' is set even when the result is false.
                case "rtv": case "rockthevote": cmd = "rtv"; return bang || arg.Length == 0;
                // Bare "nominate" is accepted with arguments, but bare "nom" is not.
                case "nom": case "nominate": cmd = "nominate"; return bang || word == "nominate";
                case "unnominate": case "unnom": cmd = "unnominate"; return bang;
                case "vote": cmd = "vote"; return bang;
                case "votestatus": case "votes": cmd = "votes"; return bang;
                case "nextmap": cmd = "nextmap"; return bang;
                case "votehelp": case "mapvote": cmd = "help"; return bang;
                default: return false;
            }
        }
    }
}
