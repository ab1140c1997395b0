/*
 * Menu tests work the host's pages by label through Game.Click and Game.Key, then check the shown
 * text, the files in the config directory and the values in Cfg. Some start from the main menu
 * through Game.Fresh, some from a hosted lobby, and a few add a guest Peer started with its own
 * config text. The helpers below press a single row's arrow, send chat, join a guest and walk
 * through a set of tabs.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValsaVan.Net;
using ValsaVanHost;
using Xunit;

namespace ValsaVan.Tests
{
    // The ONLINE page, its settings pages and the overlay in a match.
    [Collection("game")]
    public class MenuTests
    {
        // Clicks one row's arrow, as the mouse does where several rows share the label "<" or ">".
        static void Step(string row, string arrow)
        {
            // Takes the first active Transform named after the row across all roots, then the
            // first active button in it whose label equals the arrow, and invokes its onClick
            // directly; First throws if either is missing. The short run lets the page redraw.
            Transform r = EngineLoop.Roots.SelectMany(g => g.GetComponentsInChildren<Transform>(false)).First(t => t.name == row);
            r.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text == arrow).onClick.Invoke();
            Game.Run(0.1);
        }

        /// <summary>
        /// Same keys as a player: U opens chat, the text is typed, and Tab sends it.
        /// </summary>
        static void Chat(string text)
        {
            Game.Key(KeyCode.U);
            EngineLoop.TypeText(text);
            Game.Run(0.1);
            Game.Key(KeyCode.Tab);
        }

        /// <summary>
        /// The config text is handed to the Peer, as Dave's preferred team is below.
        /// </summary>
        static Peer Joined(string name, ulong steam, string config = "")
        {
            var p = new Peer(name, steam, config);
            p.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20), string.Join("\n", p.Log));
            return p;
        }

        // Clicks each tab in turn: its own text shows and every other tab's is hidden.
        static void Tabs(params (string Tab, string Text)[] tabs)
        {
            foreach (var t in tabs)
            {
                Game.Click(t.Tab);
                // The comparison reads as (o.Tab == t.Tab) == Game.Shows(o.Text), so each text
                // must show exactly when its own tab was clicked and be hidden for every other
                // tab.
                foreach (var o in tabs) Assert.True(o.Tab == t.Tab == Game.Shows(o.Text), t.Tab + " / " + o.Text);
            }
        }

        [Fact]
        public void The_online_page_switches_its_tabs_and_back_leaves_it()
        {
            Game.Fresh();
            Game.Click("PLAY", "ONLINE");
            // These are the ONLINE page's tabs; the list below holds the tabs under HOST GAME.
            Tabs(("HOST GAME", "[CREATE LOBBY]"), ("PREFERENCES", "PERSONAL PREFERENCES"), ("SERVER BROWSER", "[DIRECT CONNECT]"));
            Game.Click("HOST GAME");
            Tabs(("RULES", "JOIN IN PROGRESS"), ("MODE OPTIONS", "OPTIONS FOR"), ("MAP CYCLE", "INSTALLED MAPS"), ("VOTING", "VOTE AT MATCH END"), ("GENERAL", "LOBBY NAME"));
            // Escape from the host page leads back to the server browser, known by "[DIRECT
            // CONNECT]".
            Game.Key(KeyCode.Escape);
            Assert.True(Game.Shows("[DIRECT CONNECT]"));

            Game.HostLan();
            // Once a lobby is hosted, the browser and host tabs are gone and the lobby's own tabs
            // take their place.
            Assert.False(Game.Shows("[SERVER BROWSER]") || Game.Shows("[HOST GAME]"));
            Tabs(("VOTE", "[START VOTE]"), ("PREFERENCES", "PERSONAL PREFERENCES"), ("LOBBY", "[CLOSE LOBBY]"));
            // Escape inside a lobby asks before closing it, and OK below disconnects it.
            Game.Key(KeyCode.Escape);
            Assert.True(Game.Shows("Close this lobby? Everyone will be disconnected."));
            Game.Click("OK");
            Assert.False(Game.S.Online);
            Assert.True(Game.Shows("[DIRECT CONNECT]"));
            // A further Escape leaves ONLINE for the main menu, known by "[CAMPAIGN]".
            Game.Key(KeyCode.Escape);
            Assert.True(Game.Shows("[CAMPAIGN]"));
            Assert.False(Game.Shows("[SERVER BROWSER]"));
        }

        [Fact]
        public void A_map_cycle_saved_under_a_name_loads_back_after_clear()
        {
            Game.Fresh();
            // CLEAR empties the cycle first, so only the two maps added below are saved.
            Game.Click("PLAY", "ONLINE", "HOST GAME", "MAP CYCLE", "CLEAR");
            foreach (string map in new[] { "River", "Desert Outpost" })
            {
                // Each map is found with the search field and added to the cycle in order.
                HostProgram.Type("Search maps / mods...: " + map);
                Game.Run(0.1);
                Game.Click("ADD");
            }
            HostProgram.Type("Cycle name: Weekend Ops");
            Game.Run(0.1);
            Game.Click("SAVE");
            // The cycle is saved as a text file named after it, inside ValsaVan_MapCycles in the
            // config directory.
            string file = Path.Combine(Game.ConfigDir, "ValsaVan_MapCycles", "Weekend Ops.txt");
            // One line per entry with tab-separated fields; the workshop map's line has further
            // fields ending with its pack title.
            Assert.Contains("River\tPoint Match", File.ReadAllText(file));
            Assert.Contains("Desert Outpost\tPoint Match\t0\t2871134023\tDesert Outpost Pack", File.ReadAllText(file));
            Assert.Contains("Weekend Ops", Game.Screen());

            // After CLEAR leaves the cycle empty, LOAD restores both entries in their saved order.
            Game.Click("CLEAR");
            Assert.True(Game.Shows("MAP CYCLE (0)"));
            Game.Click("LOAD");
            Assert.True(Game.Shows("MAP CYCLE (2)"));
            Assert.True(Game.Shows("1. River") && Game.Shows("2. Desert Outpost"));

            Game.Click("CLEAR", "RULES");
            Step("MAP CYCLE", ">");
        }

        [Fact]
        public void A_preference_changed_on_the_page_is_saved_to_the_config_file()
        {
            Game.Fresh();
            string cfg = Path.Combine(Game.ConfigDir, ValsaVanPlugin.Guid + ".cfg");
            Game.Click("PLAY", "ONLINE", "PREFERENCES");
            // One step right from Auto chooses Eagle, and the change is written to the config file
            // at once.
            Step("PREFERRED TEAM", ">");
            Assert.Contains("EAGLE", Game.Screen());
            Assert.Contains("PreferredTeam = Eagle", File.ReadAllText(cfg));

            // INSERT is the button showing the net stats key, and clicking it waits for a new key.
            Game.Click("INSERT");
            Assert.True(Game.Shows("PRESS A KEY..."));
            // R is refused because the game's Reload control uses it, and the page keeps waiting,
            // so N is taken next.
            Game.Key(KeyCode.R);
            Assert.True(Game.Shows("R is not available (Ravenfield control (Reload))"));
            Game.Key(KeyCode.N);
            Assert.True(Game.Until(() => Game.Shows("[N]")));
            Assert.Contains("NetStatsKey = N", File.ReadAllText(cfg));

            // Reset brings back Auto and Insert and writes them to the file.
            Game.Click("RESET TO DEFAULTS", "OK");
            Assert.Contains("PreferredTeam = Auto", File.ReadAllText(cfg));
            Assert.Contains("NetStatsKey = Insert", File.ReadAllText(cfg));
        }

        [Fact]
        public void A_hotkey_on_a_game_control_moves_when_the_menu_installs()
        {
            Game.Boot();
            // VoteKey is set to R, a key the game uses, after Boot and before the menu is
            // installed by Fresh.
            Cfg.VoteKey.Value = KeyCode.R;
            Game.Fresh();
            Assert.True(Game.Until(() => Cfg.VoteKey.Value != KeyCode.R));
            // On install the clashing key is moved to K, a notice shows the move, and the file is
            // updated.
            Assert.Equal(KeyCode.K, Cfg.VoteKey.Value);
            Assert.True(Game.Until(() => Game.Shows("Vote key: R -> K (Ravenfield control (Reload))"), 20));
            Assert.Contains("VoteKey = K", File.ReadAllText(Path.Combine(Game.ConfigDir, ValsaVanPlugin.Guid + ".cfg")));
        }

        [Fact]
        public void The_match_overlay_shows_name_tags_net_stats_the_held_player_list_and_the_end_panel()
        {
            // With end voting off, the win below goes straight to the end panel.
            Game.HostLan(m => m.Vote.AtEnd = false);
            using var bob = Joined("Bob", 76561190000000021UL);
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo, 20));
            // Bob's name tag shows on the host screen once his soldier is in the match.
            Assert.True(Game.Until(() => Game.Screen().Contains("Bob")));

            Game.Key(Cfg.NetStatsKey.Value);
            // The host's net stats line shows the LAN transport and the UDP port the lobby uses.
            Assert.True(Game.Until(() => Game.Shows("Transport LAN (UDP " + Game.Port + ")")));
            Assert.True(Game.Shows("Players 2"));
            Assert.True(Game.Shows("ValsaVan 1.7.1  HOST"));

            // The player list shows only while its key is held, so the key is pressed, the screen
            // is read, and the key is released before any assert can fail.
            EngineLoop.SetKey(Cfg.PlayerListKey.Value, true);
            Game.Run(0.2);
            string list = string.Join("\n", Game.Screen());
            EngineLoop.SetKey(Cfg.PlayerListKey.Value, false);
            Assert.Contains("PLAYERS  (2/", list);
            Assert.Contains("Alice  HOST", list);
            // Bob's row carries a ping in milliseconds in place of HOST.
            Assert.Matches(@"Bob  \d+ ms", list);

            GameModeBase.activeGameMode.Win(0);
            Game.Run(0.3);
            Assert.True(Game.Shows("EAGLE WINS!"));
            Assert.True(Game.Shows("[PLAY AGAIN]") && Game.Shows("[RETURN TO LOBBY]"));
            // The end panel also names the next match: the current map in Point Match.
            Assert.True(Game.Shows("Next: " + Game.S.Current.Map + " - POINT MATCH"), string.Join("\n", Game.Screen()));
            Assert.True(bob.Shows("EAGLE WINS!"));
            // Bob sees the result but not PLAY AGAIN, which only the host gets.
            Assert.DoesNotContain("[PLAY AGAIN]", bob.Screen());
        }

        [Fact]
        public void A_guest_holding_push_to_talk_is_heard_until_muted()
        {
            // Dave joins Alice's team, so he spawns within voice range of her.
            Game.HostLan(m => m.AutoBalance = false);
            using var dave = Joined("Dave", 76561190000000022UL, "[1. General]\nPreferredTeam = Eagle\n");
            Game.Click("START MATCH");
            Assert.True(Game.Until(() => Game.S.MatchGo, 20));

            // Holding push-to-talk on Dave's side marks his row with "((·))" on the host and puts
            // him in VoiceChat.Talking.
            dave.Send("hold " + Cfg.VoicePushToTalkKey.Value);
            Assert.True(Game.Until(() => Game.Shows("Dave  ((·))")), string.Join("\n", Game.Screen()));
            Assert.Contains(VoiceChat.Talking(), t => t.Key.Name == "Dave");

            // The /mute chat command mutes Dave for the host's player only, as its reply says.
            Chat("/mute Dave");
            Assert.True(Game.Until(() => Game.Shows("Muted Dave for you")));
            // A second later nobody is talking and the marker is gone.
            Game.Run(1);
            Assert.Empty(VoiceChat.Talking());
            Assert.False(Game.Shows("Dave  ((·))"));
            dave.Send("release " + Cfg.VoicePushToTalkKey.Value);
        }

        [Fact]
        public void A_lobby_on_a_map_the_client_lacks_blocks_ready()
        {
            Game.Fresh();
            ModInformation pack = ModManager.instance.mods.First(m => m.title == "Desert Outpost Pack");
            // The pack is turned off on the host, and the finally block turns it back on so later
            // tests still have the map.
            pack.enabled = false;
            try
            {
                using var carol = new Peer("Carol", 76561190000000023UL);
                // Carol hosts with the workshop entry added to her cycle, so her lobby starts on a
                // map the host lacks.
                carol.Send("click PLAY", "click ONLINE", "wait 0.3", "click HOST GAME", "click MAP CYCLE", "click WORKSHOP", "click ADD", "click GENERAL", "click <");
                Assert.True(carol.Shows("Starts with MAP CYCLE entry 1: Desert Outpost"));
                Assert.True(carol.Shows("LAN (NO STEAM LOBBY)"));
                carol.Send("click CREATE LOBBY");
                Assert.True(carol.Shows("[CLOSE LOBBY]"));

                // Here the host process joins Carol's lobby as the guest.
                Game.JoinLan();
                Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
                // The guest lists one missing item and the reason: the pack is installed but off.
                Assert.True(Game.Until(() => Game.Shows("[MISSING CONTENT (1)]")), string.Join("\n", Game.Screen()));
                Assert.True(Game.Shows("Installed but turned off in MODS"));
                Assert.True(Game.Shows("[GET THE MAP FIRST]"));
                // The click reports false, and the host's own player stays not ready.
                Assert.False(HostProgram.Click("GET THE MAP FIRST"));
                Assert.False(Game.S.Me.Ready);
            }
            finally { pack.enabled = true; }
        }
    }
}
