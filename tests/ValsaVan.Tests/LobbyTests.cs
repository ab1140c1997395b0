/*
 * Lobby tests drive the host inside this process through Game and a guest through a Peer running
 * as a second program, then poll both sides until the expected result shows. Each test begins from
 * its own lobby or main menu through Game.HostLan or Game.Fresh. Guest actions go to the Peer as
 * text commands, and Game.Until waits up to a limit instead of a fixed frame count, so the checks
 * allow for network delay. The shared "game" collection keeps xUnit from running these tests in
 * parallel with the other game tests.
 */
using System.Linq;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Security;
using Xunit;

namespace ValsaVan.Tests
{
    // Hosting, joining and the lobby: the host in this process, the guest a second host program.
    [Collection("game")]
    public class LobbyTests
    {
        /// <summary>
        /// Sends a chat line as the host's player: U opens the chat box, the text is typed, a short
        /// run lets the field take it, and Tab sends it, the same keys the guest uses below.
        /// </summary>
        static void Chat(string text)
        {
            Game.Key(KeyCode.U);
            EngineLoop.TypeText(text);
            Game.Run(0.1);
            Game.Key(KeyCode.Tab);
        }

        [Fact]
        public void A_guest_joins_readies_switches_team_and_chats()
        {
            Game.HostLan(m => m.AutoBalance = false);
            using var bob = new Peer("Bob", 76561190000000002UL);
            bob.JoinLan();
            // The host lists Alice and Bob only once the join has completed; this waits up to 20.
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
            RvPlayer b = Game.S.Players.First(p => p.Name == "Bob");
            Assert.True(bob.Shows("Alice  [HOST]"));
            Assert.Contains("Bob", bob.Screen());
            // The guest's own config file now records the address it joined as a recent LAN host.
            Assert.Contains("LanRecent = 127.0.0.1", System.IO.File.ReadAllText(System.IO.Path.Combine(bob.ConfigDir, ValsaVanPlugin.Guid + ".cfg")));

            bob.Send("click READY");
            // Ready is read from the host's record, found by Bob's connection, so this proves the
            // click crossed the network and did not just change Bob's screen.
            Assert.True(Game.Until(() => Game.S.Find(b.Conn).Ready));
            Assert.True(bob.Shows("[NOT READY]"));
            // The team is captured first so the switch can be checked without knowing which side
            // Bob started on.
            byte team = Game.S.Find(b.Conn).Team;
            bob.Send("click SWITCH TEAM");
            Assert.True(Game.Until(() => Game.S.Find(b.Conn).Team != team));

            bob.Send("press U", "type hello from bob", "press Tab");
            Assert.True(Game.Until(() => Game.Shows("Bob: hello from bob")));
            Assert.True(bob.Shows("Bob: hello from bob"));
            Chat("hi bob");
            Assert.True(bob.Shows("Alice: hi bob"));
            // With the limit at 5, for example, "hi bob" and five spam lines make six messages in
            // the window, one more than allowed, so the host shows "Slow down".
            for (int i = 0; i < Cfg.AntiSpamMessagesPer10s.Value; i++) Chat("spam " + i);
            Assert.True(Game.Until(() => Game.Shows("Slow down")));

            // A live edit reaches the guest, and a changed rule asks everyone to ready again.
            Assert.True(Game.S.Find(b.Conn).Ready);
            // Opens the settings, clicks the "<" control picked by "#5" and applies; Bob's screen
            // then shows "BOTS 19 vs 20".
            Game.Click("EDIT SETTINGS", "< #5", "APPLY SETTINGS");
            Assert.True(bob.Shows("BOTS 19 vs 20"));
            Assert.False(Game.S.Find(b.Conn).Ready);
        }

        [Fact]
        public void With_auto_start_the_match_starts_once_every_guest_is_ready()
        {
            // With auto-start on, the one-second run below checks that the match does not start
            // while Bob is still not ready.
            Game.HostLan(m => m.AutoStartReady = true);
            using var bob = new Peer("Bob", 76561190000000002UL);
            bob.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
            Game.Run(1);
            Assert.Equal(Phase.Lobby, Game.S.Phase);
            bob.Send("click READY");
            Assert.True(Game.Until(() => Game.S.Phase != Phase.Lobby, 10));
            Assert.True(bob.WaitFor("loading Island"));
        }

        [Fact]
        public void A_wrong_password_is_refused_with_its_reason()
        {
            Game.Fresh();
            Game.Click("PLAY", "ONLINE", "HOST GAME");
            while (!Game.Shows("LAN (NO STEAM LOBBY)")) Game.Click("<");
            // The text before the colon names the field, here the one labelled "Optional", and the
            // rest is typed into it as the password.
            ValsaVanHost.HostProgram.Type("Optional: secret");
            Game.Run(0.2);
            Game.Click("CREATE LOBBY");
            Assert.True(Game.Until(() => Game.S.Online));
            using var bob = new Peer("Bob", 76561190000000002UL);
            bob.JoinLan("wrong");
            Assert.True(bob.Shows("Wrong password."));
            // A refused guest is never added, so only the host remains listed.
            Assert.Single(Game.S.Players);
        }

        [Fact]
        public void A_kick_tells_the_guest_why_and_a_ban_refuses_the_next_join()
        {
            Game.HostLan();
            using (var bob = new Peer("Bob", 76561190000000002UL))
            {
                bob.JoinLan();
                Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
                // Bob is the only guest, so KICK targets him and OK confirms it.
                Game.Click("KICK", "OK");
                Assert.True(bob.Shows("Kicked by the host."));
                // Bob's program is closed when this block ends, before Eve starts.
                Assert.True(Game.Until(() => Game.S.Players.Count == 1));
            }
            const ulong cheater = 76561190000000066UL;
            using var eve = new Peer("Eve", cheater);
            eve.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20), string.Join("\n", eve.Log));
            // The last argument true makes this kick a ban: the id is then reported by
            // AntiCheat.IsBanned and written to the bans file in the config directory.
            Game.S.Kick(Game.S.Players.First(p => p.Name == "Eve").Conn, "Banned for cheating.", true);
            Assert.True(eve.Shows("Banned for cheating."));
            Assert.True(AntiCheat.IsBanned(cheater));
            Assert.Contains(cheater.ToString(), System.IO.File.ReadAllText(System.IO.Path.Combine(Game.ConfigDir, "ValsaVan_bans.txt")));
            // Eve dismisses the message and waits a second before she tries again.
            eve.Send("click OK", "wait 1");
            eve.JoinLan();
            Assert.True(eve.Shows("You are banned from this host."));
        }
    

        [Fact]
        public void A_LAN_game_shows_in_the_server_browser_of_another_instance()
        {
            Game.HostLan();
            // Bob's config starts with the host's address and port in its recent LAN list, so his
            // browser has this host to list.
            using var bob = new Peer("Bob", 76561190000000002UL, "LanRecent = 127.0.0.1:" + Game.Port + "\n");
            bob.Send("click PLAY", "click ONLINE");
            // The row is named after the host player, and "[1/8]" counts Alice alone.
            Assert.True(bob.Shows("[[LAN] Alice's ValsaVan match]"));
            Assert.Contains("[Island]", bob.Screen());
            Assert.Contains("[1/8]", bob.Screen());
        }
    

        [Fact]
        public void A_Steam_lobby_is_listed_with_its_data_and_a_gone_lobby_cannot_be_joined()
        {
            Game.Fresh();
            Game.Click("PLAY", "ONLINE", "HOST GAME");
            while (!Game.Screen().Contains("PUBLIC")) Game.Click("<");
            Game.Click("CREATE LOBBY");
            Assert.True(Game.Until(() => Game.S.Online && !Game.S.Lan && Game.S.Players.Count == 1));
            // QueryLobbies returns a task that is polled through Game.Until and read only once it
            // has completed.
            var query = Game.S.QueryLobbies();
            Assert.True(Game.Until(() => query.IsCompleted));
            LobbyRow row = Assert.Single(query.Result);
            Assert.Equal(("Alice's ValsaVan match", "Alice", "Island", "lobby", 1, 8, ValsaVanPlugin.ProtocolVersion),
                (row.Name, row.Host, row.Map, row.State, row.Players, row.Max, row.Version));
            ulong id = row.Id;

            // The lobby is closed but its id is kept, so the invite below points at a lobby that
            // no longer exists.
            Game.Click("CLOSE LOBBY", "OK");
            Assert.False(Game.S.Online);
            ValsaVan.UI.OnlineMenu.JoinFromInvite(id);
            Assert.True(Game.Until(() => Game.Shows("The lobby could not be joined")));
            Assert.False(Game.S.Online);
        }
    }
}
