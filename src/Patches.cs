using System;
using Il2Cpp;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace WanderNet;

// ---------------- overworld map camera ----------------

[HarmonyPatch(typeof(OverworldVehicleController), "LateUpdate")]
internal static class Patch_MapCamera
{
    static void Postfix(OverworldVehicleController __instance)
    {
        try { MapCam.AfterMapCamera(__instance); }
        catch (Exception ex) { Mod.Log.Warning("map camera: " + ex.Message); }
    }
}

// ---------------- map generation seed ----------------

[HarmonyPatch(typeof(MapGenerator), "Generate")]
internal static class Patch_MapSeed
{
    // everyone uses the host's seed so all copies of the biome look identical
    static void Prefix(MapGenerator __instance)
    {
        // A seed of 0 means the host has not sent one yet, so the game's own seeding is left as it
        // is.
        if (!Session.Active || Session.Seed == 0) return;
        __instance.useSeed = true;
        __instance.seed = Session.Seed;
        // Also reseeds Unity's global RNG, so random calls the generator makes outside its seed
        // field match across machines too.
        UnityEngine.Random.InitState(Session.Seed);
        Session.L($"Map seed set to {Session.Seed}");
    }
}

// ---------------- zone selection ----------------

// Block clients from actually starting a run: startup is host-authoritative.
// Client-side map picks are suggestions.
[HarmonyPatch(typeof(OverworldManager), "StartRun")]
internal static class Patch_StartRun
{
    static bool Prefix(OverworldManager __instance)
    {
        if (!Session.Active) return true;        // solo flow untouched
        // The host tells Sync about the run before the original StartRun runs, so clients can
        // follow it.
        if (Session.IsHost) { Sync.HostStartingRun(__instance.currentZone); return true; }
        // Sync raises this flag only when it replays a run start that the host ordered.
        if (Sync.AllowClientStartRun) return true;  // host-authorised sync only
        string zone = __instance.currentZone != null ? __instance.currentZone.biomeID : "";
        // With no zone selected there is nothing to suggest, but the local start is still blocked.
        if (zone.Length == 0) return false;
        // Client clicked Play: treat it as a suggestion (click same to clear), never a local start.
        if (Session.MySuggest == zone)
        {
            Session.SetSuggest("");
            Mod.Toast("Suggestion cleared", 2f);
        }
        else
        {
            Session.SetSuggest(zone);
            Mod.Toast($"You suggested {Sync.ZoneName(zone)} - the host picks where to go", 3f);
        }
        return false;
    }
}

// On clients, debug-start buttons should not silently launch their local default run.
[HarmonyPatch(typeof(Loadout), "Go")]
internal static class Patch_LoadoutGo
{
    static bool Prefix()
    {
        return Sync.LoadoutGoAllowed();
    }
}

// ---------------- enemy sync ----------------

// host registers agents that spawn locally (waves, bosses, reinforcements)
[HarmonyPatch(typeof(AM), "AddAgent")]
internal static class Patch_AddAgent
{
    static void Postfix(Agent __0)
    {
        // On the host, every agent that spawns locally becomes part of the synced set that is sent
        // to clients.
        if (Session.IsHost) Enemies.HostOnAdd(__0);
        else if (Session.IsClient)
        {
            try { Enemies.ClientLocalAdd(__0); }
            catch (Exception ex) { Mod.Log.Warning($"adopt: {ex.Message}"); }
        }
    }
}

[HarmonyPatch(typeof(AM), "RemoveAgent")]
internal static class Patch_RemoveAgent
{
    static void Prefix(Agent __0)
    {
        // A prefix, so the host still sees the agent before the game removes it.
        if (Session.IsHost) Enemies.HostOnRemove(__0);
    }
}

// only the host spawns enemies in multiplayer; clients mirror them from the host
[HarmonyPatch(typeof(WaveSpawner), "Update")]
internal static class Patch_WaveSpawner
{
    /// <summary>
    /// Skipped only inside a run; overworld spawners on clients keep running.
    /// </summary>
    static bool Prefix() { return !(Session.IsClient && Sync.Scene == "MAIN SCENE"); }
}

// enemy AI runs on the host; client copies are replaced every tick by the host's
// snapshot, so letting their AI run would only fight it (rubber-banding, attacking
// the old mirrored position). Kept awake and visible.
[HarmonyPatch]
internal static class Patch_AgentUpdate
{
    // re-pointing at a remote vm changes what the field tracker sees - restore after or it thrashes
    [ThreadStatic] static bool restoreNull;
    public static int VehicleRetargets;   // vehicles repointed at a player
    public static int IdleSkips;   // enemies that had no player anywhere nearby this frame
    public static int FortRetargets;  // fortress targets rewritten

    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        => AgentTargets.Of("UpdateAgent", includeStructure: true);

    static bool Prefix(Agent __instance, out VM __state, System.Reflection.MethodBase __originalMethod)
    {
        long _t0 = Perf.Now;
        Perf.AgentCount++;
        try
        {
            bool run = Body(__instance, out __state);
            // Retargeting runs only when the AI will actually run this frame and is not friendly.
            bool retarget = run && Session.IsHost && Session.Players.Count > 0 && !__instance.ally && GM.gm != null;
            // Each declared override is patched on its own, so the declaring type tells which
            // agent kind this call is for.
            if (retarget && __originalMethod.DeclaringType == typeof(AgentVehicle))
                RetargetVehicle(__instance, GM.gm.vm);
            if (retarget && __originalMethod.DeclaringType == typeof(AgentStructure))
                RetargetStructure(__instance, GM.gm.vm);
            return run;
        }
        finally { Perf.Add(Perf.S.AgentAI, _t0); }
    }

    // vehicles and structures carry their own AI now that targeting points at players - repoint
    // them at the nearest live player so they don't fight a remote ghost across the map.
    // Vehicles steer by (re)setting their NavMeshAgent.destination, so moving the target is enough;
    // fortress modules lock a target in their Parameters, so their module target has to move too.
    static void RetargetStructure(Agent a, VM to)
    {
        try
        {
            UnityEngine.Rigidbody rb = to != null ? to.rb : null;
            if (rb == null) return;
            // Wraps the same native object as the subtype. This is only reached when the patched
            // method was declared on AgentStructure.
            var s = new AgentStructure(a.Pointer);
            if (!s.hasAttacks || s.attackModules == null) return;
            for (int i = 0; i < s.attackModules.Length; i++)
            {
                var m = s.attackModules[i];
                if (m == null) continue;
                // Modules that already track this rigidbody are skipped, so the counter counts
                // only real rewrites.
                if (m.target != null && m.target.Pointer == rb.Pointer) continue;
                m.target = rb; FortRetargets++;
            }
        }
        catch { }
    }

    static void RetargetVehicle(Agent a, VM to)
    {
        try
        {
            UnityEngine.Rigidbody rb = to != null ? to.rb : null;
            if (rb == null) return;
            var v = new AgentVehicle(a.Pointer);
            // Comparing native pointers avoids rewriting the target every frame.
            if (v.target != null && v.target.Pointer == rb.Pointer) return;   // already following this player
            v.target = rb;                 // pointDir / chase aim at the live rigidbody
            if (v.hasAttacks) v.SetAttackModulesTarget(rb);   // weapons fire at the rigidbody too
            VehicleRetargets++;
        }
        catch { }
    }

    static bool Body(Agent __instance, out VM __state)
    {
        __state = null;
        // Puppets are the host's enemies mirrored on this client. Their own AI must never run
        // here.
        if (Session.IsClient && Enemies.IsPuppet(__instance)) return false;   // puppets are driven in Enemies.cs

        // On a client inside a run, non-ally AI belongs to the host: skip it.
        if (Session.IsClient && Sync.Scene == "MAIN SCENE" && !__instance.ally) return false;

        // On the host, aim the AI at the nearest remote player's proxy. An enemy with no proxy
        // nearby skips its AI this frame; anything else keeps its original target.
        if (Session.IsHost && Session.Players.Count > 0 && GM.gm != null && !__instance.ally)
        {
            var localVm = GM.gm.vm;
            // When the local vm already is a proxy, leave the target alone.
            bool localIsReal = localVm == null || !Proxies.IsProxy(localVm);
            // Only the host's own local vehicle is retargeted to proxies. When the vm is a proxy,
            // the AI runs untouched.
            if (!localIsReal) return true;
            var nearest = Proxies.Nearest(__instance.transform.position);
            // Only enemies are idled; other non-ally agents run against the local player.
            if (nearest == null && __instance.enemy)
            {
                IdleSkips++;
                return false;    // no reachable player vehicle in this area
            }
            if (nearest != null && (localVm == null || nearest.Pointer != localVm.Pointer))
            {
                // __state holds the real local vm, so the Postfix or Finalizer can put it back
                // once the AI has run.
                __state = localVm;
                GM.gm.vm = nearest; Proxies.Retargets++;
                if (localVm == null) restoreNull = true;
            }
        }
        return true;
    }

    // Put the local vm back after the AI ran (also when it threw).
    static void Restore(VM st)
    {
        if (GM.gm == null) return;
        if (st != null) GM.gm.vm = st;
        else if (restoreNull) GM.gm.vm = null;
        // Always cleared, so a null that was kept from one agent cannot leak into the next call on
        // this thread.
        restoreNull = false;
    }

    static void Postfix(VM __state) { Restore(__state); }

    /// <summary>
    /// Restores the vm even when the AI threw, so GM.gm.vm is never left pointing at a proxy.
    /// </summary>
    static Exception Finalizer(Exception __exception, VM __state) { Restore(__state); return __exception; }
}

// ---------------- damage & death sync ----------------

[HarmonyPatch]
internal static class Patch_AgentDamage
{
    public static bool Remote;                  // true while applying host-confirmed damage
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        => AgentTargets.Of("TakeDamage", true);

    // entry point for damage originating on this PC
    static bool Prefix(Agent __instance, float __0, bool __1, int __2, bool __3)
    {
        // LocalApply marks damage that is being applied on purpose, as when host results are
        // applied, so it goes through without being routed again.
        if (Enemies.LocalApply) return true;
        if (Session.IsClient && Enemies.IsPuppet(__instance))
        {
            // Damage to a puppet is reported rather than applied; the host decides the result.
            Enemies.ClientDamage(__instance, __0, __1, __2, __3);
            return false;
        }
        return true;
    }
}

[HarmonyPatch]
internal static class Patch_PuppetDeath
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var m in AgentTargets.Of("Death", true))
            yield return m;
    }

    // A puppet's Death() is host-authoritative: block it on a client unless the puppet is being released.
    static bool Prefix(Agent __instance)
    {
        if (Session.IsClient && !Enemies.Releasing && Enemies.IsPuppet(__instance))
        {
            // Records that a lethal outcome was suppressed, so other code can react to it.
            Enemies.LethalBlocked = true;
            return false;
        }
        return true;
    }
}

// The second damage entry point gets the same routing for puppets.
[HarmonyPatch(typeof(Agent), "TakeDamageWithArtifactKillEffectSuppression")]
internal static class Patch_AgentDamageSuppressed
{
    static bool Prefix(Agent __instance, float __0, bool __1, int __2, bool __3)
    {
        if (Enemies.LocalApply) return true;
        if (Session.IsClient && Enemies.IsPuppet(__instance))
        {
            Enemies.ClientDamage(__instance, __0, __1, __2, __3);
            return false;
        }
        return true;
    }
}

// On clients, report a puppet being absorbed before the native code runs.
[HarmonyPatch]
internal static class Patch_AgentAbsorbed
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        => AgentTargets.Of("GetAbsorbed", includeStructure: false);

    static void Prefix(Agent __instance)
    {
        // A prefix, so the report is sent while the puppet is still intact.
        if (Session.IsClient && Enemies.IsPuppet(__instance)) Enemies.ClientAbsorbed(__instance);
    }
}

// Shared target enumeration: each agent type's own declared copy of a method,
// optionally including structures.
internal static class AgentTargets
{
    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Of(
        string name, bool includeStructure)
    {
        var types = new System.Collections.Generic.List<System.Type>
        {
            typeof(Agent), typeof(AgentUnit), typeof(AgentVehicle)
        };
        if (includeStructure) types.Add(typeof(AgentStructure));
        foreach (var t in types)
        {
            // DeclaredOnly returns only the copy declared on each type; types that don't override
            // the method give null and are skipped.
            var m = t.GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.DeclaredOnly);
            if (m != null) yield return m;
        }
    }
}

// ---------------- tutorials ----------------

// No tutorial popups during a co-op session.
[HarmonyPatch(typeof(InfoBoxManager), "CanShowTutorials")]
internal static class Patch_NoTutorialsInCoop
{
    static bool Prefix(ref bool __result)
    {
        if (!Session.Active) return true;
        __result = false;
        return false;
    }
}
