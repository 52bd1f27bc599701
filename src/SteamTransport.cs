/*
 * Runs multiplayer traffic over a Steam lobby. The host creates a lobby and a guest joins one
 * through the game's Steam toolkit, and the toolkit's callbacks finish either request unless
 * PumpPending times it out first. Every outcome is queued as a (kind, peer, data) event and handed
 * out one per Poll call. Poll also runs the timeout check, the membership polling and the packet
 * reading, so the caller must call it regularly. Peer numbers and Steam ids are kept in two
 * inverse maps. The static members serve the lobby browser: Refresh starts a filtered search whose
 * callback fills Found, and PumpList times out a stuck search and fills in the details of friends'
 * games.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using Il2CppHeathen.SteamworksIntegration;
using Il2CppHeathen.SteamworksIntegration.API;

namespace WanderNet
{
    // Uses the game's own Steam toolkit (Il2CppHeathen.SteamworksIntegration):
    //  - host: CreateLobby(public or friends only, 10) -> in its callback set the lobby data and
    //    hand our ticket (the lobby's SteamId) to the game UI;
    //  - join: JoinLobby(LobbyData.Get(lobby)) -> in its callback the lobby owner is the host;
    //  - p2p: raw packets to and from the lobby members.
    public sealed class SteamTransport : ITransport
    {
        /// <summary>
        /// Each instance records one of these ids in pendingCb to mark which request is
        /// outstanding, and OnCreated and OnEntered each ignore a result unless pendingCb matches
        /// their own id.
        /// </summary>
        private const int CB_LobbyCreated = 513;
        private const int CB_LobbyEnter = 504;
        private const int CB_LobbyMatchList = 510;

        /// <summary>
        /// Ready, connected, data, log and disconnect events all wait here and leave in arrival
        /// order, one per Poll.
        /// </summary>
        private readonly Queue<(int kind, int peer, byte[] data)> events = new Queue<(int, int, byte[])>();
        /// <summary>
        /// peerOf and idOf are kept as inverses and Drop removes from both. A guest maps only the
        /// host, as peer 0.
        /// </summary>
        private readonly Dictionary<ulong, int> peerOf = new Dictionary<ulong, int>();
        private readonly Dictionary<int, ulong> idOf = new Dictionary<int, ulong>();
        /// <summary>
        /// CheckMembers skips these ids when giving out peer numbers, and prunes them once they
        /// leave the member list, so a kicked member can come back later with a new number.
        /// </summary>
        private readonly HashSet<ulong> kicked = new HashSet<ulong>();   // kicked, still in the lobby
        /// <summary>
        /// Host peer numbers count up from 1 and are never reused, so a member who leaves and
        /// rejoins gets a fresh number.
        /// </summary>
        private int nextPeer = 1;

        private bool isHost;
        public ulong Lobby;
        private ulong owner;         // host's steam id
        private bool ready;
        private ulong pending;       // lobby being created / joined
        private int pendingCb;
        private bool hasPending;
        /// <summary>
        /// Unscaled time is used so that pausing or changing the time scale doesn't stretch the
        /// 20-second request timeout.
        /// </summary>
        private float pendingSince;
        /// <summary>
        /// This is the time of the next membership check. Setting it to 0 forces a check on the
        /// next Poll.
        /// </summary>
        private float memberCheckT;
        public bool FriendsOnly;
        private float lastPollErrT;
        private int unknownLogged, sendFails;
        private byte[] sendBuf = new byte[2048];
        public string Name { get { return "STEAM"; } }

        /// <summary>
        /// Any exception from the logger is swallowed so that logging can never break a callback or
        /// a poll.
        /// </summary>
        private static void Log(string s) { try { Mod.Log.Msg("Steam: " + s); } catch { } }

        /// <summary>
        /// Fail only logs and queues events. It doesn't leave the lobby or close sessions, which is
        /// left to the caller's Shutdown.
        /// </summary>
        private void Fail(string why)
        {
            Log("FAILED - " + why);
            // The log event carries text for the player and the disconnect with peer 0 reports the
            // connection as closed, so the caller gets both a message and a disconnect.
            events.Enqueue((WbNet.EV_LOG, -1, System.Text.Encoding.UTF8.GetBytes("Steam: " + why)));
            events.Enqueue((WbNet.EV_DISCONNECTED, 0, System.Text.Encoding.UTF8.GetBytes(why)));
        }

        // ---- availability / identity ---------------------------------
        // NOTE: this is read by the lobby list before any transport is opened.
        public static bool Available { get { return SteamFlat.Ready && SteamFlat.Me != 0; } }
        /// <summary>
        /// When Ready is true, the only reason Available can be false is a zero user id, hence the
        /// fixed message.
        /// </summary>
        public static string WhyUnavailable
        {
            get { return !SteamFlat.Ready ? SteamFlat.LastError : "Steam user not logged in"; }
        }
        public static ulong Me { get { return SteamFlat.Me; } }
        /// <summary>
        /// Returns 0 for a peer with no mapping.
        /// </summary>
        public ulong SteamIdOf(int peer) { ulong id; return idOf.TryGetValue(peer, out id) ? id : 0; }

        // ---- host ------------------------------------------------------
        public static SteamTransport Host(bool isPublic)
        {
            // Only this precondition throws. Everything that goes wrong later is reported through
            // Fail as events.
            if (!SteamFlat.Ready) throw new Exception(SteamFlat.LastError);
            // FriendsOnly is kept so that OnCreated can publish the "vis" value the browser
            // checks.
            var t = new SteamTransport { isHost = true, FriendsOnly = !isPublic };
            try { SteamFlat.AllowRelay(); } catch (Exception e) { Log("AllowRelay: " + e.Message); }
            // The pending state is armed before CreateLobby, so even a callback delivered during
            // the call passes OnCreated's guard.
            t.pendingCb = CB_LobbyCreated; t.hasPending = true; t.pendingSince = UnityEngine.Time.unscaledTime;
            // The callback catches its own exceptions, so a failure is logged instead of escaping
            // into the toolkit's callback dispatch.
            Action<EResult, LobbyData, bool> cb = (res, lobby, ioError) =>
            { try { t.OnCreated((int)res, lobby.SteamId.m_SteamID, ioError); }
              catch (Exception e) { Log("create callback: " + e); } };
            Matchmaking.Client.CreateLobby(
                isPublic ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly,
                SteamLobbyModeType.STANDARD,
                Mod.MaxPlayers,
                cb);
            Log("CreateLobby(" + (isPublic ? "public" : "friends only") + ") requested through the game's Steam toolkit");
            // Returns before the lobby exists. The caller learns the outcome from an EV_READY
            // event or from Fail's log and disconnect events.
            return t;
        }

        // ---- guest -----------------------------------------------------
        public static SteamTransport Join(ulong lobby)
        {
            if (!SteamFlat.Ready) throw new Exception(SteamFlat.LastError);
            var t = new SteamTransport { isHost = false };
            try { SteamFlat.AllowRelay(); } catch (Exception e) { Log("AllowRelay: " + e.Message); }
            t.pendingCb = CB_LobbyEnter; t.hasPending = true; t.pendingSince = UnityEngine.Time.unscaledTime;
            Action<LobbyEnter, bool> cb = (enter, ioError) =>
            { try { t.OnEntered(enter.Lobby.SteamId.m_SteamID, (int)enter.Response, ioError); }
              catch (Exception e) { Log("join callback: " + e); } };
            // LobbyData.Get wraps the raw lobby id for the toolkit call.
            Matchmaking.Client.JoinLobby(LobbyData.Get(lobby), cb);
            Log("JoinLobby(" + lobby + ") requested through the game's Steam toolkit");
            return t;
        }

        // ---- async results ---------------------------------------------
        private void PumpPending()
        {
            if (!hasPending) return;
            // For example, a request sent at 100 s fails once a poll runs after 120 s. hasPending
            // is cleared first, so a late answer is ignored by the callback guards.
            if (UnityEngine.Time.unscaledTime - pendingSince > 20f)
            {
                hasPending = false;
                Fail(pendingCb == CB_LobbyCreated
                    ? "lobby creation timed out (no answer from Steam)"
                    : "joining the lobby timed out (no answer from Steam)");
            }
        }

        private void OnCreated(int result, ulong lobby, bool ioError)
        {
            // Drops answers that arrive after a timeout, or that don't belong to a create request.
            if (!hasPending || pendingCb != CB_LobbyCreated) return;
            hasPending = false;
            Log("LobbyCreated result=" + result + " lobby=" + lobby + " ioError=" + ioError);
            if (ioError) { Fail("lobby creation failed (Steam I/O error)"); return; }
            // A zero lobby id counts as a refusal even when the result is OK.
            if (result != (int)EResult.k_EResultOK || lobby == 0)
            {
                Fail("Steam refused to create the lobby (EResult " + result + ")");
                return;
            }
            Lobby = lobby;
            owner = SteamFlat.Me;
            ready = true;
            // Refresh filters on "wn" = "1" and "state" = "lobby", and the browser reads "owner",
            // "vis", "name" and "wn_ver", so these keys must be written before the lobby can show
            // up correctly.
            SteamFlat.SetData(lobby, "wn", "1");
            SteamFlat.SetData(lobby, "wn_ver", Mod.NetVersion);
            SteamFlat.SetData(lobby, "name", SafeName() + "'s game");
            SteamFlat.SetData(lobby, "state", "lobby");
            SteamFlat.SetData(lobby, "vis", FriendsOnly ? "friends" : "public");
            SteamFlat.SetData(lobby, "owner", SteamFlat.Me.ToString());
            // status shown in the Steam friends list
            try { SteamFlat.RichPresence("status", "Hosting Wanderburg co-op"); }
            catch (Exception e) { Log("rich presence: " + e.Message); }
            // hand the game UI the lobby id (as a ticket) straight away
            events.Enqueue((WbNet.EV_READY, -1, System.Text.Encoding.UTF8.GetBytes(Ticket())));
        }

        private void OnEntered(ulong lobby, int response, bool ioError)
        {
            if (!hasPending || pendingCb != CB_LobbyEnter) return;
            hasPending = false;
            Log("LobbyEnter lobby=" + lobby + " response=" + response + " ioError=" + ioError);
            if (ioError) { Fail("joining failed (Steam I/O error)"); return; }
            // Every response other than success becomes a message for the player, and unknown
            // codes are shown as numbers.
            const int Success = (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (response != Success)
            {
                string why;
                switch (response)
                {
                    case (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist: why = "that lobby no longer exists"; break;
                    case (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseFull: why = "the lobby is full"; break;
                    case (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseError: why = "Steam error joining the lobby"; break;
                    case (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseBanned: why = "you're banned from that lobby"; break;
                    case (int)EChatRoomEnterResponse.k_EChatRoomEnterResponseLimited: why = "limited Steam account (spend $5 on Steam to use lobbies)"; break;
                    default: why = "the lobby refused the join (code " + response + ")"; break;
                }
                Fail(why);
                return;
            }
            Lobby = lobby;
            // The owner is read from the lobby itself after entering, and 0 means the lookup
            // failed.
            owner = SteamFlat.Owner(lobby);
            ready = true;
            Log("joined lobby " + lobby + ", owner " + owner + ", members " + SteamFlat.NumMembers(lobby));
            if (owner == 0) { Fail("couldn't find the lobby owner"); return; }
            // peer 0 is the host
            peerOf[owner] = 0; idOf[0] = owner;
            SteamFlat.Accept(owner);
            // The event data is the host's Steam id as decimal text.
            events.Enqueue((WbNet.EV_CONNECTED, 0, System.Text.Encoding.UTF8.GetBytes(owner.ToString())));
        }

        private static string SafeName()
        {
            // Falls back to the mod's player name when the persona name is empty or reading it
            // throws.
            try { string n = SteamFlat.PersonaName; return string.IsNullOrEmpty(n) ? Mod.PlayerName : n; }
            catch { return Mod.PlayerName; }
        }

        // ---- membership ------------------------------------------------
        // Lobby members come and go without callbacks we handle (we don't hook
        // LobbyChatUpdate), so poll the member list at 2 Hz.
        private void CheckMembers()
        {
            // Runs at most every 0.5 s, and only once a lobby has been created or entered.
            if (!ready || UnityEngine.Time.unscaledTime < memberCheckT) return;
            memberCheckT = UnityEngine.Time.unscaledTime + 0.5f;
            int n = SteamFlat.NumMembers(Lobby);
            // The member set is rebuilt from scratch on each check and may contain zero ids, which
            // the host loop skips.
            var seen = new HashSet<ulong>();
            for (int i = 0; i < n; i++) seen.Add(SteamFlat.Member(Lobby, i));

            if (isHost)
            {
                // new members
                foreach (ulong m in seen)
                {
                    // Our own id, a zero id from a failed member lookup and a kicked member who
                    // has not left yet never get a peer number.
                    if (m == SteamFlat.Me || m == 0 || kicked.Contains(m)) continue;
                    // A new member is mapped and its P2P session is accepted before EV_CONNECTED
                    // goes out, so sends to the new peer work at once.
                    if (!peerOf.ContainsKey(m))
                    {
                        int p = nextPeer++;
                        peerOf[m] = p; idOf[p] = m;
                        SteamFlat.Accept(m);
                        Log("member " + m + " joined the lobby (peer " + p + ")");
                        events.Enqueue((WbNet.EV_CONNECTED, p, System.Text.Encoding.UTF8.GetBytes(m.ToString())));
                    }
                }
                // members who are no longer in the lobby
                kicked.RemoveWhere(m => !seen.Contains(m));
                var gone = new List<ulong>();
                // Departed ids are gathered first and dropped afterwards because Drop removes
                // entries from peerOf.
                foreach (var kv in new List<KeyValuePair<ulong, int>>(peerOf))
                    if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
                foreach (ulong m in gone) { Log("member " + m + " left the lobby"); Drop(m, "left the lobby"); }
            }
            else if (n > 0)
            {
                // the guest only ever talks to the host - if the host leaves
                // there's nothing to play with
                if (!seen.Contains(owner) || SteamFlat.Owner(Lobby) != owner)
                {
                    // Clearing ready stops later checks, so the disconnect is reported once. The
                    // check also fires when lobby ownership passes to another member, and it is
                    // skipped whenever Steam reports zero members.
                    ready = false;
                    Log("host left the lobby");
                    events.Enqueue((WbNet.EV_DISCONNECTED, 0, System.Text.Encoding.UTF8.GetBytes("host closed the lobby")));
                }
            }
        }

        private void Drop(ulong m, string why)
        {
            // An id that isn't mapped is ignored, so dropping the same member twice queues only
            // one disconnect.
            int p; if (!peerOf.TryGetValue(m, out p)) return;
            peerOf.Remove(m); idOf.Remove(p);
            // Errors while closing the session are ignored, so the maps and the event stay
            // consistent.
            try { SteamFlat.Close(m); } catch { }
            events.Enqueue((WbNet.EV_DISCONNECTED, p, System.Text.Encoding.UTF8.GetBytes(why)));
        }

        // ---- Transport interface ---------------------------------------
        public bool Poll(out int kind, out int peer, out byte[] data)
        {
            // All three steps run on every call, even while events are still queued. An exception
            // is logged at most every 5 s, and events queued before it are still delivered.
            try { PumpPending(); CheckMembers(); ReadPackets(); }
            catch (Exception e)
            {
                if (UnityEngine.Time.unscaledTime - lastPollErrT > 5f)
                {
                    lastPollErrT = UnityEngine.Time.unscaledTime;
                    Log("poll error: " + e);
                }
            }
            // On an empty queue the out values are kind 0, peer -1 and null.
            if (events.Count == 0) { kind = 0; peer = -1; data = null; return false; }
            var ev = events.Dequeue();
            kind = ev.kind; peer = ev.peer; data = ev.data;
            return true;
        }

        private void ReadPackets()
        {
            // Before the lobby is ready, packets are left with Steam rather than read and
            // discarded.
            if (!ready) return;
            int drained = 0;
            uint size; ulong src;
            // At most 500 packets are read per poll, so a flood cannot stall a frame. size is
            // taken from Read's output.
            while (drained++ < 500 && SteamFlat.Available(out size) &&
                   SteamFlat.Read(rxBuf, out size, out src))
            {
                int peer;
                if (!peerOf.TryGetValue(src, out peer))
                {
                    // somebody we haven't seen as a lobby member - refresh and drop
                    if (isHost && src != 0 && src != SteamFlat.Me) memberCheckT = 0;
                    // Only the first five such packets over the transport's lifetime are logged.
                    if (unknownLogged++ < 5) Log("packet from " + src + ", not (yet) a lobby member - ignored");
                    continue;
                }
                if (size == 0) continue;
                // Each packet is copied out because rxBuf is shared and overwritten by the next
                // Read.
                var data = new byte[size];
                Buffer.BlockCopy(rxBuf, 0, data, 0, (int)size);
                events.Enqueue((WbNet.EV_DATA, peer, data));
            }
        }

        public int Send(int peer, bool reliable, byte[] data, int len)
        {
            if (!ready) return 0;
            // Packets over 1100 bytes are always sent reliably. For example, a 1200-byte
            // unreliable send goes reliable.
            bool rel = reliable || len > 1100;
            int n = 0;
            // A peer of -1 sends to every mapped peer, which on a guest is only the host. The
            // return value counts successful sends.
            foreach (var kv in idOf)
            {
                if (peer != -1 && kv.Key != peer) continue;
                if (SteamFlat.Send(kv.Value, data, len, rel)) n++;
                else if (sendFails++ < 5) Log("SendP2PPacket to " + kv.Value + " failed (" + len + " bytes)");
            }
            return n;
        }

        /// <summary>
        /// Returns an empty string until a lobby id is known.
        /// </summary>
        public string Ticket() { return Lobby == 0 ? "" : "STEAM:" + Lobby; }
        /// <summary>
        /// Every peer reports a round-trip time of -1 with path kind 2.
        /// </summary>
        public int Rtt(int peer, out int pathKind) { pathKind = 2; return -1; }
        /// <summary>
        /// The id is marked kicked before Drop, so CheckMembers won't map it again while it is
        /// still in the lobby.
        /// </summary>
        public void Kick(int peer) { ulong m; if (idOf.TryGetValue(peer, out m)) { kicked.Add(m); Drop(m, "kicked"); } }

        public void SetLobbyState(string state, bool joinable)
        {
            // Only a host with a lobby can change the state. Because Refresh filters on state
            // "lobby", any other state hides the game from searches.
            if (!isHost || Lobby == 0) return;
            try { SteamFlat.SetData(Lobby, "state", state); SteamFlat.SetJoinable(Lobby, joinable); }
            catch (Exception e) { Log("lobby state: " + e.Message); }
        }
        /// <summary>
        /// Failures are silently ignored, and guests can't write lobby data.
        /// </summary>
        public void SetLobbyInfo(string key, string val) { if (isHost && Lobby != 0) { try { SteamFlat.SetData(Lobby, key, val); } catch { } } }
        /// <summary>
        /// Works for host and guest alike once a lobby id is known.
        /// </summary>
        public void Invite() { if (Lobby != 0) { try { SteamFlat.InviteDialog(Lobby); Log("opened invite dialog"); } catch (Exception e) { Log("invite: " + e.Message); } } }

        public void Shutdown()
        {
            // Rich presence is cleared first so the friends list stops showing the game.
            try { SteamFlat.RichPresence("connect", ""); SteamFlat.RichPresence("status", ""); } catch { }
            // The id list is copied before closing each session. The peer maps themselves are left
            // as they are.
            foreach (ulong m in new List<ulong>(idOf.Values)) { try { SteamFlat.Close(m); } catch { } }
            // Lobby is zeroed after leaving, so a second Shutdown doesn't leave again.
            if (Lobby != 0) { try { SteamFlat.LeaveLobby(Lobby); } catch { } Log("left lobby " + Lobby); }
            Lobby = 0; ready = false;
        }

        // ---- the Friends tab: browse / search ---------------------------
        private static readonly byte[] rxBuf = new byte[1 << 20];   // shared single-threaded RX buffer
        /// <summary>
        /// Each search result callback clears and refills this list, and PumpList updates its
        /// entries in place.
        /// </summary>
        public static readonly List<Listing> Found = new List<Listing>();
        public static string ListStatus = "";

        public class Listing
        {
            public ulong id;
            public string name;
            public string ver;
            public int players;
            public bool friend;
            public ulong owner;
        }

        /// <summary>
        /// Set from the request until its callback runs or 15 s pass.
        /// </summary>
        public static bool Searching;
        private static ulong listCall;
        private static float listSince;
        private static float detailT;

        public static void Refresh()
        {
            if (!Available)
            {
                ListStatus = "Steam isn't available: " + WhyUnavailable;
                return;
            }
            // a search can take a few seconds - don't pile them up
            if (Searching && UnityEngine.Time.unscaledTime - listSince < 15f) return;
            try
            {
                // The filters are added again before every RequestLobbyList and match the keys
                // that OnCreated writes.
                Matchmaking.Client.AddRequestLobbyListStringFilter("wn", "1", ELobbyComparison.k_ELobbyComparisonEqual);
                Matchmaking.Client.AddRequestLobbyListStringFilter("state", "lobby", ELobbyComparison.k_ELobbyComparisonEqual);
                Matchmaking.Client.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                Matchmaking.Client.AddRequestLobbyListResultCountFilter(50);

                Action<Il2CppStructArray<LobbyData>, bool> result = (arr, ioError) =>
                {
                    try
                    {
                        Searching = false;
                        Found.Clear();
                        if (ioError || arr == null) { ListStatus = "Steam search failed."; return; }
                        // The public or friends choice is read when results arrive, not when the
                        // search was requested.
                        bool friendsOnly = !UI.SteamPublic;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            ulong lobby = arr[i].SteamId.m_SteamID;
                            ulong owner; ulong.TryParse(SteamFlat.GetData(lobby, "owner"), out owner);
                            bool fr = SteamFlat.IsFriend(owner);
                            // friends-only view: skip games not hosted by a friend
                            if (friendsOnly && !fr) continue;
                            // a friends-only lobby is listed only to the host's friends
                            if (SteamFlat.GetData(lobby, "vis") == "friends" && !fr) continue;
                            Found.Add(new Listing
                            {
                                id = lobby,
                                name = SteamFlat.GetData(lobby, "name"),
                                ver = SteamFlat.GetData(lobby, "wn_ver"),
                                players = SteamFlat.NumMembers(lobby),
                                friend = fr,
                                owner = owner
                            });
                        }
                        // Add the lobbies our friends are in that the search didn't return.
                        try
                        {
                            // A friend's lobby that the search already returned is only marked as
                            // a friend's game. Any other is added as a placeholder with an empty
                            // version and zero players, and its data is requested so that PumpList
                            // can fill it in.
                            foreach (var fl in SteamFlat.FriendLobbies())
                            {
                                ulong friend = fl.Item1, lobby = fl.Item2;
                                if (Found.Exists(x => x.id == lobby)) { Found.Find(x => x.id == lobby).friend = true; continue; }
                                SteamFlat.RequestData(lobby);
                                Found.Add(new Listing
                                {
                                    id = lobby,
                                    name = SteamFlat.FriendName(friend) + "'s game",
                                    ver = "", players = 0, friend = true, owner = friend
                                });
                            }
                        }
                        catch (Exception e) { Log("friends' games: " + e.Message); }

                        // Friends' games sort first. List.Sort isn't stable, so order within each
                        // group may change.
                        Found.Sort((a, b) => b.friend.CompareTo(a.friend));
                        ListStatus = Found.Count == 0
                            ? (friendsOnly ? "No friends' games right now (showing friends only). Press REFRESH to look again." : "No public games right now. Press REFRESH to look again.")
                            : "";
                    }
                    catch (Exception e) { ListStatus = "Steam search failed: " + e.Message; Log("lobby list: " + e); }
                };
                Matchmaking.Client.RequestLobbyList(result);
                Searching = true;
                listSince = UnityEngine.Time.unscaledTime;
                ListStatus = "Searching...";
            }
            catch (Exception e)
            {
                ListStatus = "Steam search failed: " + e.Message;
                Searching = false;
                Log("RequestLobbyList: " + e);
            }
        }

        // Called every frame while the Friends tab is open: give up on a stuck search,
        // and fill in the friends' games' details.
        public static void PumpList()
        {
            // A callback that arrives after this timeout still refills Found.
            if (Searching && UnityEngine.Time.unscaledTime - listSince > 15f)
            {
                Searching = false;
                ListStatus = "Steam search timed out. Press REFRESH.";
            }
            // lobby data replies come in asynchronously; refresh the friends' games once a second
            if (UnityEngine.Time.unscaledTime < detailT) return;
            // The next detail pass is scheduled only while the list has entries.
            if (Found.Count == 0) return;
            detailT = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                // Iterating backwards keeps RemoveAt from skipping the entry after a removed one.
                for (int i = Found.Count - 1; i >= 0; i--)
                {
                    var l = Found[i];
                    // Only friends' games with an empty version are updated, which covers the
                    // placeholders added from FriendLobbies.
                    if (!l.friend || !string.IsNullOrEmpty(l.ver)) continue;
                    string v = SteamFlat.GetData(l.id, "wn_ver");
                    if (string.IsNullOrEmpty(v)) continue;           // details still coming in

                    // A game on the list that turned out not to be ours goes.
                    if (SteamFlat.GetData(l.id, "wn") != "1") { Found.RemoveAt(i); continue; }

                    l.ver = v;
                    // An empty name from the lobby data keeps the placeholder name.
                    string n = SteamFlat.GetData(l.id, "name"); if (n.Length > 0) l.name = n;
                    l.players = SteamFlat.NumMembers(l.id);
                }
            }
            catch { }
        }

        // ---- launch with +connect_lobby <id> ----------------------------
        public static ulong CommandLineLobby()
        {
            // For example, the arguments "+connect_lobby 1234" give 1234. A flag in last position
            // or an unparsable id is ignored, and 0 means no lobby was given.
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id))
                    return id;
            return 0;
        }
    }
}
