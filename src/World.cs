using MelonLoader;
using UnityEngine;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using Il2Cpp;

namespace WanderNet
{
    /// Stage & boss sync + host authority over neutral agents near guests.
    public static class World
    {
        static float sendT;
        static bool hasStage;
        static float wsTime, bossAt, gmTime, recvT;
        static bool bossSpawned, bossFight, overtime, bossShown;
        public static int StageRecv;  // guest packets received (for /netstat)

        // Neutral agents within this distance of a guest are kept running.
        public const float GuestViewRadius = 75f;

        /// <summary>
        /// Clears the received stage state so a new scene does not use the clock or boss from the
        /// last one.
        /// </summary>
        public static void OnSceneLoaded()
        { hasStage = false; bossShown = false; bossId = -1; bossWaitT = 0f; bossMissingLogged = false; }

        static int bossId = -1;
        static float bossWaitT;          // when we switched the boss on but no puppet has arrived
        static bool bossMissingLogged;

        /// The stage's main spawner: never the endless-phase one, and preferably the one
        /// holding the boss prefab.
        static Il2Cpp.WaveSpawner Main()
        {
            Il2Cpp.WaveSpawner best = null;
            foreach (var w in Object.FindObjectsOfType<Il2Cpp.WaveSpawner>())
            {
                if (w == null || w.endlessPhaseSpawner) continue;
                // The first non-endless spawner is kept unless a later one has a boss prefab and
                // the current one does not.
                if (best == null || (best.bossPrefab == null && w.bossPrefab != null)) best = w;
            }
            return best;
        }

        // Cached so the tick doesn't FindObjectsOfType on every call; re-found every 30s.
        static Il2Cpp.WaveSpawner cached;
        static float cacheT;
        static Il2Cpp.WaveSpawner MainCached()
        {
            if (cached == null || cached.WasCollected || Time.unscaledTime > cacheT)
            { cached = Main(); cacheT = Time.unscaledTime + 30f; }
            return cached;
        }

        /// Host: streams the spawn timer and game time twice a second.
        /// Guest: extrapolates the host's clocks from the last packet and shows the boss
        /// once its copy has arrived.
        public static void Tick()
        {
            if (!Session.Active || Sync.Scene != "MAIN SCENE" || GM.gm == null) return;
            var gm = GM.gm;

            if (Session.IsHost)
            {
                if (!gm.gameplayRoundStarted || Session.HumanCount == 0 ||
                    Time.unscaledTime < sendT) return;
                sendT = Time.unscaledTime + 0.5f;
                var ws = MainCached();
                if (ws == null) return;
                // Field order must match the reads in Handle exactly.
                var w = new W(Msg.Stage);
                w.b.Write(ws.gameTime);
                w.b.Write(ws.bossSpawnTime);
                w.b.Write(gm.gameTime);
                w.b.Write(ws.bossSpawned);
                w.b.Write(ws.bossFightActive);
                w.b.Write(ws.inOvertime);
                w.b.Write(ws.stageBoss != null ? Enemies.HostIdOf(ws.stageBoss) : -1);
                Session.Broadcast(w.Bytes());
            }
            else
            {
                if (!hasStage || !gm.gameplayRoundStarted) return;
                var ws = MainCached();
                if (ws == null) return;
                // Elapsed time since the last packet is capped at 2 s, so a stalled stream can't
                // push the clock far ahead; it is scaled so a paused game adds nothing.
                float dt = Mathf.Min(Time.unscaledTime - recvT, 2f) * Time.timeScale;
                try
                {
                    ws.gameTime     = wsTime + dt;
                    ws.bossSpawnTime = bossAt;
                    ws.inOvertime   = overtime;
                    gm.gameTime     = gmTime + dt;

                    if (!bossSpawned)
                    {
                        ws.UpdateBossCountdownUI();
                    }
                    else if (!bossShown)
                    {
                        var boss = bossId >= 0 ? Enemies.PuppetAgent(bossId) : null;
                        // The boss is switched on only once its puppet exists locally; a wait over
                        // 8 s is logged once.
                        if (boss == null && !bossMissingLogged)
                        {
                            // Spawned remotely but the puppet hasn't arrived yet - log it once.
                            if (bossWaitT == 0f) bossWaitT = Time.unscaledTime;
                            else if (Time.unscaledTime - bossWaitT > 8f)
                            { bossMissingLogged = true; Session.L("Boss started on the host but its copy isn't here yet (id " + bossId + ")"); }
                        }
                        if (boss != null)
                        {
                            bossShown = true;
                            ws.stageBoss    = boss;
                            ws.bossSpawned  = true;
                            ws.bossFightActive = bossFight;

                            // Each reveal step has its own try so that a failure in one does not
                            // skip the other or the boss bar.
                            try { GM.gm.mc.BeginBossSpawnUIReveal(); }
                            catch (System.Exception e) { Mod.Log.Warning("boss reveal: " + e.Message); }
                            try { GM.gm.mc.CompleteBossSpawnUIReveal(); }
                            catch (System.Exception e) { Mod.Log.Warning("boss reveal 2: " + e.Message); }

                            BossUI ui = null;
                            try { ui = GM.gm.mc.bossUI != null ? GM.gm.mc.bossUI : UnityEngine.Object.FindObjectOfType<BossUI>(true); }
                            catch { }
                            try
                            {
                                if (ui != null)
                                {
                                    if (!ui.gameObject.activeSelf) ui.gameObject.SetActive(true);
                                    // Name the bar after this boss.
                                    var bc = boss.GetComponent<Boss>();
                                    string bn = bc != null && !string.IsNullOrEmpty(bc.name) ? bc.name : boss.agentName;
                                    if (!string.IsNullOrEmpty(bn)) { ui.bossName = bn; if (ui.bossNameText != null) ui.bossNameText.text = bn; }
                                    if (bc != null) bc.bossUI = ui;
                                    ui.BossArrived();
                                }
                            }
                            catch (System.Exception e) { Mod.Log.Warning("boss ui: " + e.Message); }
                            Session.L("Boss arrived (" + boss.agentName + ") - boss bar " + (ui != null ? "shown" : "NOT FOUND"));
                        }
                    }
                    else
                    {
                        // Keep the fight flag in step with the host.
                        ws.bossFightActive = bossFight;
                    }
                }
                catch (System.Exception e)
                {
                    Mod.Log.Warning("stage clock: " + e.Message);
                    // After an error the guest stops applying the clock until the next packet
                    // arrives.
                    hasStage = false;
                }
            }
        }

        public static void Handle(R r)
        {
            // Read order must match the writes in Tick on the host.
            wsTime   = r.b.ReadSingle();
            bossAt   = r.b.ReadSingle();
            gmTime   = r.b.ReadSingle();
            bossSpawned = r.b.ReadBoolean();
            bossFight   = r.b.ReadBoolean();
            overtime    = r.b.ReadBoolean();
            bossId      = r.b.ReadInt32();
            recvT    = Time.unscaledTime;
            hasStage = true;
            StageRecv++;
        }

        public static string BossText()
        {
            try
            {
                var ui = Object.FindObjectOfType<BossUI>();
                return ui != null && ui.spawnTimeText != null ? ui.spawnTimeText.text : "-";
            }
            catch { return "?"; }
        }

        /// Host in the run scene with at least one guest in the run: only then do the
        /// patches below interfere - otherwise vanilla neutral handling stands untouched.
        static bool Sharing => Session.IsHost && Sync.Scene == "MAIN SCENE" && Proxies.AnyGuestInRun;

        /// Refuse to deactivate a neutral agent that sits near a guest, so everyone
        /// shares one neutral world.
        [HarmonyPatch(typeof(AM), nameof(AM.DeactivateNeutralAgent))]
        static class Patch_KeepNeutralsNearGuests
        {
            static bool Prefix(Agent __0)
            {
                // Returning true lets the game deactivate the agent; false keeps it running
                // because a guest is close.
                if (!Sharing || __0 == null) return true;
                try
                {
                    if (Proxies.NearGuest(__0.transform.position, GuestViewRadius))
                    { KeptAwake++; return false; }
                }
                catch { }
                return true;
            }
        }

        public static int KeptAwake;

        /// Counterpart: after the active-state check, also start culled neutrals sitting
        /// by guests (up to 60 at a time).
        [HarmonyPatch(typeof(AM), nameof(AM.CheckNeutralActiveState))]
        static class Patch_WakeNeutralsNearGuests
        {
            static void Postfix(Il2Cpp.AM __instance)
            {
                if (!Sharing) return;
                try
                {
                    var list = __instance.cameraCulledNeutralAgents;
                    if (list == null || list.Count == 0) return;
                    // Agents are gathered first and activated afterwards, as activation may change
                    // the culled list while it is being walked.
                    var wake = new List<Agent>();
                    for (int i = 0; i < list.Count && wake.Count < 60; i++)
                    {
                        var a = list[i];
                        if (a != null && Proxies.NearGuest(a.transform.position, GuestViewRadius))
                            wake.Add(a);
                    }
                    foreach (var a in wake)
                    { __instance.ActivateNeutralAgent(a); KeptAwake++; }
                }
                catch (System.Exception e) { Mod.Log.Warning("wake neutrals: " + e.Message); }
            }
        }
    }
}
