// Sessions over the transport between game instances: host, join by code, admission, kick, leave, RTT and rates.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts two or three real game processes and checks what each side logs or shows
    /// after the other side acts.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void JoinByCode_BothPanelsListBothWithMs_ProbeSetsRates_SameNameMadeUnique_ChatReachesTheOther()
        {
            // Both players are named Alice, so the guest has to come through as "Alice 2".
            using var h = GameProcess.Start("Alice");
            using var g = GameProcess.Start("Alice");
            g.JoinByCode(h.HostLan());
            g.WaitFor("Connected as player 2");
            h.WaitFor("Alice 2 joined (player 2)");
            // The longer 40 s timeout allows for the probes that come before the guest's rate
            // message.
            h.WaitFor("Alice 2: ", 40);   // the third probe: "<n> Mbps -> <ms> ms updates"
            g.WaitFor("Update rate set to");

            // Chat: each side's line is logged on the other.
            g.Send("click CHAT", "type hello all", "press enter");
            h.WaitFor("Alice 2: hello all");
            h.Send("click CHAT", "type hi there", "press enter");
            g.WaitFor("Alice: hi there");

            // Closing and reopening the panel with F7 shows the player rows that carry the
            // measured ms and the update rate.
            h.Send("click CLOSE", "press F7");
            var hp = h.WaitScreen(" ms direct");
            Assert.Contains("Players 2/10", hp);
            Assert.Contains(hp, l => l.Contains("Alice (you, host)"));
            // The probe picks one of three update intervals (50, 100 or 200 ms), and the host's
            // row for the guest shows the choice.
            Assert.Contains(hp, l => Regex.IsMatch(l, @"Alice 2 +\d+ ms direct +\d+ Mbps · (50|100|200) ms updates"));
            g.Send("click CLOSE", "press F7");
            var gp = g.WaitScreen(" ms direct");
            Assert.Contains("Players 2/10", gp);
            Assert.Contains(gp, l => l.Contains("Alice (you)"));
            Assert.Contains(gp, l => Regex.IsMatch(l, @"Alice \(host\) +\d+ ms direct"));
            h.Quit(); g.Quit();
            h.DeleteDir(); g.DeleteDir();
        }

        [Fact]
        public void LeaveKickAndHostQuit_SeenOnTheOtherSide_RejoinTakesLowestFreeId_OtherVersionTurnedAway_DeadAndWrongCodes()
        {
            string oldMod = Path.Combine(Path.GetTempPath(), "oldmod-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Mod.dll");
            using var h = GameProcess.Start("Hana");
            using var g = GameProcess.Start("Gus");
            // The version is read from the host's "WanderNet <version> ready" line, so the test
            // follows whatever version the build carries.
            string version = Regex.Match(h.WaitFor(" ready (transport"), @"WanderNet (\S+) ready").Groups[1].Value;
            Directory.CreateDirectory(Path.GetDirectoryName(oldMod));
            // The last character of the version becomes "x" so the length stays the same; for
            // example, "1.2.3" would become "1.2.x".
            File.WriteAllBytes(oldMod, Replace(File.ReadAllBytes(GameProcess.ModDll), version, version.Substring(0, version.Length - 1) + "x"));
            // The extra launch arguments make this instance load the altered DLL in place of the
            // normal mod.
            using var old = GameProcess.Start("Olaf", null, null, "--mod", oldMod);
            string code = h.HostLan();

            g.JoinByCode(code);
            g.WaitFor("Connected as player 2");
            g.Send("click CLOSE", "press F7", "click LEAVE");
            h.WaitFor("Gus left");
            // JOIN reuses the code that is still in the code box from the first join.
            g.Send("press F7", "click MULTIPLAYER", "click JOIN");
            g.WaitFor("Connected as player 2");   // id 1 is free again

            old.JoinByCode(code);
            var seen = old.WaitScreen("The host turned you away: Version mismatch");
            // version[..^1] is the same prefix as the Substring used when the DLL was rewritten.
            Assert.Contains(seen, l => l.Contains($"the host has {version}, you have {version[..^1]}x"));
            h.WaitFor($"Olaf tried to join with mod {version[..^1]}x");

            h.Send("click KICK Gus");
            g.WaitScreen("The host turned you away: You were kicked by the host");
            h.WaitFor("Gus left");
            h.WaitScreen("Players 1/10");

            // After a kick the same player can join again, and the old "turned you away" status
            // must not stay on the screen.
            g.Send("click JOIN");
            Assert.DoesNotContain(g.WaitScreen("Players 2/10"), l => l.Contains("turned you away"));
            Assert.Equal(0, h.Quit());
            // The guest sees the host's clean quit as a status line, and its player list goes
            // away.
            var menu = g.WaitScreen("Status: The host left the game");
            Assert.DoesNotContain(menu, l => l.StartsWith("Players"));

            // The same code with no host running fails to connect, while an edited code fails the
            // format check first.
            g.Send("click JOIN");
            g.WaitScreen("Status: Couldn't reach the host - check the code and try again");
            // Swapping the last character to B, or to A when it already ends in A, makes sure that
            // the code really changes.
            g.Send("click EDIT CODE", "press backspace", "type " + (code.EndsWith("A") ? "B" : "A"), "press enter", "click JOIN");
            g.WaitScreen("Status: That join code looks wrong");
            g.Quit(); old.Quit();
            h.DeleteDir(); g.DeleteDir(); old.DeleteDir();
            // The temp folder holding the rewritten DLL is removed along with the game folders.
            Directory.Delete(Path.GetDirectoryName(oldMod), true);
        }

        // A build of the mod with another version: its UTF-16 string constants rewritten (same length).
        static byte[] Replace(byte[] dll, string from, string to)
        {
            // .NET keeps string literals in an assembly as UTF-16, so both strings are encoded
            // with Encoding.Unicode before the bytes are searched.
            byte[] a = Encoding.Unicode.GetBytes(from), b = Encoding.Unicode.GetBytes(to);
            int n = 0;
            // Every offset is checked, and each match is overwritten in place; n counts the
            // matches so the test can fail when the version is absent.
            for (int i = 0; i + a.Length <= dll.Length; i++)
                if (dll.AsSpan(i, a.Length).SequenceEqual(a)) { b.CopyTo(dll, i); n++; }
            Assert.True(n > 0, "version string not found in the mod");
            // The input array itself is changed and returned.
            return dll;
        }
    }
}
