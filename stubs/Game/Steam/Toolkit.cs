// Stand-in for the game's Steam toolkit (Il2CppHeathen.SteamworksIntegration, Il2CppSteamTools): lobby calls
// through the native steam_api64 stand-in; their results are delivered by SteamStandIn.Pump() each frame.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using Il2CppHeathen.Steamworks;

namespace Il2CppHeathen.SteamworksIntegration
{
    public enum SteamLobbyModeType { STANDARD }

    public struct LobbyData
    {
        public ulong id;
        public CSteamID SteamId => new CSteamID(id);
        public static LobbyData Get(ulong id) => new LobbyData { id = id };
    }

    public struct UserData
    {
        public ulong id;
        public static UserData Get(ulong id) => new UserData { id = id };
    }

    public struct LobbyEnter
    {
        public LobbyData Lobby;
        public EChatRoomEnterResponse Response;
    }

    public struct LeaderboardData
    {
        public ulong id;
        /// <summary>
        /// This only records the score; the toolkit uploads it to Steam.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UploadScore(int score) { SteamStandIn.Uploaded(score); }
    }
}

namespace Il2CppHeathen.SteamworksIntegration.API
{
    public static class Matchmaking
    {
        public static class Client
        {
            public static Il2CppSteamTools.LobbyJoinRequestDelegate OnLobbyJoinRequested;

            public static void CreateLobby(ELobbyType type, SteamLobbyModeType mode, int max, Action<EResult, LobbyData, bool> callback)
            {
                SteamStandIn.Await(SteamStandIn.SteamAPI_ISteamMatchmaking_CreateLobby(SteamStandIn.Mm, (int)type, max), 513, 16,
                    (b, io) => callback((EResult)BitConverter.ToInt32(b, 0), LobbyData.Get(BitConverter.ToUInt64(b, 8)), io));
            }

            public static void JoinLobby(LobbyData lobby, Action<LobbyEnter, bool> callback)
            {
                SteamStandIn.Await(SteamStandIn.SteamAPI_ISteamMatchmaking_JoinLobby(SteamStandIn.Mm, lobby.id), 504, 24,
                    (b, io) => callback(new LobbyEnter { Lobby = LobbyData.Get(BitConverter.ToUInt64(b, 0)),
                        Response = (EChatRoomEnterResponse)BitConverter.ToInt32(b, 16) }, io));
            }

            public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison cmp) =>
                SteamStandIn.SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(SteamStandIn.Mm, key, value, (int)cmp);
            public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter) =>
                SteamStandIn.SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(SteamStandIn.Mm, (int)filter);
            public static void AddRequestLobbyListResultCountFilter(int max) =>
                SteamStandIn.SteamAPI_ISteamMatchmaking_AddRequestLobbyListResultCountFilter(SteamStandIn.Mm, max);

            public static void RequestLobbyList(Action<Il2CppStructArray<LobbyData>, bool> callback)
            {
                SteamStandIn.Await(SteamStandIn.SteamAPI_ISteamMatchmaking_RequestLobbyList(SteamStandIn.Mm), 510, 4, (b, io) =>
                {
                    var list = new LobbyData[io ? 0 : BitConverter.ToInt32(b, 0)];
                    for (int i = 0; i < list.Length; i++) list[i] = LobbyData.Get(SteamStandIn.SteamAPI_ISteamMatchmaking_GetLobbyByIndex(SteamStandIn.Mm, i));
                    callback(list, io);
                });
            }
        }
    }

    public static class Leaderboards
    {
        public static class Client
        {
            /// <summary>
            /// This only records the score; nothing is sent to Steam, unlike the toolkit's upload.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UploadScore(LeaderboardData board, int score) { SteamStandIn.Uploaded(score); }
        }
    }
}

namespace Il2CppSteamTools
{
    public sealed class LobbyJoinRequestDelegate
    {
        private readonly Action<Il2CppHeathen.SteamworksIntegration.LobbyData, Il2CppHeathen.SteamworksIntegration.UserData> a;
        public LobbyJoinRequestDelegate(Action<Il2CppHeathen.SteamworksIntegration.LobbyData, Il2CppHeathen.SteamworksIntegration.UserData> a) { this.a = a; }
        public static implicit operator LobbyJoinRequestDelegate(Action<Il2CppHeathen.SteamworksIntegration.LobbyData, Il2CppHeathen.SteamworksIntegration.UserData> a) => new LobbyJoinRequestDelegate(a);
        public static LobbyJoinRequestDelegate operator +(LobbyJoinRequestDelegate x, LobbyJoinRequestDelegate y) =>
            x is null ? y : y is null ? x : new LobbyJoinRequestDelegate(x.a + y.a);
        public void Invoke(Il2CppHeathen.SteamworksIntegration.LobbyData lobby, Il2CppHeathen.SteamworksIntegration.UserData user) => a?.Invoke(lobby, user);
    }
}
