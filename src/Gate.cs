using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Il2CppTMPro;
using Il2Cpp;

namespace WanderNet
{
    /// <summary>
    /// The co-op loading gate.
    ///
    /// Phases per client: Idle → Loading (map streaming, loading stage) → Loaded
    /// (vehicle select) → Syncing → Synced (the world matches the host's). The host holds
    /// the round frozen until every player is synced and has pressed READY, then counts down.
    /// </summary>
    public static class Gate
    {
        public enum Phase : byte { Idle, Loading, Loaded, Syncing, Synced }
        public enum Mode : byte { Open, Frozen, Countdown, Pick }

        public class State
        {
            public Phase phase;
            public float progress;     // 0..1
            public float eta;          // seconds, as the sender sees it
            public bool loadoutReady;  // pressed Start Run on vehicle select
            public bool roundReady;    // pressed READY / F after the round started
            public bool picking;       // an upgrade / artifact / trading menu is open
            public bool proVote;       // voted for Pro Mode (never pause on picks)
            public float t;            // local time it was set or received
        }

        static readonly Dictionary<byte, State> states = new Dictionary<byte, State>();
        static float loadStart = -1f;
        static float lastLoadDur = 25f;   // last measured load time, for the eta
        static float idleMapT = -1f;
        static int  syncTotal = -1, syncRecv;
        static float sendT, countdownEnd, gateSendT, pickSince;
        static bool hostLoading;

        public static Mode GateMode = Mode.Open;
        public static bool SyncDone;
        public static bool MyRoundReady;
        public static bool ProMode;
        public static bool MyProVote;
        public static bool hostLoadoutReady;

        public static void ForgetPlayer(byte id) { states.Remove(id); }

        public static void SetBotState(byte id)
        {
            states[id] = new State { phase = Phase.Synced, progress = 1f, loadoutReady = true, roundReady = true, proVote = true, t = Time.unscaledTime };
        }

        // ================ world-sync progress (client side) ================

        static float syncStartT;

        public static void OnSyncBegin(int total) { syncTotal = total; syncRecv = 0; syncStartT = Time.unscaledTime; }
        public static void OnSpawnRecv() { if (syncTotal > 0 && !SyncDone) syncRecv++; }
        public static void OnSyncDone()
        {
            SyncDone = true;
            Session.L("World synced with the host");
        }

        // ================ host: start the round for the group ================

        static bool hostStarting;

        /// <summary>
        /// Decides whether the host's Start Run may launch the round now. If not, the host is
        /// marked ready and HostTick launches the round once everyone else is ready too.
        /// </summary>
        public static bool HostGo(bool everyoneReady)
        {
            // The group launch from HostTick re-enters here with hostStarting set, which is what
            // lets it through.
            if (everyoneReady || hostStarting) return true;
            if (!hostLoadoutReady)
            {
                hostLoadoutReady = true;
                Session.L("Host is ready - waiting for the others");
            }
            return false;
        }

        // ================ local state machine ================

        public static bool InRound { get { return Sync.Scene == "MAIN SCENE" &&
            GM.gm != null && GM.gm.gameplayRoundStarted; } }

        public static bool Frozen { get { return Session.Active && InRound && GateMode != Mode.Open; } }

        public static void Tick()
        {
            // When the session ends, a held gate must release time, or the game would stay at
            // timeScale 0.
            if (!Session.Active) { if (GateMode != Mode.Open) { GateMode = Mode.Open; Unfreeze(); } HidePanel(); return; }
            float now = Time.unscaledTime;

            // Not on the network yet.
            if (Session.MyId == 255) { HidePanel(); return; }

            State me = Mine();
            // The own state is stored too, so local checks such as AllSyncedLocal see this player
            // like any other.
            states[Session.MyId] = me;
            // Bots never load anything; count them as synced and ready.
            foreach (var p in Session.Players.Values)
                if (p.bot && (!states.TryGetValue(p.id, out var bs) || bs.phase != Phase.Synced || !bs.roundReady))
                    SetBotState(p.id);

            // The state is broadcast every 0.25 s; peers treat flags older than 3 s as stale.
            if (now >= sendT) { sendT = now + 0.25f; SendState(me); }

            // Entering the round with a crew already in it freezes. A solo host has
            // nobody to freeze for and nothing to sync from, so nothing happens and
            // the round starts the moment the loadout runs - like single-player.
            if (InRound && !roundWasStarted)
            {
                // This is reset on every scene load, so the round-entry logic runs once per MAIN
                // SCENE round.
                roundWasStarted = true;
                MyRoundReady = false;
                if (Session.IsHost && Session.HumanCount == 0)
                {
                    // Alone: nothing to wait for.
                    hostLoadoutReady = false;
                }
                else if (Session.IsHost) { GateMode = Mode.Frozen; hostLoadoutReady = false; SendGate(true); Session.L("Round started frozen - waiting for everyone to sync"); }
                else if (GateMode == Mode.Open) { GateMode = Mode.Frozen; }
            }

            // Host end
            if (Session.IsHost) HostTick(me, now);
            // Leaving the main scene drops a pending host Start Run, so it cannot launch a later
            // round by itself.
            if (!InRound && Sync.Scene != "MAIN SCENE") hostLoadoutReady = false;

            // Client fallback: if the host never sends a spawn list, don't hang forever.
            // Only counts once the round is actually running.
            if (Session.IsClient && InRound && !SyncDone && syncTotal < 0 && Enemies.SyncAskedAgo > 20f)
            {
                // After 20 s without a spawn list, this client gives up waiting and counts itself
                // as synced, so the group is not held forever.
                SyncDone = true;
                Session.L("No world-sync reply from the host - continuing");
            }

            // Hold time while frozen, unless the map is still streaming. The countdown
            // ends in GO! and lets time flow again.
            if (Frozen)
            {
                // The countdown only ends from within Frozen, which also covers clients: their
                // local countdownEnd opens the gate.
                if (GateMode == Mode.Countdown && now >= countdownEnd)
                    { GateMode = Mode.Open; goShowUntil = now + 0.8f; Unfreeze(); Session.L("Go!"); }
                else if (HoldTime) Time.timeScale = 0f;
                else Unfreeze();
            }

            ReadyKeys(now);
            UpdatePanel(now);
        }

        /// <summary>
        /// Only hold time once the map has actually stopped streaming.
        /// </summary>
        static float mapGenT;
        static MapGenerator mapGen;
        /// <summary>
        /// While the map is still streaming, time keeps running even though the gate is held, since
        /// generation may depend on scaled time.
        /// </summary>
        static bool HoldTime { get { return Frozen && !MapBusy(); } }

        /// <summary>Re-asserts the hold after the frame's other updates have run.</summary>
        public static void LateTick()
        {
            if (!HoldTime) return;
            // This repeats the hold after other scripts have run, in case something set timeScale
            // back during the frame.
            Time.timeScale = 0f;
        }

        /// <summary>Let time flow again if it was held.</summary>
        static void Unfreeze()
        {
            // Only a near-zero timeScale is restored; any other value is left alone.
            if (Time.timeScale < 0.05f) Time.timeScale = 1f;
        }

        // ---------- host ----------

        static void HostTick(State me, float now)
        {
            // The host launches the round for everyone only once every loadout reports ready; the
            // hostLoadoutReady flag is consumed whether or not a Loadout was found.
            if (hostLoadoutReady && !InRound && Sync.Scene == "MAIN SCENE" && GM.gm != null && Session.AllLoadoutReady(out string why))
            {
                var lo = UnityEngine.Object.FindObjectOfType<Loadout>();
                // hostStarting makes HostGo return true while lo.Go() runs, so the host's own
                // Start Run path lets the round launch instead of setting hostLoadoutReady again;
                // finally clears it even if Go throws.
                if (lo != null) { hostStarting = true; try { lo.Go(); } finally { hostStarting = false; } }
                hostLoadoutReady = false;
            }

            if (!InRound)
            {
                // Outside a round the gate is always Open, and clients are told so reliably.
                if (GateMode != Mode.Open) { GateMode = Mode.Open; SendGate(true); }
                return;
            }

            bool allSynced = me.phase == Phase.Synced;
            bool allRoundReady = me.roundReady;
            bool someoneMissing = false;
            bool anyPicking = me.picking;
            bool allProVote = me.proVote;

            foreach (var p in Session.Players.Values)
            {
                // A listed player with no received state counts as not synced and not ready, so a
                // joiner who has not sent anything yet still holds the round.
                if (!states.TryGetValue(p.id, out State s)) { allSynced = false; allRoundReady = false; someoneMissing = true; continue; }
                if (s.phase != Phase.Synced) { allSynced = false; someoneMissing = true; }
                if (!s.roundReady) allRoundReady = false;
                // A picking flag older than 3 s is treated as stale, so a peer that stopped
                // sending cannot hold the pick pause forever.
                if (s.picking && now - s.t < 3f) anyPicking = true;
                if (!s.proVote) allProVote = false;
            }

            // When everyone votes Pro (or the run is endless), picks stop pausing the game.
            bool wasPro = ProMode;
            // ProMode is only ever switched on here; it is reset per stage in OnSceneLoaded. With
            // no other humans it stays off, since a solo host never pauses on picks anyway.
            if (allProVote || GameModes.IsEndless) { if (Session.HumanCount > 0 && !ProMode) { ProMode = true; Session.L("Pro Mode on - picks no longer pause the game this run"); } }

            Mode before = GateMode;
            switch (GateMode)
            {
                case Mode.Open:
                    // In endless runs a missing player does not freeze the game.
                    if (someoneMissing && !GameModes.IsEndless) { GateMode = Mode.Frozen; MyRoundReady = false;
                        Session.L("Someone is joining - holding the game until they're in"); }
                    else if (anyPicking && Session.HumanCount > 0 && !ProMode)
                        { GateMode = Mode.Pick; MyRoundReady = false; pickSince = now;
                          Session.L("Upgrade pick - game paused for everyone"); }
                    break;
                case Mode.Pick:
                    if (Session.HumanCount == 0 || ProMode)
                        { GateMode = Mode.Open; goShowUntil = now + 0.8f; Unfreeze();
                          if (ProMode) Session.L("Pro Mode - carrying on"); }
                    else if (someoneMissing) { GateMode = Mode.Frozen; MyRoundReady = false; }
                    // Leave the pick pause once nobody is picking and everyone has pressed F.
                    else if (!anyPicking && allRoundReady && now - pickSince > 0.5f)
                        { GateMode = Mode.Open; goShowUntil = now + 0.8f; Unfreeze(); Session.L("Everyone picked - go!"); }
                    else if (!anyPicking && MyRoundReady && holdF >= 2f)
                        { GateMode = Mode.Open; goShowUntil = now + 0.8f; Unfreeze(); Session.L("Host carried on"); }
                    break;
                case Mode.Frozen:
                    if (allSynced && allRoundReady) StartCountdown(now);
                    else if (allSynced && MyRoundReady && holdF >= 2f) { StartCountdown(now); Session.L("Host started anyway"); }
                    break;
                case Mode.Countdown:
                    // If someone drops out of sync mid-countdown, the countdown is abandoned and
                    // the group goes back to waiting.
                    if (!allSynced) GateMode = Mode.Frozen;
                    break;
            }

            // A mode or Pro change goes out reliably straight away; otherwise the gate state is
            // repeated unreliably every 0.25 s as a keep-alive.
            if (GateMode != before || ProMode != wasPro) { SendGate(true); return; }
            if (now >= gateSendT) SendGate(false);
        }

        // ---------- vote markers ----------
        // ✓ / ✗ when the UI font has them, otherwise Y / X.
        public static string TickMark { get { if (tick == null) Glyphs(); return tick; } }
        public static string CrossMark { get { if (cross == null) Glyphs(); return cross; } }

        static string tick, cross;
        static void Glyphs()
        {
            bool can = false;
            try {
                var f = G.Font;
                can = f != null && f.HasCharacter('✓', true, false) && f.HasCharacter('✗', true, false);
            } catch { }
            tick = can ? "✓" : "Y"; cross = can ? "✗" : "X";
            Mod.Log.Msg("Vote marks: " + (can ? "tick/cross" : "Y/X"));
        }

        static void StartCountdown(float now) { GateMode = Mode.Countdown; countdownEnd = now + 3f; }

        static void SendGate(bool reliable)
        {
            gateSendT = Time.unscaledTime + 0.25f;
            var w = new W(Msg.GateState, 0);
            w.b.Write((byte)GateMode);
            // The seconds left are sent, not an absolute time, because peers' unscaledTime clocks
            // differ.
            w.b.Write(GateMode == Mode.Countdown ? Mathf.Max(0f, countdownEnd - Time.unscaledTime) : 0f);
            w.b.Write(ProMode);
            Session.Broadcast(w.Bytes(), reliable);
        }

        static void SendState(State s)
        {
            var w = new W(Msg.LoadState, Session.MyId);
            w.b.Write((byte)s.phase);
            w.b.Write(s.progress);
            w.b.Write(s.eta);
            w.b.Write(s.loadoutReady);
            w.b.Write(s.roundReady);
            w.b.Write(s.picking);
            w.b.Write(s.proVote);
            Session.ToAll(w.Bytes(), false);
        }

        public static void HandleState(byte from, R r, byte[] raw)
        {
            // The host relays every state to the other peers.
            if (Session.IsHost) Session.Broadcast(raw, false, from);
            // The relay above runs first so that the host forwards even its own echoed state; only
            // the local copy is skipped.
            if (from == Session.MyId) return;

            var s = new State { phase = (Phase)r.b.ReadByte(), progress = r.b.ReadSingle(), eta = r.b.ReadSingle(),
                loadoutReady = r.b.ReadBoolean(), roundReady = r.b.ReadBoolean(), t = Time.unscaledTime };
            // The picking and proVote fields trail the older layout, so a shorter message from a
            // peer that lacks them still parses and both stay false.
            try { s.picking = r.b.ReadBoolean(); s.proVote = r.b.ReadBoolean(); } catch { }

            // Bot states are set locally.
            if (Session.Players.TryGetValue(from, out var pl) && pl.bot) return;
            states[from] = s;
        }

        public static void HandleGate(R r)
        {
            Mode mode = (Mode)r.b.ReadByte();
            float left = r.b.ReadSingle();
            try
            {
                bool pro = r.b.ReadBoolean();
                if (pro && !ProMode) Session.L("Pro Mode on - picks no longer pause the game this run");
                ProMode = pro;
            }
            catch { }

            float now = Time.unscaledTime;
            // Readiness is cleared only when this client moves from Open into a held mode, so a
            // READY pressed during a hold survives repeated gate messages.
            if (mode != Mode.Open && GateMode == Mode.Open && InRound) MyRoundReady = false;
            if (mode == Mode.Countdown)
            {
                // Half the round trip has already passed by the time this arrives.
                int rtt = Net.Rtt(0, out int _);
                // The countdown is shortened by half the host round trip in milliseconds; for
                // example, with 3 s left and an rtt of 120 ms, the end is now + 2.94 s.
                float end = now + left - (rtt > 0 ? rtt / 2000f : 0f);
                // A repeated countdown message may only pull the end earlier, never push it back,
                // so the displayed number never jumps up.
                countdownEnd = GateMode == Mode.Countdown ? Mathf.Min(countdownEnd, end) : end;
            }
            // Outside a round the mode is only recorded; nothing is unfrozen and MyRoundReady is
            // untouched, because there is no round time to hold.
            if (!InRound) { GateMode = mode; return; }
            if (mode == Mode.Open && GateMode != Mode.Open) { goShowUntil = now + 0.8f; Unfreeze(); }
            // Let the local countdown finish on its own.
            if (mode == Mode.Open && GateMode == Mode.Countdown && now < countdownEnd) return;
            GateMode = mode;
        }

        static Phase MyPhase()
        {
            GM gm = GM.gm;
            bool inMain = Sync.Scene == "MAIN SCENE" && gm != null && gm.vm != null;
            if (inMain && gm.gameplayRoundStarted)
                return (!Session.IsHost && !SyncDone) || MapBusy() ? Phase.Syncing : Phase.Synced;

            bool loadout = false;
            if (inMain)
            {
                try { loadout = (gm.preRunLoadoutActive || gm.HasActivePreRunLoadout()) && !MapBusy(); } catch { }
            }
            if (loadout) return Phase.Loaded;

            // In the main scene before the round: once the map has been idle for a while, it's loaded.
            if (inMain && !gm.gameplayRoundStarted)
            {
                if (MapBusy()) idleMapT = -1f;
                else if (idleMapT < 0f) idleMapT = Time.unscaledTime;
                // The main scene only counts as loaded after the map has been idle for more than 4
                // s and the scene has been open for more than 10 s, so a brief quiet moment during
                // streaming is not mistaken for the end of loading.
                if (idleMapT >= 0f && Time.unscaledTime - idleMapT > 4f && Time.unscaledTime - sceneT > 10f) return Phase.Loaded;
            }
            else idleMapT = -1f;

            // A load that isn't going anywhere any more.
            if (Sync.Scene != "MAIN SCENE" && Sync.PendingBiome == null && loadStart >= 0f)
            {
                bool hostBusy = Session.IsClient && (HostScene == "MAIN SCENE" || HostLoading());
                // A client drops a stale load at once unless the host is in the main scene or
                // reported Loading in the last 3 s; the host waits 60 s.
                if (!hostBusy && (Session.IsClient || Time.unscaledTime - loadStart > 60f))
                {
                    loadStart = -1f;
                    hostLoading = false;
                }
            }

            // A client whose host is already in the main scene counts as loading even before its
            // own load begins.
            if (loadStart >= 0f || Sync.PendingBiome != null || (Session.IsClient && HostScene == "MAIN SCENE")) return Phase.Loading;
            return Phase.Idle;
        }

        public static bool MapBusy()
        {
            // FindObjectOfType walks the scene, so look at most once a second until the
            // generator is found, then keep the reference.
            if (mapGen == null || mapGen.WasCollected)
                if (Time.unscaledTime > mapGenT) { mapGenT = Time.unscaledTime + 1f; mapGen = UnityEngine.Object.FindObjectOfType<MapGenerator>(); }
            if (mapGen == null) return false;
            if (mapGen.generationRunning) return true;
            if (mapGen.whiteOut != null && mapGen.whiteOut.activeInHierarchy) return true;
            // The loading smoke also counts as busy.
            return mapGen.loadingSmoke != null && mapGen.loadingSmoke.activeInHierarchy;
        }
        public static string MapReport() { MapBusy(); return mapGen == null ? "nomap" :
            $"gen={mapGen.generationRunning} white={mapGen.whiteOut!=null&&mapGen.whiteOut.activeInHierarchy} smoke={mapGen.loadingSmoke!=null&&mapGen.loadingSmoke.activeInHierarchy}"; }

        /// <summary>An upgrade / artifact / trading menu is open.</summary>
        public static bool MyPicking
        {
            get
            {
                var gm = GM.gm; if (gm == null || Sync.Scene != "MAIN SCENE") return false;
                try { return gm.upgradeMenuOpen || gm.artifactMenuOpen || gm.vehicleUpgradeMenuOpen || gm.tradingMenuOpen; }
                catch { return false; }
            }
        }

        // ---------- shared ----------

        static string HostScene => Session.Players.TryGetValue(0, out var h) ? h.scene : "";
        static bool HostLoading()
        {
            return states.TryGetValue(0, out var s) && s.phase == Phase.Loading && Time.unscaledTime - s.t < 3f;
        }

        static State Mine()
        {
            Phase ph = MyPhase();
            var s = new State {
                phase = ph,
                // The host is ready once it pressed Start Run or the round is running.
                loadoutReady = Session.IsHost ? hostLoadoutReady || (GM.gm != null && GM.gm.gameplayRoundStarted) : Session.MyLoReady || ph >= Phase.Syncing,
                roundReady = MyRoundReady,
                picking = MyPicking,
                proVote = MyProVote,
                t = Time.unscaledTime
            };
            float now = Time.unscaledTime;
            if (ph == Phase.Loading)
            {
                if (loadStart < 0f) loadStart = now;
                float e = now - loadStart;
                // Cap at 0.95 of the phase so the bar never hits 100 and then bounces back.
                s.progress = 0.70f * Mathf.Min(0.95f, e / Mathf.Max(5f, lastLoadDur));
                s.eta = e < lastLoadDur - 1f ? (lastLoadDur - e) : 0f;
            }
            else if (loadStart >= 0f)
            {
                // The measured duration feeds the next eta and is clamped to 5..120 s, so one odd
                // load cannot skew it badly.
                if (ph >= Phase.Loaded) { lastLoadDur = Mathf.Clamp(now - loadStart, 5f, 120f); loadStart = -1f; hostLoading = false; }
            }
            if (ph == Phase.Loaded) { s.progress = 0.70f; s.eta = 0f; }
            else if (ph == Phase.Syncing)
            {
                // With no known total, the bar shows a token 10 % of the sync phase.
                float f = syncTotal > 0 ? Mathf.Clamp01(syncRecv / (float)syncTotal) : 0.1f;
                s.progress = 0.70f + 0.30f * f;
                // eta = left / rate, with the rate measured over the whole transfer so it stays smooth.
                float sec = now - syncStartT;
                float rate = sec > 0.2f ? syncRecv / sec : 0f;
                // Until the rate exceeds 1 item/s, a flat 2 s is shown. For example, 30 of 100
                // items received in 3 s gives a rate of 10/s, so the eta is 7 s.
                s.eta = syncTotal > 0 && rate > 1f
                    ? Mathf.Max(0.5f, (syncTotal - syncRecv) / rate)
                    : 2f;
            }
            else if (ph == Phase.Synced) { s.progress = 1f; s.eta = 0f; }
            return s;
        }

        static bool Synced(byte id) { return states.TryGetValue(id, out var s) && s.phase == Phase.Synced; }

        public static bool Alone { get { return !Session.Active || (Session.IsHost && Session.HumanCount == 0); } }

        /// <summary>
        /// Clears everything the gate learned about the lobby.
        ///
        /// This must happen when the session itself ends, NOT when the menu scene loads.
        /// </summary>
        public static void OnSessionEnded()
        {
            states.Clear();
            GateMode = Mode.Open;
            MyRoundReady = false;
            loadStart = -1f;
            hostLoading = false;
            Unfreeze();
        }

        static bool roundWasStarted;

        public static void OnSceneLoaded(string name)
        {
            roundWasStarted = false;
            SyncDone = false; syncTotal = -1; syncRecv = 0; idleMapT = -1f; sceneT = Time.unscaledTime;
            // A new main scene always starts Open with READY cleared; Tick then decides whether to
            // freeze.
            if (name == "MAIN SCENE") { GateMode = Mode.Open; MyRoundReady = false; }
            if (name == "MAIN SCENE" || name == "Overworld" || name == "Start Menu")
            {
                // Pro votes reset on these scenes; the host's next gate broadcast sets ProMode
                // again.
                ProMode = false; MyProVote = false;   // per-stage; re-asserted by the host's broadcast
                return;
            }
            // Not a stage load: drop the loading count.
            if (Sync.PendingBiome == null)
            {
                loadStart = -1f; hostLoading = false;
                return;
            }

            // A stage is loading: nothing to hold the round for.
            if (GateMode != Mode.Open) { GateMode = Mode.Open; Unfreeze(); }
        }
        public static void BeginLoading() { if (loadStart < 0f) loadStart = Time.unscaledTime; if (Session.IsHost) hostLoading = true; }

        // ---------- UI ----------

        static GameObject canvas, panel, rowsRoot;
        static TextMeshProUGUI header, big;
        static Button readyBtn, proBtn;
        static Image bg;
        static TextMeshProUGUI proLabel, proSmall, proVotes;
        static readonly List<Row> rows = new List<Row>();
        const float W = 820f, RowH = 58f;
        class Row
        {
            public GameObject go;
            public Image swatch, barBg, bar;
            public TextMeshProUGUI name, status, info;
            public GameObject tick, cross;
        }

        static void Build()
        {
            canvas = G.Canvas("WanderNet Loading", 900, true);
            panel = G.Node(canvas, "LoadPanel", 550f, 300f, W, 780f);
            bg = G.Box(panel, 0f, 0f, W, 780f, G.PanelCol);
            header = G.Text(panel, 24f, 18f, 772f, 80f, "", 26f, G.Cream, TextAlignmentOptions.Top, true);
            header.richText = true;
            rowsRoot = G.Node(panel, "Rows", 0f, 100f, W, 580f);
            // Ten rows are built in advance; players beyond that get no row.
            for (int i = 0; i < Mod.MaxPlayers; i++) rows.Add(MakeRow(i));
            readyBtn = G.Btn(panel, 260f, 692f, 300f, 56f, "READY  (F)", 24f,
                () => { if ((Frozen && GateMode == Mode.Frozen && AllSyncedLocal()) || (Frozen && GateMode == Mode.Pick && !MyPicking)) MyRoundReady = true; });

            // The Pro vote sits under READY, inside the panel.
            proBtn = G.Btn(panel, 440f, 692f, 340f, 56f, "", 24f, () => { MyProVote = !MyProVote; });
            proLabel = proBtn.GetComponentInChildren<TextMeshProUGUI>();
            proLabel.richText = true;
            proSmall = G.Text(panel, 440f, 750f, 340f, 24f, "disable auto pause on select screen", 15f, G.Muted,
                TextAlignmentOptions.Center, false);
            proVotes = G.Text(panel, 440f, 772f, 340f, 28f, "", 18f, G.Cream, TextAlignmentOptions.Center, true);
            proVotes.richText = true;

            big = G.Text(canvas, 0f, 380f, 1920f, 300f, "", 220f, G.AccentHi, TextAlignmentOptions.Center, true);
            panel.SetActive(false); big.gameObject.SetActive(false);
        }

        static Row MakeRow(int i)
        {
            var r = new Row { go = G.Node(rowsRoot, "Row" + i, 0f, i * RowH, W, RowH) };
            G.Box(r.go, 16f, 4f, 788f, 50f, G.Row);
            r.swatch = G.Box(r.go, 26f, 16f, 10f, 26f, Color.white);
            r.name = G.Text(r.go, 46f, 14f, 210f, 32f, "", 22f, G.Cream, TextAlignmentOptions.Left, true);
            r.barBg = G.Box(r.go, 262f, 20f, 250f, 18f, new Color(0f, 0f, 0f, 0.5f));
            r.bar = G.Box(r.go, 262f, 20f, 0f, 18f, G.Accent);
            r.status = G.Text(r.go, 524f, 9f, 160f, 24f, "", 18f, G.Cream, TextAlignmentOptions.Left, false);
            r.info = G.Text(r.go, 524f, 31f, 160f, 22f, "", 15f, G.Muted, TextAlignmentOptions.Left, false);
            // The readiness marks are drawn from two rotated strokes each, not taken from the font.
            r.tick = G.Node(r.go, "Tick", 728f, 8f, 44f, 44f);
            var tk = new Color(0.35f, 0.85f, 0.35f);
            G.Box(r.tick,  6f, 22f, 16f,  6f, tk).rectTransform.localRotation = Quaternion.Euler(0, 0, -45);
            G.Box(r.tick, 14f, 30f, 30f,  6f, tk).rectTransform.localRotation = Quaternion.Euler(0, 0,  50);
            r.cross = G.Node(r.go, "Cross", 728f, 8f, 44f, 44f);
            var ck = new Color(0.9f, 0.25f, 0.22f);
            var a = G.Box(r.cross, 4f, 20f, 36f, 6f, ck);
            a.rectTransform.pivot = new Vector2(.5f, .5f); a.rectTransform.anchoredPosition = new Vector2(22f, -22f);
            a.rectTransform.localRotation = Quaternion.Euler(0, 0,  45);
            var b = G.Box(r.cross, 4f, 20f, 36f, 6f, ck);
            b.rectTransform.pivot = new Vector2(.5f, .5f); b.rectTransform.anchoredPosition = new Vector2(22f, -22f);
            b.rectTransform.localRotation = Quaternion.Euler(0, 0, -45);
            return r;
        }

        static void HidePanel()
        {
            if (panel != null && panel.activeSelf) panel.SetActive(false);
            if (big != null && big.gameObject.activeSelf) big.gameObject.SetActive(false);
        }

        public static bool PanelVisible { get; private set; }
        static float holdF;
        static float goShowUntil;

        static bool lastPickLayout;
        static void UpdatePanel(float now)
        {
            if (canvas == null) { if (G.Font == null) return; Build(); }
            G.FitAspect(canvas);

            Phase me = MyPhase();
            // On the vehicle-select screen, before the round starts.
            bool atLoadout = Sync.Scene == "MAIN SCENE" && !InRound && GM.gm != null;
            bool show = (me == Phase.Loading || atLoadout || Frozen) && (Session.HumanCount > 0 || Session.IsClient);
            // Never over the main menu.
            if (MainMenu.Visible) show = false;
            PanelVisible = show;

            string banner = "";
            if (Frozen && GateMode == Mode.Countdown) banner = Mathf.CeilToInt(Mathf.Max(.01f, countdownEnd - now)).ToString();
            else if (now < goShowUntil) banner = "GO!";
            big.text = banner;
            if (big.gameObject.activeSelf != banner.Length > 0) big.gameObject.SetActive(banner.Length > 0);

            if (panel.activeSelf != show) panel.SetActive(show);
            if (!show) return;

            var pr = panel.GetComponent<RectTransform>();
            // On the loadout screen and during a pick pause the panel shrinks into the top
            // right corner, out of the way of the game's own menus.
            bool loOpen = Sync.Scene == "MAIN SCENE" && !InRound && GM.gm != null;
            bool yieldLoadout = loOpen || GateMode == Mode.Pick;
            // The +1 counts this player, as Players seems to exclude self; more than 6 players
            // shrinks the panel further.
            int nPlayers = Session.Players.Count + 1;
            float k = yieldLoadout
                ? (nPlayers > 6 ? 0.55f : 0.68f)
                : (nPlayers > 6 ? 0.82f : 1f);
            Vector2 want = yieldLoadout
                ? new Vector2(1920f - W * k - 20f, -64f) // top right
                : new Vector2(550f, -280f);
            if ((pr.anchoredPosition - want).sqrMagnitude > 1f) pr.anchoredPosition = want;
            if (Mathf.Abs(pr.localScale.x - k) > 0.01f) pr.localScale = new Vector3(k, k, 1f);

            // Everyone present, plus anyone who left during this run.
            List<byte> present = new List<byte>();
            present.Add(Session.MyId);
            foreach (var p in Session.Players.Values) present.Add(p.id);
            // Players who left this run keep a row, so the list only grows during a run.
            foreach (var id in Session.LeftThisRun.Keys) if (!present.Contains(id)) present.Add(id);
            present.Sort();

            bool pickRows = GateMode == Mode.Pick;
            // The panel height follows the row count: header, rows, button strip, and 60 extra
            // during a pick pause for the Pro vote line.
            float wantH = 112f + RowH * present.Count + 80f + (pickRows ? 60 : 0);
            if (Mathf.Abs(pr.sizeDelta.y - wantH) > 1f || pickRows != lastPickLayout)
            {
                lastPickLayout = pickRows;
                pr.sizeDelta = new Vector2(W, wantH);
                bg.rectTransform.sizeDelta = new Vector2(W, wantH);
                float y = 108f + RowH * present.Count;
                readyBtn.GetComponent<RectTransform>().anchoredPosition = new Vector2(pickRows ? 40f : 260f, -y);
                proBtn.GetComponent<RectTransform>().anchoredPosition = new Vector2(440f, -y);
                proSmall.rectTransform.anchoredPosition = new Vector2(440f, -(y + RowH));
                proVotes.rectTransform.anchoredPosition = new Vector2(440f, -(y + 80f));
            }
            // The Pro vote shows only during a pick pause.
            if (proBtn.gameObject.activeSelf != pickRows)
            {
                proBtn.gameObject.SetActive(pickRows);
                proSmall.gameObject.SetActive(pickRows);
                proVotes.gameObject.SetActive(pickRows);
            }
            if (pickRows)
            {
                proLabel.text = MyProVote ? "<size=120%>PRO MODE</size>  " + TickMark : "<size=120%>PRO MODE</size>";
                var who = new System.Text.StringBuilder();
                foreach (byte pid in present)
                {
                    states.TryGetValue(pid, out State z);
                    bool pv = pid == Session.MyId ? MyProVote : (z != null && z.proVote);
                    who.Append($"<color={Session.Hex(pid)}>P{pid + 1}</color> {(pv ? "<color=#5ec45e>" + TickMark + "</color>" : "<color=#e0473a>" + CrossMark + "</color>")}   ");
                }
                proVotes.text = who.ToString();
            }

            bool allSynced = AllSyncedLocal();
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                if (i >= present.Count) { if (row.go.activeSelf) row.go.SetActive(false); continue; }
                if (!row.go.activeSelf) row.go.SetActive(true);
                byte id = present[i];

                // Someone who left mid-run keeps a greyed-out row.
                if (id != Session.MyId && !Session.Players.ContainsKey(id) && Session.LeftThisRun.TryGetValue(id, out string nm))
                {
                    row.swatch.color = new Color(0.45f, 0.45f, 0.45f);
                    row.name.text = $"<color=#9a9a9a>{nm}</color>";
                    row.bar.rectTransform.sizeDelta = new Vector2(0f, 18f);
                    row.status.text = $"<color=#e0473a>(Left Game)</color>";
                    row.info.text = "";
                    if (row.tick.activeSelf) row.tick.SetActive(false);
                    if (!row.cross.activeSelf) row.cross.SetActive(true);
                    continue;
                }

                states.TryGetValue(id, out State s);
                row.swatch.color = Session.ColorOf(id);
                row.name.text = Session.NameOf(id) + (id == 0 ? "  (host)" : "");
                float prog = s != null ? s.progress : 0f;
                row.bar.rectTransform.sizeDelta = new Vector2(250f * Mathf.Clamp01(prog), 18f);
                row.bar.color = s != null && s.phase == Phase.Synced ? new Color(0.35f, 0.75f, 0.35f) : G.Accent;

                string what = s == null ? "Connecting…"
                    : s.phase == Phase.Loading ? $"Loading {Mathf.RoundToInt(prog / 0.70f * 100f)}%"
                    : s.phase == Phase.Loaded ? "Vehicle select"
                    : s.phase == Phase.Syncing ? "Syncing…"
                    : s.phase == Phase.Synced ? "Synced" : "Waiting";
                if (GateMode == Mode.Pick && s != null) what = s.picking ? "Picking…" : s.roundReady ? "Ready" : "Picked - press F";
                row.status.text = what;

                string extra = "";
                if (s != null && (s.phase == Phase.Loading || s.phase == Phase.Syncing) && s.eta > 0f) extra = $"~{Mathf.CeilToInt(s.eta)}s";
                if (id != Session.MyId)
                {
                    // Only the host knows a peer index per player; a client measures ping on peer
                    // 0, the host link.
                    int peer = Session.IsHost ? Session.PeerOf(id) : 0;
                    int rtt = peer >= 0 ? Net.Rtt(peer, out _) : -1;
                    // The host sees every link; a client only knows its own ping to the host.
                    if (rtt >= 0 && (Session.IsHost || id == 0))
                        extra += (extra.Length > 0 ? "   " : "") + $"{rtt} ms";
                }
                row.info.text = extra;

                // Before the round, the mark shows that Start Run was pressed at vehicle select;
                // after it, the mark shows that the player is synced and has pressed READY.
                bool ok = s != null && (s.phase <= Phase.Loaded ? (s.loadoutReady && s.phase == Phase.Loaded) : (s.roundReady && s.phase == Phase.Synced));
                if (row.tick.activeSelf != ok) row.tick.SetActive(ok);
                if (row.cross.activeSelf == ok) row.cross.SetActive(!ok);
            }

            bool showBtn = false;
            string statusText;
            if (me == Phase.Loading) statusText = "Loading the stage…";
            else if (atLoadout)
            {
                if (Session.IsHost)
                    statusText = hostLoadoutReady
                        ? "You're ready - the round starts when everyone has pressed Start Run"
                        : "Pick your vehicle and press Start Run - the round starts when everyone is ready";
                else
                    statusText = Session.MyLoReady
                        ? "You're ready - waiting for the others"
                        : "Pick your vehicle and press Start Run - the round starts when everyone is ready";
            }
            else if (GateMode == Mode.Countdown) statusText = "Starting…";
            else if (GateMode == Mode.Pick)
            {
                showBtn = !MyRoundReady && !MyPicking;
                statusText = MyPicking ? "Make your pick - the game is paused for everyone"
                    : MyRoundReady ? (Session.IsHost ? "Waiting for the others to pick and press F  <size=70%>(hold F for 2 s to carry on)</size>" : "Waiting for the others to pick and press F")
                    : "Picked - press READY (or F) to carry on";
            }
            else if (!allSynced) statusText = "Game paused - waiting for everyone to load and sync";
            else if (AllRoundReadyLocal()) statusText = "Everyone's ready - starting…";
            else { showBtn = !MyRoundReady;
                   statusText = MyRoundReady ? (Session.IsHost ? "Waiting for the others to press READY  <size=70%>(hold F for 2 s to start anyway)</size>" : "Waiting for the others to press READY")
                                         : "Everyone is synced - press READY (or F)"; }

            header.text = statusText;
            if (readyBtn.gameObject.activeSelf != showBtn) readyBtn.gameObject.SetActive(showBtn);
        }

        static bool AllRoundReadyLocal()
        {
            if (!MyRoundReady) return false;
            foreach (var p in Session.Players.Values)
                if (!states.TryGetValue(p.id, out var s) || !s.roundReady) return false;
            return true;
        }

        static float sceneT;

        /// <summary>
        /// F follows the same rules as the READY button. The host can hold F to go on
        /// without waiting for the others' READY.
        /// </summary>
        static void ReadyKeys(float now)
        {
            var k = Keyboard.current;
            // This applies the same rules as the READY button, plus a requirement that this player
            // is itself synced.
            bool can = (Frozen && GateMode == Mode.Frozen && MyPhase() == Phase.Synced && AllSyncedLocal())
                    || (Frozen && GateMode == Mode.Pick && !MyPicking);
            if (k != null && can && k.fKey.wasPressedThisFrame) MyRoundReady = true;
            // P votes Pro Mode during a pick pause, as the PRO MODE button does.
            if (k != null && Frozen && GateMode == Mode.Pick && k.pKey.wasPressedThisFrame) MyProVote = !MyProVote;
            // hold F to go on without everyone pressing READY (host only)
            if (Session.IsHost && k != null && k.fKey.isPressed && Frozen && MyRoundReady && AllSyncedLocal())
                holdF += UnityEngine.Time.unscaledDeltaTime;
            else holdF = 0f;
        }

        static bool AllSyncedLocal()
        {
            if (!Synced(Session.MyId)) return false;
            foreach (var p in Session.Players.Values) if (!Synced(p.id)) return false;
            return true;
        }

        public static string Report()
        {
            var sb = new System.Text.StringBuilder($"map[{MapReport()}] gate={GateMode} frozen={Frozen} ts={Time.timeScale:F1} myReady2={MyRoundReady} synced={SyncDone} sync={syncRecv}/{syncTotal} rows:");
            foreach (var kv in states) sb.Append($" {kv.Key}:{kv.Value.phase}/{kv.Value.progress:F2}/r1={kv.Value.loadoutReady}/r2={kv.Value.roundReady}");
            return sb.ToString();
        }
    }
}
