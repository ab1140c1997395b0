using System;
using System.Linq;
using ValsaVan.Net;
using ValsaVan.Sync;
using Xunit;
using Xunit.Abstractions;

namespace ValsaVan.Tests
{
    [Collection("game")]
    public class ZDebugTests
    {
        readonly ITestOutputHelper _o;
        public ZDebugTests(ITestOutputHelper o) { _o = o; }

        [Fact]
        public void Debug_chat()
        {
            Game.HostLan();
            using var bob = new Peer("Bob", 76561190000000002UL);
            bob.JoinLan();
            Assert.True(Game.Until(() => Game.S.Players.Count == 2, 20));
            Game.Run(1);
            bob.Send("press U", "wait 0.3");
            foreach (var l in bob.Screen()) _o.WriteLine("B1: " + l);
            bob.Send("type hello from bob", "wait 0.3");
            foreach (var l in bob.Screen()) _o.WriteLine("B2: " + l);
            bob.Send("press Tab", "wait 0.5");
            Game.Run(1);
            foreach (var l in bob.Screen()) _o.WriteLine("B3: " + l);
            foreach (var l in Game.Screen()) _o.WriteLine("A: " + l);
            foreach (var l in bob.Log.Where(x => x.Contains("rror") || x.Contains("xception"))) _o.WriteLine("BLOG: " + l);
        }
    }
}
