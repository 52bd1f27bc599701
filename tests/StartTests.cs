// The start: the game stand-in loads the mod through the loader, every patch applies, menus show.
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts one instance and checks the load, the menus, the key help and a clean exit.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void LoaderPatchesAndInitialisesTheMod_MenusShow_QuitIsClean()
        {
            using var g = GameProcess.Start("Tester");
            var patched = g.WaitFor("methods patched");
            // The patch summary line has to end with " 0 errors"; any failed patch fails the test.
            Assert.EndsWith(" 0 errors", patched.Trim());
            g.WaitFor("ready (transport v1). Press F7 for the co-op menu.");
            var menu = g.Screen();
            Assert.Contains("[MULTIPLAYER]", menu);
            g.Send("press F1");
            Assert.Contains(g.WaitScreen("MOD KEYS"), l => l.Contains("F7"));
            // The second F1 closes the key list; outside a session, F7 shows only "Not in a co-op
            // session".
            g.Send("press F1", "press F7");
            g.WaitScreen("Not in a co-op session");
            g.Send("press F7", "click START");
            g.WaitFor("[scene] Overworld");
            Assert.Equal(0, g.Quit());
            // The log has to record "Left session" on quit, even though this instance never hosted
            // or joined.
            Assert.Contains("Left session", File.ReadAllText(Path.Combine(g.Dir, "MelonLoader", "Latest.log")));
            g.DeleteDir();
        }
    }
}
