using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Il2Cpp;

namespace WanderNet
{
    // Every wave spawner places its wave around GM.gm.vm, the host's own body. On the host,
    // each wave is handed in turn to the host's body and to every live guest's proxy body, by
    // pointing GM.gm.vm at that body for the length of the call, so the waves are shared out
    // among everyone while the spawner still does all of its placing, spacing and counting.
    [HarmonyPatch]
    static class Patch_SpawnAroundEveryone
    {
        private static int turn;
        // Counts of the waves spawned this way.
        public static int Waves, AroundGuests;
        // Set while GM.gm.vm is lent to another body or extra waves are being spawned.
        private static bool busy;
        private static readonly System.Random rng = new System.Random();
        public static int ExtraWaves, ExtraSkippedCap;

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "SpawnWave", "SpawnWaveWithDistanceOverride", "SpawnGlobalWave" })
            {
                MethodInfo m = typeof(WaveSpawner).GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (m != null) yield return m;
            }
        }

        // Only on the host, only while there are proxies, and only while GM.gm.vm is the host's
        // own body. Dead or downed bodies take no waves.
        static bool Prefix(out VM __state, MethodBase __originalMethod)
        {
            __state = null;
            if (busy || !Session.IsHost || !Proxies.Any || GM.gm == null || GM.gm.vm == null || Proxies.IsProxy(GM.gm.vm)) return true;
            var bodies = new List<VM>();
            VM own = GM.gm.vm;
            if (!own.dead && !Down.MyDown) bodies.Add(own);
            foreach (RemotePlayer w in Session.Players.Values) { VM v = Proxies.Of(w.id); if (v != null && !v.dead) bodies.Add(v); }
            if (bodies.Count == 0) return true;
            // Waves go to the bodies in turn; the counter is shared with Extra, so both follow one
            // rotation.
            VM who = bodies[turn++ % bodies.Count];
            Waves++;
            // A wave meant for the host's own body runs as it is, with nothing lent.
            if (who.Pointer == own.Pointer) return true;
            // In an endless game a wave around a bot is dropped once the waves are crowded.
            if (GameModes.IsEndless && __originalMethod.Name == "SpawnWave" && Cleanup.WaveEnemies > 150 && Bots.IsBotVm(who))
            {
                Cleanup.BotWavesSkipped++;
                return false;
            }
            AroundGuests++;
            __state = own;
            // GM.gm.vm stays lent until Postfix or Finalizer puts the host's body back; busy stops
            // nested spawns from lending it again.
            GM.gm.vm = who;
            busy = true;
            return true;
        }

        static void Postfix(VM __state, WaveSpawner __instance, MethodBase __originalMethod, object[] __args)
        {
            if (__state != null && GM.gm != null) { GM.gm.vm = __state; busy = false; }
            // Extra waves follow only an outer call: busy is still set while Extra itself runs the
            // spawner, so its own waves add no more.
            if (!busy) Extra(__instance, __originalMethod, __args);
        }

        // More players in an endless game mean more waves: the wave is repeated around the
        // bodies in turn, by the count multiplier for the players present. Once more than 220
        // enemies are alive, the extra waves are skipped, not waited out.
        static void Extra(WaveSpawner ws, MethodBase m, object[] args)
        {
            if (!GameModes.IsEndless || !Session.IsHost || GM.gm == null || GM.gm.vm == null || Proxies.IsProxy(GM.gm.vm)) return;
            float want = GameModes.CountMult(GameModes.PlayersForWaves());
            // The whole part of the multiplier, less the original wave, gives the count, and the
            // fraction adds one more by chance; e.g. 2.4 gives 1 extra wave, or 2 with chance 0.4.
            int n = (int)want - 1;
            if (rng.NextDouble() < want - (int)want) n++;
            if (n <= 0) return;
            int alive = 0;
            try { AM am = GM.gm.am; if (am != null && am.allEnemiesInGame != null) alive = am.allEnemiesInGame.Count; } catch { }
            if (alive > GameModes.MaxLiveEnemies) { ExtraSkippedCap += n; return; }
            var bodies = new List<VM>();
            VM own = GM.gm.vm;
            if (!own.dead && !Down.MyDown && !Revive.Bleeding) bodies.Add(own);
            foreach (RemotePlayer w in Session.Players.Values)
            {
                if (w.bot) continue; // bots are real spawn targets, but not a reason to double the whole count
                VM v = Proxies.Of(w.id); if (v != null && !v.dead) bodies.Add(v);
            }
            if (bodies.Count == 0) return;
            busy = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    GM.gm.vm = bodies[turn++ % bodies.Count];
                    try { m.Invoke(ws, args); ExtraWaves++; }
                    catch (Exception e) { Mod.Log.Warning("extra wave: " + (e.InnerException ?? e).Message); return; }
                }
            }
            finally { GM.gm.vm = own; busy = false; }
        }

        /// <summary>
        /// If the spawner throws, the lent body is put back here so GM.gm.vm is never left pointing
        /// at a guest.
        /// </summary>
        static Exception Finalizer(Exception __exception, VM __state)
        {
            if (__state != null && GM.gm != null) { GM.gm.vm = __state; busy = false; }
            return __exception;
        }
    }
}
