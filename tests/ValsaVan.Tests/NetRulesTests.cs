/*
 * Checks the vote, LAN, scaling, wire-format and workshop helpers by calling them directly, with
 * no server or client running. Small builders create ballots, candidates and map pools. Wire()
 * writes through a PWriter and hands back a PReader over exactly those bytes, so round-trip tests
 * can assert that nothing is left unread. SameFields compares scalar fields by reflection. Where
 * the format loses or clamps data, the test edits the expected object first, so each such loss is
 * spelled out next to its assert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValsaVan.Net;
using Xunit;

namespace ValsaVan.Tests;

// Rules of the pure vote, LAN, scaling, wire and workshop classes, called directly.
public class NetRulesTests
{
    /// <summary>
    /// The seed is fixed so runs repeat, but the generator is shared by every test, so its draws
    /// depend on which tests ran earlier. Asserts that use it either have only one possible outcome
    /// or accept any outcome the rules allow.
    /// </summary>
    static readonly System.Random Rng = new System.Random(7);

    // Voter k+1 picks choices[k]; -1 leaves that voter unvoted.
    static VoteBallot B(int cands, params int[] choices)
    {
        // Candidates get the names m0, m1, …, so B(4, 2, 0) gives four candidates, with voter 1 on
        // m2 and voter 2 on m0.
        var b = new VoteBallot();
        for (int i = 0; i < cands; i++) b.Cands.Add(new VoteCandidate { Map = "m" + i });
        // Voter numbers start at 1, so Voters(n) in the early-end test lines up with these keys;
        // out-of-range choices are stored as given so that Tally can be shown ignoring them.
        for (int k = 0; k < choices.Length; k++) if (choices[k] >= 0) b.Choice[k + 1] = choices[k];
        return b;
    }

    /// <summary>
    /// Builds a ballot whose winner index is already set, for the resolve and serialisation tests;
    /// -1 stands for no winner, and an index past the list is also accepted so that out-of-range
    /// handling can be tested.
    /// </summary>
    static VoteBallot Won(BallotType t, int winner, params VoteCandidate[] c) => new VoteBallot { Type = t, Winner = winner, Cands = c.ToList() };

    static VoteCandidate Cand(string map, CandFlags f = CandFlags.None, string mode = "") => new VoteCandidate { Map = map, Flags = f, Mode = mode };

    static VoteMapInfo M(string name, bool builtIn = true, bool scripted = false, bool visible = true) =>
        new VoteMapInfo { Name = name, BuiltIn = builtIn, Scripted = scripted, Visible = visible };

    static List<VoteMapInfo> Pool(params string[] names) => names.Select(n => M(n)).ToList();

    /// <summary>
    /// Copying the segment into a fresh array leaves the reader with only the written bytes, so a
    /// Remaining of 0 proves the reader consumed exactly what the writer produced.
    /// </summary>
    static PReader Wire(Action<PWriter> write) { var w = new PWriter(); write(w); return new PReader(new ArraySegment<byte>(w.Segment.ToArray())); }

    /// <summary>
    /// Hand-made byte runs, used for inputs too short to read.
    /// </summary>
    static PReader Bytes(params byte[] b) => new PReader(new ArraySegment<byte>(b));

    // Compares every public primitive, enum and string field.
    static void SameFields(object exp, object got)
    {
        // Only public instance fields of primitive, enum or string type are compared, so lists and
        // nested objects such as Cycle, Modes or Options must be checked separately, as the tests
        // below do.
        foreach (FieldInfo f in exp.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string))
                Assert.True(Equals(f.GetValue(exp), f.GetValue(got)), f.Name + ": " + f.GetValue(exp) + " vs " + f.GetValue(got));
    }

    [Fact]
    public void TallyCountsValidChoicesAndLeadersKeepTiesInOrderWithoutBlocked()
    {
        // Voters 1 to 6 pick 2, 0, 2, 0, 3 and 7; 7 is past the four candidates and voter 9's -3
        // is negative, so both are skipped and the counts are 2, 0, 2, 1.
        var b = B(4, 2, 0, 2, 0, 3, 7);
        b.Choice[9] = -3;
        Assert.Equal(new[] { 2, 0, 2, 1 }, VoteLogic.Tally(b));
        // Tally also stores each count on the candidate, not only in the returned array.
        Assert.Equal(2, b.Cands[2].Votes);
        // Candidates 0 and 2 tie on 2 votes and come back in list order.
        Assert.Equal(new[] { 0, 2 }, VoteLogic.Leaders(b));
        // A blocked candidate drops out of the leaders even though it holds the top count.
        b.Cands[0].Flags = CandFlags.Blocked;
        Assert.Equal(new[] { 2 }, VoteLogic.Leaders(b));
        // With no votes every candidate ties at zero, so all of them lead.
        Assert.Equal(new[] { 0, 1, 2 }, VoteLogic.Leaders(B(3)));
        Assert.Empty(VoteLogic.Leaders(Won(BallotType.Map, -1, Cand("a", CandFlags.Blocked))));
        // NoVotes is true only when no ballot has a valid choice; voter 2's 9 is past the three
        // candidates, so it counts as no vote.
        Assert.True(VoteLogic.NoVotes(new[] { B(2), B(3, -1, 9) }));
        Assert.False(VoteLogic.NoVotes(new[] { B(2), B(2, 1) }));
    }

    [Fact]
    public void TieRulesPickFirstListedOrAnyLeaderAtRandom()
    {
        var leaders = new List<int> { 3, 1, 2 };
        // FirstListed returns the lowest candidate index, 1, not 3, which comes first in the
        // leaders list.
        Assert.Equal(1, VoteLogic.BreakTie(leaders, VoteTie.FirstListed, Rng));
        Assert.Equal(5, VoteLogic.BreakTie(new List<int> { 5 }, VoteTie.Random, Rng));
        Assert.Equal(-1, VoteLogic.BreakTie(new List<int>(), VoteTie.FirstListed, Rng));
        // Across 60 seeds the random rule must reach every leader, which shows the draw is not
        // tied to one position.
        Assert.Equal(new[] { 1, 2, 3 }, Enumerable.Range(0, 60).Select(s => VoteLogic.BreakTie(leaders, VoteTie.Random, new System.Random(s))).Distinct().OrderBy(x => x));

        // No votes at all: ordinary candidates first, special options only when nothing else is open.
        var b = Won(BallotType.Map, -1, Cand("r", CandFlags.RandomPick), Cand("p", CandFlags.PlayAgain), Cand("a"), Cand("x", CandFlags.Blocked), Cand("b"));
        // Candidates are r (random), p (play again), a, x (blocked) and b. The first ordinary open
        // candidate is index 2, "a".
        Assert.Equal(2, VoteLogic.NoVoteWinner(b, VoteTie.FirstListed, Rng));
        // The random rule draws only from the ordinary open candidates, indexes 2 and 4, and never
        // from the specials or the blocked x.
        Assert.Equal(new[] { 2, 4 }, Enumerable.Range(0, 40).Select(s => VoteLogic.NoVoteWinner(b, VoteTie.Random, new System.Random(s))).Distinct().OrderBy(x => x));
        var special = Won(BallotType.Map, -1, Cand("x", CandFlags.Blocked), Cand("k", CandFlags.KeepPlaying));
        // With only a blocked map and a keep-playing option left, the special option at index 1
        // wins.
        Assert.Equal(1, VoteLogic.NoVoteWinner(special, VoteTie.FirstListed, Rng));
        special.Cands[1].Flags |= CandFlags.Blocked;
        // Once every candidate is blocked there is no winner, whatever the tie rule.
        Assert.Equal(-1, VoteLogic.NoVoteWinner(special, VoteTie.Random, Rng));
    }

    /// <summary>
    /// Early end needs a settled outcome. With locked votes, the leader must beat the runner-up
    /// plus every eligible voter who has not voted. With changeable votes, everyone must have voted
    /// on every ballot. Either way there must be at least one vote and at least one eligible voter.
    /// </summary>
    [Fact]
    public void CanEndEarlyOnlyWhenTheOutcomeIsSettled()
    {
        var fixedVotes = new VoteRules { ChangeVote = false };
        List<int> Voters(int n) => Enumerable.Range(1, n).ToList();
        // Nine entries: five votes for 0, two for 1, and voters 8 and 9 unvoted.
        var decided = new[] { B(2, 0, 0, 0, 0, 0, 1, 1, -1, -1) };
        Assert.True(VoteLogic.CanEndEarly(fixedVotes, decided, Voters(9)));      // 5 > 2 + 2 unvoted
        Assert.False(VoteLogic.CanEndEarly(fixedVotes, decided, Voters(10)));    // 5 <= 2 + 3
        Assert.False(VoteLogic.CanEndEarly(new VoteRules(), decided, Voters(9))); // votes may still move
        // No votes at all never ends a vote early, even with locked votes.
        Assert.False(VoteLogic.CanEndEarly(fixedVotes, new[] { B(2) }, Voters(1)));
        Assert.False(VoteLogic.CanEndEarly(fixedVotes, decided, Voters(0)));

        // All three voters have voted, so the outcome is final even though default rules let votes
        // change.
        var full = B(2, 0, 1, 1);
        Assert.True(VoteLogic.CanEndEarly(new VoteRules(), new[] { full }, Voters(3)));
        Assert.False(VoteLogic.CanEndEarly(new VoteRules { EndEarly = false }, new[] { full }, Voters(3)));
        // The second ballot has only voter 1's choice, so not everyone has voted on every ballot.
        Assert.False(VoteLogic.CanEndEarly(new VoteRules(), new[] { full, B(2, 0) }, Voters(3)));

        // Three votes each for 0 and 1, with voter 7 unvoted: 3 is not more than 3 + 1, so the
        // vote cannot end.
        var tied = new[] { B(2, 0, 0, 0, 1, 1, 1, -1) };
        Assert.False(VoteLogic.CanEndEarly(fixedVotes, tied, Voters(7)));
        tied[0].Cands[1].Flags = CandFlags.Blocked;
        // With candidate 1 blocked, candidate 0 has no open rival, so the same counts now settle
        // the vote.
        Assert.True(VoteLogic.CanEndEarly(fixedVotes, tied, Voters(7)));
    }

    [Fact]
    public void RtvNeededRoundsUpWithClampedPercentAndAtLeastOne()
    {
        // The result is players × percent / 100 rounded up, with percent clamped to 0–100 and the
        // result at least 1. 10 × 51 / 100 = 5.1 gives 6; 150 percent acts as 100, giving 10; 0
        // percent and a non-positive player count both give the minimum of 1.
        foreach (var (players, percent, need) in new[] { (10, 51, 6), (10, 50, 5), (10, 150, 10), (10, 0, 1), (0, 60, 1), (-4, 60, 1) })
            Assert.Equal(need, VoteLogic.RtvNeeded(players, percent));
    }

    [Fact]
    public void NextCycleEntryWrapsSkipsUnplayableAndChecksCurrentLast()
    {
        // From entry 2 of 3 the search wraps to 0; a null predicate counts every entry as
        // playable.
        Assert.Equal(0, VoteLogic.NextCycleEntry(2, 3, null));
        Assert.Equal(2, VoteLogic.NextCycleEntry(0, 3, i => i != 1));
        // The current entry is checked last, so it is returned only when no other entry is
        // playable.
        Assert.Equal(1, VoteLogic.NextCycleEntry(1, 3, i => i == 1));
        // A current index past the end still starts the search from the front and returns 0.
        Assert.Equal(0, VoteLogic.NextCycleEntry(10, 3, null));
        Assert.Equal(-1, VoteLogic.NextCycleEntry(0, 3, i => false));
        Assert.Equal(-1, VoteLogic.NextCycleEntry(0, 0, null));
    }

    [Fact]
    public void FilterPoolKeepsVisibleNamedAllowedMapsOncePerName()
    {
        // The pool holds A (built in), B (custom), C (scripted), D (hidden), a nameless map, a
        // second custom A, and E.
        var all = new List<VoteMapInfo> { M("A"), M("B", builtIn: false), M("C", scripted: true), M("D", visible: false), M(""), M("A", builtIn: false), M("E") };
        var r = new VoteRules();
        string[] Names(ICollection<string> cycle = null) => VoteLogic.FilterPool(all, r, cycle).Select(m => m.Name).ToArray();
        // By default scripted, hidden and nameless maps are dropped, and the second A is dropped
        // as a duplicate name.
        Assert.Equal(new[] { "A", "B", "E" }, Names());
        // Of the two A entries, the first in pool order, the built-in one, is kept.
        Assert.True(VoteLogic.FilterPool(all, r, null)[0].BuiltIn);
        r.Scripted = true;
        Assert.Equal(new[] { "A", "B", "C", "E" }, Names());
        r.Pool = VotePool.BuiltIn;
        Assert.Equal(new[] { "A", "C", "E" }, Names());
        r.Pool = VotePool.Custom;
        // With only custom maps allowed, the built-in A is filtered out before the duplicate
        // check, so the custom A is kept and comes after B in pool order.
        Assert.Equal(new[] { "B", "A" }, Names());
        r.Pool = VotePool.MapCycle;
        // The cycle limits which names are kept, but the order stays pool order; Z is not in the
        // pool and adds nothing.
        Assert.Equal(new[] { "B", "E" }, Names(new[] { "E", "B", "Z" }));
        // MapCycle with no cycle given keeps nothing.
        Assert.Empty(Names());
    }

    [Fact]
    public void MapBallotPutsNominationsFirstThenLeastPlayedThenStayAndRandom()
    {
        // G is the only workshop map; the ballot should copy its id and mod title.
        var pool = Pool("A", "B", "C", "D", "E", "F", "G");
        pool[6] = new VoteMapInfo { Name = "G", Workshop = 42, ModTitle = "Gmod", Visible = true };
        var r = new VoteRules { MapChoices = 4, SkipRecent = 1 };
        // The nominations test each path: B is recent, Z is not in the pool, F is nominated twice
        // with the first carrying a nominator and a mode, and A is the current map.
        var noms = new List<Nomination> { new Nomination { Map = "B" }, new Nomination { Map = "Z" },
            new Nomination { Map = "F", By = "bob", Mode = "tdm" }, new Nomination { Map = "F" }, new Nomination { Map = "A" } };
        // Play counts: C and E have none, G has 1, D has 5 and F has 9. With F already on the
        // ballot, the three least-played open maps are C, E and G.
        var plays = new Dictionary<string, int> { ["D"] = 5, ["F"] = 9, ["G"] = 1 };
        // Arguments in order: pool, rules, vote kind, current map, recent maps (newest first),
        // play counts, nominations, cycle, cycle index and random source.
        var c = VoteLogic.BuildMapBallot(pool, r, VoteKind.EndOfMatch, "A", new[] { "A", "B", "C" }, plays, noms, null, 0, Rng);
        // B is within SkipRecent; C, the third-newest, is not.
        Assert.Equal(6, c.Count);
        // The first nomination of F keeps its nominator and mode, and the duplicate adds no second
        // entry.
        Assert.Equal(("F", CandFlags.Nominated, "bob", "tdm"), (c[0].Map, c[0].Flags, c[0].NominatedBy, c[0].Mode));
        // C and E tie at zero plays, so their order comes from the random source and is sorted
        // before comparing.
        Assert.Equal(new[] { "C", "E" }, new[] { c[1].Map, c[2].Map }.OrderBy(x => x));
        Assert.Equal(("G", CandFlags.Workshop, 42ul, "Gmod"), (c[3].Map, c[3].Flags, c[3].Workshop, c[3].ModTitle));
        // A's nomination does not make it a nominated entry; as the current map at the end of a
        // match it comes back as the play-again option.
        Assert.Equal(("A", CandFlags.PlayAgain), (c[4].Map, c[4].Flags));
        // Four map choices plus a stay option plus a random option make six entries.
        Assert.Equal(CandFlags.RandomPick, c[5].Flags);
    }

    [Fact]
    public void MapBallotFallsBackToRecentMapsAndFollowsTheCycleInCycleOrder()
    {
        var pool = Pool("A", "B", "C");
        var r = new VoteRules { MapChoices = 3, SkipRecent = 2 };
        var recent = new[] { "A", "B", "C" };
        // Only recent maps are left: oldest first, and no random option since nothing else can be drawn.
        var c = VoteLogic.BuildMapBallot(pool, r, VoteKind.RockTheVote, "A", recent, null, null, null, 0, Rng);
        // In a rock-the-vote the current map comes back as the keep-playing option, not as play
        // again.
        Assert.Equal(new[] { ("C", CandFlags.Recent), ("B", CandFlags.Recent), ("A", CandFlags.KeepPlaying) }, c.Select(x => (x.Map, x.Flags)));
        c = VoteLogic.BuildMapBallot(pool, r, VoteKind.RockTheVote, "X", recent, null, null, null, 0, Rng);
        // A current map outside the pool still gets the stay option, so every pool map, A
        // included, is listed as recent, giving four entries against three map choices; the stay
        // option is not counted in MapChoices.
        Assert.Equal(new[] { ("C", CandFlags.Recent), ("B", CandFlags.Recent), ("A", CandFlags.Recent), ("X", CandFlags.KeepPlaying) }, c.Select(x => (x.Map, x.Flags)));
        r.PlayAgain = false;
        // With play-again off, the current map A is left off entirely.
        Assert.Equal(new[] { "C", "B" }, VoteLogic.BuildMapBallot(pool, r, VoteKind.EndOfMatch, "A", recent, null, null, null, 0, Rng).Select(x => x.Map));

        r = new VoteRules { MapChoices = 5, SkipRecent = 0, RandomOption = false, Pick = VotePick.CycleOrder };
        // In cycle order the picks start after cycle index 2 (C) and wrap: D, E, A, B. F, which is
        // outside the cycle, fills the fifth slot. No random or stay entry appears here.
        c = VoteLogic.BuildMapBallot(Pool("A", "B", "C", "D", "E", "F"), r, VoteKind.Lobby, "C", new[] { "C" }, null, null, new[] { "A", "B", "C", "D", "E" }, 2, Rng);
        Assert.Equal(new[] { "D", "E", "A", "B", "F" }, c.Select(x => x.Map));
    }

    [Fact]
    public void ModeCandidatesKeepTheLiveModeAndFillMissingOrUnknownModes()
    {
        // Duplicates, empty and null names in the allowed list are ignored; the live mode tdm
        // takes slot 0 and the three picks are distinct.
        var m = VoteLogic.BuildModeBallot(new[] { "ctf", "", "tdm", "dom", "ctf", "koth", null }, new VoteRules { ModeChoices = 3 }, "tdm", Rng);
        Assert.Equal("tdm", m[0].Mode);
        Assert.Equal(3, m.Select(x => x.Mode).Distinct().Count());
        // The live mode is not put on the ballot when it is not in the allowed list.
        Assert.Equal(new[] { "ctf", "dom" }, VoteLogic.BuildModeBallot(new[] { "ctf", "dom" }, new VoteRules(), "tdm", Rng).Select(x => x.Mode).OrderBy(x => x));

        // X and W have no mode, Y has an allowed one, Z an unknown one. The three specials test
        // how modes on play-again, keep-playing and random-pick entries are treated.
        var c = new List<VoteCandidate> { Cand("X"), Cand("Y", mode: "ctf"), Cand("Z", mode: "bogus"), Cand("W"), Cand("", CandFlags.PlayAgain, "ctf"),
            Cand("", CandFlags.KeepPlaying), Cand("", CandFlags.RandomPick, "ctf") };
        VoteLogic.AssignModes(c, new[] { "tdm", "ctf", "", "tdm" }, "tdm", Rng);
        // Only the first map needing a mode gets the live one; the next ones rotate through the allowed modes.
        Assert.Equal(new[] { "tdm", "ctf" }, c.Take(2).Select(x => x.Mode));
        Assert.Equal(new[] { "ctf", "tdm" }, new[] { c[2].Mode, c[3].Mode }.OrderBy(x => x));
        // Play-again and keep-playing always get the live mode, even over an allowed ctf, while
        // the random pick is cleared to empty.
        Assert.Equal(new[] { "tdm", "tdm", "" }, c.Skip(4).Select(x => x.Mode));
        c = new List<VoteCandidate> { Cand("X"), Cand("Y") };
        // The live mode dom is not allowed, so each map that needs a mode gets ctf instead.
        VoteLogic.AssignModes(c, new[] { "ctf" }, "dom", Rng);
        Assert.Equal(new[] { "ctf", "ctf" }, c.Select(x => x.Mode));
        // With no allowed modes at all, the live mode is used.
        VoteLogic.AssignModes(c = new List<VoteCandidate> { Cand("X") }, new string[0], "dom", Rng);
        Assert.Equal("dom", c[0].Mode);
    }

    [Fact]
    public void ResolveTurnsWinnersIntoMapAndMode()
    {
        var modes = new[] { "tdm", "ctf" };
        var rnd = Cand("", CandFlags.RandomPick);
        (string, string, bool) Run(params VoteBallot[] b)
        {
            // Arguments in order: ballots, current map A, current mode tdm, pool, allowed modes
            // and random source; the results are the map, the mode, and whether play continues on
            // the current map.
            VoteLogic.Resolve(b, "A", "tdm", Pool("A", "B", "C", "D"), modes, Rng, out var map, out var mode, out var keep);
            return (map, mode, keep);
        }
        // Map ballot winner B and mode ballot winner index 1, ctf.
        Assert.Equal(("B", "ctf", false), Run(Won(BallotType.Map, 0, Cand("B")), Won(BallotType.Mode, 1, Cand("", mode: "tdm"), Cand("", mode: "ctf"))));
        // No map winner keeps A; a mode winner index of 5, past the list, keeps tdm.
        Assert.Equal(("A", "tdm", false), Run(Won(BallotType.Map, -1, Cand("B")), Won(BallotType.Mode, 5, Cand("", mode: "ctf"))));
        // Keep playing wins even though the mode ballot comes first and picked ctf: the map stays,
        // the mode stays tdm, and the keep flag is set.
        Assert.Equal(("A", "tdm", true), Run(Won(BallotType.Mode, 0, Cand("", mode: "ctf")), Won(BallotType.Map, 0, Cand("A", CandFlags.KeepPlaying))));
        // The random pick wins. B and C are already listed and A is current, so D is the only
        // possible draw, which makes the shared generator's state irrelevant.
        for (int i = 0; i < 10; i++) Assert.Equal(("D", "tdm", false), Run(Won(BallotType.Map, 2, Cand("B"), Cand("C"), rnd)));
        // Every other map is already listed: the draw falls back to any map but the current one.
        Assert.Contains(Run(Won(BallotType.Map, 3, Cand("B"), Cand("C"), Cand("D"), rnd)).Item1, new[] { "B", "C", "D" });
        // A combined ballot takes its mode from the winning candidate, and the live mode when the
        // candidate has none.
        Assert.Equal(("C", "ctf", false), Run(Won(BallotType.Combined, 0, Cand("C", mode: "ctf"))));
        Assert.Equal(("C", "tdm", false), Run(Won(BallotType.Combined, 0, Cand("C"))));
        // A combined random pick draws a map other than the current A and the listed B, and a mode
        // from the allowed list.
        var combinedRandom = Run(Won(BallotType.Combined, 1, Cand("B", mode: "ctf"), rnd));
        Assert.Contains(combinedRandom.Item1, new[] { "C", "D" });
        Assert.Contains(combinedRandom.Item2, modes);
    }

    /// <summary>
    /// Matching trims the query and ignores case. An exact name wins, then a unique prefix, then a
    /// unique substring. Null and empty names in the list never match. Only a query that matches
    /// several names at the deciding level reports ambiguity, so a blank or unmatched query returns
    /// null without it.
    /// </summary>
    [Theory]
    [InlineData("  ISLAND ", "Island", false)]   // exact wins over the prefix match Islander
    [InlineData("isla", null, true)]
    [InlineData("dust", "Dustbowl", false)]      // a unique prefix wins over the substring in Desert Dust
    [InlineData("bowl", "Dustbowl", false)]
    [InlineData("and", null, true)]
    [InlineData("zzz", null, false)]
    [InlineData("   ", null, false)]
    public void FindNamePrefersExactThenPrefixThenSubstring(string query, string expected, bool ambiguous)
    {
        // "isla" is a prefix of both Island and Islander, and "and" is a substring of both, so
        // each returns null with the ambiguity flag set.
        Assert.Equal(expected, VoteLogic.FindName(query, new[] { "Island", "Islander", "Desert Dust", "Dustbowl", null, "" }, out bool amb));
        Assert.Equal(ambiguous, amb);
    }

    /// <summary>
    /// The whole argument is tried as a map first. Failing that, the last word is split off and
    /// matched as a mode. On failure the map is null, the mode empty, and the error names the part
    /// that failed. "a" occurs in all three mode names, so it is ambiguous.
    /// </summary>
    [Theory]
    [InlineData("desert dust", "Desert Dust", "", null)]
    [InlineData("desert dust team", "Desert Dust", "Team Deathmatch", null)]
    [InlineData("dustbowl pizza", null, "", "No game mode matches 'pizza'.")]
    [InlineData("dustbowl a", null, "", "More than one game mode matches 'a'.")]
    [InlineData("isl", null, "", "More than one map matches 'isl' - type more of the name.")]
    [InlineData("nowhere", null, "", "No map in the vote pool matches 'nowhere'.")]
    [InlineData("  ", null, "", "Usage: !nominate <map> [mode]")]
    public void ParseNominationSplitsMapFromTrailingMode(string arg, string map, string mode, string error)
    {
        bool ok = VoteLogic.ParseNomination(arg, new[] { "Desert Dust", "Dustbowl", "Island", "Islander" },
            new[] { "Point Match", "Team Deathmatch", "Battalion" }, out var gotMap, out var gotMode, out var err);
        Assert.Equal((error == null, map, mode, error), (ok, gotMap, gotMode, err));
    }

    /// <summary>
    /// A leading ! or / is optional and ignored in the parse, and case is ignored ("RockTheVote").
    /// Aliases map to one command name, outer spaces are trimmed while inner spaces in the argument
    /// are kept, and unknown words give an empty command. A false result still fills in the command
    /// and argument. These cases show that without a prefix only a bare "rtv" and "nominate"
    /// followed by an argument are accepted.
    /// </summary>
    [Theory]
    [InlineData("!rtv", true, "rtv", "")]
    [InlineData(" rtv ", true, "rtv", "")]
    [InlineData("rtv is lame", false, "rtv", "is lame")]
    [InlineData("/RockTheVote now", true, "rtv", "now")]
    [InlineData("!nom dust  bowl ", true, "nominate", "dust  bowl")]
    [InlineData("nom dust", false, "nominate", "dust")]
    [InlineData("nominate dust", true, "nominate", "dust")]
    [InlineData("unnom", false, "unnominate", "")]
    [InlineData("!votes", true, "votes", "")]
    [InlineData("!mapvote", true, "help", "")]
    [InlineData("!hello", false, "", "")]
    [InlineData("  ", false, "", "")]
    public void ParseCommandNeedsAPrefixExceptForBareRtvAndNominate(string text, bool ok, string cmd, string arg)
    {
        Assert.Equal(ok, VoteLogic.ParseCommand(text, out var gotCmd, out var gotArg));
        Assert.Equal((cmd, arg), (gotCmd, gotArg));
    }

    [Fact]
    public void VoteStatsCountPlaysKeepRecentUniqueAndSurviveSaveLoad()
    {
        var s = new VoteStats();
        // An empty map name is not recorded; "a" played twice counts 2.
        s.Played("a"); s.Played("b"); s.Played("a"); s.Played("");
        Assert.Equal((2, 1), (s.Plays["a"], s.Plays["b"]));
        // Recent is newest first, and each name appears once: replaying "a" moves it back to the
        // front.
        Assert.Equal(new[] { "a", "b" }, s.Recent);
        for (int i = 0; i < 12; i++) s.Played("m" + i);
        s.Played("x\ty\u001f");
        // After twelve more maps plus one, the list holds twelve, so the oldest "a" and "b" fall
        // off the end.
        Assert.Equal(12, s.Recent.Count);
        Assert.Equal("x\ty\u001f", s.Recent[0]);
        Assert.DoesNotContain("a", s.Recent);

        // Tab and U+001F are the save format's separators, so Save turns them into spaces; play
        // counts come back under the changed key.
        var back = VoteStats.Load(s.Save());
        Assert.Equal(s.Recent.Select(n => n.Replace('\t', ' ').Replace('\u001f', ' ')), back.Recent);
        Assert.Equal(s.Plays.Count, back.Plays.Count);
        Assert.Equal((2, 1), (back.Plays["a"], back.Plays["x y "]));

        // Each hand-written line tests one rule: a negative count, a non-numeric count, a key
        // given twice where the last one wins, an unknown line, a line too short to use, and a
        // recent line whose empty entries are skipped.
        var hand = VoteStats.Load("plays\tq\t-1\nplays\tr\tzz\nplays\tk\t3\nplays\tk\t4\njunk\nplays\tshort\nrecent\t\u001f\u001fp");
        Assert.Equal(new[] { new KeyValuePair<string, int>("k", 4) }, hand.Plays);
        Assert.Equal(new[] { "p" }, hand.Recent);
        // Null input loads as empty stats, not as an error.
        Assert.Empty(VoteStats.Load(null).Plays);
    }

    [Fact]
    public void LanProbeAndInfoRoundTripAndRefuseOtherData()
    {
        // Both extreme values, uint.MaxValue and a negative protocol, must survive the round trip.
        byte[] p = LanCore.EncodeProbe(uint.MaxValue, -3);
        Assert.True(LanCore.TryDecodeProbe(p, out uint token, out int proto));
        Assert.Equal((uint.MaxValue, -3), (token, proto));
        byte[] reply = (byte[])p.Clone();
        // Changing the byte at offset 8 is enough for the probe decoder to refuse the packet.
        reply[8] = (byte)'!';
        Assert.False(LanCore.TryDecodeProbe(reply, out _, out _));
        // A probe must have exactly its encoded length: one byte short or one byte extra is
        // refused.
        Assert.False(LanCore.TryDecodeProbe(p.Take(p.Length - 1).ToArray(), out _, out _));
        Assert.False(LanCore.TryDecodeProbe(p.Concat(new byte[1]).ToArray(), out _, out _));
        // A probe padded with zeros still does not parse as a server info packet.
        Assert.False(LanCore.TryDecodeInfo(p.Concat(new byte[40]).ToArray(), out _));

        LanInfo Info() => new LanInfo { Protocol = 9, Version = "1.2.3", Name = new string('n', 100), Host = "hoster", Map = "Island",
            Mode = "Point Match", State = "LOBBY", Bots = "20v20", Players = 3, Max = 16, CycleMaps = 4, GamePort = 7777,
            ServerId = ulong.MaxValue, Password = true, Jip = true, Token = 0xDEADBEEF };
        byte[] data = LanCore.EncodeInfo(Info());
        Assert.True(LanCore.TryDecodeInfo(data, out LanInfo got));
        var exp = Info();
        // The 100-character server name comes back cut to 64 characters.
        exp.Name = new string('n', 64);
        SameFields(exp, got);
        Assert.False(LanCore.TryDecodeInfo(data.Take(data.Length - 1).ToArray(), out got));
        // A failed decode leaves the out value null.
        Assert.Null(got);
        // A packet padded to 2001 bytes is refused as too large.
        Assert.False(LanCore.TryDecodeInfo(data.Concat(new byte[2001 - data.Length]).ToArray(), out _));
        // Encoding accepts these values, and the decoder is what refuses a zero game port, a
        // negative player or max count, and a max above 1000.
        foreach (Action<LanInfo> bad in new Action<LanInfo>[] { i => i.GamePort = 0, i => i.Players = -1, i => i.Max = -1, i => i.Max = 1001 })
        {
            var i = Info(); bad(i);
            Assert.False(LanCore.TryDecodeInfo(LanCore.EncodeInfo(i), out _));
        }
    }

    /// <summary>
    /// The default port, 7777 here, applies when none is given. Surrounding spaces are trimmed.
    /// IPv6 with a port needs brackets, while an unbracketed address with several colons is taken
    /// as IPv6 only when it parses as an IP ("::1" yes, "1:2:3" no). Empty or out-of-range ports,
    /// port 0, empty brackets, non-IP text in brackets, spaces inside the host and a missing host
    /// all fail.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.5", "192.168.1.5", 7777)]
    [InlineData(" host.lan:8000 ", "host.lan", 8000)]
    [InlineData("[::1]:9000", "::1", 9000)]
    [InlineData("[fe80::1]", "fe80::1", 7777)]
    [InlineData("::1", "::1", 7777)]
    [InlineData("host:", null, 0)]
    [InlineData("host:70000", null, 0)]
    [InlineData(":80", null, 0)]
    [InlineData("[::1]x80", null, 0)]
    [InlineData("[::1]:0", null, 0)]
    [InlineData("[]:80", null, 0)]
    [InlineData("[not.ip]:80", null, 0)]
    [InlineData("1:2:3", null, 0)]
    [InlineData("my host", null, 0)]
    [InlineData("", null, 0)]
    public void TryParseAddressAcceptsHostPortAndBracketedIpv6(string s, string host, int port)
    {
        Assert.Equal(host != null, LanCore.TryParseAddress(s, 7777, out string h, out int p));
        if (host != null) Assert.Equal((host, port), (h, p));
    }

    [Fact]
    public void AddressFormattingBroadcastAndRecentList()
    {
        Assert.Equal("h.lan:5", LanCore.FormatAddress("h.lan", 5));
        // IPv6 hosts get brackets, so the formatted text parses back to the same host and port.
        Assert.Equal("[fe80::2]:1234", LanCore.FormatAddress("fe80::2", 1234));
        Assert.True(LanCore.TryParseAddress(LanCore.FormatAddress("fe80::2", 1234), 1, out string h, out int p));
        Assert.Equal(("fe80::2", 1234), (h, p));

        Assert.Equal(new byte[] { 192, 168, 1, 255 }, LanCore.DirectedBroadcast(new byte[] { 192, 168, 1, 5 }, new byte[] { 255, 255, 255, 0 }));
        Assert.Equal(new byte[] { 10, 255, 255, 255 }, LanCore.DirectedBroadcast(new byte[] { 10, 1, 2, 3 }, new byte[] { 255, 0, 0, 0 }));
        // A 16-byte address gives null, as does a missing IP.
        Assert.Null(LanCore.DirectedBroadcast(new byte[16], new byte[16]));
        Assert.Null(LanCore.DirectedBroadcast(null, new byte[4]));

        var recent = new[] { "a:1", "B:2", " ", "b:2", " c:3 ", "d:4" };
        // The new address is trimmed and put first. Matching ignores case, so "a:1" and the later
        // "b:2" drop out. Blank entries are removed, entries are trimmed, and the list is cut to
        // the limit of 3.
        Assert.Equal(new[] { "A:1", "B:2", "c:3" }, LanCore.RememberAddress(recent, " A:1 ", 3));
        // A blank new address is not added; the old list is only cleaned.
        Assert.Equal(new[] { "a:1", "B:2", "c:3", "d:4" }, LanCore.RememberAddress(recent, "  ", 8));
        // The stored list is comma-separated; entries are trimmed and empty ones dropped.
        Assert.Equal(new[] { "a", "b" }, LanCore.SplitRecent(" a , ,b,"));
        Assert.Empty(LanCore.SplitRecent(null));
    }

    [Fact]
    public void MaxPlayersAndRecipientBudgetStayWithinTheirBounds()
    {
        // The max is clamped to 2–250 but never set below the current player count: (10, 12) gives
        // 12, while (10, 400) is still capped at 250.
        foreach (var (n, current, exp) in new[] { (1, 0, 2), (300, 0, 250), (10, 12, 12), (10, 5, 10), (10, 400, 250) })
            Assert.Equal(exp, NetScale.ClampMaxPlayers(n, current));
        // (recipients, upload Mbps, cap KB/s, measured B/s, pending bytes) -> budget
        foreach (var (rec, mbps, cap, rate, pending, exp) in new[] { (50, 10f, 100, 0, 0, 25000), (50, 10f, 16, 0, 0, 16384),
            (50, 10f, 100, 15000, 0, 12000), (50, 10f, 100, 15000, 65537, 6000), (50, 10f, 100, 15000, 65536, 12000),
            (0, 10f, 100, 0, 0, 102400), (1, 0f, 100, 0, 0, 12500), (1000, 10f, 100, 0, 0, 2048) })
            Assert.Equal(exp, NetScale.RecipientBudgetBps(rec, mbps, cap, rate, pending));
    }

    [Fact]
    public void WeightIntervalsAndFreeIdsFollowTheirBands()
    {
        // Weight is 1 inside the near band (the boundary itself is excluded), 0.5 from near up to
        // mid, and 1/far at mid or beyond. A mid below near gives 1/far at 20. A far of 0 gives 1.
        foreach (var (d, near, mid, far, exp) in new[] { (5f, 10f, 50f, 4, 1f), (10f, 10f, 50f, 4, 0.5f), (50f, 10f, 50f, 4, 0.25f),
            (20f, 10f, 5f, 4, 0.25f), (60f, 10f, 50f, 0, 1f) })
            Assert.Equal(exp, NetScale.Weight(d, near, mid, far));
        // 20 Hz gives a 0.05 s interval. The interval never drops below 0.05 s even at 50 Hz,
        // doubles at 128 recipients, and is 1 s at zero rate and at 1 Hz with 640 recipients.
        foreach (var (hz, rec, exp) in new[] { (20f, 10, 0.05f), (50f, 1, 0.05f), (20f, 128, 0.1f), (0f, 1, 1f), (1f, 640, 1f) })
            Assert.Equal(exp, NetScale.GameStateInterval(hz, rec), 5);
        Assert.Equal(new[] { 2f, 3f, 5f }, new[] { 10, 150, 1000 }.Select(NetScale.PingInterval));
        // The lowest unused id from 1 upward is returned; ids must stay below the limit, so 0
        // means none is free.
        Assert.Equal(3, NetScale.FreePlayerId(new ushort[] { 1, 2, 4 }, 100));
        Assert.Equal(0, NetScale.FreePlayerId(new ushort[] { 1, 2 }, 3));
        // With a limit of 1 no id can be handed out.
        Assert.Equal(0, NetScale.FreePlayerId(new ushort[0], 1));
    }

    [Fact]
    public void ScheduleChoosesDueCandidatesHighestFirstWithinBudget()
    {
        // Each call adds a candidate's weight to its accumulator, keyed by Key. Candidates whose
        // total reaches 1 are due, ordered by accumulated value then by key. Due candidates are
        // sent in that order while their size fits the remaining budget, and a sent one's
        // accumulator resets to 0. The due and chosen lists hold positions in the candidate list,
        // not keys, and the return value is the bytes spent.
        SchedCand C(int key, float w, int size) => new SchedCand { Key = key, Weight = w, Size = size };
        var cands = new List<SchedCand> { C(1, 1f, 30), C(2, 0.5f, 30), C(3, 1f, 35), C(5, 1f, 5), C(4, 0.1f, 1) };
        var acc = new Dictionary<int, float> { [3] = 2f };
        var chosen = new List<int>(); var due = new List<int>();
        // Key 1 does not fit after key 3; the smaller key 5 behind it still does.
        Assert.Equal(40, NetScale.Schedule(cands, acc, 40, chosen, due));
        Assert.Equal(new[] { 2, 0, 3 }, due);
        Assert.Equal(new[] { 2, 3 }, chosen);
        // Key 1 was due but not sent, so its total of 1 carries into the next call.
        Assert.Equal((0f, 1f, 0f), (acc[3], acc[1], acc[5]));
        // Keys 2, 3 and 5 tie at 1.0 and go by key.
        Assert.Equal(100, NetScale.Schedule(cands, acc, 100, chosen, due));
        Assert.Equal(new[] { 0, 1, 2, 3 }, due);
        Assert.Equal(new[] { 0, 1, 2, 3 }, chosen);
        Assert.Equal(0.2f, acc[4], 4);

        // A weight of 5000 leaves the accumulator capped at 1000. A total of 0.99995 still counts
        // as due. A zero budget sends nothing.
        NetScale.Schedule(new List<SchedCand> { C(7, 5000f, 10), C(8, 0.99995f, 1) }, acc, 0, chosen, due);
        Assert.Equal(1000f, acc[7]);
        Assert.Equal(2, due.Count);
        Assert.Empty(chosen);
    }

    [Fact]
    public void PingTableAppliesToKnownPlayersAndStaysAligned()
    {
        // Pings outside 0–65535 are clamped when written: 70000 becomes 65535 and -5 becomes 0.
        var sent = new[] { new RvPlayer { Conn = 1, Ping = 70000 }, new RvPlayer { Conn = 2, Ping = 30 }, new RvPlayer { Conn = 3, Ping = -5 } };
        var r = Wire(w => NetScale.WritePings(w, sent));
        var known = new[] { new RvPlayer { Conn = 3, Ping = 9 }, new RvPlayer { Conn = 9, Ping = 9 }, new RvPlayer { Conn = 1 } };
        // Only players whose connection id appears in the table are updated, here 3 and 1; the
        // return value counts those updates. Connection 9 keeps its old ping.
        Assert.Equal(2, NetScale.ReadPings(ref r, known));
        Assert.Equal(new[] { 0, 9, 65535 }, known.Select(p => p.Ping));
        // Every table entry is read even when it matches no player, so the reader ends exactly at
        // the end.
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public void PrimitivesAndStringsRoundTripExactlyOrWithinTheirPrecision()
    {
        // A NaN with a payload, used to check that F32 passes exact bits through rather than a
        // canonical NaN.
        float nan = BitConverter.Int32BitsToSingle(0x7FC00123);
        var r = Wire(w =>
        {
            w.U8(255); w.Bool(true); w.U16(65535); w.I16(-2); w.I32(int.MinValue); w.U64(ulong.MaxValue - 1);
            w.F32(nan); w.F32(1.2345e-30f); w.Half(1.5f); w.Half(0.1f); w.V3(new Vector3(1.1f, -2.2f, 3.3f)); w.V3H(new Vector3(0.5f, -4f, 1000f));
            // Unit stores a clamped 0–1 value in one byte, so 0.5 comes back as 128/255, and -1
            // and 2 clamp to 0 and 1.
            w.Unit(0.5f); w.Unit(-1f); w.Unit(2f);
            // The second argument of Str is a byte limit. Null is written as an empty string, and
            // the 2000-character string falls under the default cap, which returns 1024
            // characters.
            w.Str("abcdef", 3); w.Str("日本", 4); w.Str(null); w.Str(new string('z', 2000));
            // Only the 3000 bytes in the segment's window are written, not the whole 4000-byte
            // array.
            w.Raw(new ArraySegment<byte>(Enumerable.Repeat((byte)9, 4000).ToArray(), 0, 3000));
        });
        Assert.Equal(((byte)255, true, (ushort)65535, (short)-2, int.MinValue, ulong.MaxValue - 1), (r.U8(), r.Bool(), r.U16(), r.I16(), r.I32(), r.U64()));
        Assert.Equal(0x7FC00123, BitConverter.SingleToInt32Bits(r.F32()));
        Assert.Equal(1.2345e-30f, r.F32());
        Assert.Equal(1.5f, r.Half());
        // Half keeps 1.5 exactly but 0.1 only to about three decimals.
        Assert.Equal(0.1f, r.Half(), 3);
        Assert.Equal(new Vector3(1.1f, -2.2f, 3.3f), r.V3());
        var h = r.V3H();
        // V3H keeps 0.5, -4 and 1000 exactly.
        Assert.Equal((0.5f, -4f, 1000f), (h.x, h.y, h.z));
        Assert.Equal((128 / 255f, 0f, 1f), (r.Unit(), r.Unit(), r.Unit()));
        // Strings are cut by bytes, even inside a multibyte character.
        Assert.Equal(("abc", "日\uFFFD", "", 1024), (r.Str(), r.Str(), r.Str(), r.Str().Length));
        // Rest returns everything left and moves the reader to the end.
        var rest = r.Rest();
        Assert.Equal(3000, rest.Count);
        Assert.All(rest, b => Assert.Equal(9, b));
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public void DirAndQuatComeBackNormalisedWithinPrecision()
    {
        // Dir writes a normalised direction, so length 2 comes back as unit length; a zero vector
        // comes back as forward. Each result must be within 1e-3.
        foreach (var d in new[] { new Vector3(2, 0, 0), new Vector3(0, 0, -1), new Vector3(0.3f, -0.8f, 0.5f), new Vector3(0, 1, 0), Vector3.zero })
        {
            Vector3 got = Wire(w => w.Dir(d)).Dir(), exp = d == Vector3.zero ? Vector3.forward : d.normalized;
            Assert.True((got - exp).magnitude < 1e-3f, d + " -> " + got);
        }
        var q = new Quaternion(0.1f, 0.2f, 0.3f, -0.927f);
        // m is the quaternion's length, so the expected result is q normalised.
        float m = Mathf.Sqrt(0.01f + 0.04f + 0.09f + 0.927f * 0.927f);
        // q and -q are the same rotation, and both must decode to the same form: the one with a
        // positive w, whose x, y and z are the negated inputs scaled by 1/m.
        foreach (var sent in new[] { q, new Quaternion(-q.x, -q.y, -q.z, -q.w) })
        {
            Quaternion got = Wire(w => w.Quat(sent)).Quat();
            float err = Math.Abs(got.x + 0.1f / m) + Math.Abs(got.y + 0.2f / m) + Math.Abs(got.z + 0.3f / m) + Math.Abs(got.w - 0.927f / m);
            Assert.True(err < 4e-4f, got.ToString());
        }
        // An all-zero quaternion cannot be normalised and decodes as identity.
        Assert.Equal(Quaternion.identity, Wire(w => w.Quat(new Quaternion(0, 0, 0, 0))).Quat());
    }

    [Fact]
    public void ReadsPastTheEndThrowEndOfStream()
    {
        Assert.Throws<EndOfStreamException>(() => Bytes(1).U16());
        Assert.Throws<EndOfStreamException>(() => Bytes(1, 2, 3).I32());
        Assert.Throws<EndOfStreamException>(() => Bytes(1, 2, 3, 4, 5, 6, 7).U64());
        Assert.Throws<EndOfStreamException>(() => Bytes(1, 2, 3).Dir());
        // The length prefix asks for more bytes than remain, so Str throws instead of returning a
        // short string.
        Assert.Throws<EndOfStreamException>(() => Bytes(5, 0, (byte)'a', (byte)'b').Str());
        // A default reader has no data, so even a single-byte read throws.
        Assert.Throws<EndOfStreamException>(() => default(PReader).U8());
        // After Rest has consumed everything, any further read throws.
        Assert.Throws<EndOfStreamException>(() => { var r = Bytes(1, 2); r.Rest(); r.U8(); });
        var cut = Wire(w => new MatchSettings().Write(w)).Rest();
        // Dropping only the final byte of encoded default settings is enough to make Read throw.
        Assert.Throws<EndOfStreamException>(() => { var r = new PReader(new ArraySegment<byte>(cut.Array, 0, cut.Count - 1)); MatchSettings.Read(ref r); });
    }

    [Fact]
    public void MatchSettingsRoundTripWithCapsClampsAndPasswordMarker()
    {
        // Several values are outside their wire ranges on purpose, such as a max of 300 players, a
        // max ping of 99999 and a cycle index of -5, so that the clamps applied on the round trip
        // can be checked.
        var m = new MatchSettings { LobbyName = "Room é", MapName = "Island", ModeName = "Point Match", MaxPlayers = 300, Bots0 = 3,
            Bots1 = 250, Respawn = 7, GameLength = 2, Night = true, Vis = Visibility.Lan, PasswordHash = "abc123", AllowJip = false,
            AutoBalance = false, TeamSwitch = false, RequireReady = true, AllWeapons = true, UseCycle = true, BotSkill = 2,
            MaxPing = 99999, AutoNext = 400, CycleIndex = -5, VoiceOn = false, VoiceRange = 5, VoiceRadio = false, VoiceDead = 7,
            VoiceEnemies = false, VoiceLobby = false, Vote = new VoteRules { Seconds = 45, Modes = { "a", "b" } } };
        // 513 entries, one over the 512 the format carries.
        for (int i = 0; i < 513; i++) m.Cycle.Add(new CycleEntry { Map = "m" + i, Mode = "tdm", Night = i == 0, Workshop = (ulong)i, ModTitle = "t" + i });
        var r = Wire(m.Write);
        var got = MatchSettings.Read(ref r);
        Assert.Equal(0, r.Remaining);
        // The clone lets the expected values be changed without touching m, which is written again
        // below.
        var exp = m.Clone();
        // The stored ranges: max players 44, max ping 65535, auto-next 255, cycle index 0, voice
        // range at least 10, voice-dead 2. The password hash itself is never sent; only the marker
        // "set" arrives.
        exp.MaxPlayers = 44; exp.MaxPing = 65535; exp.AutoNext = 255; exp.CycleIndex = 0; exp.VoiceRange = 10; exp.VoiceDead = 2; exp.PasswordHash = "set";
        SameFields(exp, got);
        SameFields(m.Vote, got.Vote);
        Assert.Equal(new[] { "a", "b" }, got.Vote.Modes);
        Assert.Equal(512, got.Cycle.Count);
        SameFields(m.Cycle[0], got.Cycle[0]);
        // Both the first and the last kept cycle entry must match field for field.
        SameFields(m.Cycle[511], got.Cycle[511]);

        m.PasswordHash = ""; m.VoiceRange = 5000;
        r = Wire(m.Write);
        got = MatchSettings.Read(ref r);
        // An empty hash arrives as empty, not as the marker, and a voice range of 5000 is capped
        // at 1000.
        Assert.Equal(("", 1000), (got.PasswordHash, got.VoiceRange));
    }

    [Fact]
    public void VoteRulesRoundTripAndClampOnRead()
    {
        // Every field is set away from its default, so any field the round trip loses would fail
        // SameFields.
        var v = new VoteRules { What = VoteWhat.Combined, InLobby = false, AtEnd = false, AutoStart = true, Seconds = 45, MapChoices = 7,
            ModeChoices = 4, SkipRecent = 3, Nominations = 2, Pool = VotePool.Custom, Pick = VotePick.CycleOrder, Tie = VoteTie.FirstListed,
            RandomOption = false, PlayAgain = false, EndEarly = false, ChangeVote = false, LiveResults = false, Rtv = false,
            RtvPercent = 75, RtvDelay = 899, RtvNow = false, OnlyShared = false, Scripted = true, Modes = { "tdm", "ctf" } };
        var r = Wire(v.Write);
        var got = VoteRules.Read(ref r);
        SameFields(v, got);
        Assert.Equal(v.Modes, got.Modes);

        // Out-of-range enums and numbers, plus 40 modes, check how Read clamps values on the way
        // in.
        var bad = new VoteRules { What = (VoteWhat)9, Pool = (VotePool)7, Pick = (VotePick)9, Tie = (VoteTie)9, Seconds = 5, MapChoices = 20,
            ModeChoices = 1, SkipRecent = 9, Nominations = 9, RtvPercent = 5, RtvDelay = 1000 };
        for (int i = 0; i < 40; i++) bad.Modes.Add("m" + i);
        r = Wire(bad.Write);
        got = VoteRules.Read(ref r);
        // Unknown enum values fall back to Off, AllMaps, LeastPlayed and Runoff.
        Assert.Equal((VoteWhat.Off, VotePool.AllMaps, VotePick.LeastPlayed, VoteTie.Runoff), (got.What, got.Pool, got.Pick, got.Tie));
        // Seconds is raised to 10, map choices capped at 9, mode choices raised to 2, skip-recent
        // capped at 5, nominations at 3, RTV percent raised to 10, and RTV delay capped at 900.
        Assert.Equal((10, 9, 2, 5, 3, 10, 900), (got.Seconds, got.MapChoices, got.ModeChoices, got.SkipRecent, got.Nominations, got.RtvPercent, got.RtvDelay));
        // Only the first 32 modes survive, and the reader still ends exactly at the end of the
        // data.
        Assert.Equal(bad.Modes.Take(32), got.Modes);
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public void LaunchInfoModeOptionsAndPlayersRoundTripTheirWireFields()
    {
        var opts = new List<ModeOpt> { new ModeOpt { Id = "i", Type = 1, I = -7, F = 2f }, new ModeOpt { Id = "f", Type = 2, F = 1.5f },
            new ModeOpt { Id = "t", Type = 3, F = 90f }, new ModeOpt { Id = "s", Type = 4, S = "hi" }, new ModeOpt { Id = "b", Type = 5, B = true },
            new ModeOpt { Id = "sp", Type = 6, I = 3 }, new ModeOpt { Id = "x", Type = 9, I = 5, S = "lost" } };
        var li = new LaunchInfo { Map = "Island", Mode = "tdm", ModTitle = "Pack", Night = true, Workshop = 99, Options = opts, CycleIndex = 4 };
        var r = Wire(li.Write);
        var got = LaunchInfo.Read(ref r);
        Assert.Equal(0, r.Remaining);
        // Only each type's own value travels; CycleIndex stays host-side.
        li.CycleIndex = -1; opts[0].F = 0; opts[6].I = 0; opts[6].S = "";
        SameFields(li, got);
        Assert.Equal(opts.Count, got.Options.Count);
        for (int i = 0; i < opts.Count; i++) SameFields(opts[i], got.Options[i]);

        var p = new RvPlayer { Conn = -3, Steam = ulong.MaxValue, Name = "Zed", Team = 2, Ready = true, Ping = 70000, ActorId = 513,
            Loaded = true, VoiceMuted = true, Violations = 4, ChatCount = 9, ReadyWindowStart = 3f };
        r = Wire(p.Write);
        var gotP = RvPlayer.Read(ref r);
        // A ping of 70000 arrives clamped to 65535. Violations, chat count and ready window are
        // not sent; the last comes back as -100.
        p.Ping = 65535; p.Violations = 0; p.ChatCount = 0; p.ReadyWindowStart = -100f;
        SameFields(p, gotP);
        Assert.Equal(0, r.Remaining);
    }

    [Fact]
    public void VoteSnapshotRoundTripsBallotsWithClampsAndMissingPicks()
    {
        // 70000 votes and 300 missing exceed what the snapshot carries, to check clamping on each
        // candidate.
        var b0 = Won(BallotType.Combined, 1, new VoteCandidate { Map = "A", Mode = "tdm", ModTitle = "P", NominatedBy = "bob", Workshop = 5,
            Flags = CandFlags.Nominated | CandFlags.Workshop, Votes = 70000, Missing = 300 }, new VoteCandidate { Map = "B", Votes = 2 });
        b0.Choice[4] = 1;
        var s = new VoteSnapshot { Id = -9, Kind = VoteKind.RockTheVote, Stage = VoteStage.Runoff, SecondsLeft = 12.34f, Eligible = 300, Voted = 4,
            LiveResults = true, ChangeVote = true, Result = "r", Ballots = { b0, Won(BallotType.Mode, -1, Cand("", mode: "ctf")) },
            Mine = { 1 }, NomTitles = { "A", "B" }, NomBy = { "x", "y" }, RtvOn = true, RtvVotes = 3, RtvNeeded = 600, RtvOpensIn = 2.6f,
            MyRtv = true, MyNominations = 1, MaxNominations = 2 };
        var r = Wire(s.Write);
        var got = VoteSnapshot.Read(ref r);
        Assert.Equal(0, r.Remaining);
        // The snapshot's own limits: seconds left rounded to tenths, eligible and RTV-needed
        // capped at 255, and RTV-opens-in rounded to the whole 3.
        s.SecondsLeft = 12.3f; s.Eligible = 255; s.RtvNeeded = 255; s.RtvOpensIn = 3f;
        b0.Cands[0].Votes = 65535; b0.Cands[0].Missing = 255;
        SameFields(s, got);
        // Mine holds one entry per ballot, and -1 fills in for a ballot without a pick.
        Assert.Equal(new[] { 1, -1 }, got.Mine);
        Assert.Equal(s.NomTitles, got.NomTitles);
        Assert.Equal(s.NomBy, got.NomBy);
        // Per-voter choices are not sent with the snapshot.
        Assert.Empty(got.Ballots[0].Choice);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal((s.Ballots[i].Type, s.Ballots[i].Winner, s.Ballots[i].Cands.Count), (got.Ballots[i].Type, got.Ballots[i].Winner, got.Ballots[i].Cands.Count));
            for (int j = 0; j < s.Ballots[i].Cands.Count; j++) SameFields(s.Ballots[i].Cands[j], got.Ballots[i].Cands[j]);
        }
    }

    /// <summary>
    /// When the item is present locally, the local flags decide: not enabled gives Disabled,
    /// enabled but not loaded gives Downloaded, both give Ready. Id 0 gives Ready if present,
    /// otherwise NotOnWorkshop. For a missing item with a real id, the Steam state bits alone give
    /// the state in this table.
    /// </summary>
    [Theory]
    [InlineData(0, true, true, true, 0, WsState.Ready)]
    [InlineData(0, true, false, false, 4, WsState.NotOnWorkshop)]
    [InlineData(5, true, true, true, 16, WsState.Ready)]
    [InlineData(5, true, false, false, 16, WsState.Disabled)]
    [InlineData(5, false, false, false, 20, WsState.Downloading)]
    [InlineData(5, false, false, false, 12, WsState.NeedsUpdate)]
    [InlineData(5, true, true, false, 4, WsState.Downloaded)]
    [InlineData(5, false, false, false, 1, WsState.Queued)]
    [InlineData(5, false, false, false, 32, WsState.Queued)]
    [InlineData(5, false, false, false, 2, WsState.NotSubscribed)]
    public void ClassifyReadsPresenceFirstThenSteamBits(int id, bool found, bool enabled, bool loaded, int steam, WsState exp)
    {
        Assert.Equal(exp, WorkshopCore.Classify((ulong)id, found, enabled, loaded, (uint)steam));
    }

    [Fact]
    public void ClassifyMapStateSetsAndKindText()
    {
        // A map with true as its first argument is Ready whatever the other arguments. A map with
        // no workshop id is NotOnWorkshop even when its flags are set.
        Assert.Equal(WsState.Ready, WorkshopCore.ClassifyMap(true, 0, false, false, false, 0));
        Assert.Equal(WsState.NotOnWorkshop, WorkshopCore.ClassifyMap(false, 0, true, true, true, 0));
        Assert.Equal(WsState.Queued, WorkshopCore.ClassifyMap(false, 5, false, false, false, 1));
        Assert.Equal(WsState.NeedsUpdate, WorkshopCore.ClassifyMap(false, 5, true, true, true, 0));
        // Every enum value is checked, so a new state must be placed deliberately in Done and
        // CanGet.
        foreach (WsState s in Enum.GetValues(typeof(WsState)))
        {
            Assert.Equal(s == WsState.Ready || s == WsState.Downloaded, WorkshopCore.Done(s));
            Assert.Equal(s == WsState.NotSubscribed || s == WsState.Queued || s == WsState.NeedsUpdate, WorkshopCore.CanGet(s));
        }

        string K(WsKind k, byte maps = 0) => WorkshopCore.KindText(new WsItem { Kinds = k, Maps = maps });
        // Current map outranks cycle map and plain map, and other kinds follow after " + ".
        Assert.Equal("CURRENT MAP + WEAPONS", K(WsKind.CurrentMap | WsKind.CycleMap | WsKind.Map | WsKind.Weapons));
        Assert.Equal("MAP CYCLE", K(WsKind.CycleMap | WsKind.Map, 3));
        // With several maps the count is shown, followed by the other kinds in a fixed order.
        Assert.Equal("3 MAPS + VEHICLES + SKINS + MUTATORS + CAMPAIGN", K(WsKind.Map | WsKind.Vehicles | WsKind.Skins | WsKind.Mutators | WsKind.Campaign, 3));
        Assert.Equal("MAP", K(WsKind.Map, 1));
        // An item with no kinds is labelled MOD.
        Assert.Equal("MOD", K(WsKind.None));
    }

    [Fact]
    public void MergeJoinsByIdOrSceneNameAndSortsByRankTitleId()
    {
        WsItem I(ulong id, string title, WsKind k, string map = "", byte maps = 0) => new WsItem { Id = id, Title = title, Kinds = k, MapName = map, Maps = maps };
        // Null entries are skipped. The three id-7 items merge into one. Id-0 items with scene
        // names Lost and LOST merge by name ignoring case. Id-0 items without a scene name stay
        // separate.
        var items = new List<WsItem> { null, I(7, "", WsKind.Weapons), I(7, "Guns", WsKind.Map, "scene_a", 2), I(7, "Other", WsKind.CurrentMap, "scene_b", 1),
            I(9, "beta", WsKind.Skins), I(8, "Beta", WsKind.Skins), I(0, "lost1", WsKind.Map, "Lost"), I(0, "dup", WsKind.Map, "LOST"),
            I(0, "anon2", WsKind.None), I(0, "anon", WsKind.None, null), I(3, "Zeta", WsKind.CycleMap) };
        var m = WorkshopCore.Merge(items);
        // Expected order: current map, then cycle, then plain map, then the items without kinds,
        // then skins. Ties go by title ignoring case ("anon" before "anon2"), then by id, so Beta
        // (8) comes before beta (9).
        Assert.Equal(new[] { "Guns", "Zeta", "lost1", "anon", "anon2", "Beta", "beta" }, m.Select(x => x.Title));
        // The merged id-7 item has all three kinds, 2 maps, the current map's scene name and the
        // first non-empty title.
        Assert.Equal((WsKind.Weapons | WsKind.Map | WsKind.CurrentMap, (byte)2, "scene_b"), (m[0].Kinds, m[0].Maps, m[0].MapName));
        // Merge leaves the input items unchanged.
        Assert.Equal(WsKind.Weapons, items[1].Kinds);
    }

    [Fact]
    public void ItemListRoundTripsUpTo4096()
    {
        // 4097 items, one over the 4096 the list carries.
        var items = Enumerable.Range(0, 4097).Select(i => new WsItem { Id = (ulong)i + 1, Title = "t" + i, MapName = "m", Kinds = WsKind.Map, Maps = 2 }).ToList();
        items[0].Title = new string('x', 200);
        var r = Wire(w => WorkshopCore.WriteItems(w, items));
        var got = WorkshopCore.ReadItems(ref r);
        // The reader still ends exactly, so the extra item is not sent at all.
        Assert.Equal(0, r.Remaining);
        Assert.Equal(4096, got.Count);
        // The 200-character title is cut to 128 characters.
        Assert.Equal(128, got[0].Title.Length);
        SameFields(items[4095], got[4095]);
    }

    [Fact]
    public void PackMetaAndPackMapFitTheBudgetAndUnpackBack()
    {
        // The null entry and the id-0 entry are skipped. The tab and the 70-character title test
        // cleanup and the 60-character title limit; the last title puts a surrogate pair across
        // the cut point.
        var items = new List<WsItem> { null, new WsItem { Id = 0, Title = "none" },
            new WsItem { Id = 11, Kinds = WsKind.Map | WsKind.CurrentMap, Maps = 2, Title = "Big\tMap" },
            new WsItem { Id = 12, Title = new string('x', 70) }, new WsItem { Id = 13, Title = new string('y', 59) + "😀z" } };
        string s = WorkshopCore.PackMeta(items, 10000, out int n);
        // Three entries are packed, and splitting the result on the entry separator gives three
        // parts.
        Assert.Equal((3, 3), (n, s.Split(WorkshopCore.EntrySep).Length));
        var back = WorkshopCore.UnpackMeta(s);
        Assert.Equal(new ulong[] { 11, 12, 13 }, back.Select(x => x.Id));
        Assert.Equal((WsKind.Map | WsKind.CurrentMap, (byte)2, "BigMap"), (back[0].Kinds, back[0].Maps, back[0].Title));
        Assert.Equal(new string('x', 60), back[1].Title);
        Assert.Equal(new string('y', 59), back[2].Title);   // no half of the surrogate pair is kept

        // "11|65|2|BigMap" is 14 bytes; the next entry adds its separator and 67 more.
        foreach (var (budget, fit) in new[] { (13, 0), (14, 1), (81, 1), (82, 2) })
        {
            // n is the number of entries that fit. The budget must cover each entry plus the
            // separator before it: 14 bytes fit the first, and 14 + 1 + 67 = 82 fit the second.
            WorkshopCore.PackMeta(items, budget, out n);
            Assert.Equal(fit, n);
        }
        // A later entry that would fit is not packed once an earlier one did not.
        Assert.Equal("", WorkshopCore.PackMeta(new[] { items[3], new WsItem { Id = 14, Title = "s" } }, 20, out n));
        Assert.Equal(0, n);

        string fs = WorkshopCore.FieldSep.ToString();
        string bad = string.Join(WorkshopCore.EntrySep.ToString(), "abc" + fs + "1" + fs + "1" + fs + "t", "0" + fs + "1" + fs + "1" + fs + "t",
            "5" + fs + "1", "6" + fs + "zz" + fs + "999" + fs + "T");
        // Entries with a non-numeric id, id 0, or too few fields are dropped. Unreadable kinds
        // become None and a map count of 999, past a byte, becomes 0, but the entry is kept.
        Assert.Equal(new[] { (6ul, WsKind.None, (byte)0, "T") }, WorkshopCore.UnpackMeta(bad).Select(x => (x.Id, x.Kinds, x.Maps, x.Title)));
        Assert.Empty(WorkshopCore.UnpackMeta(null));

        // PackMap removes newlines from the title and cuts it to 60 characters, as PackMeta does.
        WorkshopCore.UnpackMap(WorkshopCore.PackMap(42, "Title\nX"), out ulong id, out string title);
        Assert.Equal((42ul, "TitleX"), (id, title));
        WorkshopCore.UnpackMap(WorkshopCore.PackMap(1, new string('q', 70)), out id, out title);
        Assert.Equal(new string('q', 60), title);
        // An unreadable id unpacks as 0 while keeping the title; an id alone gives an empty title;
        // null gives 0 and empty.
        foreach (var (packed, expId, expTitle) in new[] { ("abc" + fs + "T", 0ul, "T"), ("77", 77ul, ""), (null, 0ul, "") })
        {
            WorkshopCore.UnpackMap(packed, out id, out title);
            Assert.Equal((expId, expTitle), (id, title));
        }
    }
}
