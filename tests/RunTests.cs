// In a run together: stage clock and boss, neutrals near guests, swarm banners; coins, crates, chests, tiers, magnets; down, spectate, team over and the down marker; the team scoreboard, hit log and bug marks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class RunTests
    {
        // A host and a guest in a started run (README's sequence); HOME and TMPDIR are the game's
        // own folder, so a bug report (zip and screenshot) finds no desktop and stays in it.
        static (GameProcess h, GameProcess g) InRun(bool endless = false)
        {
            string hd = Temp(), gd = Temp();
            var h = endless ? GameProcess.StartGateOpen("Hana") : GameProcess.Start("Hana", hd, Home(hd));
            var g = GameProcess.Start("Gus", gd, Home(gd));
            string code = h.HostLan();
            if (endless) { h.Send("click MODE: CAMPAIGN"); h.WaitScreen("[MODE: ENDLESS SURVIVAL]"); }
            g.JoinByCode(code);
            g.WaitFor("Connected as player 2");
            h.Send("click CLOSE", "click START");
            g.WaitFor("[scene] Overworld");
            h.Send("click GO");
            h.WaitFor("[scene] MAIN SCENE");
            g.WaitFor("[scene] MAIN SCENE");
            g.Send("click START RUN");
            h.Send("click START RUN");
            h.WaitScreen("Everyone is synced");
            g.WaitScreen("Everyone is synced");
            GameProcess.ReadyUntilGo(h, g);
            g.WaitFor("Go!");
            return (h, g);
        }

        static string Temp() => Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        static Dictionary<string, string> Home(string dir) => new Dictionary<string, string> { ["HOME"] = dir, ["TMPDIR"] = dir };

        // The `world` print; WaitWorld polls it until `ok` holds.
        static string World(GameProcess p) => p.World();

        static string WaitWorld(GameProcess p, Func<string, bool> ok, string what, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string w = World(p);
                if (ok(w)) return w;
                if (DateTime.UtcNow > until) throw new TimeoutException($"world never showed {what}:\n{w}");
                Thread.Sleep(200);
            }
        }

        static string Pos(string line) => Regex.Match(line, @"\(-?[\d.]+, -?[\d.]+, -?[\d.]+\)").Value;

        [Fact]
        public void StageBossSwarmNeutrals_CoinsCratesChestsTierMagnet_HitLogBugMark_DownSpectateTeamOverScoreboard()
        {
            var (h, g) = InRun();
            using var _h = h; using var _g = g;

            // 22: the guest's spawner is off in a run, so its boss countdown runs on the host's clock.
            g.WaitScreen("Boss in 4:5");

            // 23: a coin the host's game drops shows on the guest; the guest picks it up and it's gone on both.
            h.Send("coin 10 10");
            WaitWorld(g, w => w.Contains("coin Coin(Clone) (10.0, 0.0, 10.0)"), "the host's coin");
            g.Send("pickup");
            g.WaitFor("picked up Coin");
            WaitWorld(h, w => !w.Contains("coin "), "the coin gone on the host");
            Assert.DoesNotContain("coin ", World(g));
            // The guest reaches the magnet: the host takes it away and tells the guest, whose pull takes the next coin.
            h.Send("coin 40 40");
            WaitWorld(g, w => w.Contains("coin Coin(Clone) (40.0, 0.0, 40.0)"), "the second coin");
            g.Send("drive 50 50");
            h.WaitFor("Gus picked up a magnet");
            g.WaitFor("Magnet! Pulling in loot");
            WaitWorld(h, w => !w.Contains("coin "), "the pulled coin gone on the host");
            // A crate and a chest the guest breaks and opens are gone on the host; the host's tier reaches the guest.
            g.Send("crate");
            string crate = g.WaitFor(" broken at (");
            g.Send("chest");
            string chest = g.WaitFor(" opened at (");
            h.Send("tier");
            WaitWorld(h, w => !w.Contains("crate " + crate.Substring(0, crate.IndexOf(" broken")) + " " + Pos(crate)), "the crate gone");
            WaitWorld(h, w => !w.Contains("chest Artifact Chest " + Pos(chest)), "the chest gone");
            WaitWorld(g, w => w.Contains(" tier 1 "), "the host's tier");

            // 25: kills for the scoreboard (the guest's through the host); an enemy by the guest hits it: hit log lines.
            h.Send("wave", "wave");
            WaitWorld(g, w => Regex.Matches(w, "puppet Grunt").Count >= 6, "the waves");
            g.Send("hit 100");
            g.WaitFor("hit Grunt(Clone) for 100");
            h.Send("hit 100");
            h.WaitFor("hit Grunt(Clone) for 100");
            h.Send("attack 50 50");
            g.WaitFor("HIT REPORT: you took 1.0 damage in 2 s - melee/attack");

            // 22: the boss and the swarm banners reach the guest.
            h.Send("boss", "swarm");
            g.WaitFor("Boss arrived (Stone Golem) - boss bar shown");
            g.WaitScreen("SWARM!");
            // The deer stays awake on the host while the guest is near it, and sleeps once the guest is gone too.
            h.Send("drive 150 0", "wait 1.5");
            Assert.Contains("neutral Deer", WaitWorld(h, w => w.Contains("vehicle Player Vehicle (150.0"), "the host away"));
            g.Send("drive 50 200");
            WaitWorld(h, w => !w.Contains("neutral Deer"), "the deer asleep");

            // 25: the guest's bug mark, with the run time, reaches the host's log; its zip stays in the game folder.
            g.Send("press F8");
            Assert.Matches(@"BUG MARK from Gus #1, run time \d:\d\d, position \(-?\d+, -?\d+\)", h.WaitFor("BUG MARK from Gus"));
            Assert.StartsWith(Path.Combine(g.Dir, "UserData", "WanderNet"), g.WaitFor("Bug report saved: ").Split("Bug report saved: ")[1]);
            h.WaitFor("TEAM HIT REPORT (10 s): Gus took 1.0 [melee/attack");

            // 24: the guest goes down while the host lives: no game over, it watches the host (Space).
            g.Send("die");
            g.WaitFor("You're down - spectating Hana");
            g.Send("press space");
            g.WaitScreen("Watching Hana");
            Assert.Contains("run round=on", World(h));
            Assert.DoesNotContain("Everyone is down", h.Output + g.Output);
            // Both down: the team is over on both, and the guest's board shows the host's scores.
            h.Send("die");
            h.WaitFor("Everyone is down - game over");
            g.WaitFor("Everyone is down - game over");
            var board = g.WaitScreen("Hana   kills");
            Assert.Contains("TEAM SCORE", board);
            Assert.Contains("Gus   kills 1   coins 2", board);
            Assert.Contains("Hana   kills 1   coins 0", board);
            Assert.Matches(@"^Run time \d+:\d\d$", board.First(l => l.StartsWith("Run time")));
            Assert.DoesNotContain("Run time 0:00", board);
            // The host quits: the gate rows and the board leave the guest's screen, also on its own zone map after.
            Assert.Equal(0, h.Quit());
            g.WaitFor("[scene] Start Menu");
            Action<List<string>> clear = s => Assert.DoesNotContain(s, l => l.Contains("TEAM SCORE") || l.Contains("Vehicle select") || l.Contains("Hana"));
            clear(g.Screen());
            g.Send("click START");
            g.WaitFor("[scene] Overworld");
            clear(g.Screen());
            g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }

        [Fact]
        public void Endless_GuestDown_HostShowsTheReviveMarker()
        {
            var (h, g) = InRun(endless: true);
            using var _h = h; using var _g = g;
            Assert.Contains("Host set the game mode: ENDLESS SURVIVAL", g.Output);
            g.Send("die");
            g.WaitFor("You're down - a teammate can revive you");
            h.WaitFor("Gus is down - showing their castle and a revive marker at");
            h.WaitFor("DOWN-VIEW Gus: hp=-1.");
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }
    }
}
