/*
 * Mirrors the host's swarm warning and swarm event calls on clients. Postfixes on the two MC
 * methods broadcast a one-byte kind (1 for the warning, 2 for the event), and Handle calls the
 * matching method on the client's own MC.
 */
using System;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

/// <summary>
/// The boss wave banner. Host forwards MC.OnSwarmEventWarning/OnSwarmEvent, clients replay
/// them on their local MC.
/// </summary>
public static class Events
{
    public static int Sent;
    public static int Shown;

    [HarmonyPatch(typeof(MC), nameof(MC.OnSwarmEventWarning))]
    private static class Patch_SwarmWarning
    {
        private static void Postfix() => Send(1);
    }

    [HarmonyPatch(typeof(MC), nameof(MC.OnSwarmEvent))]
    private static class Patch_Swarm
    {
        private static void Postfix() => Send(2);
    }

    private static void Send(byte kind)
    {
        // Handle's replay on a client fires these postfixes again; this check ends them there,
        // because a client is not host.
        if (!Session.IsHost || Session.HumanCount == 0) return;
        var w = new W(Msg.UiEvent);
        w.b.Write(kind);
        Session.Broadcast(w.Bytes(), true);
        Sent++;
    }

    public static void Handle(R r)
    {
        byte kind = r.b.ReadByte();
        var mc = GM.gm != null ? GM.gm.mc : null;
        if (mc == null) return;
        try
        {
            // A kind other than 1 or 2 calls nothing but is still counted as shown.
            if (kind == 1) mc.OnSwarmEventWarning();
            else if (kind == 2) mc.OnSwarmEvent();
            Shown++;
        }
        catch (Exception ex) { Mod.Log.Warning("event banner: " + ex.Message); }
    }
}
