using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace WanderNet
{
    // The live session: host or client, match parameters, and the per-event
    // dispatcher. State is owned by the host; clients mirror it.
    public static class Session
    {
        public static byte MyId = 0;            // host is always 0
        public static bool Active;
        public static bool IsHost;
        public static bool Connected;
        public static int Mode;                 // 0 Internet, 1 LAN
        public static string Ticket = "";
        public static string Status = "Offline";
        public static readonly Color[] Colors = {
            new Color(.40f,.65f,1f), new Color(.40f,.85f,.40f), new Color(1f,.60f,.20f),
            new Color(1f,.45f,.75f), new Color(1f,.90f,.30f), new Color(.97f,.93f,.85f),
            new Color(.55f,.90f,.95f), new Color(.75f,.55f,1f), new Color(.95f,.35f,.35f),
            new Color(.65f,.80f,.35f)
        };
        /// <summary>
        /// Ids cycle through the 10 colours, so ids 0 and 10 share one.
        /// </summary>
        public static Color ColorOf(byte id) { return Colors[id % Colors.Length]; }
        public static string Hex(byte id) { return "#" + ColorUtility.ToHtmlStringRGB(ColorOf(id)); } // id 0 = host
        // Kicks happen deferred (next Poll) so the kick message flushes to the network first.
        private static readonly Dictionary<int, float> kickAt = new Dictionary<int, float>();

        public static bool IsClient { get { return Active && !IsHost; } }

        public static int Seed;
        public static string BiomeID = ""; // "" = any / not fixed; else exact zone
        public static bool HostInRound;  // host has transitioned in -> a fresh joiner goes straight in
        public static bool MyReady;   // this player's ready flag for the current level
        public static bool MyLoReady; // this player's ready flag, but for the Loadout screen
        public static string MySuggest = ""; // the zone this player offered for the next level ("" = none)

        public static void SetReady(bool r)
        {
            MyReady = r;
            if (IsClient && Connected) { var w = new W(Msg.Ready, MyId); w.b.Write(r); ToHost(w.Bytes(), true); }
        }
        public static void SetLoadoutReady(bool r)
        {
            MyLoReady = r;
            if (IsClient && Connected) { var w = new W(Msg.LoadoutReady, MyId); w.b.Write(r); ToHost(w.Bytes(), true); }
        }
        // Offer a level to the group (host or client; the host's own counts too).
        // The host rebroadcasts it, so everyone sees it and can step through it.
        public static void SetSuggest(string biome)
        {
            MySuggest = biome ?? "";
            // Sent with the player's own id; a client's goes to the host, which passes it on.
            var w = new W(Msg.Suggest, MyId); w.S(MySuggest);
            ToAll(w.Bytes(), true);
        }
        public static bool AllReady
        {
            get
            {
                // Covers remote players only; the host's own ready state isn't part of it.
                foreach (var p in Players.Values)
                    if (!p.ready) return false;
                return true;
            }
        }
        // True when the whole party is on the Loadout screen.
        // Fills `waiting` with "Name, Name" for the ones who aren't, for the host's UI.
        public static bool AllLoadoutReady(out string waiting)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in Players.Values)
                if (!p.loReady) { if (sb.Length > 0) sb.Append(", "); sb.Append(p.name); }
            waiting = sb.ToString();
            // An empty party counts as all ready.
            return sb.Length == 0;
        }
        public static void ResetLoadoutReady()   // a new run starts: the loadout readiness begins again
        {
            MyLoReady = false;
            foreach (var p in Players.Values) p.loReady = false;
            // Only the host pushes the cleared state; clients get it from the next roster.
            if (IsHost) SendRoster();
        }

        public static void Kick(byte id)
        {
            RemotePlayer pl;
            // Only the host kicks, and only a player it knows.
            if (!IsHost || !Players.TryGetValue(id, out pl)) return;
            var w = new W(Msg.Kicked, 0);
            var d = w.Bytes();
            Net.Send(pl.peer, true, d, d.Length);
            L("Kicked " + pl.name);
            Mod.Toast(pl.name + " was kicked", 4f);
            // The link is closed by Poll once 0.5s have passed.
            kickAt[pl.peer] = Time.unscaledTime + 0.5f;   // let the message out before closing
        }

        // --- logging ---
        public static readonly List<string> Log = new List<string>();
        public static void L(string s)
        {
            Log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + s);
            // Only the latest 40 lines are kept.
            if (Log.Count > 40) Log.RemoveAt(0);
            Mod.Log.Msg(s);
        }

        // --- lifecycle ---
        public static bool StartHost(int mode)
        {
            if (Active) Leave();
            Mode = mode;
            if (!WbNet.Loaded)
            { Status = "wbnet.dll is missing - reinstall the mod"; return false; }
            Net.T = IrohTransport.Host(mode);
            if (Net.T == null) { Status = "Host failed (see log)"; return false; }
            Active = IsHost = Connected = true;
            // nextId is reset here but new ids are chosen by the lowest free slot in Hello.
            MyId = 0; nextId = 1;
            Ticket = Net.Ticket();
            Status = mode == WbNet.MODE_LAN ? "Hosting (LAN)" : "Hosting (Internet) - getting address...";
            L($"Hosting. Code: {Ticket}");
            return true;
        }
        public static bool Join(string ticket, int mode)
        {
            if (Active) Leave();
            Mode = mode;
            ticket = (ticket ?? "").Trim();
            // Codes shorter than 10 characters are turned away before the transport is touched.
            if (ticket.Length < 10) { Status = "That join code looks wrong"; return false; }
            ulong steamLobby;
            // A "STEAM:" code with a numeric lobby id goes to JoinSteam; anything else goes to the
            // code join.
            if (ticket.StartsWith("STEAM:") && ulong.TryParse(ticket.Substring(6), out steamLobby))
                return JoinSteam(steamLobby);              // Settings folded Steam into the one code box
            if (!WbNet.Loaded)
            { Status = "wbnet.dll is missing - reinstall the mod"; return false; }
            IrohTransport t;
            int rc = IrohTransport.Join(ticket, mode, out t);
            Net.T = t;
            if (rc != 0) { Status = rc == -2 ? "That join code looks wrong" : "Join failed (see log)"; return false; }
            // 255 means no id yet; it stays until Welcome assigns one.
            Active = true; IsHost = false; Connected = false; MyId = 255;
            joinT = Time.unscaledTime;
            MyReady = false; MyLoReady = false; MySuggest = "";
            Status = "Connecting...";
            L("Joining...");
            return true;
        }

        // --- Steam (run through Steamworks.NET inside the game, no wbnet/iroh) ---
        public static bool StartSteamHost(bool isPublic)
        {
            if (Active) Leave();
            if (!SteamTransport.Available)
            { Status = "Steam isn't available: " + SteamTransport.WhyUnavailable + " - start the game from Steam"; L(Status); return false; }
            try { Net.T = SteamTransport.Host(isPublic); }
            catch (Exception e) { Status = "Steam host failed: " + e.Message; Mod.Log.Error("Steam host failed: " + e); Net.T = null; return false; }
            Active = IsHost = Connected = true;
            MyId = 0; nextId = 1;
            Ticket = "";
            Status = isPublic ? "Hosting on Steam (public) - creating lobby..." : "Hosting on Steam (friends only) - creating lobby...";
            L(Status);
            return true;
        }
        public static bool JoinSteam(ulong lobby)
        {
            if (Active) Leave();
            if (!SteamTransport.Available)
            { Status = "Steam isn't available: " + SteamTransport.WhyUnavailable + " - start the game from Steam"; L(Status); return false; }
            L("Joining Steam lobby " + lobby);
            try { Net.T = SteamTransport.Join(lobby); }
            catch (Exception e) { Status = "Steam join failed: " + e.Message; Mod.Log.Error("Steam join failed: " + e); Net.T = null; return false; }
            Active = true; IsHost = false; Connected = false; MyId = 255;
            Status = "Joining Steam lobby...";
            L(Status);
            return true;
        }

        public static void Leave()
        {
            LeftThisRun.Clear();
            // Both cleanup calls run before Net.Shutdown while IsClient and Connected still hold.
            if (IsClient) Arcade.Exit("left the host's game"); // unhide the host's run machines
            if (IsClient && Connected && (Sync.Scene == "MAIN SCENE" || Sync.Scene == "Overworld"))
                Sync.HostLost();          // put your own world back the way it was
            Net.Shutdown();
            foreach (var p in Players.Values) Ghosts.Destroy(p);
            Players.Clear(); peerToId.Clear();
            Active = IsHost = Connected = false;
            Ticket = ""; HostInRound = false; MyReady = false; MyLoReady = false; MySuggest = "";
            // Pending kicks are dropped; their links close with the transport anyway.
            kickAt.Clear();
            Status = "Offline";
            Rates.Reset();            // back to normal send rates
            Sync.OnSessionEnded();    // host-side: fold your run and put your world back
            L("Left session");
        }

        // --- send helpers ---
        public static void ToHost(byte[] d, bool reliable)
        {
            if (IsClient && Connected) Net.Send(0, reliable, d, d.Length);
        }
        // Host relays everyone's position messages to everyone else, BUT a player's
        // own frequent position updates are thinned out when the sender is far away
        // (the far receiver then just gets it less often - so it can't lag anything).
        public static int RelaySkipped;   // how many relays were skipped
        private static readonly Dictionary<int, float> relayDue = new Dictionary<int, float>();

        public static void RelayPState(byte[] d, byte from)
        {
            RemotePlayer fromP; Players.TryGetValue(from, out fromP);
            float now = Time.unscaledTime;
            foreach (var kv in peerToId)
            {
                if (kv.Value != from)
                {
                    RemotePlayer other;
                    // Thinning only applies when both ends have a known position in the same
                    // scene; otherwise the update is always sent.
                    if (fromP != null && fromP.hasState && Players.TryGetValue(kv.Value, out other) && other.hasState
                        && fromP.scene == other.scene)
                    {
                        Vector3 dif = fromP.targetPos - other.targetPos; dif.y = 0f;
                        // Distance is measured flat on the ground; compared squared against
                        // NearR*NearR (62500) to avoid a square root.
                        bool apart = dif.sqrMagnitude > NearR * NearR;
                        if (apart)
                        {
                            // Packs sender and receiver into one key; both are bytes, so from 3 to
                            // 7 gives 3*256+7 = 775 and every ordered pair gets its own slot.
                            int key = from * 256 + kv.Value;
                            float due; relayDue.TryGetValue(key, out due);
                            if (now < due) { RelaySkipped++; continue; }  // too soon - skip this one
                            relayDue[key] = now + 0.33f;                  // ~3x/s
                        }
                    }
                    // Position updates go out unreliable; a dropped one is replaced by the next.
                    Net.Send(kv.Key, false, d, d.Length);
                }
            }
        }
        // to everyone but `exceptId`
        public static void Broadcast(byte[] d, bool reliable = true, byte exceptId = 255, bool inRunOnly = false)
        {
            if (!IsHost) return;
            foreach (var kv in peerToId)
            {
                if (kv.Value == exceptId) continue;
                if (inRunOnly)
                {
                    RemotePlayer p;
                    if (!Players.TryGetValue(kv.Value, out p) || p.scene != "MAIN SCENE") continue;
                }
                Net.Send(kv.Key, reliable, d, d.Length);
            }
        }
        // everyone including host
        public static void ToAll(byte[] d, bool reliable)
        {
            if (IsHost) Broadcast(d, reliable);
            else ToHost(d, reliable);
        }

        public static void SendRoster()
        {
            var w = new W(Msg.Roster, MyId);
            // Player count plus one for the host's entry.
            w.b.Write((byte)(Players.Count + 1));
            // The host's entry: id 0, always ready on both screens, with no suggestion.
            w.b.Write((byte)0); w.S(Mod.PlayerName); w.b.Write(true); w.b.Write(true); w.S("");
            foreach (var p in Players.Values)
            {
                w.b.Write(p.id); w.S(p.name); w.b.Write(p.ready); w.b.Write(p.loReady); w.S(p.suggest ?? "");
            }
            // Bot ids follow the player list; a client that reads no such bytes treats everyone as
            // human.
            int nb = 0; foreach (var p in Players.Values) if (p.bot) nb++;
            w.b.Write((byte)nb);
            foreach (var p in Players.Values) if (p.bot) w.b.Write(p.id);
            // Sent only by the host; Broadcast does nothing on a client.
            Broadcast(w.Bytes(), true);
        }

        // --- dispatcher ---
        public static void Poll()
        {
            if (!Active || Net.T == null) return;
            int n = 0;
            // Drain the queue, capped by a packet count and a per-frame time budget,
            // with each packet handled under its own guard so one bad packet can't
            // lose the ones behind it.
            double deadline = Time.realtimeSinceStartupAsDouble + 0.006;   // ~6ms of the frame, max
            // The 2000 cap bounds the loop even if packets keep arriving faster than they are
            // read.
            while (n++ < 2000 && Net.Poll(out int kind, out int peer, out byte[] data))
            {
                try { OnEvent(kind, peer, data); }
                catch (Exception e) { Mod.Log.Error("net event error: " + e); }
                // Whatever is left in the queue is picked up next frame.
                if (n >= 40 && Time.realtimeSinceStartupAsDouble > deadline) { BudgetBreaks++; break; }
            }
            // The host's address can arrive after the lobby is created (it needs the network),
            // so keep it fresh - the host's own panel grows the matching join box then.
            if (IsHost && Ticket.Length > 0) { string t = Net.Ticket(); if (t.Length > 0) Ticket = t; }
            // A client that learned it's on the wrong mod version waits a moment for the message to land, then backs out.
            if (IsClient && LeaveAfterMismatch > 0f && Time.unscaledTime > LeaveAfterMismatch)
            {
                LeaveAfterMismatch = 0f;
                Sync.HostLost();
                Leave();
                kickedBack = true;
                Status = "Version mismatch with the host - install the same version to join";
            }
            // host only: actually close the links of anyone kicked last frame
            if (IsHost && kickAt.Count > 0)
            {
                // The keys are copied so entries can be removed while iterating.
                foreach (var p in new List<int>(kickAt.Keys))
                    if (Time.unscaledTime > kickAt[p]) { kickAt.Remove(p); Net.Kick(p); }
            }
            // client: give up if the host never answered
            if (Active && IsClient && !Connected && !Net.IsSteam && Time.unscaledTime - joinT > 12f)
            { L("Join timed out"); Leave(); Status = "Couldn't reach the host - check the code and try again"; Mod.Toast(Status, 4f); }
        }
        private static void OnEvent(int kind, int peer, byte[] data)
        {
            switch (kind)
            {
                case WbNet.EV_READY: // wbnet ready: our ticket is now available
                    Ticket = Encoding.UTF8.GetString(data);
                    Status = Net.IsSteam ? "Hosting on Steam" : (Mode == WbNet.MODE_LAN ? "Hosting (LAN)" : "Hosting (Internet)");
                    L("Host ready. Code updated."); break;
                case WbNet.EV_LOG:
                    L("net: " + Encoding.UTF8.GetString(data)); break;
                case WbNet.EV_CONNECTED:
                    if (IsClient)
                    {
                        Connected = true;
                        Status = $"Connected - waiting for host";
                        var w = new W(Msg.Hello, MyId); w.S(Mod.PlayerName); w.S(Mod.NetVersion);
                        ToHost(w.Bytes(), true);
                        L("Connected to host");
                    }
                    else L($"Peer {peer} connecting...");
                    break;
                case WbNet.EV_DISCONNECTED:
                    if (IsClient)
                    {
                        // Taken before the state changes, so it still tells a dropped link from a
                        // join that never connected.
                        bool wasUp = Connected;   // Active goes false just below; this still says which it was
                        L("Disconnected from host: " + Encoding.UTF8.GetString(data));
                        Status = wasUp ? "The host left the game" : "Couldn't reach the host - check the code and try again";
                        Connected = false;
                        Mod.Toast(Status, 4f);
                        if (wasUp) Sync.HostLost();    // put your own world back before giving up
                        foreach (var p in Players.Values) Ghosts.Destroy(p);
                        // A client stops here without calling Leave, so the transport is not shut
                        // down on this path.
                        Players.Clear(); Active = false;
                    }
                    else
                    {
                        // A peer that never got an id (turned away or still mid-Hello) leaves no
                        // roster change.
                        if (peerToId.TryGetValue(peer, out byte id))
                        {
                            peerToId.Remove(peer);
                            RemotePlayer gone;
                            if (Players.TryGetValue(id, out gone))
                            {
                                // Called before the player is removed, while their name and bot
                                // flag can still be read.
                                MarkLeft(gone);   // counts its team for the run's end, if they left mid-run
                                L(gone.name + " left"); Mod.Toast(gone.name + " left the game", 4f);
                                Ghosts.Destroy(gone); Players.Remove(id);
                                Rates.Forget(id);   // their side's send rate is gone with them
                                Looks.Forget(id);
                                Enemies.ForgetPlayer(id);   // nothing of theirs stays applied
                                Sync.ForgetPlayer(id);   // drops their send clock and load state
                            }
                            SendRoster();
                        }
                    }
                    break;
                case WbNet.EV_DATA:
                    if (data.Length < 2) break;
                    Handle(peer, data);
                    break;
            }
        }

        private static void Handle(int peer, byte[] data)
        {
            var r = new R(data);
            byte from = r.from;
            if (IsHost)
            {
                // Hello is the only message accepted from a peer with no id yet; every other
                // message from an unknown peer is dropped, and `from` is replaced by the id the
                // host assigned, so a client can't speak as someone else.
                if (r.type == Msg.Hello) { } // hello carries no sender id yet
                else if (!peerToId.TryGetValue(peer, out from)) return;
            }

            switch (r.type)
            {
                case Msg.Hello: // host: new player
                    if (!IsHost) { Sync.Handle(peer, from, r, data); break; }
                    {
                        string nm = r.b.ReadString();
                        string ver = r.b.ReadString();
                        // The lobby limit counts people only; bots don't take a slot here.
                        if (HumanCount >= 9)
                        { L($"{nm} tried to join but the lobby is full"); Net.Kick(peer); break; }
                        // Friends-only Steam games: only accept people already on the host's Steam friends list.
                        // This is the actual server-side gate - a public listing can't be spoofed to bypass it.
                        if (Net.T is SteamTransport stf && stf.FriendsOnly)
                        {
                            ulong sid = stf.SteamIdOf(peer);
                            // A zero Steam id skips the friends check and the join carries on to
                            // the version check.
                            if (sid != 0 && !SteamFlat.IsFriend(sid))
                            {
                                L($"{nm} tried to join but isn't on your Steam friends list (friends-only game)");
                                var kw = new W(Msg.Kicked, 0);
                                kw.S("This game is friends only - you're not on the host's Steam friends list");
                                byte[] kd = kw.Bytes();
                                Net.Send(peer, true, kd, kd.Length);
                                // Closed on a later Poll, after the reason has had time to leave.
                                kickAt[peer] = Time.unscaledTime + 0.5f;
                                break;
                            }
                        }
                        if (ver != Mod.NetVersion)
                        {
                            L($"{nm} tried to join with mod {ver} - you have {Mod.NetVersion}; turned away");
                            Mod.Toast($"{nm} couldn't join: they have {ver}, you have {Mod.NetVersion}", 8f);
                            var kw = new W(Msg.Kicked, 0);
                            kw.S($"Version mismatch: the host has {Mod.NetVersion}, you have {ver} - install the same version to join");
                            byte[] kd = kw.Bytes();
                            Net.Send(peer, true, kd, kd.Length);
                            kickAt[peer] = Time.unscaledTime + 0.5f;  // give it a moment to arrive before closing
                            break;
                        }
                        // Runs before the free id is picked, so a slot a bot gives up can be
                        // reused.
                        Bots.YieldSlot();   // let a filler step aside if we're full of them
                        // Picks the lowest free id from 1 up; id 0 is the host, and a byte id
                        // allows at most 255 players.
                        byte id = 1;
                        while (Players.ContainsKey(id)) id++;
                        peerToId[peer] = id;
                        // The name is trimmed, cut to 20 chars and made unique before anyone else
                        // sees it.
                        Players[id] = new RemotePlayer { id = id, name = Unique(nm), peer = peer };
                        LeftThisRun.Remove(id);   // a fresh visitor, not whoever left before
                        L($"{Players[id].name} joined (player {id + 1})");
                        Mod.Toast(Players[id].name + " joined", 4f);
                        // Welcome must reach the joiner before the roster and the mode, arcade and
                        // enemy state sent after it.
                        var w = new W(Msg.Welcome, 0);
                        w.b.Write(id); w.b.Write(Seed); w.S(BiomeID);
                        w.b.Write(HostInRound); w.S(Mod.NetVersion);
                        // Bytes() is called twice here, once for the data and once for its length.
                        Net.Send(peer, true, w.Bytes(), w.Bytes().Length);
                        SendRoster();
                        GameModes.SendTo(peer);
                        Arcade.SendTo(peer);
                        Sync.OnPlayerJoined(id);
                        Enemies.SendAllTo(id);  // so they connect to what we're fighting, not its old object
                        Rates.StartProbe(id);   // time their round trip against nobody else's traffic
                    }
                    break;

                case Msg.Welcome: // client: you're in
                    if (!IsClient) { Sync.Handle(peer, from, r, data); break; }
                    {
                        MyId = r.b.ReadByte();
                        Seed = r.b.ReadInt32();
                        BiomeID = r.b.ReadString();
                        HostInRound = r.b.ReadBoolean();
                        Status = $"Connected as player {MyId + 1}";
                        L(Status);
                        string hostVer = "older than MC-0.0.8";  // a host this old can't send its version
                        // The version is read only if bytes remain, so a Welcome without it still
                        // parses and counts as a mismatch.
                        try { if (r.b.BaseStream.Position < r.b.BaseStream.Length) hostVer = r.b.ReadString(); } catch { }
                        if (hostVer != Mod.NetVersion)
                        {
                            L($"Version mismatch: the host has {hostVer}, you have {Mod.NetVersion} - leaving");
                            Mod.Toast($"Version mismatch: the host has {hostVer}, you have {Mod.NetVersion} - install the same version to join", 12f);
                            // The client leaves from Poll 0.2s later instead of at once.
                            LeaveAfterMismatch = Time.unscaledTime + 0.2f;   // give the Kicked message a moment to land
                            break;
                        }
                    } break;

                case Msg.Roster:
                    if (!IsClient) { Sync.Handle(peer, from, r, data); break; }
                    {
                        // The count includes the host's own entry (id 0), written first by
                        // SendRoster.
                        int n = r.b.ReadByte();
                        var present = new HashSet<byte>();
                        for (int i = 0; i < n; i++)
                        {
                            byte id = r.b.ReadByte();
                            string nm = r.b.ReadString();
                            bool ready = r.b.ReadBoolean();
                            bool loReady = r.b.ReadBoolean();
                            string sug = r.b.ReadString();
                            // The client's own entry is skipped, so it never appears in its own
                            // Players.
                            if (id == MyId) continue;
                            present.Add(id);
                            RemotePlayer p;
                            if (!Players.TryGetValue(id, out p))
                            {
                                p = new RemotePlayer { id = id };
                                Players[id] = p;
                                LeftThisRun.Remove(id);   // back in, whatever happened before
                                L(nm + " is in the lobby");
                            }
                            p.name = nm; p.ready = ready; p.loReady = loReady; p.suggest = sug;
                            // Every listed player is first marked human; the bot list that follows
                            // sets the flag again.
                            p.bot = false;   // tagged below
                        }
                        // bot tags, appended to the roster so an old host's packets still parse
                        try
                        {
                            int nb = r.b.ReadByte();
                            for (int i = 0; i < nb; i++)
                            {
                                byte bid = r.b.ReadByte();
                                RemotePlayer p;
                                if (Players.TryGetValue(bid, out p)) p.bot = true;
                            }
                        }
                        catch { }   // old host: no tag bytes
                        // Anyone the client knows who is missing from this roster is treated as
                        // having left.
                        foreach (var id in new List<byte>(Players.Keys))
                            if (!present.Contains(id)) { MarkLeft(Players[id]); L(Players[id].name + " left"); Ghosts.Destroy(Players[id]); Players.Remove(id); Looks.Forget(id); Gate.ForgetPlayer(id); }
                    }
                    break;

                case Msg.PState:
                    // The host relays before the self-check below, since the host's own id never
                    // matches a remote sender.
                    if (IsHost) RelayPState(data, from);
                    if (from == MyId) break;
                    {
                        RemotePlayer p;
                        if (!Players.TryGetValue(from, out p))
                        {
                            // The host only takes positions from players it admitted; a client
                            // creates an entry for any sender so a ghost can show before the
                            // roster does.
                            if (IsHost) break;
                            p = new RemotePlayer { id = from }; Players[from] = p;
                        }
                        Sync.ReadPState(p, r);
                    }
                    break;

                case Msg.Ready: // host
                    if (!IsHost) { Sync.Handle(peer, from, r, data); break; }
                    if (Players.TryGetValue(from, out var rp)) { rp.ready = r.b.ReadBoolean(); SendRoster(); }
                    break;

                case Msg.LoadoutReady: // host
                    if (!IsHost) { Sync.Handle(peer, from, r, data); break; }
                    if (Players.TryGetValue(from, out var lrp))
                    {
                        lrp.loReady = r.b.ReadBoolean();
                        SendRoster();
                        if (lrp.loReady) Mod.Toast(lrp.name + " is ready", 4f);
                    }
                    break;

                case Msg.Suggest:
                    // Relayed to all but the sender, so no one receives their own suggestion back.
                    if (IsHost) Broadcast(data, true, from);   // pass it on to everyone else
                    // Read on host and client alike; a client ignores its own suggestion when it
                    // comes back.
                    string suggestion = r.b.ReadString();
                    if (from != MyId && Players.TryGetValue(from, out var spl))
                    {
                        spl.suggest = suggestion;
                        if (suggestion.Length > 0) Mod.Toast(spl.name + " suggests " + Sync.ZoneName(suggestion), 4f);
                    }
                    break;

                case Msg.Kicked:
                    if (!IsClient) { Sync.Handle(peer, from, r, data); break; }
                    {
                        string why = ""; try { why = r.b.ReadString(); } catch { }
                        L("Kicked by the host" + (why.Length > 0 ? ": " + why : ""));
                        Sync.HostLost();
                        Leave();
                        Status = why.Length > 0 ? why : "You were kicked by the host";
                        Mod.Toast(Status, 6f);
                        kickedBack = true;   // so the menu knows to say so
                    }
                    break;

                case Msg.Chat:
                    // A line someone else wrote. The host passes it on to the rest of the
                    // room, and everyone logs it.
                    if (IsHost) Broadcast(data, true, from);
                    {
                        L(NameOf(from) + ": " + r.b.ReadString());
                    }
                    break;

                case Msg.Look:
                    Looks.Handle(from, r, data);
                    break;

                default:
                    Sync.Handle(peer, from, r, data);
                    break;
            }
        }
        // Remember who left during the run, so the run can be closed properly.
        private static void MarkLeft(RemotePlayer p)
        {
            // Bots and null entries are not recorded.
            if (p == null || p.bot) return;   // a filler was never a person
            LeftThisRun[p.id] = p.name;
        }

        public static string NameOf(byte id) { return id == MyId ? Mod.PlayerName : (Players.TryGetValue(id, out var p) ? p.name : "Player " + (id + 1)); }
        private static byte nextId = 1;
        private static string Unique(string name)
        {
            bool Taken(string s) { if (s == Mod.PlayerName) return true; foreach (var p in Players.Values) if (p.name == s) return true; return false; }
            name = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
            if (name.Length > 20) name = name.Substring(0, 20);
            string n = name; int s = 2;
            while (Taken(n)) n = name + " " + s++;
            return n;
        }

        public static int HumanCount { get { int c = 0; foreach (var p in Players.Values) if (!p.bot) c++; return c; } }
        /// <summary>
        /// -1 when the id is unknown.
        /// </summary>
        public static int PeerOf(byte id) { RemotePlayer p; return Players.TryGetValue(id, out p) ? p.peer : -1; }
        public static readonly Dictionary<byte, RemotePlayer> Players = new Dictionary<byte, RemotePlayer>();
        private static readonly Dictionary<int, byte> peerToId = new Dictionary<int, byte>();
        // Everyone who left during the current run, so the run they were in can be closed properly.
        // Cleared when the session ends.
        public static readonly Dictionary<byte, string> LeftThisRun = new Dictionary<byte, string>();
        private static float LeaveAfterMismatch;   // set by the client when the host reported a different mod version
        public static int BudgetBreaks;   // polls that ran out of their per-frame time with packets still queued

        public static bool kickedBack;   // the host turned us away; the menu shows why once
        private static float joinT;          // when a join started (give up after 12s)
        public const float NearR = 250f;     // "together" for position-relay thinning
    }
}
