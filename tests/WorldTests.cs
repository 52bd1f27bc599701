// Together in the world: guests follow the host between scenes, loadout readiness, the zone vote, ghosts, the round gate, the world running on.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class WorldTests
    {
        // The `world` print (the 3D view as text).
        static string World(GameProcess p) => p.World();

        static string WaitWorld(GameProcess p, string pattern, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string w = World(p);
                if (Regex.IsMatch(w, pattern)) return w;
                if (DateTime.UtcNow > until) throw new TimeoutException($"world never matched '{pattern}':\n{w}");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void GuestsFollowHostFromMapToRoundAndMenu_VoteReadinessGhostsGatePickPauseProMidRunJoin_WorldRunsOnFocusAndEsc()
        {
            using var h = GameProcess.Start("Hana");
            using var g = GameProcess.Start("Gus");
            using var c = GameProcess.Start("Cleo");
            string code = h.HostLan();
            g.JoinByCode(code);
            g.WaitFor("Connected as player 2");

            // 13: the guest follows onto the zone map; its start button only suggests (15: list and markers on both sides).
            h.Send("click CLOSE", "click START");
            g.WaitFor("Following host onto the zone map");
            g.WaitFor("[scene] Overworld");
            g.WaitScreen("[SUGGEST]");
            g.Send("drive 0 60", "wait 1.5", "click SUGGEST");
            var gm = g.WaitScreen("P2 Gus suggests Tundra");
            Assert.Contains("You suggested Tundra - the host picks where to go", gm);
            Assert.Contains("P2 Gus", gm);                       // the marker over the zone
            var hm = h.WaitScreen("P2 Gus suggests Tundra");
            Assert.Contains("P2 Gus", hm);
            Assert.Contains("[GO]", hm);
            Assert.DoesNotContain("[scene] MAIN SCENE", g.Output);
            // 16 on the map: the host's tower shows on the guest where the host drives (onto the desert).
            h.Send("drive 60 0");
            WaitWorld(g, @"ghost WN_MapTower_0 \(60\.0, 1\.5, 0\.0\)");
            WaitWorld(h, @"zone desert");

            // 13: the run, in the host's zone with the host's seed.
            h.Send("click GO");
            string seed = Regex.Match(h.WaitFor("Starting run: desert (seed "), @"seed (\d+)").Groups[1].Value;
            g.WaitFor("Following host into Desert");
            g.WaitFor("Map seed set to " + seed);
            h.WaitFor("[scene] MAIN SCENE");

            // 14: Start Run waits for the guest still choosing and names them; pressing again forces it.
            h.Send("click START RUN");
            h.WaitScreen("Waiting for: Gus  -  press Start Run again to start anyway");
            Assert.Contains("round=off", World(h));
            h.Send("click START RUN");
            h.WaitFor("Host forced the start");
            g.WaitFor("Host started the round - starting mine");

            // 17: the round starts frozen with sync rows; READY / F on both, 3-2-1, go.
            h.WaitFor("Round started frozen - waiting for everyone to sync");
            g.WaitFor("World synced with the host");
            Assert.Contains("Synced", g.WaitScreen("Everyone is synced - press READY (or F)"));
            h.WaitScreen("Everyone is synced - press READY (or F)");
            Assert.Contains("timeScale 0", World(h));
            Assert.Contains("timeScale 0", World(g));
            g.Send("press F");
            h.Send("press F");
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!h.Screen().Any(l => l == "2" || l == "1"))
                Assert.True(DateTime.UtcNow < until, "no countdown on screen:\n" + h.Tail());
            h.WaitFor("Go!");
            g.WaitFor("Go!");
            WaitWorld(h, @"round=on paused=no .*timeScale 1\n");

            // 16: each vehicle shows on the other side as a ghost that follows it; tags; the guest's health reaches the host.
            g.Send("drive 15 10");
            h.Send("drive -10 5");
            WaitWorld(h, @"ghost WN_Ghost_1 \(15\.0, 0\.0, 10\.0\)");
            WaitWorld(g, @"ghost WN_Ghost_0 \(-10\.0, 0\.0, 5\.0\)");
            Assert.Contains("(P2) Gus", h.Screen());
            Assert.Contains("(P1) Hana", g.Screen());
            g.Send("hazard");
            WaitWorld(h, @"body WN_Proxy_1 \(15\.0, 0\.0, 10\.0\) yaw \d+ hp (?!100/)[\d.]+/100");

            // 17: the guest's pick pauses both; P on both votes Pro Mode and the world runs on while the guest picks.
            g.Send("pick open");
            g.WaitScreen("Make your pick - the game is paused for everyone");
            Assert.Contains("Picking…", h.WaitScreen("Picked - press READY (or F) to carry on"));
            Assert.Contains("timeScale 0", World(h));
            g.Send("press P");
            h.Send("press P");
            h.WaitFor("Pro Mode on - picks no longer pause the game this run");
            g.WaitFor("Pro Mode on - picks no longer pause the game this run");
            WaitWorld(h, @"timeScale 1\n");
            WaitWorld(g, @"timeScale 1\n");
            Assert.Contains("CHOOSE A RELIC", g.Screen());
            g.Send("pick close");

            // 26: the host's window loses focus, the guest opens the pause menu: both rounds keep running.
            h.Send("focus off", "wait 1");
            Assert.Matches(@"round=on paused=no .*timeScale 1\n", World(h));
            g.Send("press esc", "wait 1");
            Assert.Contains("[QUIT TO MENU]", g.WaitScreen("PAUSED"));
            Assert.Matches(@"round=on paused=yes .*timeScale 1\n", World(g));
            g.Send("click RESUME");
            h.Send("focus on");

            // 17: a guest joining mid-run holds the game until it has followed in (same zone and seed) and everyone is ready.
            c.WaitFor("[scene] Start Menu");
            c.Send("click MULTIPLAYER", "click EDIT CODE", "type " + code, "press enter", "click JOIN");
            h.WaitFor("Someone is joining - holding the game until they're in");
            Assert.Contains("Cleo", h.WaitScreen("Game paused - waiting for everyone to load and sync"));
            Assert.Contains("timeScale 0", World(h));
            c.WaitFor("Following host into Desert", 40);
            c.WaitFor("Map seed set to " + seed);
            c.WaitFor("World synced with the host", 30);
            c.WaitScreen("Everyone is synced - press READY (or F)");
            GameProcess.ReadyUntilGo(h, g, c);
            c.WaitFor("Go!");
            WaitWorld(h, @"timeScale 1\n");

            // 13: the host quits to the menu; the guest follows.
            c.Quit();
            h.Send("press esc", "click QUIT TO MENU");
            h.WaitFor("[scene] Start Menu");
            g.WaitFor("[scene] Start Menu", 60);
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir(); c.DeleteDir();
        }
    }
}
