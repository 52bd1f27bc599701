// Stand-in for the game's Steamworks.NET assembly (Il2CppSteamworks): ids and enums with Steam's values.
using System.Runtime.CompilerServices;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    /// <summary>
    /// Steam also defines Close, Default and Far as 0 to 2; only Worldwide is declared here.
    /// </summary>
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }
    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0, k_ELobbyComparisonNotEqual = 3 }
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterWorldwide = 3 }
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5, k_EChatRoomEnterResponseBanned = 6, k_EChatRoomEnterResponseLimited = 7
    }

    public static class SteamUserStats
    {
        // The upload only prints (Il2CppHeathen.Steamworks.SteamStandIn.Uploaded).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ulong UploadLeaderboardScore(ulong leaderboard, int score)
        { Il2CppHeathen.Steamworks.SteamStandIn.Uploaded(score); return 0; }
    }
}
