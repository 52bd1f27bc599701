using System.Collections.Generic;
using MelonLoader;
 
using Il2Cpp;
using UnityEngine;
using UnityEngine.SceneManagement;
 
namespace WanderNet
{
    /// <summary>Replicates a co-op run: who is where, and the enemies the host owns.</summary>
    public static class Sync
    {
        public static string Scene = "";
        public static float SceneTime;
        private static float sendT;
        public static string PendingBiome;
        public static int PendingSeed;
        private static int navStep;
        private static float navT;
        private static float hostInStageT;
        public static bool PendingRound;
        private static float roundTryT;
        public static bool AllowClientStartRun;
        public static bool AllowClientGo;
        public static bool PendingOverworld;
        public static bool PendingMenu;
        static bool hostRoundWasStarted;
        static float backToMenuAt;

        /// <summary>Pause menus the keep-running logic has cancelled.</summary>
        public static int MenuUnpauses, MenuRepauses;
        static bool otherPauseLogged;

        public static bool EscMenuOpen;            // any pause menu is up this frame

        public static bool InMenu
        {
            get
            {
                GM gm = GM.gm;
                // The menus are only checked in MAIN SCENE; elsewhere this is always false. A
                // failed read also counts as no menu.
                if (gm == null || Scene != "MAIN SCENE") return false;
                try
                {
                    // gamePaused counts as a menu state too.
                    return gm.upgradeMenuOpen || gm.artifactMenuOpen
                        || gm.vehicleUpgradeMenuOpen || gm.gamePaused || gm.tradingMenuOpen;
                }
                catch { return false; }
            }
        }

        // True when this machine has a pick menu open.
        public static bool PickMenuOpen
        {
            get
            {
                GM gm = GM.gm;
                if (gm == null || Scene != "MAIN SCENE") return false;
                try { return gm.upgradeMenuOpen || gm.artifactMenuOpen || gm.vehicleUpgradeMenuOpen; }
                catch { return false; }
            }
        }

        // A team has one world: a pick menu pauses the fight only for the one whose menu it is.
        public static void KeepWorldRunning()
        {
            if (Scene != "MAIN SCENE" || Gate.Frozen) return;
            if (Gate.Alone)
            {
                // A Pro Mode voter who is picking keeps the clock running.
                if (Gate.ProMode && Gate.MyProVote)
                {
                    // While picking under Pro Mode the clock is forced back to 1 and the voter is
                    // not paused.
                    if (Gate.MyPicking && Time.timeScale < 0.05f) { Time.timeScale = 1f; MenuUnpauses++; }
                    return;
                }
                // Above 0.01 counts as running. The game can open a pick menu without stopping
                // time, so here it is stopped by hand, and the count is logged only the first
                // time.
                if (PickMenuOpen && Time.timeScale > 0.01f) // this machine's own menu: pause
                {
                    Time.timeScale = 0f; MenuRepauses++;
                    if (MenuRepauses == 1) Session.L("A pick menu was open with the game running (boss arrival) - paused it");
                }
                return;               // normal co-op: the client's own menu runs its own clock
            }
            bool inStage = GM.gm != null && GM.gm.gameplayRoundStarted;
            // Only a near-zero timescale counts as a pause. A slowed but running clock, at 0.05 or
            // above, is left alone.
            if (Time.timeScale < 0.05f
                && (InMenu || EscMenuOpen || (inStage && !Down.TeamIsOver)))
            {
                // Logged once so the reader can see what is happening without flooding the log.
                if (!InMenu && !EscMenuOpen && !otherPauseLogged)
                {
                    otherPauseLogged = true;
                    Session.L($"The game paused itself (down={Down.MyDown}) - kept the shared world running");
                }
                Time.timeScale = 1f;
                MenuUnpauses++;
            }
        }

        static bool spread;

        /// <summary>Step a second machine's overworld vehicle to the side of the anchor's.</summary>
        static void SpreadOnMap(float now)
        {
            if (Scene != "Overworld") { spread = false; return; }
            // Ids 0 and 255 are never moved; only the other players are offset, once per overworld
            // visit. The 1.5 second wait gives the scene time to place the vehicle first.
            if (spread || Session.MyId == 0 || Session.MyId == 255 || now - SceneTime < 1.5f) return;
            spread = true;
            try
            {
                var om = OverworldManager.OM != null ? OverworldManager.OM : Object.FindObjectOfType<OverworldManager>();
                OverworldVehicleController v = om != null ? om.Vehicle : null;
                if (v == null) return;
                // Shift by a body width, not a fixed distance, so bigger vehicles do not overlap.
                Transform body = v.visualRoot != null ? v.visualRoot : v.transform;
                float width = 2f;
                foreach (Renderer r in body.GetComponentsInChildren<Renderer>())
                {
                    try { width = Mathf.Max(width, r.bounds.size.x, r.bounds.size.z); } catch { }
                }
                // The width comes from the largest renderer extent, kept between 2 and 8.
                width = Mathf.Clamp(width, 2f, 8f);
                // Each id gets its own angle 2.1 radians apart, so players do not stack. For id 1
                // with width = 2, the offset is about (-1.4, 0, 2.4), a length of 2.8.
                float ang = Session.MyId * 2.1f;
                Vector3 off = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * width * 1.4f;
                v.transform.position += off;                  // move the shell first, so the rb matches it
                // The rigidbody is set to the moved transform. Otherwise physics would pull the
                // vehicle back to its old spot on the next step.
                if (v.rb != null) v.rb.position = v.transform.position;
                Session.L($"Map spawn offset {off}");
            }
            catch (System.Exception e) { Mod.Log.Warning("map spread: " + e.Message); }
        }


        /// <summary>The level markers on this machine's overworld, cached per scene.</summary>
        public static List<OverworldLevel> Levels
        {
            get
            {
                if (levels == null && Scene == "Overworld")
                {
                    levels = new List<OverworldLevel>();
                    foreach (var l in Object.FindObjectsOfType<OverworldLevel>()) levels.Add(l);
                }
                return levels;
            }
        }
        static List<OverworldLevel> levels;

        public static string ZoneName(string biomeId)
        {
            foreach (var z in Resources.FindObjectsOfTypeAll<BiomeData>())
                if (z.biomeID == biomeId) return string.IsNullOrEmpty(z.biomeName) ? biomeId : z.biomeName;
            return biomeId;
        }

        // Whether the loadout's start may go ahead now.
        public static bool LoadoutGoAllowed()
        {
            if (!Session.Active) return true;       // solo: leave the menu untouched
            if (Session.IsClient)             // a player: readiness is shown, the host starts
            {
                // A start the client itself triggers because the host told it to, or one made
                // while the host is already in a round, goes through. Any other start only marks
                // this machine as ready.
                if (AllowClientGo || Session.HostInRound) return true;
                if (!Session.MyLoReady) { Session.SetLoadoutReady(true); Session.L("Ready - waiting for the host"); }
                Mod.Toast("Ready - waiting for the host to start", 3f);
                return false;
            }
            bool allReady = Session.AllLoadoutReady(out string waiting);        // the host, alone or with players
            float now = Time.unscaledTime;
            // Pressing Start again within 3 seconds of the refusal starts without waiting for
            // everyone. forceGoT is only set when a start is refused.
            if (!allReady && now - forceGoT < 3f) { Session.L("Host forced the start"); return true; }
            if (Gate.HostGo(allReady)) return true;
            forceGoT = now;
            Mod.Toast("Waiting for: " + waiting + "  -  press Start Run again to start anyway", 3f);
            return false;
        }
        static float forceGoT;

        public static Transform OverworldVisual()
        {
            var om = OverworldManager.OM != null ? OverworldManager.OM : Object.FindObjectOfType<OverworldManager>();
            OverworldVehicleController v = om != null ? om.Vehicle : null;
            return v == null ? null : (v.visualRoot != null ? v.visualRoot : v.transform);
        }

        // ---------- scene ----------

        public static void OnSceneLoaded(string name)
        {
            GameModes.OnSceneLoaded();
            DownBeacon.Clear();
            Creative.OnSceneLoaded();
            Score.OnSceneLoaded();
            Revive.OnSceneLoaded();
            Bots.OnSceneLoaded();
            BigMap.OnSceneLoaded();
            Registry.OnSceneLoaded();
            Difficulty.OnSceneLoaded();
            Cleanup.OnSceneLoaded();
            Magnets.OnSceneLoaded();
            // Scene and SceneTime are set after the first group of resets and before the ones that
            // take the scene name. The navigation code measures the age of the scene from
            // SceneTime.
            Scene = name;
            SceneTime = Time.unscaledTime;
            navStep = 0; navT = 0;
            EscMenuOpen = false;
            // Ghosts belong to the old scene's objects, so all of them are torn down and rebuilt
            // in the new one.
            foreach (var p in Session.Players.Values) Ghosts.Destroy(p);
            hostRoundWasStarted = false;
            if (name == "MAIN SCENE") PendingBiome = null;
            Enemies.OnSceneLoaded(name);
            Looks.OnSceneLoaded();
            Res.OnSceneLoaded();
            Hud.OnSceneLoaded();
            Cam.OnSceneLoaded();
            MapCam.OnSceneLoaded();
            Loot.OnSceneLoaded();
            World.OnSceneLoaded();
            Gate.OnSceneLoaded(name);
            Down.OnSceneLoaded();
            Shots.OnSceneLoaded();
            if (Session.IsHost && name == "Start Menu")
                (Net.T as SteamTransport)?.SetLobbyState("lobby", joinable: true);
            // The level cache is cleared so that Levels searches the new overworld again instead
            // of using markers from the old one.
            if (name == "Overworld") { PendingOverworld = false; levels = null; }
            if (name == "Start Menu") PendingMenu = false;
            if (name == "MAIN SCENE") { Session.MyLoReady = false; if (Session.IsHost) Session.ResetLoadoutReady(); }
            if (Session.IsHost && Session.Active)
            {
                if (name == "Overworld") { Session.Broadcast(new W(Msg.ToOverworld).Bytes()); Session.L("Everyone to the zone map"); }
                else if (name == "Start Menu") Session.Broadcast(new W(Msg.ToMenu).Bytes());
            }
            // If the host leaves the stage during a round, the clients are told to drop their
            // round state.
            if (Session.IsHost && name != "MAIN SCENE" && Session.HostInRound)
            {
                Session.HostInRound = false;
                Session.Broadcast(new W(Msg.ReturnToMenu).Bytes());
            }
        }

        public static void HostLost()
        {
            // stop the enemy drains and head back to the menu shortly
            Enemies.Reset();
            // Only a run or the zone map sends the player home, 5 seconds later. Tick then loads
            // the menu, and the timer is cleared first so that happens once.
            if (Scene == "MAIN SCENE" || Scene == "Overworld") backToMenuAt = Time.unscaledTime + 5f;
        }

        public static void OnSessionEnded()
        {
            PendingBiome = null; PendingRound = false;
            Enemies.Reset();
            Looks.Reset();
            Gate.OnSessionEnded();
            Down.OnSessionEnded();
            GameModes.OnSessionEnded();
        }

        /// <summary>A client that joins mid-run catches up on the scene we are already in.</summary>
        public static void OnPlayerJoined(byte id)
        {
            // Messages for a late joiner go only to that peer, and reliably. The round message
            // follows the run message so the stage exists before its round starts.
            if (Scene == "Overworld") { var o = new W(Msg.ToOverworld).Bytes(); Net.Send(Session.PeerOf(id), true, o, o.Length); }
            if (Scene == "MAIN SCENE" && !string.IsNullOrEmpty(Session.BiomeID))
            {
                var w = new W(Msg.StartRun);
                w.S(Session.BiomeID);
                w.b.Write(Session.Seed);
                var bytes = w.Bytes();
                Net.Send(Session.PeerOf(id), true, bytes, bytes.Length);
                if (Session.HostInRound)
                {
                    var r = new W(Msg.StartRound).Bytes();
                    Net.Send(Session.PeerOf(id), true, r, r.Length);
                }
            }
        }

        public static void HostStartingRun(BiomeData zone)
        {
            Gate.BeginLoading();                 // on the host only - Session.IsHost is trusted here
            // The seed is never 0, and the upper bound of Next is exclusive, so it falls between 1
            // and int.MaxValue - 1.
            Session.Seed = new System.Random().Next(1, int.MaxValue);
            Session.BiomeID = zone != null ? zone.biomeID : "";
            // The seed rides along so every machine builds the same stage (see World.cs).
            var st = new W(Msg.StartRun);
            st.S(Session.BiomeID);
            st.b.Write(Session.Seed);
            Session.Broadcast(st.Bytes());
            (Net.T as SteamTransport)?.SetLobbyState("playing", joinable: false);
            Session.L($"Starting run: {Session.BiomeID} (seed {Session.Seed})");
            // The list of who left is cleared so that a new run includes everyone again.
            Session.LeftThisRun.Clear();         // a new run is everyone again
        }

        public static void Tick(float dt)
        {
            Perf.Begin(Perf.S.Session);
            Session.Poll();
            Perf.End(Perf.S.Session);
            if (backToMenuAt > 0 && Time.unscaledTime > backToMenuAt)
            {
                backToMenuAt = 0;
                // timeScale is set back to 1 first, so the menu does not load frozen while a pause
                // was in force.
                try { Time.timeScale = 1f; SceneManager.LoadScene("Start Menu"); }            // the host lost, or everyone has left
                catch (System.Exception ex) { Mod.Log.Error("back to menu: " + ex); }
            }
            if (!Session.Active) { Gate.Tick(); Score.Tick(); return; }   // their own ended-session branches take the panels down
            GM gm = GM.gm;
            float now = Time.unscaledTime;

            // Id 255 is not sent, so no snapshot goes out while this machine has no valid id. The
            // host sends every 0.05 seconds and a client on its rate-adapted interval.
            if (now >= sendT && (Session.IsHost || Session.Connected) && Session.MyId != 255)
            {
                sendT = now + (Session.IsHost ? 0.05f : Rates.MyInterval);
                // The write order here is the wire format: position, yaw, velocity, hp, max hp,
                // scene, level, in-round, in-menu, then the rotation quaternion. ReadPState reads
                // the same fields in the same order, so adding or moving one field means changing
                // both methods together.
                var w = new W(Msg.PState, Session.MyId);
                Transform vis = Scene == "MAIN SCENE" ? Ghosts.LocalVisual()
                              : (Scene == "Overworld" ? OverworldVisual() : null);
                Vector3 pos = vis != null ? vis.position : Vector3.zero;
                float rot = vis != null ? vis.eulerAngles.y : 0;
                Quaternion quat = vis != null ? vis.rotation : Quaternion.identity;
                var vel = Vector3.zero;
                try { if (gm != null && gm.vm != null && gm.vm.rb != null) vel = gm.vm.rb.linearVelocity; }
                catch { }
                w.V3(pos); w.b.Write(rot); w.V3(vel);
                // Health goes through Revive.HpForState rather than the raw field, so a downed
                // vehicle reports whatever that state maps to; the matching read is the fifth
                // field in ReadPState.
                w.b.Write(gm != null && gm.vm != null ? Revive.HpForState(gm.vm) : 0f);
                w.b.Write(gm != null && gm.vm != null ? gm.vm.maxHP : 0f);
                w.S(Scene);
                w.b.Write(gm != null ? gm.currentLevel : 0);
                w.b.Write(Scene == "MAIN SCENE" && gm != null && gm.gameplayRoundStarted);
                w.b.Write(InMenu);
                w.b.Write(quat.x); w.b.Write(quat.y); w.b.Write(quat.z); w.b.Write(quat.w);
                var data = w.Bytes();
                // On the host, HostSendPState decides which peers get this packet. A client sends
                // unreliably to everyone.
                if (Session.IsHost) HostSendPState(data, now); else Session.ToAll(data, false);
            }
            Rates.Tick();

            // A client's scene is already MAIN SCENE when the host's round starts, so OnSceneLoaded()
            // does not fire again there: tell everyone here.
            if (Session.IsHost && Scene == "MAIN SCENE" && gm != null)
            {
                bool roundStarted = gm.gameplayRoundStarted;
                // The round start is sent only on the frame it turns true. hostRoundWasStarted is
                // reset on each scene load, so the next round is announced too.
                if (roundStarted && !hostRoundWasStarted)
                {
                    Session.HostInRound = true;
                    Session.Broadcast(new W(Msg.StartRound).Bytes());
                    Session.L("Round started - sent to everyone");
                }
                hostRoundWasStarted = roundStarted;
            }
            if (Session.IsClient) ClientNavigate(gm, now);
            SpreadOnMap(now);

            Perf.Begin(Perf.S.Looks);
            Looks.RecvTick();
            Looks.Tick();
            Looks.AnimTick();
            Perf.End(Perf.S.Looks);

            Perf.Begin(Perf.S.Ghosts);
            Ghosts.Tick(dt);
            DownBeacon.Tick();
            Looks.AnimFrame();          // after the ghosts
            Perf.End(Perf.S.Ghosts);
            Perf.Begin(Perf.S.Enemies);
            Enemies.Tick(dt);
            Perf.End(Perf.S.Enemies);

            Perf.Begin(Perf.S.World);
            World.Tick();
            GameModes.Tick();
            Score.Tick();
            Revive.Tick();
            Perf.End(Perf.S.World);

            // after Enemies.Tick
            Perf.Begin(Perf.S.Bots);
            Bots.Tick();
            BotFx.Tick();
            Perf.End(Perf.S.Bots);

            Perf.Begin(Perf.S.Difficulty);
            BigMap.Tick();
            Difficulty.Tick();
            Cleanup.Tick();
            Perf.End(Perf.S.Difficulty);

            Perf.Begin(Perf.S.Gate);
            Gate.Tick();
            Down.Tick();
            Perf.End(Perf.S.Gate);

            Perf.Begin(Perf.S.Shots);
            EnemyFx.Tick();
            Shots.Tick();
            Perf.End(Perf.S.Shots);

            Perf.Begin(Perf.S.Rest);
            Res.Tick();
            Loot.Tick();
            Magnets.Tick();
            HitLog.Tick();
            AppPing.Tick();
            Patch_MagnetLog.Tick();
            Perf.End(Perf.S.Rest);
        }

        // ---------- a client following the host between scenes ----------

        static float startRunT = -999;
        static readonly Dictionary<byte, float> pstateDue = new Dictionary<byte, float>();

        static void ClientNavigate(GM gm, float now)
        {
            float age = now - SceneTime;

            if (PendingBiome != null && now >= navT)
            {
                // A nav step is tried at most once every 10 seconds. navStep caps the number of
                // attempts on each screen, so a stuck screen does not loop forever.
                navT = now + 10f;           // everyone must get there; keep trying, but not every tick
                try
                {
                    if (Scene == "Start Menu" && age > 2f && navStep < 4)
                    {
                        var smm = Object.FindObjectOfType<StartMenuManager>();
                        if (smm != null && smm.startButton != null)
                        {
                            smm.startButton.onClick.Invoke();
                            navStep++;
                            Session.L("Following host: leaving start menu");
                        }
                    }
                    else if (Scene == "Overworld" && age > 2f && navStep < 3)
                    {
                        var om = Object.FindObjectOfType<OverworldManager>();
                        BiomeData target = null;
                        foreach (var b in Resources.FindObjectsOfTypeAll<BiomeData>())
                            if (b.biomeID == PendingBiome) target = b;
                        if (om != null && target != null)
                        {
                            om.currentZone = target;
                            Session.Seed = PendingSeed;
                            Session.BiomeID = PendingBiome;
                            // The flag is cleared in finally so that only this start passes, even
                            // if StartRun throws.
                            AllowClientStartRun = true;       // this one is the host's, so it is let through
                            try { om.StartRun(); }
                            finally { AllowClientStartRun = false; }
                            navStep++;
                            Session.L("Following host into " + target.biomeName);
                        }
                        else if (target == null)
                        {
                            Session.L("Host's biome '" + PendingBiome + "' not found here - is your game version the same?");
                            // The pending biome is dropped so the client stops trying to reach a
                            // zone it does not have.
                            PendingBiome = null;
                        }
                    }
                    else if (Scene == "MAIN SCENE" && age > 2f && navStep < 3)
                    {
                        // still on the old stage: go back to the overworld to follow
                        navStep++;
                        Session.L("Host started a new run - returning to the overworld");
                        SceneManager.LoadScene("Overworld");
                    }
                }
                catch (System.Exception e) { Mod.Log.Error("navigate: " + e); }
            }

            // host is back on the menu but our game is still in the run - follow
            if (PendingMenu && now >= navT && age > 1f)
            {
                navT = now + 10f;
                PendingMenu = false;
                try { SceneManager.LoadScene("Start Menu"); }
                catch (System.Exception e) { Mod.Log.Error("to menu: " + e); }
            }

            // host went to the overworld - join them there
            if (PendingOverworld && PendingBiome == null && now >= navT && age > 2f)
            {
                navT = now + 10f;
                try
                {
                    if (Scene == "Start Menu")
                    {
                        var smm = Object.FindObjectOfType<StartMenuManager>();
                        if (smm != null && smm.startButton != null)
                        { smm.startButton.onClick.Invoke(); Session.L("Following host onto the zone map"); }
                    }
                    else if (Scene == "MAIN SCENE" && !Session.HostInRound)
                    {
                        SceneManager.LoadScene("Overworld");
                        Session.L("Following host onto the zone map");
                    }
                    else PendingOverworld = false;     // mid-run: do not tear the level up under the host's feet
                }
                catch (System.Exception e) { Mod.Log.Error("to overworld: " + e); }
            }

            // we are idle at the cockpit while the host is elsewhere - pull us along
            if (PendingBiome == null && !PendingOverworld && !PendingMenu
                && Scene == "MAIN SCENE" && !Session.HostInRound
                && age > 4f && now >= navT
                && now - startRunT > 60f
                && Session.Players.TryGetValue(0, out var h) && h.hasState && now - h.lastRecv < 5f)
            {
                if (h.scene == "Overworld" || h.scene == "Start Menu")
                {
                    navT = now + 10f;
                    Session.L("Host is on the " + (h.scene == "Overworld" ? "zone map" : "menu") + " - leaving the stage");
                    try { SceneManager.LoadScene(h.scene); }
                    catch (System.Exception e) { Mod.Log.Error("follow host: " + e); }
                }
            }

            // we are idle on the overworld while the host is in a stage
            if (PendingBiome == null && !PendingOverworld && !PendingMenu
                && Scene == "Overworld" && age > 8f && now >= navT
                && !string.IsNullOrEmpty(Session.BiomeID)
                && Session.Players.TryGetValue(0, out var host) && host.hasState && now - host.lastRecv < 5f
                && host.scene == "MAIN SCENE")
            {
                // a moment on this screen is normal on its own; only not leaving it is missed
                if (hostInStageT == 0) hostInStageT = now;
                else if (now - hostInStageT > 8f)
                {
                    hostInStageT = 0;
                    PendingBiome = Session.BiomeID; PendingSeed = Session.Seed;
                    navStep = 0; navT = 0;
                    Gate.BeginLoading();
                    Session.L("The host is in a stage and I'm on the zone map - following");
                }
            }
            else hostInStageT = 0;

            // waiting in the loadout for the host's go
            if (PendingRound && Scene == "MAIN SCENE" && gm != null && age > 3f && now >= roundTryT)
            {
                roundTryT = now + 3f;
                // The pending round is cleared once the local round is running, so Go is not
                // retried. Retries come every 3 seconds until then.
                if (gm.gameplayRoundStarted) { PendingRound = false; return; }
                if (gm.preRunLoadoutActive || gm.HasActivePreRunLoadout())
                {
                    var ld = Object.FindObjectOfType<Loadout>();
                    Session.L("Host started the round - starting mine");
                    AllowClientGo = true;        // this one is the host's
                    try
                    {
                        if (ld != null) ld.Go();
                        else gm.StartRound();
                    }
                    finally { AllowClientGo = false; }
                }
            }
        }

        /// <summary>
        /// The per-peer send clock is removed, so a player who rejoins with the same id is sent to
        /// at once.
        /// </summary>
        public static void ForgetPlayer(byte id) { pstateDue.Remove(id); Gate.ForgetPlayer(id); }

        /// <summary>
        /// Fan one snapshot out, unreliably, to each human peer on that peer's own rate-adapted clock.
        /// </summary>
        static void HostSendPState(byte[] d, float now)
        {
            foreach (var p in Session.Players.Values)
            {
                // Bots are not sent snapshots because they have no peer to receive them.
                if (p.bot) continue;
                // A peer with no entry yet is sent to at once. After a send, the next send to that
                // peer waits for its own interval from Rates, so slow links get fewer unreliable
                // snapshots.
                if (!pstateDue.TryGetValue(p.id, out var due) || now >= due)
                {
                    pstateDue[p.id] = now + Rates.IntervalFor(p.id);
                    Net.Send(p.peer, false, d, d.Length);
                }
            }
        }

        public static void ReadPState(RemotePlayer p, R r)
        {
            Vector3 pos = r.V3();
            float rot = r.b.ReadSingle();
            Vector3 vel = r.V3();
            p.hp = r.b.ReadSingle(); p.maxHp = r.b.ReadSingle();
            p.scene = r.b.ReadString();
            // The level number is read and thrown away, but the read still has to happen so the
            // fields after it line up.
            r.b.ReadInt32();
            p.inRound = r.b.ReadBoolean();
            p.inMenu = r.b.ReadBoolean();
            p.targetRot = new Quaternion(r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle());
            float now = Time.unscaledTime;
            // measured packet spacing
            if (p.hasState) p.gap = Mathf.Lerp(p.gap, Mathf.Clamp(now - p.lastRecv, 0.03f, 0.3f), 0.2f);
            // Interpolation starts from where the ghost is drawn now, not from the last target, so
            // a late packet does not make the ghost jump.
            p.from = p.ghost != null ? p.ghost.transform.position : pos;
            p.fromRotY = p.ghost != null ? p.ghost.transform.eulerAngles.y : rot;
            p.t0 = now;
            p.dur = p.gap;               // travel the measured gap
            p.targetPos = pos;
            p.targetRotY = rot;
            p.vel = vel;
            // On the first packet the player is placed directly at the reported spot. Without this
            // the ghost would glide in from the origin.
            if (!p.hasState) { p.pos = pos; p.rotY = rot; }
            p.hasState = true; p.lastRecv = Time.unscaledTime;
        }

        // ---------- receive ----------
        public static void Handle(int peer, byte from, R r, byte[] raw)
        {
            switch (r.type)
            {
                // These host-driven scene messages are handled only on a client; the host ignores
                // its own kind.
                case Msg.StartRun when Session.IsClient:
                    PendingBiome = r.b.ReadString();
                    PendingSeed = r.b.ReadInt32();
                    navStep = 0; navT = 0;
                    Gate.BeginLoading();
                    startRunT = Time.unscaledTime;
                    Session.Seed = PendingSeed;
                    Session.BiomeID = PendingBiome;
                    PendingRound = false;
                    Session.L("Host is starting a run in " + PendingBiome);
                    break;

                case Msg.StartRound when Session.IsClient:
                    Session.HostInRound = true;
                    PendingRound = true;
                    // roundTryT is set to 0 so the next ClientNavigate starts the round without a
                    // wait.
                    roundTryT = 0;
                    break;

                case Msg.ToOverworld when Session.IsClient:
                    // Join them wherever they are, unless a run is already pending.
                    if (Scene != "Overworld" && PendingBiome == null)
                    {
                        PendingOverworld = true; navT = 0; navStep = 0;
                        Session.L("Host is on the zone map - following");
                    }
                    break;

                case Msg.ToMenu when Session.IsClient:
                    // Only fold back while still on the overworld or idle at the cockpit.
                    // Mid-run means the host just spawned in - yanking us to the menu then
                    // is what kept bouncing people back for no reason.
                    if (Scene == "Overworld" || (Scene == "MAIN SCENE" && !Session.HostInRound))
                    { PendingMenu = true; PendingOverworld = false; Session.L("Host went back to the menu - following"); }
                    break;

                case Msg.ReturnToMenu when Session.IsClient:
                    Session.HostInRound = false;
                    PendingRound = false;
                    Session.L("Host left the run");
                    break;

                case Msg.LookAnim: Looks.HandleAnim(from, r, raw); break;    // every peer
                case Msg.Proj: Shots.Handle(from, r, raw); break;    // every peer: a client's shots reach the host and the other clients
                case Msg.Loot: Loot.Handle(from, r, raw); break;    // every peer: everyone sees who was picked
                case Msg.Ping: AppPing.Handle(from, r); break;       // every peer
                case Msg.UiEvent when Session.IsClient:
                    Events.Handle(r); break;

                case Msg.ResBreak: Res.Handle(from, r, raw); break;  // every peer: a client's break reaches the host and the others
                case Msg.AFx when Session.IsClient:
                    EnemyFx.Handle(r); break;
                case Msg.TeamOver when Session.IsClient:
                    Session.L("Everyone is down - game over");
                    Down.TeamOver();
                    break;
                case Msg.LoadState: Gate.HandleState(from, r, raw); break;  // host collects; every peer watches the vote
                case Msg.GateState when Session.IsClient:
                    Gate.HandleGate(r); break;
                case Msg.SpawnAt when Session.IsClient:
                    Bots.ClientSpawnAt(r); break;
                case Msg.BugMark when Session.IsHost:     // a tester's mark is collected on the host
                    BugReport.Handle(from, r); break;
                case Msg.Magnet when Session.IsClient:
                    Magnets.Handle(); break;
                case Msg.BotShot when Session.IsClient:
                    BotFx.Handle(from, r); break;
                case Msg.Score when Session.IsClient:
                    Score.Handle(r); break;
                case Msg.ModeSet when Session.IsClient:
                    GameModes.Handle(r); break;
                case Msg.ArcadeSet when Session.IsClient:
                    Arcade.Handle(r); break;
                case Msg.Stage when Session.IsClient:    // the host's stage data
                    World.Handle(r); break;
                case Msg.Probe:
                case Msg.ProbeAck:
                case Msg.RateSet:
                    Rates.Handle(from, r); break;       // every peer: the host may be being probed, asked to push, or answering a push

                // Every message type not listed here goes to Enemies, which includes the
                // host-owned enemy traffic.
                default: Enemies.Handle(peer, from, r, raw); break;
            }
        }

    }
}
