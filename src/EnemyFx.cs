/*
 * Relays enemy attack, charge and bound-attack VFX calls from the host to clients. Harmony
 * postfixes on AgentUnit add each call to a queue as a host id and a kind byte. Tick drains that
 * queue into one or more AFx messages, at most once every 0.05 s. Handle reads each entry and
 * calls the same AgentUnit method on the matching puppet. The shared playing flag is set during
 * that replay, so the postfixes it triggers do not queue the call again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace WanderNet;

/// <summary>
/// Enemy attack/charge animations and the bound-attack VFX as events. Host forwards the AgentUnit
/// animation calls in batches, clients replay them on their puppets.
/// </summary>
public static class EnemyFx
{
    /// <summary>
    /// Kind bytes written on the wire; Handle's switch maps each one back to the same AgentUnit
    /// call, so sender and receiver must agree on these values.
    /// </summary>
    private const byte Attack = 0, ChargeOn = 1, ChargeOff = 2, BoundVfx = 3;
    private static readonly List<(int k, byte a)> queue = new();
    private static float sendT;
    private static bool playing;
    public static int Sent, Played;
    private static int errs;

    private static void Queue(Agent a, byte kind)
    {
        // Only the host records, and only while humans are connected; allied agents are skipped,
        // as is any call made while Handle is replaying.
        if (!Session.IsHost || playing || Session.HumanCount == 0 || a == null || a.ally) return;
        int k = Enemies.HostIdOf(a);
        // Agents without a host id (negative) are dropped, and the queue stops growing at 200
        // entries until the next Tick clears it.
        if (k < 0 || queue.Count >= 200) return;
        queue.Add((k, kind));
    }

    public static void Tick()
    {
        if (!Session.IsHost || queue.Count == 0 || Time.unscaledTime < sendT) return;
        sendT = Time.unscaledTime + 0.05f;
        for (int i = 0; i < queue.Count;)
        {
            var w = new W(Msg.AFx);
            // Each message holds a ushort count and then at most 180 five-byte entries; 200 queued
            // entries go out as 180, then 20.
            int n = Math.Min(queue.Count - i, 180);
            w.b.Write((ushort)n);
            for (int j = 0; j < n; j++) { w.b.Write(queue[i + j].k); w.b.Write(queue[i + j].a); }
            i += n;
            Session.Broadcast(w.Bytes(), false);
            Sent++;
        }
        queue.Clear();
    }

    public static void Handle(R r)
    {
        int n = r.b.ReadUInt16();
        for (int i = 0; i < n; i++)
        {
            int k = r.b.ReadInt32();
            byte a = r.b.ReadByte();
            var pu = Enemies.PuppetAgent(k);
            // Skipped entries have already been read in full, so the next entry still starts at
            // the right byte.
            if (pu == null) continue;
            var u = pu.TryCast<AgentUnit>();
            if (u == null || !u.gameObject.activeInHierarchy) continue;
            playing = true;
            try
            {
                switch (a)
                {
                    case Attack: u.RestartAttackAnimation(); break;
                    case ChargeOn: u.RestartChargeAnimation(true); break;
                    case ChargeOff: u.RestartChargeAnimation(false); break;
                    case BoundVfx: u.TriggerUnitBoundAttackVFX(); break;
                }
                // Only the first three failures are logged, so a broken puppet cannot flood the
                // log.
                Played++;
            }
            catch (Exception ex) { if (errs++ < 3) Mod.Log.Warning("enemy anim: " + ex.Message); }
            finally { playing = false; }
        }
    }

    [HarmonyPatch(typeof(AgentUnit), nameof(AgentUnit.RestartAttackAnimation))]
    private static class P_Attack
    {
        private static void Postfix(AgentUnit __instance) { try { Queue(__instance, Attack); } catch { } }
    }

    [HarmonyPatch(typeof(AgentUnit), nameof(AgentUnit.RestartChargeAnimation))]
    private static class P_Charge
    {
        private static void Postfix(AgentUnit __instance, bool __0) { try { Queue(__instance, __0 ? ChargeOn : ChargeOff); } catch { } }
    }

    /// <summary>The bound-attack VFX.</summary>
    [HarmonyPatch(typeof(AgentUnit), nameof(AgentUnit.TriggerUnitBoundAttackVFX))]
    private static class P_Vfx
    {
        private static void Postfix(AgentUnit __instance) { try { Queue(__instance, BoundVfx); } catch { } }
    }
}
