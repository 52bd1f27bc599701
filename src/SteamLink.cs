/*
 * Wraps the Steam flat C API through P/Invoke and uses it to turn friend invites, overlay Join
 * Game requests and launch arguments into lobby joins. SteamFlat fetches its interface pointers
 * lazily in Ready and caches them in static fields, which every later call passes as its self
 * argument. Lobby creation, joining and list requests return Steam API call handles that callers
 * poll with CallDone, and packets move over channel 0 through Send, Available and Read. SteamJoin
 * defers joins until the start menu has been up for a moment, leaving any active session and
 * loading that menu first when a request arrives elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WanderNet;

/// <summary>The Steam flat API, called directly. No SDK wrapper, no 'Steamworks.NET' requirement.</summary>
public static class SteamFlat
{
    private const string DLL = "steam_api64";
    /// <summary>
    /// Friend flag passed to HasFriend, GetFriendCount and GetFriendByIndex, so friend checks,
    /// counts and indexes all work on the same set of friends.
    /// </summary>
    private const int FriendImmediate = 4;

    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] public static extern bool SteamAPI_IsSteamRunning();

    /// <summary>
    /// Versioned accessors whose results Ready caches; a zero result for a required interface makes
    /// Ready report failure.
    /// </summary>
    [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamMatchmaking_v009();
    [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamNetworking_v006();
    [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamUtils_v010();
    [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamFriends_v018();
    [DllImport(DLL)] private static extern IntPtr SteamAPI_SteamUser_v023();

    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamUser_GetSteamID(IntPtr self);

    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_CreateLobby(IntPtr self, int type, int maxMembers);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_JoinLobby(IntPtr self, ulong lobby);
    [DllImport(DLL)] private static extern void SteamAPI_ISteamMatchmaking_LeaveLobby(IntPtr self, ulong lobby);
    [DllImport(DLL)] private static extern int SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(IntPtr self, ulong lobby);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(IntPtr self, ulong lobby, int i);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyOwner(IntPtr self, ulong lobby);
    /// <summary>
    /// Keys and values cross as null-terminated UTF-8 byte arrays built by U.
    /// </summary>
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamAPI_ISteamMatchmaking_SetLobbyData(IntPtr self, ulong lobby, byte[] key, byte[] value);
    [DllImport(DLL)] private static extern IntPtr SteamAPI_ISteamMatchmaking_GetLobbyData(IntPtr self, ulong lobby, byte[] key);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SteamAPI_ISteamMatchmaking_SetLobbyJoinable(IntPtr self, ulong lobby, [MarshalAs(UnmanagedType.I1)] bool joinable);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_RequestLobbyList(IntPtr self);
    [DllImport(DLL)] private static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(IntPtr self, byte[] key, byte[] value, int cmp);
    [DllImport(DLL)] private static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(IntPtr self, int filter);
    [DllImport(DLL)] private static extern void SteamAPI_ISteamMatchmaking_AddRequestLobbyListResultCountFilter(IntPtr self, int max);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamMatchmaking_GetLobbyByIndex(IntPtr self, int i);

    /// <summary>
    /// The packet calls take raw pointers, so the managed wrappers pin their buffers with fixed for
    /// the length of each call.
    /// </summary>
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamNetworking_SendP2PPacket(IntPtr self, ulong to, byte* data, uint len, int sendType, int channel);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(IntPtr self, uint* size, int channel);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamNetworking_ReadP2PPacket(IntPtr self, byte* dest, uint cap, uint* size, ulong* from, int channel);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(IntPtr self, ulong user);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(IntPtr self, ulong user);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_AllowP2PPacketRelay(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool allow);

    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamUtils_IsAPICallCompleted(IntPtr self, ulong call, byte* failed);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamUtils_GetAPICallResult(IntPtr self, ulong call, void* buf, int size, int cb, byte* failed);

    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamFriends_SetRichPresence(IntPtr self, byte[] key, byte[] value);
    [DllImport(DLL)] private static extern IntPtr SteamAPI_ISteamFriends_GetPersonaName(IntPtr self);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamFriends_HasFriend(IntPtr self, ulong id, int flags);
    [DllImport(DLL)] private static extern int SteamAPI_ISteamFriends_GetFriendCount(IntPtr self, int flags);
    [DllImport(DLL)] private static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(IntPtr self, int i, int flags);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern unsafe bool SteamAPI_ISteamFriends_GetFriendGamePlayed(IntPtr self, ulong id, FriendGameInfo* info);
    [DllImport(DLL)] private static extern IntPtr SteamAPI_ISteamFriends_GetFriendPersonaName(IntPtr self, ulong id);
    [DllImport(DLL)][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamMatchmaking_RequestLobbyData(IntPtr self, ulong lobby);
    [DllImport(DLL)] private static extern uint SteamAPI_ISteamUtils_GetAppID(IntPtr self);

    /// <summary>
    /// Mirror of the native friend-game record at fixed offsets; FriendLobbies reads only gameId
    /// and lobby from it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FriendGameInfo
    {
        [FieldOffset(0)] public ulong gameId;
        [FieldOffset(8)] public uint ip;
        [FieldOffset(12)] public ushort port;
        [FieldOffset(12)] public ushort qport;
        [FieldOffset(16)] public ulong lobby;
    }
    [DllImport(DLL)] private static extern void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(IntPtr self, ulong lobby);

    /// <summary>
    /// Zero until Ready fetches them, so callers should get true from Ready before using the lobby,
    /// packet and call-result wrappers, which pass these pointers without testing them.
    /// </summary>
    private static IntPtr mm, net, utils, friends, user;

    /// <summary>
    /// Appends a terminator before encoding, so the native side gets a null-terminated UTF-8
    /// string; for example "wn" becomes three bytes.
    /// </summary>
    private static byte[] U(string s) => Encoding.UTF8.GetBytes(s + "\0");

    private static string S(IntPtr p)
    {
        // A zero pointer and a failed conversion both give an empty string, so callers never
        // receive null.
        return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";
    }

    /// <summary>
    /// Checked on each access: returns false with LastError set when Steam is not running, a
    /// required interface is zero or the native library throws.
    /// </summary>
    public static bool Ready
    {
        get
        {
            try
            {
                if (!SteamAPI_IsSteamRunning()) { LastError = "Steam isn't running"; return false; }
                // Each pointer is fetched only while still zero, so a successful fetch is kept for
                // later calls. friends is fetched but not required; the members that use it test
                // it for zero themselves.
                if (mm == IntPtr.Zero) mm = SteamAPI_SteamMatchmaking_v009();
                if (net == IntPtr.Zero) net = SteamAPI_SteamNetworking_v006();
                if (utils == IntPtr.Zero) utils = SteamAPI_SteamUtils_v010();
                if (friends == IntPtr.Zero) friends = SteamAPI_SteamFriends_v018();
                if (user == IntPtr.Zero) user = SteamAPI_SteamUser_v023();
                if (mm == IntPtr.Zero || net == IntPtr.Zero || utils == IntPtr.Zero || user == IntPtr.Zero)
                { LastError = "Steam interfaces not available (game didn't initialise Steam?)"; return false; }
                return true;
            }
            catch (Exception e) { LastError = "steam_api64 not usable: " + e.Message; return false; }
        }
    }

    public static string LastError = "";
    /// <summary>
    /// Goes through Ready, so it also fills the cached pointers, and gives 0 when Steam is
    /// unavailable.
    /// </summary>
    public static ulong Me => Ready ? SteamAPI_ISteamUser_GetSteamID(user) : 0;

    /// <summary>
    /// Reads friends without calling Ready, so it stays empty until Ready has fetched that
    /// interface.
    /// </summary>
    public static string PersonaName => friends != IntPtr.Zero ? S(SteamAPI_ISteamFriends_GetPersonaName(friends)) : "";

    public static bool IsFriend(ulong id)
    {
        // Id 0 and a missing friends interface both answer false without a native call; native
        // exceptions also become false.
        try { return id != 0 && friends != IntPtr.Zero && SteamAPI_ISteamFriends_HasFriend(friends, id, FriendImmediate); }
        catch { return false; }
    }

    public static string FriendName(ulong id)
    {
        try { return friends != IntPtr.Zero ? S(SteamAPI_ISteamFriends_GetFriendPersonaName(friends, id)) : ""; }
        catch { return ""; }
    }

    public static void RequestData(ulong lobby)
    { try { SteamAPI_ISteamMatchmaking_RequestLobbyData(mm, lobby); } catch { } }

    /// <summary>Lobbies of friends who are playing this game, from the game info Steam reports for them.</summary>
    public static unsafe System.Collections.Generic.List<(ulong friend, ulong lobby)> FriendLobbies()
    {
        var list = new System.Collections.Generic.List<(ulong, ulong)>();
        // Returns the empty list when either interface has not been fetched.
        if (friends == IntPtr.Zero || utils == IntPtr.Zero) return list;
        // The running game's app id, compared against each friend's game id below.
        uint appID = SteamAPI_ISteamUtils_GetAppID(utils);
        int n = SteamAPI_ISteamFriends_GetFriendCount(friends, FriendImmediate);
        // The loop stops after 500 friends even when Steam reports more.
        for (int i = 0; i < n && i < 500; i++)
        {
            ulong f = SteamAPI_ISteamFriends_GetFriendByIndex(friends, i, FriendImmediate);
            FriendGameInfo info;
            // A friend counts only when Steam returns game info, the low 24 bits of its game id
            // equal this app id and the info names a nonzero lobby.
            if (SteamAPI_ISteamFriends_GetFriendGamePlayed(friends, f, &info) &&
                (uint)(info.gameId & 0xFFFFFF) == appID && info.lobby != 0)
                list.Add((f, info.lobby));
        }
        return list;
    }

    /// <summary>
    /// Passes lobby type 2 when public and 1 otherwise; the result is a call handle to poll with
    /// CallDone, not the lobby id.
    /// </summary>
    public static ulong CreateLobby(bool isPublic, int max) =>
        SteamAPI_ISteamMatchmaking_CreateLobby(mm, isPublic ? 2 : 1, max);

    public static ulong JoinLobby(ulong lobby) => SteamAPI_ISteamMatchmaking_JoinLobby(mm, lobby);

    public static void LeaveLobby(ulong lobby) => SteamAPI_ISteamMatchmaking_LeaveLobby(mm, lobby);

    public static int NumMembers(ulong lobby) => SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(mm, lobby);

    public static ulong Member(ulong lobby, int i) => SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(mm, lobby, i);

    public static ulong Owner(ulong lobby) => SteamAPI_ISteamMatchmaking_GetLobbyOwner(mm, lobby);

    public static bool SetData(ulong lobby, string k, string v) => SteamAPI_ISteamMatchmaking_SetLobbyData(mm, lobby, U(k), U(v));

    public static string GetData(ulong lobby, string k) => S(SteamAPI_ISteamMatchmaking_GetLobbyData(mm, lobby, U(k)));

    public static void SetJoinable(ulong lobby, bool j) => SteamAPI_ISteamMatchmaking_SetLobbyJoinable(mm, lobby, j);

    /// <summary>Lobby list filtered to our marker and the lobby state. Call, wait for the result, then read LobbyByIndex.</summary>
    public static ulong RequestList(int maxResults)
    {
        // Only lobbies carrying the wn=1 marker that are still in the lobby state.
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(mm, U("wn"), U("1"), 0);
        // Each string filter uses comparison mode 0, and all filters apply to the RequestLobbyList
        // call at the end, so they have to be added before it.
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListStringFilter(mm, U("state"), U("lobby"), 0);
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListDistanceFilter(mm, 3); // worldwide
        // maxResults caps how many lobbies LobbyByIndex can reach once the call has completed.
        SteamAPI_ISteamMatchmaking_AddRequestLobbyListResultCountFilter(mm, maxResults);
        return SteamAPI_ISteamMatchmaking_RequestLobbyList(mm);
    }

    public static ulong LobbyByIndex(int i) => SteamAPI_ISteamMatchmaking_GetLobbyByIndex(mm, i);

    /// <summary>
    /// len is sent as given, so it may be shorter than data to send only a prefix; send type is 2
    /// when reliable and 1 otherwise, always on channel 0.
    /// </summary>
    public static unsafe bool Send(ulong to, byte[] data, int len, bool reliable)
    {
        fixed (byte* p = data)
            return SteamAPI_ISteamNetworking_SendP2PPacket(net, to, p, (uint)len, reliable ? 2 : 1, 0);
    }

    /// <summary>
    /// size receives the length of the next packet waiting on channel 0, which lets the caller size
    /// the buffer it passes to Read.
    /// </summary>
    public static unsafe bool Available(out uint size)
    {
        uint s = 0;
        bool ok = SteamAPI_ISteamNetworking_IsP2PPacketAvailable(net, &s, 0);
        size = s;
        return ok;
    }

    /// <summary>
    /// The whole buffer length is passed as the capacity; read receives the packet size and from
    /// the sender's id.
    /// </summary>
    public static unsafe bool Read(byte[] buf, out uint read, out ulong from)
    {
        uint s = 0; ulong f = 0;
        bool ok;
        fixed (byte* p = buf)
            ok = SteamAPI_ISteamNetworking_ReadP2PPacket(net, p, (uint)buf.Length, &s, &f, 0);
        read = s; from = f;
        return ok;
    }

    public static void Accept(ulong u) => SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(net, u);

    public static void Close(ulong u) => SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(net, u);

    public static void AllowRelay() => SteamAPI_ISteamNetworking_AllowP2PPacketRelay(net, true);

    /// <summary>Non-blocking API-call result. Returns true when done (ok tells whether it succeeded).</summary>
    public static unsafe bool CallDone(ulong call, int cb, byte[] buf, out bool ok)
    {
        // done receives the flag reported by the completion call; when that call returns true with
        // the flag set, the method returns true with ok still false and reads no result.
        byte done = 0;
        ok = false;
        if (!SteamAPI_ISteamUtils_IsAPICallCompleted(utils, call, &done)) return false;
        if (done != 0) return true;
        byte failed = 0;
        // buf must be large enough for the callback struct named by cb, since its full length is
        // passed as the size; ok is true only when the read succeeds and its failure flag stays 0.
        fixed (byte* p = buf)
            ok = SteamAPI_ISteamUtils_GetAPICallResult(utils, call, p, buf.Length, cb, &failed) && failed == 0;
        return true;
    }

    public static void RichPresence(string k, string v)
    {
        // Skipped without error when the friends interface has not been fetched.
        if (friends != IntPtr.Zero) SteamAPI_ISteamFriends_SetRichPresence(friends, U(k), U(v));
    }

    public static void InviteDialog(ulong lobby)
    {
        if (friends != IntPtr.Zero) SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(friends, lobby);
    }
}

/// <summary>
/// Joins Steam lobbies from three sources: friend invites, the overlay's Join Game and the lobby passed on the
/// command line at launch.
/// </summary>
public static class SteamJoin
{
    /// <summary>
    /// Set before the hook attempt, so a hook that throws is not retried.
    /// </summary>
    private static bool hooked;
    /// <summary>
    /// Keeps the command-line lobby from being read more than once.
    /// </summary>
    private static bool cmdChecked;
    private static ulong pendingLobby;// joined on the start menu, after any open session is left

    /// <summary>
    /// Each call handles up to three things: the one-time launch lobby, hooking join requests once
    /// the transport is available, and a join deferred by OnRequest.
    /// </summary>
    public static void Tick()
    {
        // A launch from the friends list hands the game the lobby on its command line. Join it once the start
        // menu has settled.
        if (!cmdChecked && Sync.Scene == "Start Menu" && UnityEngine.Time.unscaledTime - Sync.SceneTime > 2f)
        {
            cmdChecked = true;
            ulong lobby = SteamTransport.CommandLineLobby();
            if (lobby != 0)
            {
                Session.L("Joining Steam lobby from the friends list");
                Session.JoinSteam(lobby);
            }
        }
        if (!hooked && SteamTransport.Available) Hook();
        // The deferred join waits until the start menu has been the scene for over 1.5 seconds;
        // the field is cleared before joining so the lobby is tried only once.
        if (pendingLobby != 0 && Sync.Scene == "Start Menu" && UnityEngine.Time.unscaledTime - Sync.SceneTime > 1.5f)
        {
            ulong lobby = pendingLobby;
            pendingLobby = 0;
            Session.JoinSteam(lobby);
        }
    }

    private static void Hook()
    {
        hooked = true;

        // Adopt the Steam persona name while the player name is still the default.
        try
        {
            string n = SteamFlat.PersonaName;
            // The name is replaced only when the persona name is nonempty and the saved name still
            // equals the OS user name (or Player when that is null) or the literal Player; the
            // change is saved at once.
            if (!string.IsNullOrEmpty(n) && (Mod.PlayerName == (Environment.UserName ?? "Player") || Mod.PlayerName == "Player"))
            { Mod.PlayerName = n; Mod.SavePrefs(); }
        }
        catch { }

        // The lambda is cast to the game's delegate type so it can be added to the game's
        // join-request event.
        try
        {
            // The request's lobby handle is Steam's own 64-bit id (SteamId.m_SteamID).
            Il2CppHeathen.SteamworksIntegration.API.Matchmaking.Client.OnLobbyJoinRequested +=
                (Il2CppSteamTools.LobbyJoinRequestDelegate)(
                (System.Action<Il2CppHeathen.SteamworksIntegration.LobbyData, Il2CppHeathen.SteamworksIntegration.UserData>)((lobby, user) =>
                {
                    OnRequest(lobby.SteamId.m_SteamID);
                }));
            Mod.Log.Msg("Steam friends-list joining is ready");
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Could not hook Steam join requests (friends must use the public list or start from the friends list with the game closed): " + e.Message);
        }
    }

    private static void OnRequest(ulong lobby)
    {
        Session.L($"Friend invite / Join Game received (lobby {lobby})");
        if (Session.Active && Net.IsSteam && ((SteamTransport)Net.T).Lobby == lobby) return; // already there
        // On the start menu the join starts at once, with nothing to leave first.
        if (Sync.Scene == "Start Menu")
        {
            Session.JoinSteam(lobby);
            return;
        }
        // Elsewhere, leave any session and go back to the start menu. The join follows there.
        pendingLobby = lobby;
        // pendingLobby is set before leaving so the request outlives the scene change and Tick
        // joins it once the start menu has settled.
        if (Session.Active) Session.Leave();
        try
        {
            // Unity keeps the time scale across scene loads, so it is reset to 1 before loading,
            // in case the current scene had changed it.
            UnityEngine.Time.timeScale = 1f;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Start Menu");
        }
        catch { }
    }
}
