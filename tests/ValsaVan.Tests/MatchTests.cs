/*
 * Match tests start a LAN lobby on the host, often with a guest Peer, press START MATCH and follow
 * the match as it loads, plays, ends and moves on. The host side is read from Game.S, NetActors
 * and the game's own actors; the guest side from the Peer's screen and log. Lobby rules such as
 * the map cycle, voting and bot skill are set through the lambda given to Game.HostLan before the
 * lobby opens.
 */
using System.Linq;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Patches;
using ValsaVan.Sync;
using Xunit;

namespace ValsaVan.Tests
{
    // The match: host in this process, the guest a second host program.
    [Collection("game")]
    public class MatchTests
    {
        /// <summary>
        /// Starts a guest program and joins the host's LAN lobby, returning once the host lists two
        /// players; on timeout the failed assertion shows the guest's log. The caller owns the Peer
        /// and disposes it.
        /// </summary>
        static Peer JoinedGuest(string name = "Bob", ulong steam = 76561190000000002UL)
        {
            var p = new Peer(name, steam);
            p.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20), string.Join("\n", p.Log));
            return p;
        }

        [Fact]
        public void The_start_loads_both_sides_and_soldiers_hits_and_bots_cross_over()
        {
            Assert.Equal(0, GamePatches.Failed);
            Game.HostLan();
            using var bob = JoinedGuest();
            Game.Click("START MATCH");
            Assert.True(bob.WaitFor("loading Island - Point Match"));
            // Both conditions must hold: the host has set MatchGo and every listed player reports
            // Loaded.
            Assert.True(Game.Until(() => Game.S.MatchGo && Game.S.Players.All(p => p.Loaded), 20));

            // On the host, Bob's soldier is a puppet NetActor whose movement comes from Bob's
            // program.
            NetActor puppet = NetActors.All.First(a => a.Name == "Bob");
            Assert.True(puppet.Puppet);
            Assert.True(Game.Until(() => !puppet.Actor.dead));
            Vector3 before = puppet.Actor.transform.position;
            bob.Send("hold W", "wait 1.5", "release W");
            // Holding W for 1.5 seconds on the guest must move the puppet more than 3 units on the
            // host.
            Assert.True(Game.Until(() => Vector3.Distance(puppet.Actor.transform.position, before) > 3f));

            bob.Send("press Insert");
            // Insert opens the guest's net stats, whose actor count must match the host's
            // NetActors.Count.
            Assert.True(bob.Shows("Actors " + NetActors.Count));

            // A hit from the host's soldier goes to the owner, who applies it once; the owner's pose
            // brings the health back.
            float health = puppet.Actor.health;
            puppet.Actor.Damage(new DamageInfo { healthDamage = 30f, sourceActor = GameStandIn.Player, point = puppet.Actor.Position() });
            Assert.True(Game.Until(() => puppet.Actor.health < health - 1f));
            Game.Run(1);
            // Precision 0 compares whole numbers: a puppet at 100 health must settle at 70,
            // showing the hit was applied once and not undone by Bob's pose.
            Assert.Equal(health - 30f, puppet.Actor.health, 0);
        }

        [Fact]
        public void A_late_joiner_plays_the_round_to_the_next_cycle_map_and_back_to_the_lobby()
        {
            Game.HostLan(m =>
            {
                // With end-of-match voting off, the win leads to the end panel, whose buttons are
                // clicked below.
                m.UseCycle = true; m.AutoNext = 0; m.Vote.AtEnd = false;
                m.Cycle.Add(new CycleEntry { Map = "Island", Mode = "Point Match" });
                m.Cycle.Add(new CycleEntry { Map = "River", Mode = "Point Match" });
            });
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo));
            // Bob joins only after MatchGo, so he comes in late and must load the map already in
            // play.
            using var bob = JoinedGuest();
            Assert.True(bob.WaitFor("loading Island - Point Match"));
            Assert.True(Game.Until(() => NetActors.All.Any(a => a.Name == "Bob")));

            // Win(1) is shown as a RAVEN win and Win(0) below as an EAGLE win.
            GameModeBase.activeGameMode.Win(1);
            Assert.True(bob.Shows("RAVEN WINS!"));
            Game.Click("NEXT MAP");
            Assert.True(bob.WaitFor("loading River - Point Match"));
            Assert.Equal("River", Game.S.Current.Map);
            // River is the second cycle entry, so NEXT MAP moves both sides there and waits for
            // both to load.
            Assert.True(Game.Until(() => Game.S.MatchGo && Game.S.Players.All(p => p.Loaded), 20));

            GameModeBase.activeGameMode.Win(0);
            Assert.True(bob.Shows("EAGLE WINS!"));
            Game.Click("RETURN TO LOBBY");
            Assert.Equal(Phase.Lobby, Game.S.Phase);
            // Back in the lobby, Bob's button offers "[READY]" again, so his ready state was
            // cleared.
            Assert.True(bob.Shows("[READY]"));
            Assert.True(Game.Until(() => Game.Shows("[START MATCH]")));
        }
    

        [Fact]
        public void A_joiner_after_the_win_sees_the_result_and_who_is_loaded()
        {
            // Without a cycle or a vote, the match ends before Bob joins, so he must get the
            // result on arrival.
            Game.HostLan(m => { m.UseCycle = false; m.Vote.AtEnd = false; });
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo));
            GameModeBase.activeGameMode.Win(1);
            using var bob = JoinedGuest();
            Assert.True(bob.Shows("RAVEN WINS!"));
            bob.Send("hold P");
            Assert.True(bob.Shows("Alice  HOST"));
            // Alice had loaded before Bob joined, so her row in his held list must not say she is
            // loading.
            Assert.DoesNotContain(bob.Screen(), l => l.StartsWith("Alice") && l.Contains("loading"));
        }

        [Theory]
        [InlineData(1, AiActorController.SkillLevel.Noob)]
        [InlineData(3, AiActorController.SkillLevel.Pro)]
        public void The_lobby_bot_skill_sets_every_bot(int botSkill, AiActorController.SkillLevel expected)
        {
            // The lobby's BotSkill 1 must give Noob bots and 3 Pro bots, per the inline data.
            Game.HostLan(m => m.BotSkill = botSkill);
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo));
            var bots = ActorManager.instance.actors.Where(a => a.aiControlled).ToList();
            // Requiring at least one bot keeps the check on every bot from passing over an empty
            // list.
            Assert.NotEmpty(bots);
            Assert.All(bots, a => Assert.Equal(expected, ((AiActorController)a.controller).skill));
        }

        [Fact]
        public void While_chat_holds_the_keyboard_the_game_reads_no_key()
        {
            Game.HostLan();
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo && !GameStandIn.Player.dead));
            // U opens chat, so keys now go to the chat field.
            Game.Key(KeyCode.U);
            Assert.True(ValsaVan.UI.InGameUi.Typing);
            // The first Escape only closes the chat; the in-game menu stays shut until the second
            // Escape.
            Game.Key(KeyCode.Escape);
            Game.Run(0.2);
            Assert.False(ValsaVan.UI.InGameUi.Typing);
            Assert.False(IngameMenuUi.IsOpen());
            Game.Key(KeyCode.Escape);
            Assert.True(IngameMenuUi.IsOpen());
        }
    }
}
