// The co-op menu on the Start Menu: name, LAN, hosting, the join code box, mode gate, arcade, the Steam games list.
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts the game as a separate process, drives it with click, press and type
    /// commands, and then waits for text on its screen or in its log.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Environment overrides passed only to the second test, whose Steam games list then has to
        /// report Steam as unavailable.
        /// </summary>
        static readonly Dictionary<string, string> NoSteam = new() { ["STEAM_STANDIN_USER"] = "" };

        [Fact]
        public void NameAndLanKeptAfterRestart_HostShowsJoinCode()
        {
            // The first process's folder is kept so that the second process can start on the same
            // folder; this is how the name and the LAN choice are shown to survive a restart.
            string dir;
            using (var g = GameProcess.Start("Tester"))
            {
                dir = g.Dir;
                g.WaitFor("[scene] Start Menu");
                Assert.Contains("[MULTIPLAYER]", g.Screen());
                g.Send("click MULTIPLAYER", "click EDIT NAME");
                // Six backspaces, the length of "Tester" (the name the process started with),
                // clear the name box before the new name is typed.
                for (int i = 0; i < 6; i++) g.Send("press backspace");
                g.Send("type Robin Hood", "press enter", "click LAN: OFF");
                var menu = g.WaitScreen("Name: Robin Hood");
                Assert.Contains("[LAN: ON]", menu);
                // The first instance has to exit with code 0 before the second one starts on the
                // same folder.
                Assert.Equal(0, g.Quit());
            }
            // No name is passed here, so the name shown has to come from what the first run saved
            // in the folder.
            using (var g = GameProcess.Start(dir: dir))
            {
                g.WaitFor("[scene] Start Menu");
                g.Send("click MULTIPLAYER");
                var menu = g.WaitScreen("Name: Robin Hood");
                Assert.Contains("[LAN: ON]", menu);
                g.Send("click HOST GAME");
                menu = g.WaitScreen("Join code: ");
                Assert.Contains("Status: Hosting (LAN)", menu);
                Assert.Contains(menu, l => l.Contains("Robin Hood (you, host)"));
                g.Quit();
                // The folder is deleted only after the second run, because that run needs what the
                // first run left in it.
                g.DeleteDir();
            }
        }

        [Fact]
        public void ShortCodeRejected_ModeGateStaysClosed_ArcadeToggles_SteamListSaysUnavailable()
        {
            using var g = GameProcess.Start("Tester", env: NoSteam);
            g.WaitFor("[scene] Start Menu");
            // The malformed code is rejected before any connection is tried ("looks wrong"), which
            // is a different status from the unreachable-host case.
            g.Send("click MULTIPLAYER", "click EDIT CODE", "type WB12345", "press enter", "click JOIN");
            g.WaitScreen("Status: That join code looks wrong");

            g.Send("click STEAM GAMES");
            g.WaitScreen("Steam isn't available: Steam isn't running");
            g.Send("click BACK", "click ARCADE: OFF");
            g.WaitScreen("[ARCADE: ON]");
            g.Send("click ARCADE: ON");
            g.WaitScreen("[ARCADE: OFF]");

            // With the survival gate closed, the host's MODE stays on CAMPAIGN; RunTests opens it
            // through the OpenGate plugin that StartGateOpen loads.
            g.Send("click HOST GAME");
            Assert.Contains("[MODE: CAMPAIGN]", g.WaitScreen("Join code:"));
            g.Send("click MODE");
            var menu = g.WaitScreen("Closed for private testing");
            Assert.Contains("[MODE: CAMPAIGN]", menu);
            g.Quit();
            g.DeleteDir();
        }
    }
}
