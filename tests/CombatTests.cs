// Enemies, stand-in bodies, waves, shots and the cleanup between a host and a guest in a run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class CombatTests
    {
        static string Host(GameProcess h, bool endless = false)
        {
            string code = h.HostLan();
            if (endless) { h.Send("click MODE"); h.WaitFor("Game mode: ENDLESS SURVIVAL"); }
            return code;
        }

        static void Join(GameProcess g, string code)
        {
            g.JoinByCode(code);
            g.WaitFor("Connected as player 2");
        }

        // Host clicks START, GO; both START RUN and, once the round is up, F.
        static void IntoRun(GameProcess h, GameProcess g)
        {
            h.Send("click CLOSE", "click START");
            h.WaitFor("[scene] Overworld");
            h.Send("click GO");
            h.WaitFor("[scene] MAIN SCENE");
            g?.WaitFor("[scene] MAIN SCENE");
            g?.Send("click START RUN");
            h.Send("click START RUN");
            h.WaitFor("Round started");
            if (g == null) return;   // alone: no group start
            g.WaitFor("World synced with the host", 40);
            GameProcess.ReadyUntilGo(h, g);
        }

        static List<string> World(GameProcess p) => p.World().Split('\n').Skip(1).Where(l => l.Length > 0).ToList();

        // Lines of `world` (waited for) of that kind; `at` keeps those whose ground point passes it.
        static List<string> WaitWorld(GameProcess p, Func<List<string>, bool> ok, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var w = World(p);
                if (ok(w)) return w;
                if (DateTime.UtcNow > until) throw new TimeoutException("world never matched:\n" + string.Join("\n", w));
                Thread.Sleep(250);
            }
        }

        static (float x, float z) At(string line)
        {
            var m = Regex.Match(line, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        }
        static IEnumerable<string> Kind(List<string> w, string kind, Func<float, float, bool> at = null)
            => w.Where(l => l.StartsWith(kind + " ") && (at == null || at(At(l).x, At(l).z)));
        static string Vehicle(List<string> w) => w.First(l => l.StartsWith("vehicle "));
        static bool Near(float x, float z, float cx, float cz, float r) => (x - cx) * (x - cx) + (z - cz) * (z - cz) <= r * r;

        [Fact]
        public void MidRunJoinGetsTheEnemies_WavesAroundBoth_HitsAndEffectsBothWays_MenuSafe_ShotsShown_NoEarlyGameOver()
        {
            using var h = GameProcess.Start("Hana");
            using var g = GameProcess.Start("Gus");
            string code = Host(h);
            IntoRun(h, null);
            h.Send("wave");
            int enemies = Kind(WaitWorld(h, w => Kind(w, "enemy").Count() >= 3), "enemy").Count();

            // A guest joining mid-run follows into the run and gets the world snapshot: puppets of the host's enemies.
            Join(g, code);
            g.WaitFor("[scene] MAIN SCENE", 60);
            h.WaitFor("Enemies can now target Gus", 30);
            Assert.True(int.Parse(Regex.Match(h.WaitFor("Sent world state (", 40), @"\((\d+) objects").Groups[1].Value) >= enemies);
            g.WaitFor("World synced with the host");
            WaitWorld(g, w => Kind(w, "puppet").Count() >= enemies);
            WaitWorld(h, w => { g.Send("press F"); h.Send("press F"); return w.Any(l => l.Contains("timeScale 1")); });   // both ready: the join hold ends

            // The guest drives off: its stand-in body follows; one of two waves lands around it; its enemies chase it, on both screens.
            g.Send("drive 60 0");
            WaitWorld(h, w => Kind(w, "body", (x, z) => Near(x, z, 60, 0, 1)).Any());
            h.Send("wave", "wave");
            WaitWorld(h, w => Kind(w, "enemy", (x, z) => Near(x, z, 60, 0, 3)).Count() >= 3);
            WaitWorld(g, w => Kind(w, "puppet", (x, z) => Near(x, z, 60, 0, 3.5f)).Count() >= 3);

            // The guest's hit goes through the host; both agree on the enemy's health.
            g.Send("hit 12");
            WaitWorld(h, w => Kind(w, "enemy", (x, z) => Near(x, z, 60, 0, 3)).Any(l => l.Contains("hp 18/30")));
            WaitWorld(g, w => Kind(w, "puppet").Any(l => l.Contains("hp 18/")));

            // The host's enemies by the guest: melee, a shot and a fire zone all land on the guest's own vehicle, not the host's.
            h.Send("attack 60 0");
            WaitWorld(g, w => Vehicle(w).Contains("hp 99/100") && w.Any(l => l.StartsWith("puppet") && l.Contains("attacked 1x")));   // the attack animation replayed
            h.Send("fire enemy 60 0");
            WaitWorld(g, w => Vehicle(w).Contains("hp 91/100"));
            h.Send("hazard 60 0");
            WaitWorld(g, w => Vehicle(w).Contains(" burning"));
            var settled = WaitWorld(g, w => !Vehicle(w).Contains(" burning"));
            Assert.Contains("hp 78/100", Vehicle(settled));   // 5 from the fire, 8 from burning
            Assert.Contains("hp 100/100", Vehicle(World(h)));
            h.Send("hazard touch 60 0");   // a touch hazard hurts the one whose body touched it
            WaitWorld(g, w => Vehicle(w).Contains("hp 68/100"));
            Assert.Contains("hp 100/100", Vehicle(World(h)));
            h.Send("attack 60 0 stun", "attack 60 0 slow", "attack 60 0 knock");   // and its stun, slow and knock-up too
            WaitWorld(g, w => new[] { " stunned", " slowed", " knocked-up" }.All(Vehicle(w).Contains));
            Assert.DoesNotMatch("stunned|slowed|knocked-up", Vehicle(World(h)));

            // In the pause menu the guest takes nothing.
            g.Send("press esc");
            WaitWorld(g, w => w.Any(l => l.Contains("paused=yes")));
            Thread.Sleep(500);
            h.Send("attack 60 0", "fire enemy 60 0", "hazard 60 0", "wait 1");
            h.WaitFor("> hazard");
            Thread.Sleep(1500);
            Assert.Contains("hp 65/100", Vehicle(World(g)));
            g.Send("press esc");

            // Shots fired on either side show on the other (fired from far off so they fly a while).
            g.Send("drive 400 0", "wait 1", "fire");
            g.WaitFor("Bolt(Clone) fired");
            WaitWorld(h, w => w.Any(l => l.Contains("WN_Shot_Bolt")));
            Assert.Contains("P2", h.WaitScreen("400m"));   // far off, the guest shows as an edge arrow: its tag and distance
            h.Send("drive -400 0", "wait 1", "fire");
            h.WaitFor("Bolt(Clone) fired");
            WaitWorld(g, w => w.Any(l => l.Contains("WN_Shot_Bolt")));

            // The host dies while the guest lives: down and spectating, no game over.
            h.Send("die");
            h.WaitFor("You're down - spectating Gus");
            Thread.Sleep(1000);
            Assert.Contains(World(h), l => l.Contains("round=on"));
            Assert.Contains(World(g), l => l.Contains("round=on"));
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }

        [Fact]
        public void Endless_ReadoutCountsEnemiesAndLoot_FarEnemiesOverTheCapAndFarLootRemovedOnBoth()
        {
            using var h = GameProcess.StartGateOpen("Hana");
            using var g = GameProcess.Start("Gus");
            Join(g, Host(h, endless: true));
            IntoRun(h, g);

            h.Send("press F10");
            h.WaitScreen("Loot 0");
            for (int i = 0; i < 45; i++) h.Send("wave");
            h.Send("coin");
            var line = h.WaitScreen("Loot 1").First(l => l.StartsWith("Enemies "));
            Assert.True(int.Parse(Regex.Match(line, @"Enemies (\d+)").Groups[1].Value) > 220, line);
            g.Send("press F10");
            g.WaitScreen("Loot 1");

            // Loot nobody is near goes, on both.
            h.Send("coin 900 900");
            h.WaitFor("coin at (900.0");
            Thread.Sleep(2000);
            Assert.DoesNotContain(World(h), l => l.StartsWith("coin") && l.Contains("(900.0"));
            Assert.DoesNotContain(World(g), l => l.StartsWith("coin") && l.Contains("(900.0"));
            Assert.Single(Kind(World(g), "coin"));

            // Enemies around the host far out; once everyone is far from them and the count is over the cap, they go on both.
            h.Send("drive 600 0", "wait 1");
            for (int i = 0; i < 10; i++) h.Send("wave");
            WaitWorld(h, w => Kind(w, "enemy", (x, z) => x > 400).Any());
            WaitWorld(g, w => Kind(w, "puppet", (x, z) => x > 400).Any());
            h.Send("drive -600 0");
            WaitWorld(h, w => !Kind(w, "enemy", (x, z) => x > 400).Any(), 10);
            WaitWorld(g, w => !Kind(w, "puppet", (x, z) => x > 400).Any(), 10);
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }
    }
}
