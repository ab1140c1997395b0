/*
 * Runs the plug-in's start through a Peer. One test checks the load log and walks the menus to the
 * host page. The other passes config text that turns the master switch off and checks the menu has
 * no online tile.
 */
using Xunit;

namespace ValsaVan.Tests
{
    // The start, as a user runs it: the host program loads the plug-in into the game.
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void The_program_loads_the_plug_in_with_every_patch_and_opens_the_host_page()
        {
            using var p = new Peer("Carol", 76561190000000003UL);
            Assert.Contains(p.Log, l => l.Contains("Patches applied: 95, failed: 0."));
            // The commands run in order, with a wait step between the ONLINE and HOST GAME clicks.
            p.Send("click PLAY", "click ONLINE", "wait 0.3", "click HOST GAME");
            Assert.True(p.Shows("[CREATE LOBBY]"));
            Assert.Contains("{Lobby name: Carol's ValsaVan match}", p.Screen());
        }

        [Fact]
        public void The_master_switch_off_leaves_the_game_without_the_online_tile()
        {
            // The third argument is config text, and only this key in section [1. General] is set.
            using var p = new Peer("Carol", 76561190000000003UL, "[1. General]\nEnableValsaVan = false\n");
            Assert.Contains(p.Log, l => l.Contains("ValsaVan is disabled in the config"));
            p.Send("click PLAY");
            Assert.True(p.Shows("[CAMPAIGN]"));
            Assert.DoesNotContain("[ONLINE]", p.Screen());
        }
    }
}
