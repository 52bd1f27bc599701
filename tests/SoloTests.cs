// Solo jobs in one game each: arcade and the creative menu, cameras and the FOV setting, minimap, bug report, performance readout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Single-instance tests that drive a run or the menus through test commands and then read the
    /// camera, the screen, logs and files left in the game folder.
    /// </summary>
    public class SoloTests
    {
        /// <summary>
        /// The helper goes Start Menu, then Overworld, then MAIN SCENE; with start set, it also
        /// clicks START RUN and waits for the command's echo in the log. The arcade test passes
        /// false so that it can read the unlock line on the pre-run screen first.
        /// </summary>
        static void ToRun(GameProcess g, bool start = true)
        {
            g.Send("click START"); g.WaitFor("[scene] Overworld");
            g.Send("click GO"); g.WaitFor("[scene] MAIN SCENE");
            if (start) { g.WaitScreen("[START RUN]"); g.Send("click START RUN"); g.WaitFor("> click START RUN"); }
        }

        // The camera line of `world`: position, rotation, and "fov N" or "ortho N".
        static (float[] pos, float[] rot, string lens) Camera(GameProcess g)
        {
            // First throws if the world print has no camera line, which fails the calling test.
            var line = g.World().Split('\n').First(l => l.StartsWith("camera ("));
            // Groups 1-3 hold the position, 4-6 the rotation, and 7 the rest of the line, such as
            // "fov 50" or "ortho 12".
            var m = Regex.Match(line, @"camera \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) rot \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) (.*)$");
            Assert.True(m.Success, line);
            // Invariant culture makes "." parse as the decimal point on any machine locale.
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return (new[] { F(1), F(2), F(3) }, new[] { F(4), F(5), F(6) }, m.Groups[7].Value.Trim());
        }

        // A fresh home folder without a desktop, so bug reports (F8) never land in the real home.
        static Dictionary<string, string> Home(out string dir)
        {
            // A new random folder for each test keeps bug reports and config files apart between
            // runs.
            dir = Path.Combine(Path.GetTempPath(), "solohome-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            // XDG_CONFIG_HOME is also moved under the folder, so config written through it stays
            // there too.
            return new Dictionary<string, string> { ["HOME"] = dir, ["TMPDIR"] = dir, ["XDG_CONFIG_HOME"] = Path.Combine(dir, ".config") };
        }

        /// <summary>
        /// The key is held for half a second, and the 0.2 s pause lets the camera settle before the
        /// next reading.
        /// </summary>
        static void Hold(GameProcess g, string key) { g.Send("hold " + key, "wait 0.5", "release " + key, "wait 0.2"); }

        [Fact]
        public void Arcade_UnlocksAll_FreeRerolls_CreativeMenu_LeavingRestoresRecordsAndSave()
        {
            // Starting the game with arcade on must unlock everything (9 items, 3 zones), whereas
            // after arcade is left the count goes back to 0.
            using var g = GameProcess.Start("Solo");
            g.WaitFor("ready (transport v1)");
            g.Send("click MULTIPLAYER", "click ARCADE: OFF");
            g.WaitFor("ARCADE ON (chosen on the menu)");
            g.Send("click CLOSE");
            ToRun(g, false);
            g.WaitScreen("Unlocked: 9 items, 3 zones");
            g.Send("click START RUN", "pick open relic");
            g.WaitScreen("[REROLL x∞]");
            // Two rerolls in a row leave the counter at ∞, which shows that rerolls are free in
            // arcade.
            g.Send("click REROLL", "click REROLL", "wait 0.5");
            g.WaitScreen("[REROLL x∞]");
            // Closing the relic pick and pressing U opens the creative menu.
            g.Send("pick close", "press U");

            // Relics: add, reorder, remove, search.
            g.WaitScreen("ARCADE  ·  CREATIVE");
            // Lucky Coin is added second, "v" moves it up to first, and X then removes it, which
            // leaves Iron Plating as 1.
            g.Send("click Iron Plating", "click Lucky Coin");
            g.WaitScreen("2. Lucky Coin");
            g.Send("click v");
            g.WaitScreen("1. Lucky Coin");
            g.Send("click X");
            Assert.Contains("1. Iron Plating", g.WaitScreen("YOUR RELICS (1)"));
            g.Send("click Click to search", "type gold");
            // The search box shows the typed text followed by an underscore cursor, and the list
            // is filtered to matches.
            var found = g.WaitScreen("[Search: gold_]");
            Assert.Contains("[Golden Crown]", found);
            Assert.DoesNotContain("[Swift Wheels]", found);
            g.Send("press enter");

            // Weapons: add to a free slot, swap a selected one (mouse on its row), remove.
            g.Send("click WEAPONS", "click Cannon");
            // The Cannon takes a Sides slot, but the Repeater needs a Front slot and none is free.
            g.WaitScreen("Cannon  Sides");
            g.Send("click Repeater");
            g.WaitScreen("No free Front slot");
            // The mouse is moved over a row first so that the next click swaps into that row
            // instead of adding; the Ballista row is the one that goes.
            g.Send("mouse 300 736", "wait 0.2", "click Repeater");
            var sw = g.WaitScreen("Swapped in Repeater.");
            Assert.DoesNotContain(sw, l => l.StartsWith("Ballista "));
            g.Send("click X");
            Assert.Contains("Repeater  Front", g.WaitScreen("YOUR WEAPONS (1)"));

            // Level up and down (granted on close), castle size up and down.
            g.Send("click PLAYER LEVEL", "click +", "click +", "click -");
            g.WaitScreen("LEVEL 0  +1");
            g.Send("click CASTLE LEVEL", "click +");
            g.WaitScreen("CASTLE TIER 1");
            g.Send("click -");
            Assert.Contains("CASTLE TIER 0", g.WaitScreen("Castle is one size smaller"));
            g.Send("press U", "world");
            Assert.Contains("level 1 tier 0", g.WaitFor("run round=on"));

            // The run ends (records and save would be written); leaving arcade undoes both.
            g.Send("die");
            // Dying ends the run, and arcade skips the save write that would normally follow.
            g.WaitFor("save write skipped");
            g.Send("press esc", "click QUIT TO MENU");
            g.WaitFor("[scene] Start Menu");
            g.Send("click MULTIPLAYER", "click ARCADE: ON");
            // Turning arcade off reports how many save writes it skipped while on, here 1.
            g.WaitFor("ARCADE OFF (left from the menu) - skipped 1 save writes");
            // Neither the save file nor the record key in PlayerPrefs may exist after an arcade
            // run.
            Assert.False(File.Exists(Path.Combine(g.Dir, "save.txt")));
            Assert.DoesNotContain("mostGold", File.ReadAllText(Path.Combine(g.Dir, "PlayerPrefs.txt")));
            g.Send("click CLOSE");
            ToRun(g, false);
            g.WaitScreen("Unlocked: 0 items, 0 zones");
            g.Quit();
            g.DeleteDir();
        }

        [Fact]
        public void Cameras_CinematicShoulderFirstPerson_Fov_Hud_MapViews()
        {
            using var g = GameProcess.Start("Solo");
            g.WaitFor("ready (transport v1)");
            ToRun(g);
            // The default run camera is orthographic; F9 switches to a perspective camera with fov
            // 50.
            Assert.StartsWith("ortho", Camera(g).lens);
            g.Send("press F9", "wait 0.3");
            var c0 = Camera(g);
            Assert.Equal("fov 50", c0.lens);
            Hold(g, "left");
            var c1 = Camera(g);
            // Holding left has to turn the yaw by more than 10°, and holding up has to raise the
            // camera by more than 1 unit.
            Assert.True(Math.Abs(c1.rot[1] - c0.rot[1]) > 10f, "orbit");
            Hold(g, "up");
            var c2 = Camera(g);
            Assert.True(c2.pos[1] > c1.pos[1] + 1f, "lift");
            Hold(g, "pageup");
            var c3 = Camera(g);
            // The zoom check compares |x|+|z| of the camera before and after; it has to fall by
            // more than 3.
            Assert.True(Math.Abs(c3.pos[0]) + Math.Abs(c3.pos[2]) < Math.Abs(c2.pos[0]) + Math.Abs(c2.pos[2]) - 3f, "zoom");
            // T has to bring the height back to within one decimal place and the yaw to within a
            // whole degree of the first F9 reading.
            g.Send("press T", "wait 0.3");
            var c4 = Camera(g);
            Assert.Equal(c0.pos[1], c4.pos[1], 1);
            Assert.Equal(c0.rot[1], c4.rot[1], 0);
            g.Send("press F9", "wait 0.2");
            Assert.StartsWith("ortho", Camera(g).lens);

            // V: shoulder, first person with the FOV slider; the setting applies and is saved.
            g.Send("press V", "wait 0.3");
            // The first V gives the shoulder view at fov 60, and the second gives first person
            // with the FOV slider.
            Assert.Equal("fov 60", Camera(g).lens);
            g.Send("press V", "wait 0.3");
            g.WaitScreen("FOV 90°");
            // The slider's degrees and the camera's fov differ, and the values match a horizontal
            // angle turned into a vertical one at 16:9: 2·atan(tan 45°·9/16) ≈ 58.7, and
            // 2·atan(tan 47.5°·9/16) ≈ 63.1.
            Assert.Equal("fov 58.7", Camera(g).lens);
            g.Send("click FOV +");
            g.WaitScreen("FOV 95°");
            Assert.Equal("fov 63.1", Camera(g).lens);
            g.Send("press V", "wait 0.3");
            // The third V leaves first person, so the FOV row goes away and the lens is
            // orthographic again.
            Assert.DoesNotContain(g.Screen(), l => l.StartsWith("FOV"));
            Assert.StartsWith("ortho", Camera(g).lens);

            // H hides every HUD canvas and shows them again.
            g.Send("press H", "wait 0.2");
            // Screen() returning nothing shows that no HUD text is left visible.
            Assert.Empty(g.Screen());
            g.Send("press H");
            g.WaitScreen("Boss in");
            g.Quit();
            // The FOV chosen on the slider is written to MelonPreferences.cfg, which is read here
            // after quitting.
            Assert.Contains("FirstPersonFov = 95", File.ReadAllText(Path.Combine(g.Dir, "UserData", "MelonPreferences.cfg")));

            // After a restart: the zone map's views, its first person with the saved FOV, the zone-shaped wall.
            using var g2 = GameProcess.Start(null, g.Dir);
            g2.WaitFor("ready (transport v1)");
            g2.Send("click START");
            g2.WaitFor("Map view wall: top-down view size");
            g2.Send("press V", "wait 0.3");
            g2.WaitFor("Map view wall: 3 zone tiles");
            // On the zone map too, the shoulder view is fov 60 and first person uses the saved
            // 95°, which gives 63.1.
            Assert.Equal("fov 60", Camera(g2).lens);
            g2.Send("press V", "wait 0.3");
            g2.WaitScreen("FOV 95°");
            Assert.Equal("fov 63.1", Camera(g2).lens);
            g2.Send("press V", "wait 0.3");
            Assert.StartsWith("ortho", Camera(g2).lens);
            g2.Quit();
            // The log in the shared folder is checked after both runs; upper-casing catches
            // "Warning" in any casing.
            string log = File.ReadAllText(Path.Combine(g.Dir, "MelonLoader", "Latest.log"));
            Assert.DoesNotContain("[ERROR]", log.ToUpperInvariant());
            Assert.DoesNotContain("WARNING", log.ToUpperInvariant());
            g.DeleteDir();
        }

        [Fact]
        public void Minimap_InSession_ZoomsAndToggles()
        {
            // Hosting a LAN game puts the run in a session, and the minimap's label then reads
            // "Co-op host".
            using var g = GameProcess.Start("Host", null, Home(out var home));
            g.WaitFor("ready (transport v1)");
            g.Send("click MULTIPLAYER", "click LAN: OFF", "click HOST GAME");
            g.WaitScreen("Join code:");
            g.Send("click CLOSE");
            ToRun(g);
            g.Send("press F", "wait 1");
            var map = g.WaitScreen("Co-op host");
            Assert.Contains("N", map);
            // Besides the N marker, the map has to show at least one "?" or "X" mark row.
            Assert.Contains(map, l => l == "?" || l == "X");
            // Minus widens the minimap to 210 m, and equals brings it back to 150 m.
            g.Send("press minus");
            g.WaitScreen("Minimap: 210 m");
            g.Send("press equals");
            g.WaitScreen("Minimap: 150 m");
            // F8 in a session also makes a bug report, whose toast follows the minimap's.
            g.Send("press F8");
            g.WaitFor("BUG MARK #1");
            // Right after the first mark, the minimap's N is gone from the screen; once the report
            // is saved, the second mark finds it shown again.
            Assert.DoesNotContain("N", g.Screen());
            g.WaitFor("Bug report saved");
            g.Send("press F8");
            g.WaitFor("BUG MARK #2");
            Assert.Contains("N", g.Screen());
            g.Quit();
            g.DeleteDir();
            Directory.Delete(home, true);
        }

        [Fact]
        public void BugReport_ZipWithLogsAndScreenshot_DesktopOrFallback()
        {
            using var g = GameProcess.Start("Solo", null, Home(out var home));
            g.WaitFor("ready (transport v1)");
            ToRun(g);
            g.Send("press F8");
            g.WaitFor("BUG MARK #1 by Solo");
            // The fresh home has no Desktop folder, so the report goes to the fallback folder
            // UserData/WanderNet.
            string fallback = g.WaitFor("Bug report saved: ").Split("Bug report saved: ")[1].Trim();
            Assert.Equal(Path.Combine(g.Dir, "UserData", "WanderNet"), Path.GetDirectoryName(fallback));
            using (var z = ZipFile.OpenRead(fallback))
                Assert.Equal(new[] { "Latest.log", "Player.log", "screenshot.png" }, z.Entries.Select(e => e.Name).OrderBy(n => n));
            // The toast still says "your desktop" for the fallback; only the file name is checked
            // against it.
            g.WaitScreen("Bug report saved to your desktop: " + Path.GetFileName(fallback));

            // Once a Desktop folder exists in the home, the next report has to be saved there.
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            g.Send("wait 1", "press F8");
            string onDesktop = g.WaitFor("Bug report saved: ").Split("Bug report saved: ")[1].Trim();
            Assert.Equal(Path.Combine(home, "Desktop"), Path.GetDirectoryName(onDesktop));
            Assert.True(File.Exists(onDesktop));
            g.Quit();
            g.DeleteDir();
            Directory.Delete(home, true);
        }

        [Fact]
        public void Performance_F10Readout_PerfLog_PcInfo()
        {
            using var g = GameProcess.Start("Solo");
            var pc = g.WaitFor("PC: ");
            // Threads and memory as the mod writes them; a root without a drive letter has no drive info.
            Assert.Matches($@"\({Environment.ProcessorCount} threads\) \| .+ \(0 GB, Null\) \| RAM \d+ GB .* \| game drive n/a \| ", pc);
            ToRun(g);
            // The periodic PERF log line carries the mod's time in ms and the frame rate.
            Assert.Matches(@"PERF \[mod [\d.]+ ms\] fps \d+", g.WaitFor("PERF "));
            g.Send("press F10");
            var shown = g.WaitScreen("F10 closes");
            Assert.Contains(shown, l => Regex.IsMatch(l, @"^FPS \d+"));
            Assert.Contains(shown, l => l.StartsWith("CPU "));
            // The F10 readout shows n/a for the drive, matching the "game drive n/a" in the PC
            // line.
            Assert.Contains(shown, l => l.StartsWith("Drive  n/a"));
            g.Send("press F10", "wait 0.2");
            Assert.DoesNotContain(g.Screen(), l => l.Contains("F10 closes"));
            g.Quit();
            g.DeleteDir();
        }
    }
}
