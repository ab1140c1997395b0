/*
 * Hosts LAN matches through the Game helpers and, where a second player is needed, a guest Peer,
 * and checks online combat: the killcam, auto respawn, the end of a Spec Ops round, host-set
 * ballistics, seat ejection from a destroyed vehicle, the host's hit validation and anti-cheat
 * bans. Each test hosts (or, for the ban test, joins) with a settings callback, starts the match
 * through StartAlone or StartWithGuest, then polls with Game.Until instead of counting frames. The
 * "game" collection keeps xUnit from running these tests in parallel with each other, which
 * matters because they share static state such as Game.S, GameStandIn.Player and the HitValidation
 * counters.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValsaVan.Combat;
using ValsaVan.Net;
using ValsaVan.Sync;
using Xunit;

namespace ValsaVan.Tests
{
    // Killcam, respawn, last stand, ballistics and anti-cheat in an online match.
    [Collection("game")]
    public class CombatTests
    {
        // A row of the host's MODE OPTIONS for the lobby's mode.
        static void Opt(MatchSettings m, RmOpt o, float v)
        {
            // The list is keyed by m.ModeName as it stands at the call, so the mode has to be set
            // before Opt is called. Each call appends a new row, so giving the same option twice
            // adds two rows.
            if (!m.ModeOptions.TryGetValue(m.ModeName, out List<ModeOpt> l)) m.ModeOptions[m.ModeName] = l = new List<ModeOpt>();
            var row = new ModeOpt { Id = o.Id };
            ModeOptionsCore.Put(row, o, v);
            l.Add(row);
        }

        static void StartAlone()
        {
            Game.Click("START MATCH");
            // Later steps use GameStandIn.Player directly, so this waits for the match to start
            // and for a living local player to exist, with a limit of 20.
            Assert.True(Game.Until(() => Game.S.MatchGo && GameStandIn.Player != null && !GameStandIn.Player.dead, 20));
        }

        static Peer StartWithGuest(ulong steam, string config = "")
        {
            var p = new Peer("Bob", steam, config);
            // The guest must show up in Game.S.Players, making a count of 2, before START MATCH is
            // clicked, so that it is in the match when it starts. Its log becomes the failure
            // message.
            p.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20), string.Join("\n", p.Log));
            Game.Click("START MATCH");
            // Waits until every player has loaded. The returned Peer belongs to the caller, which
            // disposes of it with using.
            Assert.True(Game.Until(() => Game.S.MatchGo && Game.S.Players.All(x => x.Loaded), 20));
            return p;
        }

        /// <summary>
        /// 200 health damage from a projectile of the attacker's active weapon, landing at the
        /// target's centre. The tests expect this to kill.
        /// </summary>
        static DamageInfo Hit(Actor by, Actor target) => new DamageInfo(DamageInfo.DamageSourceType.Projectile, by, by.activeWeapon)
        { healthDamage = 200f, point = target.CenterPosition() };

        [Fact]
        public void Killed_by_a_recorded_enemy_the_player_sees_the_killcam_and_skips_it()
        {
            Game.HostLan(m => { m.Bots0 = 1; m.Bots1 = 1; });
            StartAlone();
            Actor me = GameStandIn.Player;
            // The settings ask for one bot on each team, so the killer is the bot on the other
            // team.
            Actor killer = ActorManager.instance.actors.First(a => a.aiControlled && a.team != me.team);
            // Play runs before the kill so that the killer is a recorded enemy, as the test's name
            // requires.
            Game.Run(3);
            me.Damage(Hit(killer, me));
            Assert.True(Game.Until(() => Game.Shows(killer.name + " killed YOU"), 5), string.Join("\n", Game.Screen()));
            Assert.True(Game.Shows(Cfg.KillcamSkipKey.Value + " = skip"));
            // The key comes from the config, so the test still holds if the skip key is rebound.
            Game.Key(Cfg.KillcamSkipKey.Value);
            Game.Run(0.2);
            Assert.False(Killcam.Playing);
            Assert.False(Game.Shows("killed YOU"));
        }

        [Fact]
        public void With_auto_spawn_on_a_dead_guest_is_redeployed_without_a_click()
        {
            // With no bots, only the host and the guest are in the match. SpAuto and SpDelay are
            // both set to 1.
            Game.HostLan(m => { m.Bots0 = 0; m.Bots1 = 0; Opt(m, ModeOptionsCore.SpAuto, 1); Opt(m, ModeOptionsCore.SpDelay, 1); });
            using var bob = StartWithGuest(76561190000000402UL);
            NetActor puppet = NetActors.All.First(a => a.Name == "Bob");
            Assert.True(Game.Until(() => !puppet.Actor.dead && !GameStandIn.Player.dead));
            puppet.Actor.Damage(Hit(GameStandIn.Player, puppet.Actor));
            Assert.True(Game.Until(() => puppet.Actor.dead));
            // The guest sends no input after dying, so it has to respawn by itself. The longer
            // limit of 30 leaves room for the spawn delay.
            Assert.True(Game.Until(() => !puppet.Actor.dead, 30));
        }

        [Fact]
        public void Spec_ops_online_ends_only_when_every_player_is_down()
        {
            byte team = 0;
            Game.HostLan(m =>
            {
                // Reads the host's team inside the callback and puts the only bot on the other
                // team, so that bot is the sole defender.
                team = Game.S.MyTeam;
                m.MapName = "Archipelago"; m.ModeName = "Spec Ops"; m.AutoBalance = false;
                m.Bots0 = team == 1 ? 1 : 0; m.Bots1 = team == 0 ? 1 : 0;
            });
            // The guest asks for the host's team by name, with 0 as Eagle and 1 as Raven, the same
            // mapping the WINS text relies on. Auto balance is off, so both players end up on the
            // attacking side.
            using var bob = StartWithGuest(76561190000000403UL, "[1. General]\nPreferredTeam = " + (team == 0 ? "Eagle" : "Raven") + "\n");
            NetActor puppet = NetActors.All.First(a => a.Name == "Bob");
            Actor me = GameStandIn.Player;
            Actor defender = ActorManager.instance.actors.First(a => a.aiControlled && !NetActors.IsPuppet(a));
            Assert.True(Game.Until(() => !puppet.Actor.dead && !me.dead && !defender.dead));

            // Only the host goes down at first: while the guest lives, the game must not be over.
            me.Damage(Hit(defender, me));
            Game.Run(2);
            Assert.True(me.dead);
            Assert.False(GameManager.gameOver);

            puppet.Actor.Damage(Hit(defender, puppet.Actor));
            string wins = (defender.team == 0 ? "EAGLE" : "RAVEN") + " WINS";
            Assert.True(Game.Until(() => Game.Shows(wins)));
            // The guest must see the same result as the host.
            Assert.True(bob.Shows(wins));
        }

        [Fact]
        public void A_shot_online_flies_with_the_hosts_drag_and_wind()
        {
            Game.HostLan(m =>
            {
                m.Bots0 = 0; m.Bots1 = 0;
                // Drag 5, wind 10 toward direction 0 and no gusts. The model below takes direction
                // 0 to mean wind along +z.
                Opt(m, ModeOptionsCore.BDrag, 5); Opt(m, ModeOptionsCore.BWind, 10); Opt(m, ModeOptionsCore.BWindDir, 0); Opt(m, ModeOptionsCore.BGusts, 0);
            });
            StartAlone();
            // The mouse is held for a single frame, so exactly one projectile exists, as Single
            // requires.
            EngineLoop.SetKey(KeyCode.Mouse0, true);
            Game.Frame();
            EngineLoop.SetKey(KeyCode.Mouse0, false);
            Projectile p = Object.FindObjectsOfType<Projectile>().Single();
            Vector3 v = p.velocity;
            for (int i = 0; i < 5; i++)
            {
                Game.Frame();
                // Each frame's own Time.deltaTime is used, so the model steps in the same
                // increments as the game.
                float dt = Time.deltaTime;
                // Five times the base drag, then 10 m/s of wind toward +z, then gravity.
                v = v * BallisticsCore.DragFactor(BallisticsCore.BaseDrag * 5f, v.magnitude, dt) + new Vector3(0f, -9.81f, 10f) * dt;
            }
            // After five frames the modelled velocity must match the projectile's velocity to
            // within 0.01.
            Assert.True((p.velocity - v).magnitude < 0.01f, p.velocity + " vs " + v);
        }

        [Fact]
        public void A_guest_thrown_out_of_a_wreck_is_out_of_its_seat_on_the_host_too()
        {
            Game.HostLan(m => { m.Bots0 = 0; m.Bots1 = 0; });
            using var bob = StartWithGuest(76561190000000405UL);
            NetActor puppet = NetActors.All.First(a => a.Name == "Bob");
            Assert.True(Game.Until(() => !puppet.Actor.dead));
            Vehicle jeep = ActorManager.instance.vehicles.First();
            // Puts the jeep 1.5 units beside the guest's soldier so that the guest's E press gets
            // it a seat.
            jeep.transform.position = puppet.Actor.Position() + new Vector3(1.5f, 0f, 0f);
            Game.Run(1);
            bob.Send("press E");
            Assert.True(Game.Until(() => puppet.Actor.seat != null));
            // 5000 damage from the host player wrecks the jeep. The assert after it checks that
            // the host also clears the guest's seat.
            jeep.Damage(new DamageInfo { healthDamage = 5000f, sourceActor = GameStandIn.Player });
            Assert.True(jeep.dead);
            Assert.True(Game.Until(() => puppet.Actor.seat == null));
        }

        [Fact]
        public void A_guests_hit_counts_only_from_its_own_soldier_and_with_sane_damage()
        {
            Game.HostLan(m => { m.Bots0 = 0; m.Bots1 = 1; });
            using var bob = StartWithGuest(76561190000000406UL);
            NetActor shooter = NetActors.All.First(a => a.Name == "Bob"), bot = NetActors.All.First(a => !a.IsPlayer);
            Assert.True(Game.Until(() => !shooter.Actor.dead && !bot.Actor.dead));
            // Puts the bot 60 units along x, so a real shot from the shooter's own position is far
            // from the bot.
            bot.Actor.transform.position = shooter.Actor.Position() + new Vector3(60f, 0f, 0f);
            Game.Run(1);
            RvPlayer from = Game.S.Players.First(p => p.Name == "Bob");
            // Builds a DamageReq as the guest would send it, serialises it, and feeds it to the
            // host's handler as coming from Bob. A rise in HitValidation.Accepted is what counts
            // as acceptance.
            bool Accepted(Vector3 origin, float balance)
            {
                int before = HitValidation.Accepted;
                var w = new PWriter();
                new DamageReq { Attacker = shooter.Id, Target = bot.Id, Health = 10f, Balance = balance, Dir = Vector3.forward,
                                Point = bot.Actor.CenterPosition(), Origin = origin }.Write(w);
                var r = new PReader(w.Segment);
                HitValidation.ServerReceiveDamageRequest(from, ref r);
                return HitValidation.Accepted > before;
            }
            // A hit fired from the shooter's own centre with balance 10 is accepted.
            Assert.True(Accepted(shooter.Actor.CenterPosition(), 10f));
            // The same hit fired from 2 units beside the bot, away from the shooter, is rejected,
            // and the recorded reason is "origin".
            Assert.False(Accepted(bot.Actor.CenterPosition() - new Vector3(2f, 0f, 0f), 10f));
            Assert.Equal("origin", HitValidation.LastReject);
            // A NaN balance and an oversized balance of 1e9 are both refused.
            Assert.False(Accepted(shooter.Actor.CenterPosition(), float.NaN));
            Assert.False(Accepted(shooter.Actor.CenterPosition(), 1e9f));
        }

        [Fact]
        public void A_health_edit_reported_to_a_banning_host_bans_the_player_for_good()
        {
            // Here the test process is the guest, and the Peer is the host. The host's config sets
            // Action to Ban with a threshold of 5 violations.
            Game.Fresh();
            using var host = new Peer("Hank", 76561190000000404UL, "[6. AntiCheat]\nAction = Ban\nMaxViolationsBeforeAction = 5\n");
            host.HostLan();
            Game.JoinLan();
            Assert.True(Game.Until(() => Game.S.Online && Game.S.Players.Count == 2, 20));
            host.Send("click START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo && GameStandIn.Player != null && !GameStandIn.Player.dead, 20));
            Game.Run(1);

            // Writes health straight onto the player without going through damage or healing, so
            // that the client detector reports a memory edit.
            GameStandIn.Player.health = 250f;
            Assert.True(Game.Until(() => Game.Shows("Anti-cheat: client detector: health memory edit")));
            Assert.False(Game.S.Online);
            // The host's ban file must hold the guest's Steam ID followed by "# Alice banned".
            Assert.Contains(Game.SteamId + " # Alice banned", File.ReadAllText(Path.Combine(host.ConfigDir, "ValsaVan_bans.txt")));

            // A second join to the same host is refused with the ban message, and the guest stays
            // offline.
            Game.JoinLan();
            Assert.True(Game.Until(() => Game.Shows("You are banned from this host.")));
            Assert.False(Game.S.Online);
        }
    }
}
