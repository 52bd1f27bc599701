// Endless survival behind the author's gate (opened in each test's own game): castles and bots, the big map, endless
// difficulty and waves, overtime after the boss, revive and bleed-out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class EndlessTests
    {
        // The survival map's size is a setting in the mod's code; the test plugin sets it in both games.
        static readonly Dictionary<string, string> BigMap = new() { ["OPEN_GATE_MAP_AREA"] = "4" };

        static string World(GameProcess p) => p.World();

        static string WaitWorld(GameProcess p, Func<string, bool> ok, string what, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (string w; ; Thread.Sleep(300))
                if (ok(w = World(p))) return w;
                else if (DateTime.UtcNow > until) throw new TimeoutException($"world never showed {what}:\n{w}");
        }

        static float F(Match m, int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);

        // Every grunt in a world print: where, distance from the map's centre, health and full health.
        static List<(float x, float z, float r, float hp, float max)> Grunts(string world) =>
            Regex.Matches(world, @"enemy Grunt\(Clone\) \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\) hp ([\d.]+)/([\d.]+)")
                .Select(m => (F(m, 1), F(m, 2), MathF.Sqrt(F(m, 1) * F(m, 1) + F(m, 2) * F(m, 2)), F(m, 3), F(m, 4))).ToList();

        // The most grunts standing apart on one wave's ring (30 m) around a single player's body.
        static int OneWave(string world) =>
            Regex.Matches(world, @"(?:vehicle Player Vehicle|body WN_Proxy_\d+) \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\)")
                .Max(b => Grunts(world).Where(x => MathF.Abs(MathF.Sqrt(MathF.Pow(x.x - F(b, 1), 2) + MathF.Pow(x.z - F(b, 2), 2)) - 30f) < 0.7f)
                    .Select(x => (MathF.Round(x.x), MathF.Round(x.z))).Distinct().Count());

        [Fact]
        public void HostWithGuest_BotsFillCastles_BigMap_WavesAndHealthGrow_OvertimeAfterBoss_BotRevives_BleedOutEndsIt()
        {
            using var h = GameProcess.StartGateOpen("Hana", BigMap);
            using var g = GameProcess.StartGateOpen("Gus", BigMap);
            string code = h.HostLan();
            g.JoinByCode(code);
            g.WaitFor("Connected as player 2");

            // Mode and castle count from the host's menu; the guest follows the mode.
            h.Send("click MODE", "click CASTLES", "click CASTLES");
            g.WaitFor("Host set the game mode: ENDLESS SURVIVAL");
            var menu = h.WaitScreen("[CASTLES: 6]");
            Assert.Contains("[MODE: ENDLESS SURVIVAL]", menu);

            h.Send("click CLOSE", "click START");
            g.WaitFor("[scene] Overworld");
            h.Send("click GO");
            // The stretched map, built the same on both machines.
            foreach (var p in new[] { h, g })
            {
                p.WaitFor("[scene] MAIN SCENE");
                Assert.Contains("(2.00x wide), 4 chunk spots spread out, 12 added", p.WaitFor("Survival map: "));
                p.WaitFor("Map generated in");
            }
            Assert.Contains(Regex.Matches(World(h), @"crate Crate \((-?[\d.]+), [-\d.]+, (-?[\d.]+)\)"), m => MathF.Abs(F(m, 1)) > 100f || MathF.Abs(F(m, 2)) > 100f);
            g.Send("click START RUN");
            h.Send("click START RUN");
            h.WaitFor("Endless: everyone placed on the ring around the centre");
            // Four bots fill the six castles beside host and guest, and stand ready at the gate.
            for (int i = 3; i <= 6; i++) h.WaitFor($"filled slot P{i} ");
            h.WaitScreen("Everyone is synced");
            g.WaitScreen("Everyone is synced");
            GameProcess.ReadyUntilGo(h, g);

            // The guest sees the bots too.
            WaitWorld(g, w => Regex.Matches(w, @"ghost WN_Ghost_\d").Count >= 5, "the host and four bots on the guest");

            // Overtime: the final boss beaten, the host carries on into the endless phase and tells the guest.
            h.Send("boss", "hit 99999");
            h.WaitFor("Final boss beaten - Endless carries on into the endless phase");
            g.WaitFor("Endless phase started");

            // Endless waves: one wave is twice as big for the two players and four bots in the run.
            h.Send("wave");
            string waved = World(h);
            Assert.True(OneWave(waved) >= 6, waved);
            // Bots act: they hunt and shoot the enemies nobody else has hit.
            WaitWorld(h, w => Grunts(w).Any(x => x.hp < x.max), "a grunt hurt by a bot");
            // Overtime's endless-phase spawner sends its own waves.
            WaitWorld(h, w => w.Contains("enemy Siege Cart"), "the endless phase's waves");

            // Down near the bots: one comes over and revives the host.
            h.Send("die");
            h.WaitFor("You're down - a teammate can revive you");
            Assert.Contains("Revived by Bot ", h.WaitFor("Revived by ", 40));

            // Down far from everyone: the guest sees the marker, and bleeding out ends it. Meanwhile waves go round
            // all six bodies: enemies out toward the rim get more health than near the centre, and more as time goes by.
            h.Send("drive 350 0", "wait 1.5", "die");
            h.WaitFor("You're down - a teammate can revive you");
            g.WaitFor("Hana is down - showing their castle and a revive marker at (350");
            bool More() { h.Send("wave"); return false; }
            WaitWorld(h, w => Grunts(w).Any(x => x.r > 300f) || More(), "a wave around the host");
            h.Send("wait 1");
            var early = Grunts(World(h));
            float rim = early.Where(x => x.r > 300f).Max(x => x.max), mid = early.Where(x => x.r < 80f).Max(x => x.max);
            Assert.True(rim > mid * 1.4f, $"rim {rim} centre {mid}");
            Thread.Sleep(40_000);   // run time for the health to grow by
            WaitWorld(h, w => Grunts(w).Max(x => x.max) > rim * 1.02f || More(), "health grown with run time");
            h.WaitFor("Nobody reached you in time - you're out", 30);
            h.WaitFor("You're down - spectating");
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }
    }
}
