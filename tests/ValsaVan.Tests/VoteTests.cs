/*
 * Drives map votes through the static Game driver as the local player and through Peer objects as
 * other players. It reads results straight from VoteManager's static state and the match settings.
 * Each test sets up the match in the HostLan callback, clicks screens or types chat, and waits
 * with Game.Until. The game collection makes xUnit run these tests one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValsaVan.Net;
using Xunit;

namespace ValsaVan.Tests
{
    // Map votes: in the lobby, at match end, and rocked mid-match with nominations, through the
    // screens and the chat as the players use them.
    [Collection("game")]
    public class VoteTests
    {
        /// <summary>
        /// Builds the guest Bob, joins over LAN, and waits up to 20 for the host to count two
        /// players, with Bob's log as the failure message. The caller disposes the Peer.
        /// </summary>
        static Peer JoinedGuest(ulong steam)
        {
            var p = new Peer("Bob", steam);
            p.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20), string.Join("\n", p.Log));
            return p;
        }

        /// <summary>
        /// Types chat as the local player with the same keys the guests send as commands: U, the
        /// text, a 0.1 run, then Tab.
        /// </summary>
        static void Chat(string text)
        {
            Game.Key(KeyCode.U);
            EngineLoop.TypeText(text);
            Game.Run(0.1);
            Game.Key(KeyCode.Tab);
        }

        /// <summary>
        /// Returns candidate i's label on the first ballot, numbered from 1 and followed by two
        /// spaces. For i = 0 it is "1.  " plus the title, which serves both as the host's button
        /// and, in brackets, as text on Bob's screen.
        /// </summary>
        static string Row(int i) => (i + 1) + ".  " + VoteManager.View.Ballots[0].Cands[i].Title(VoteManager.View.Ballots[0].Type);

        [Fact]
        public void A_lobby_vote_from_both_sides_sets_the_lobby_map_and_mode()
        {
            Game.HostLan(m =>
            {
                // EndEarly is off, so the test ends the vote itself with END NOW after both
                // ballots. The single listed mode is what the result sets.
                m.UseCycle = false; m.Vote.What = VoteWhat.Combined; m.Vote.EndEarly = false;
                m.Vote.Modes = new List<string> { "Spec Ops" };
            });
            using var bob = JoinedGuest(76561190000000191UL);
            bob.Send("click VOTE");
            Game.Click("VOTE", "START VOTE");
            Assert.True(VoteManager.Active);
            string map = VoteManager.View.Ballots[0].Cands[0].Map, row = Row(0);
            Assert.True(bob.Shows("[" + row + "]"));

            Game.Click(row);
            bob.Send("click " + row);
            Assert.True(Game.Until(() => VoteManager.View.Voted == 2));
            Game.Click("END NOW");
            Assert.Equal(map, Game.S.Settings.MapName);
            Assert.Equal("Spec Ops", Game.S.Settings.ModeName);
            bob.Send("click LOBBY");
            Assert.True(bob.Shows(map + "   |   SPEC OPS"));
        }

        [Fact]
        public void After_a_lobby_vote_a_later_host_change_of_the_map_is_what_START_MATCH_loads()
        {
            Game.HostLan(m => { m.UseCycle = false; m.Vote.What = VoteWhat.Map; m.Vote.EndEarly = false; });
            Game.Click("VOTE", "START VOTE");
            Game.Click(Row(0), "END NOW");
            Assert.True(VoteManager.HasPending);
            // Picks whichever of River and Island is not the voted map, so the later change is
            // visible.
            string other = new[] { "River", "Island" }.First(x => x != Game.S.Settings.MapName);
            MatchSettings m = Game.S.Settings.Clone();
            m.MapName = other;
            Game.S.HostUpdateSettings(m);
            Game.Click("LOBBY", "START MATCH");
            Assert.True(Game.Until(() => Game.S.InGame));
            Assert.Equal(other, Game.S.Current.Map);
        }

        [Fact]
        public void The_hosts_escape_stops_a_vote_results_load_countdown_and_nothing_else()
        {
            // AutoStart makes the ended vote begin a load countdown, which Escape is expected to
            // cancel.
            Game.HostLan(m => { m.UseCycle = false; m.Vote.What = VoteWhat.Map; m.Vote.EndEarly = false; m.Vote.AutoStart = true; });
            Game.Click("VOTE", "START VOTE");
            Game.Click(Row(0), "END NOW");
            Assert.True(VoteManager.CountingDown);
            Game.Key(KeyCode.Escape);
            Assert.False(VoteManager.HasPending);
            // After 6 more the phase is still Lobby and no close-lobby prompt appears, so Escape
            // only stopped the countdown.
            Game.Run(6);
            Assert.Equal(Phase.Lobby, Game.S.Phase);
            Assert.False(Game.Shows("Close this lobby?"));
        }

        [Fact]
        public void A_guest_reports_the_map_it_lacks_to_each_host_it_joins_in_turn()
        {
            Game.Boot();
            ModInformation pack = ModManager.instance.mods.First(m => m.title == "Desert Outpost Pack");
            // With the pack off, the local game lacks Desert Outpost, which each host's ballot
            // must then show as missing.
            pack.enabled = false;
            Cfg.WorkshopWindow.Value = false;   // the missing-content window stays unseen for the other tests
            try
            {
                // Each new host's first vote has the same id.
                for (ulong i = 0; i < 2; i++)
                {
                    Game.Fresh();
                    using var hank = new Peer("Hank", 76561190000000193UL + i);
                    hank.HostLan();
                    Game.JoinLan();
                    Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
                    hank.Send("click VOTE", "wait 0.3", "click START VOTE");
                    // On the second pass the report must still reach the new host, even though its
                    // vote has the same id as the first.
                    Assert.True(Game.Until(() => VoteManager.View.Ballots.SelectMany(b => b.Cands).Any(c => c.Map == "Desert Outpost" && c.Missing == 1), 15));
                }
            }
            finally { pack.enabled = true; Cfg.WorkshopWindow.Value = true; }
        }

        [Fact]
        public void The_win_opens_the_end_of_match_vote_and_its_winner_loads()
        {
            Game.HostLan(m => { m.UseCycle = false; m.Vote.AtEnd = true; m.Vote.What = VoteWhat.Combined; });
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo));

            // Win(1) ends the running match, and with AtEnd set this opens the end-of-match vote.
            GameModeBase.activeGameMode.Win(1);
            Assert.True(Game.Until(() => Game.Shows("END OF MATCH VOTE")));
            string map = VoteManager.View.Ballots[0].Cands[1].Map;
            Game.Click(Row(1));
            // Mine holds the local choice for each ballot, and index 1 is the clicked row.
            Assert.Equal(1, VoteManager.View.Mine[0]);
            Assert.True(Game.Until(() => Game.S.Current?.Map == map && Game.S.MatchGo, 15));
        }

        [Fact]
        public void Nominations_and_rtv_from_the_chat_start_a_vote_offering_the_nominated_map_first()
        {
            // RtvDelay is 0, so rtv works right after the start, and Island is the current map.
            Game.HostLan(m => { m.UseCycle = false; m.MapName = "Island"; m.Vote.RtvDelay = 0; m.Vote.SkipRecent = 0; });
            using var bob = JoinedGuest(76561190000000192UL);
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo && Game.S.Players.All(p => p.Loaded), 20));

            bob.Send("press U", "type !nominate River", "press Tab");
            Assert.True(Game.Until(() => Game.Shows("Bob nominated River for the next vote.")));
            Assert.True(Game.Until(() => VoteManager.View.NomTitles.Contains("River")));
            bob.Send("press U", "type !rtv", "press Tab");
            // With two players, one rtv is only half, so no vote starts until the host's own rtv
            // below.
            Assert.True(bob.Shows("Bob wants to change the map (1/2)"));
            Assert.False(VoteManager.Active);

            Chat("!rtv");
            Assert.True(Game.Until(() => VoteManager.Active));
            Assert.Equal(VoteKind.RockTheVote, VoteManager.View.Kind);
            VoteCandidate first = VoteManager.View.Ballots[0].Cands[0];
            Assert.Equal("River", first.Map);
            // The nominated map leads the first ballot and carries the Nominated flag.
            Assert.True(first.Is(CandFlags.Nominated));
            Assert.True(bob.Shows("the players rocked the vote"));
        }
    }
}
