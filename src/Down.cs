using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2Cpp;

namespace WanderNet
{
    // ============================================================
    //  In a session a player's death doesn't end the run: the player is
    //  marked down and spectates the living team until the next stage.
    //  Once nobody is left fighting, the host ends the game for real.
    // ============================================================
    public static class Down
    {
        /// <summary>
        /// A downed player gets no local game over; this flag drives the spectator view.
        /// </summary>
        public static bool MyDown = false;
        // Set once the whole team is down: then the game's own game over
        // is let through.
        static bool allowGameOver = false;
        public static bool TeamIsOver => allowGameOver;
        static float checkT = 0f;
        static int watchIdx = 0;
        static Vector3 camPos;
        static bool camInit = false;

        public static void OnSceneLoaded()
        {
            MyDown = false; allowGameOver = false; camInit = false;
        }

        public static void OnSessionEnded()
        {
            MyDown = false; allowGameOver = false;
        }

        static bool InRun => Session.Active && Sync.Scene == "MAIN SCENE"
                             && GM.gm != null && GM.gm.gameplayRoundStarted;

        public static bool IsDown(RemotePlayer p)
        {
            // Down means in round in the main scene with health at zero or below. Players with no
            // state yet never count as down.
            return p.hasState && p.scene == "MAIN SCENE" && p.inRound && p.hp <= 0;
        }

        static RemotePlayer Watch()
        {
            var list = new List<RemotePlayer>();
            foreach (var p in Session.Players.Values)
                if (p.hasState && p.scene == "MAIN SCENE" && p.inRound && p.hp > 0) list.Add(p);
            if (list.Count == 0) return null;
            list.Sort((a, b) => a.id.CompareTo(b.id));
            // The double modulo keeps the index in range as the list of living players grows or
            // shrinks. Sorting by id keeps the order stable between calls.
            return list[((watchIdx % list.Count) + list.Count) % list.Count];
        }

        public static void Tick()
        {
            if (!InRun) return;

            if (MyDown)
            {
                // low-health warnings are kept off while spectating
                try
                {
                    var mc = GM.gm.mc;
                    if (mc != null && mc.lowHealthVignette != null
                        && mc.lowHealthVignette.enabled)
                        mc.lowHealthVignette.enabled = false;
                }
                catch { }
                try
                {
                    var snd = GM.gm.sm;
                    if (snd != null && snd.lowHealthAlarm != null && snd.lowHealthAlarm.activeSelf)
                        snd.lowHealthAlarm.SetActive(false);
                }
                catch { }
                // Space cycles through the living teammates.
                var kb = Keyboard.current;
                if (kb != null && kb.spaceKey.wasPressedThisFrame)
                {
                    watchIdx++;
                    var w = Watch();
                    if (w != null) Mod.Toast("Watching " + w.name, 2f);
                }
            }

            // the team ending (everyone down at once) is decided on the host
            if (Session.IsHost && Time.unscaledTime > checkT)
            {
                checkT = Time.unscaledTime + 0.5f;
                CheckTeam(false);
            }

            // keep the enemies going if the game stopped them
            if (MyDown && !allowGameOver && Session.Players.Count > 0)
            {
                try
                {
                    var am = GM.gm.am;
                    if (am != null && am.gameOverState)
                    {
                        am.gameOverState = false;
                        Session.L("Enemies were stopped by the death sequence - restarted");
                    }
                }
                catch { }
            }
        }

        // everyone is down (ignoring bots and players not heard from
        // for 15 seconds) - game over
        static void CheckTeam(bool fromDeath)
        {
            if (allowGameOver) return;
            var vm = Proxies.RealVM != null ? Proxies.RealVM : GM.gm.vm;
            bool dead = MyDown || (vm != null && vm.dead);
            if (!dead) return;
            foreach (var p in Session.Players.Values)
            {
                if (p.bot) continue;
                if (!p.hasState) continue;
                if (p.scene != "MAIN SCENE") continue;
                if (!p.inRound) continue;
                // Bots, players from other scenes, and players silent for over 15 s can't hold the
                // run open.
                if (Time.unscaledTime - p.lastRecv > 15f) continue;
                // One living teammate is enough to keep the run going.
                if (p.hp > 0) return;
            }
            Session.L("Everyone is down - game over");
            // Clients are told before the host enters its own game over.
            Session.Broadcast(new W(Msg.TeamOver).Bytes(), true);
            TeamOver();
        }

        // Finish the round for real so the game goes to its game over.
        public static void TeamOver()
        {
            allowGameOver = true;
            try
            {
                if (GM.gm != null) GM.gm.EnterGameOver();
            }
            catch (Exception e) { Mod.Log.Warning("game over: " + e.Message); }
        }

        // A player's own death only marks them down; the game's game over
        // runs only once the team is over.
        [HarmonyPatch(typeof(GM), nameof(GM.EnterGameOver))]
        static class Patch_GameOver
        {
            static bool Prefix()
            {
                // Outside a session round, or once the team is over, the game's own game over
                // runs.
                if (!InRun || allowGameOver) return true;
                if (!MyDown)
                {
                    MyDown = true;
                    // if a teammate is up, show who you're watching right away
                    var w = Watch();
                    Session.L("You're down - spectating" + (w != null ? " " + w.name : ""));
                    Mod.Toast("You're down - you'll be back next stage"
                        + (w != null ? "   (watching " + w.name + ", Space: switch)" : ""), 6f);
                }
                if (Session.IsHost) CheckTeam(true);
                // Returning false stops the game's game over for this death.
                return false;
            }
        }

        // -------------------------------------------------------
        //  Over the shoulder: each frame AFTER the player camera has
        //  moved itself, pull it to the watched player.
        // -------------------------------------------------------

        [HarmonyPatch(typeof(CameraRig), nameof(CameraRig.LateUpdate))]
        static class Patch_SpectateCam
        {
            static void Postfix(CameraRig __instance)
            {
                // Resetting the flag makes the next spectate start from wherever the camera
                // already is.
                if (!MyDown || !InRun) { camInit = false; return; }
                var w = Watch();
                if (w == null || w.ghost == null) return;
                Vector3 target = w.ghost.transform.position + Vector3.up * 4.0f;
                if (!camInit) { camPos = __instance.transform.position; camInit = true; }
                // one eased follow
                camPos = Vector3.Lerp(camPos, target, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
                __instance.transform.position = camPos;
            }
        }
    }
}
