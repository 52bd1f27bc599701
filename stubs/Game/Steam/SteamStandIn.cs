// Stand-in plumbing for the game's Steam start-up and the overlay (no counterpart in the game): starts the
// native steam_api64 stand-in, runs the toolkit's call results once a frame, and accepts a friend's invite.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppHeathen.SteamworksIntegration;
using Il2CppHeathen.SteamworksIntegration.API;

namespace Il2CppHeathen.Steamworks
{
    public static class SteamStandIn
    {
        private const string DLL = "steam_api64";
        [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamAPI_Init();
        [DllImport(DLL)] private static extern void SteamAPI_Shutdown();
        [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamMatchmaking_v009();
        [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamUtils_v010();
        [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamAPI_ISteamUtils_IsAPICallCompleted(IntPtr self, ulong call, out byte failed);
        [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamAPI_ISteamUtils_GetAPICallResult(IntPtr self, ulong call, byte[] buf, int size, int cb, out byte failed);
        [DllImport(DLL)] internal static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(IntPtr self, int type, int max);
        [DllImport(DLL)] internal static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(IntPtr self, ulong lobby);
        [DllImport(DLL)] internal static extern ulong SteamAPI_ISteamMatchmaking_RequestLobbyList(IntPtr self);
        [DllImport(DLL)] internal static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyByIndex(IntPtr self, int i);
        [DllImport(DLL)] internal static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(IntPtr self, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int cmp);
        [DllImport(DLL)] internal static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(IntPtr self, int filter);
        [DllImport(DLL)] internal static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListResultCountFilter(IntPtr self, int max);
        [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamStandIn_TakeInvite(out ulong lobby, out ulong from);

        private static readonly List<(ulong call, int cb, int size, Action<byte[], bool> done)> pending = new List<(ulong, int, int, Action<byte[], bool>)>();
        internal static void Uploaded(int score) { Console.WriteLine($"[steam] leaderboard score {score} uploaded"); }
        internal static IntPtr Mm => SteamAPI_SteamMatchmaking_v009();

        // The game starts Steam at boot: false when this instance has no Steam identity (STEAM_STANDIN_USER).
        public static bool Init() { try { return SteamAPI_Init(); } catch (DllNotFoundException) { return false; } }
        public static void Shutdown() { try { SteamAPI_Shutdown(); } catch (DllNotFoundException) { } }

        internal static void Await(ulong call, int cb, int size, Action<byte[], bool> done)
        {
            if (call == 0) done(new byte[size], true);      // Steam isn't running
            else pending.Add((call, cb, size, done));
        }

        // Called once a frame by the game: delivers finished call results to their callbacks.
        public static void Pump()
        {
            if (pending.Count == 0) return;
            IntPtr utils = SteamAPI_SteamUtils_v010();
            foreach (var p in pending.ToArray())
            {
                if (!SteamAPI_ISteamUtils_IsAPICallCompleted(utils, p.call, out byte failed) && failed == 0) continue;
                pending.Remove(p);
                var buf = new byte[p.size];
                bool ok = failed == 0 && SteamAPI_ISteamUtils_GetAPICallResult(utils, p.call, buf, p.size, p.cb, out failed) && failed == 0;
                p.done(buf, !ok);
            }
        }

        // The overlay's "accept invite": raises OnLobbyJoinRequested for the oldest pending invite; 0 if none.
        public static ulong AcceptInvite()
        {
            if (!Init() || !SteamStandIn_TakeInvite(out ulong lobby, out ulong from)) return 0;
            Matchmaking.Client.OnLobbyJoinRequested?.Invoke(LobbyData.Get(lobby), UserData.Get(from));
            return lobby;
        }
    }
}
