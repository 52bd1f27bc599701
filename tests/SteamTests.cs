// Steam co-op between game instances with their own Steam identities: lobbies, the games list, invites, admission.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SteamTests
    {
        static string NewSteamDir() => Path.Combine(Path.GetTempPath(), "steamtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// The user is given as "id:name", and friends as a list of ids; for example, "1002" makes
        /// Bob a friend.
        /// </summary>
        static Dictionary<string, string> Steam(string dir, string user, string friends = "") => new()
        { ["STEAM_STANDIN_DIR"] = dir, ["STEAM_STANDIN_USER"] = user, ["STEAM_STANDIN_FRIENDS"] = friends };

        /// <summary>
        /// The helper returns the part after "Join code: " (11 characters), which begins with
        /// "STEAM:"; for a friends-only host it first switches the lobby to private.
        /// </summary>
        static string SteamHost(GameProcess h, bool isPublic = true)
        {
            h.WaitFor("[scene] Start Menu");
            h.Send("click MULTIPLAYER");
            if (!isPublic) { h.Send("click PUBLIC LOBBY: ON"); h.WaitScreen("[PUBLIC LOBBY: OFF]"); }
            h.Send("click STEAM HOST");
            return h.WaitScreen("Join code: STEAM:").First(l => l.StartsWith("Join code: ")).Substring(11).Trim();
        }

        /// <summary>
        /// The helper opens the Steam games list and returns the screen once the expected text
        /// shows.
        /// </summary>
        static List<string> Games(GameProcess g, string expect)
        {
            g.WaitFor("[scene] Start Menu");
            g.Send("click MULTIPLAYER", "click STEAM GAMES");
            return g.WaitScreen(expect);
        }

        /// <summary>
        /// Each game is quit and its folder deleted; a failure to remove the Steam folder is
        /// ignored.
        /// </summary>
        static void Done(string steamDir, params GameProcess[] games)
        {
            foreach (var g in games) { g.Quit(); g.DeleteDir(); }
            try { Directory.Delete(steamDir, true); } catch { }
        }

        [Fact]
        public void PublicLobby_ListedOnTheOtherInstance_JoinedFromTheList_BothPanelsListBoth()
        {
            string sd = NewSteamDir();
            using var h = GameProcess.Start(env: Steam(sd, "1001:Alice"));   // default name: the persona name is taken
            using var g = GameProcess.Start(env: Steam(sd, "1002:Bob"));
            SteamHost(h);
            // The list entry carries the host's persona name and the player count out of 10.
            Games(g, "[Alice's game  1/10]");
            g.Send("click Alice's game");
            g.WaitFor("Connected as player 2");

            h.Send("click CLOSE", "press F7");
            Assert.Contains(h.WaitScreen("Players 2/10"), l => l.Contains("Alice (you, host)"));
            h.WaitScreen("• Bob");
            g.Send("click CLOSE", "press F7");
            Assert.Contains(g.WaitScreen("Players 2/10"), l => l.Contains("Bob (you)"));
            g.WaitScreen("• Alice (host)");
            Done(sd, g, h);
        }

        [Fact]
        public void FriendsOnlyLobby_HiddenFromOthers_FriendsListedFirst_NonFriendTurnedAway_FriendJoinsByInvite()
        {
            string sd = NewSteamDir();
            using var h = GameProcess.Start("Alice", env: Steam(sd, "1001:Alice", "1002"));
            using var f = GameProcess.Start("Bob", env: Steam(sd, "1002:Bob", "1001"));
            using var o = GameProcess.Start("Carol", env: Steam(sd, "1003:Carol"));
            string code = SteamHost(h, isPublic: false);

            // A player who is not a friend does not see a friends-only lobby in the list.
            Assert.DoesNotContain(Games(o, "No public games right now"), l => l.Contains("Alice's game"));
            // Carol hosts her own public lobby so that Bob's list has a non-friend entry to rank
            // below the friend's.
            o.Send("click BACK", "click STEAM HOST");
            o.WaitScreen("Join code: STEAM:");
            var list = Games(f, "[Carol's game");
            int friendRow = list.FindIndex(l => l.StartsWith("[FRIEND  Alice's game")), otherRow = list.FindIndex(l => l.StartsWith("[Carol's game"));
            // The friend's row has to exist and come before Carol's row.
            Assert.True(friendRow >= 0 && otherRow > friendRow, string.Join("\n", list));

            // Carol types the friends-only lobby's code directly and is refused at admission
            // rather than by the list.
            o.Send("click LEAVE", "click EDIT CODE", "type " + code, "press enter", "click JOIN");
            o.WaitScreen("The host turned you away: This game is friends only - you're not on the host's Steam friends list");
            h.WaitFor("Carol tried to join but isn't on your Steam friends list");

            f.Send("click BACK");
            h.Send("click INVITE");
            h.WaitFor("opened invite dialog");
            // The "accept" command on Bob's side takes up the invite that the host opened.
            f.Send("accept");
            f.WaitFor("Friend invite / Join Game received");
            f.WaitFor("Connected as player 2");
            Assert.Contains("Players 2/10", h.WaitScreen("• Bob"));
            Done(sd, f, o, h);
        }

        [Fact]
        public void ConnectLobbyAtLaunchJoins_ChosenNameKept_LobbyLeavesListOnRunStart_LeaderboardOnlySolo()
        {
            string sd = NewSteamDir();
            using var h = GameProcess.Start("Al", env: Steam(sd, "1001:Alice"));
            // Removing "STEAM:" leaves the lobby id, which is passed to the launch as
            // "+connect_lobby <id>".
            string lobby = SteamHost(h).Substring("STEAM:".Length);
            using var g = GameProcess.Start("Bo", null, Steam(sd, "1002:Bob"), "+connect_lobby", lobby);
            using var v = GameProcess.Start("Vi", env: Steam(sd, "1003:Vic"));
            g.WaitFor("Joining Steam lobby from the friends list");
            g.WaitFor("Connected as player 2");
            // The chosen names Al and Bo are kept in the session, while the public list still
            // shows the persona name "Alice's game".
            Assert.Contains(h.WaitScreen("• Bo"), l => l.Contains("Al (you, host)"));
            Games(v, "[Alice's game  2/10]");

            h.Send("click CLOSE", "click START");
            h.WaitFor("[scene] Overworld");
            g.WaitFor("[scene] Overworld");
            h.Send("click GO");
            g.WaitFor("[scene] MAIN SCENE");
            v.Send("click REFRESH");
            // Once the host has gone on to MAIN SCENE, a refresh shows no public games.
            v.WaitScreen("No public games right now");

            h.Send("click START RUN");
            g.Send("click START RUN");
            h.WaitFor("Round started");
            h.Send("die");
            g.Send("die");
            // In co-op both players skip the leaderboard upload, while Vic's solo run uploads its
            // score of 0.
            h.WaitFor("Leaderboard upload skipped");
            g.WaitFor("Leaderboard upload skipped");
            v.Send("click BACK", "click CLOSE", "click START");
            v.WaitFor("[scene] Overworld");
            v.Send("click GO");
            v.WaitFor("[scene] MAIN SCENE");
            v.Send("click START RUN", "die");
            v.WaitFor("[steam] leaderboard score 0 uploaded");
            Assert.DoesNotContain("[steam] leaderboard score", h.Output + g.Output);
            Done(sd, g, v, h);
        }
    }
}
