using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2Cpp;
using Object = UnityEngine.Object;
using Scene = UnityEngine.SceneManagement.Scene;
namespace WanderNet;
/// <summary>
/// Shared state and targeting rules for the Harmony patches below. Projectiles and VMs are keyed by
/// their native Pointer.
/// </summary>
internal static class ShotHits
{
    /// <summary>
    /// Set and cleared by Swap_ProjAoe around AOEDamage; while set, calls to DealDamageToPlayer for
    /// this projectile are treated as a blast.
    /// </summary>
    public static ProjectileV2 aoe;
    /// <summary>
    /// Becomes true after the first damage pass of the current AOEDamage call, so later passes in
    /// the same call are skipped.
    /// </summary>
    public static bool aoeDone;
    /// <summary>
    /// True while Swap_ProjHit calls DealDamageToPlayer itself, so its own prefix lets those nested
    /// calls through.
    /// </summary>
    public static bool inside;
    public static int Direct;
    public static int Splash;
    /// <summary>
    /// Cache of the local VM's solid colliders; colT is when the cache expires and colVm is the VM
    /// it was built for.
    /// </summary>
    private static float colT;
    private static nint colVm;
    private static List<Collider> hostCols = new List<Collider>();
    private static float DistTo(VM v, Vector3 p)
    {
        float best;
        if (Proxies.IsProxy(v))
        {
            Collider own = v.GetComponent<Collider>();
            return (own != null) ? (own.ClosestPoint(p) - p).magnitude : (v.transform.position - p).magnitude;
        }
        // The cache is rebuilt at most once a second for the same VM, and at once when a different
        // VM is asked for.
        if (Time.unscaledTime > colT || colVm != v.Pointer)
        {
            colT = Time.unscaledTime + 1f;
            colVm = v.Pointer;
            hostCols.Clear();
            Collider[] cols = v.GetComponentsInChildren<Collider>(false);
            foreach (Collider col in cols)
            {
                if (col != null && col.enabled && !col.isTrigger)
                {
                    hostCols.Add(col);
                }
            }
        }
        // Starts from the pivot distance, so a VM with no cached colliders still gets a value. Any
        // closer collider surface replaces it.
        best = (v.transform.position - p).magnitude;
        foreach (Collider hostCol in hostCols)
        {
            // A collider that fails here is skipped and does not break the search.
            try
            {
                if (hostCol != null)
                {
                    float d = (hostCol.ClosestPoint(p) - p).magnitude;
                    if (d < best)
                    {
                        best = d;
                    }
                }
            }
            catch
            {
            }
        }
        return best;
    }
    public static List<VM> Players()
    {
        List<VM> list = new List<VM>();
        VM mine = (Proxies.RealVM != null) ? Proxies.RealVM : GM.gm.vm;
        if (mine != null && !mine.dead && !Down.MyDown)
        {
            list.Add(mine);
        }
        foreach (RemotePlayer rp in Session.Players.Values)
        {
            VM standIn = Proxies.Of(rp.id);
            if (standIn != null && !standIn.dead)
            {
                list.Add(standIn);
            }
        }
        return list;
    }
    /// <summary>
    /// Returns the " from ..." suffix stored at launch, or an empty string for a projectile that
    /// was never recorded.
    /// </summary>
    public static string ShooterOf(ProjectileV2 pr)
    {
        if (pr != null && shooter.TryGetValue(pr.Pointer, out var value))
        {
            return value;
        }
        return "";
    }
    public static VM AimedStandIn(ProjectileV2 pr)
    {
        if (pr == null || !aimedAt.TryGetValue(pr.Pointer, out var value) || value == null || value.WasCollected || !Proxies.IsProxy(value))
        {
            return null;
        }
        try
        {
            if (!value.gameObject.activeInHierarchy || value.dead)
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
        return value;
    }
    private static readonly Dictionary<nint, VM> aimedAt = new Dictionary<nint, VM>();
    private static readonly Dictionary<nint, string> shooter = new Dictionary<nint, string>();
    private static int launchLogs;
    public static void Launched(ProjectileV2 pr)
    {
        try
        {
            if (!Session.IsHost || Session.Players.Count == 0 || GM.gm == null || pr == null)
            {
                return;
            }
            VM aim = null;
            if (GM.gm.vm != null && Proxies.IsProxy(GM.gm.vm))
            {
                aim = GM.gm.vm;
            }
            if (aim == null)
            {
                Vector3 targetPos = pr.targetPos;
                if (targetPos != Vector3.zero)
                {
                    aim = Proxies.NearestWithin(targetPos, 25f);
                }
            }
            if (aim != null)
            {
                aimedAt[pr.Pointer] = aim;
            }
            else
            {
                // Drops any aim stored earlier under the same pointer, so a reused pointer does
                // not inherit it.
                aimedAt.Remove(pr.Pointer);
            }
            try
            {
                Agent owner = null;
                try
                {
                    // If this read throws, owner stays null and the projectile's owner transform
                    // is used for the name and position instead.
                    owner = pr.ownerAgentAtLaunch;
                }
                catch
                {
                }
                string who = (owner != null) ? owner.agentName : ((pr.owner != null) ? pr.owner.name : "?");
                Vector3 from = ((owner != null) ? owner.transform.position : ((pr.owner != null) ? pr.owner.position : pr.transform.position));
                float dist = ((aim != null) ? Vector3.Distance(from, aim.transform.position) : (-1f));
                // The distance is rounded to the nearest ten. For example, 47 gives 4.7, which
                // rounds to 5 and becomes 50, so the label reads " from X ~50 m away". With no aim
                // the label has no distance.
                shooter[pr.Pointer] = ((dist >= 0f) ? $" from {who} ~{Mathf.Round(dist / 10f) * 10f:0} m away" : (" from " + who));
                // Both maps are emptied wholesale past 4000 entries to bound their size.
                // Projectiles already in flight then fall to the untracked case in Victims.
                if (shooter.Count > 4000)
                {
                    shooter.Clear();
                }
            }
            catch
            {
            }
            if (Mod.TestLog && ++launchLogs <= 40)
            {
                Session.L($"SHOTAIM {pr.name} swapped={(GM.gm.vm != null && Proxies.IsProxy(GM.gm.vm))} targetPos={pr.targetPos} aim={(aim == null ? "none" : Proxies.IsProxy(aim) ? "stand-in" : "host")} dHost={(((Proxies.RealVM != null) ? Vector3.Distance(Proxies.RealVM.transform.position, pr.targetPos) : (-1f))):0}");
            }
            if (aimedAt.Count > 4000)
            {
                aimedAt.Clear();
            }
        }
        catch
        {
        }
    }
    public static int HomingFixes;
    public static int AimedHits;
    public static int AimedMissed;
    public static int Untracked;
    public static int ContactHits;
    private static int missLogs;
    public static bool LastAimHost;
    /// <summary>
    /// Picks who a landing projectile damages, judged from its current position. Blasts hit
    /// everyone in range. An aimed shot hits its aim or a target it touches. Any other shot hits
    /// the nearest target.
    /// </summary>
    public static List<VM> Victims(ProjectileV2 pr)
    {
        Vector3 position = pr.transform.position;
        List<VM> all = Players();
        List<VM> hits = new List<VM>();
        // Reset before either branch, so a blast never keeps an earlier shot's aim.
        LastAimHost = false;
        // Blast case: every target within the radius plus one. For a radius of 3, anyone whose
        // nearest surface is within 4 units is hit.
        if (aoe != null && aoe.Pointer == pr.Pointer && pr.aoeDamageRadius > 0.5f)
        {
            foreach (VM vm in all)
            {
                if (DistTo(vm, position) <= pr.aoeDamageRadius + 1f)
                {
                    hits.Add(vm);
                }
            }
            return hits;
        }
        if (aimedAt.TryGetValue(pr.Pointer, out var aimed) && aimed != null && !aimed.WasCollected)
        {
            LastAimHost = !Proxies.IsProxy(aimed);
            foreach (VM target in all)
            {
                if (target.Pointer == aimed.Pointer)
                {
                    float aimDist = DistTo(target, position);
                    // Landing within 8 units of the aimed target still counts as a hit on it.
                    if (aimDist <= 8f)
                    {
                        hits.Add(target);
                        AimedHits++;
                        return hits;
                    }
                    VM contact = null;
                    // Otherwise the shot hits another target only on near contact, within 2 units,
                    // and the closest such target wins.
                    float contactDist = 2f;
                    foreach (VM other in all)
                    {
                        if (other.Pointer != target.Pointer)
                        {
                            float d = DistTo(other, position);
                            if (d < contactDist)
                            {
                                contactDist = d;
                                contact = other;
                            }
                        }
                    }
                    if (contact != null)
                    {
                        hits.Add(contact);
                        ContactHits++;
                        LastAimHost = !Proxies.IsProxy(contact);
                        return hits;
                    }
                    AimedMissed++;
                    if (Mod.TestLog && missLogs++ < 30)
                    {
                        float hostDist = (Proxies.RealVM != null) ? DistTo(Proxies.RealVM, position) : (-1f);
                        Session.L($"SHOTMISS {pr.name} aimed at {(Proxies.IsProxy(aimed) ? "stand-in" : "host")} landed {aimDist:0.0} m from it (host {hostDist:0.0} m away) targetPos {pr.targetPos} at {position}");
                    }
                    // An empty list means no one is damaged, because Swap_ProjHit skips the
                    // original call.
                    return hits;
                }
            }
            // The aim is no longer among the living targets (dead, downed or gone), so the shot is
            // a miss.
            AimedMissed++;
            return hits;
        }
        // No recorded aim: the nearest target within 4 units is hit, or no one.
        Untracked++;
        VM nearest = null;
        float nearestDist = 4f;
        foreach (VM cand in all)
        {
            float d = DistTo(cand, position);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = cand;
            }
        }
        if (nearest != null)
        {
            hits.Add(nearest);
        }
        return hits;
    }
}
[HarmonyPatch(typeof(ProjectileV2), "GetCurrentLockOnTargetTransform")]
internal static class Homing_Target
{
    private static void Prefix(ProjectileV2 __instance, out VM __state)
    {
        __state = null;
        try
        {
            if (Session.IsHost && GM.gm != null && GM.gm.vm != null && !Proxies.IsProxy(GM.gm.vm))
            {
                VM standIn = ShotHits.AimedStandIn(__instance);
                if (standIn != null)
                {
                    // __state keeps the real VM so that Postfix and Finalizer can put it back.
                    __state = GM.gm.vm;
                    GM.gm.vm = standIn;
                    ShotHits.HomingFixes++;
                }
            }
        }
        catch
        {
        }
    }
    private static void Postfix(VM __state)
    {
        if (__state != null && GM.gm != null)
        {
            GM.gm.vm = __state;
        }
    }
    private static Exception Finalizer(Exception __exception, VM __state)
    {
        if (__state != null && GM.gm != null)
        {
            GM.gm.vm = __state;
        }
        return __exception;
    }
}
[HarmonyPatch(typeof(ProjectileV2), "StartSetup")]
internal static class Track_ProjLaunch
{
    private static void Postfix(ProjectileV2 __instance)
    {
        ShotHits.Launched(__instance);
    }
}
/// <summary>
/// Replaces the host's projectile damage with one call per chosen victim. During each call GM.gm.vm
/// is that victim.
/// </summary>
[HarmonyPatch(typeof(ProjectileV2), "DealDamageToPlayer")]
internal static class Swap_ProjHit
{
    private static bool Prefix(ProjectileV2 __instance)
    {
        // Nested calls from the loop below, calls on clients and solo play all run the original
        // unchanged.
        if (ShotHits.inside || !Session.IsHost || Session.Players.Count == 0 || GM.gm == null || __instance == null)
        {
            return true;
        }
        bool isBlast = ShotHits.aoe != null && ShotHits.aoe.Pointer == __instance.Pointer;
        if (!isBlast && GM.gm.vm != null && Proxies.IsProxy(GM.gm.vm))
        {
            return true;
        }
        // Later calls in the same AOEDamage are skipped, because the first call already hit every
        // target in the radius.
        if (isBlast && ShotHits.aoeDone)
        {
            return false;
        }
        List<VM> victims = ShotHits.Victims(__instance);
        VM old = GM.gm.vm;
        ShotHits.inside = true;
        string token = HitLog.Push((isBlast ? "blast " : "shot ") + __instance.name + (ShotHits.LastAimHost ? " aimed at you" : "") + ShotHits.ShooterOf(__instance));
        try
        {
            foreach (VM victim in victims)
            {
                // Pointing GM.gm.vm at the victim makes the original damage code act on that
                // victim.
                GM.gm.vm = victim;
                try
                {
                    __instance.DealDamageToPlayer();
                }
                catch (Exception ex)
                {
                    Mod.Log.Warning("shot hit: " + ex.Message);
                }
                if (isBlast)
                {
                    ShotHits.Splash++;
                }
                else
                {
                    ShotHits.Direct++;
                }
            }
        }
        finally
        {
            ShotHits.inside = false;
            GM.gm.vm = old;
            if (isBlast)
            {
                ShotHits.aoeDone = true;
            }
            HitLog.Pop(token);
        }
        // Returning false skips the original call; the victims were already damaged above.
        return false;
    }
}
/// <summary>
/// Labels projectile damage in HitLog when no label is already set, for example on clients or in
/// solo play.
/// </summary>
[HarmonyPatch(typeof(ProjectileV2), "DealDamageToPlayer")]
internal static class Tag_ProjHit
{
    /// <summary>
    /// Priority 600 is above Harmony's default of 400, so this prefix runs before the Swap_ProjHit
    /// prefix.
    /// </summary>
    [HarmonyPriority(600)]
    private static void Prefix(ProjectileV2 __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (HitLog.Source == null && __instance != null)
            {
                HitLog.Push("shot " + __instance.name + ShotHits.ShooterOf(__instance));
                __state = true;
            }
        }
        catch
        {
        }
    }
    private static void Postfix(bool __state)
    {
        if (__state)
        {
            HitLog.Pop(null);
        }
    }
    /// <summary>
    /// Runs whether or not the original throws.
    /// </summary>
    private static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            HitLog.Pop(null);
        }
        return __exception;
    }
}
/// <summary>
/// Marks which projectile is running AOEDamage and resets aoeDone at both ends, including when it
/// throws.
/// </summary>
[HarmonyPatch(typeof(ProjectileV2), "AOEDamage")]
internal static class Swap_ProjAoe
{
    private static void Prefix(ProjectileV2 __instance)
    {
        ShotHits.aoe = __instance;
        ShotHits.aoeDone = false;
    }
    private static void Postfix()
    {
        ShotHits.aoe = null;
        ShotHits.aoeDone = false;
    }
    private static Exception Finalizer(Exception __exception)
    {
        ShotHits.aoe = null;
        ShotHits.aoeDone = false;
        return __exception;
    }
}
/// <summary>
/// On the host, a hostile unit's attack is aimed at the nearest player. If that player is not the
/// host, GM.gm.vm is swapped for the duration of the call.
/// </summary>
[HarmonyPatch(typeof(AgentUnit), "Attack")]
internal static class Swap_UnitAttack
{
    public static int NoTarget;
    private static bool Prefix(AgentUnit __instance, out ImpactSwap.SwapState __state)
    {
        __state = default(ImpactSwap.SwapState);
        try
        {
            if (Session.IsHost && Session.Players.Count > 0 && GM.gm != null && __instance != null && !__instance.ally && (GM.gm.vm == null || !Proxies.IsProxy(GM.gm.vm)))
            {
                VM nearest = Proxies.Nearest(__instance.transform.position);
                if (nearest == null)
                {
                    NoTarget++;
                    // With no target, the attack is skipped and counted.
                    return false;
                }
                if (GM.gm.vm == null || nearest.Pointer != GM.gm.vm.Pointer)
                {
                    __state.old = GM.gm.vm;
                    __state.active = true;
                    GM.gm.vm = nearest;
                    ImpactSwap.Swapped++;
                }
            }
        }
        catch
        {
        }
        // The label is added on every call, whether or not a swap happened.
        __state = ImpactSwap.Tag(__state, "melee/attack " + ((__instance != null) ? __instance.agentName : "?"));
        return true;
    }
    private static void Postfix(ImpactSwap.SwapState __state)
    {
        ImpactSwap.End(__state);
    }
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    {
        ImpactSwap.End(__state);
        return __exception;
    }
}
[HarmonyPatch(typeof(VM), "TakeDamage")]
internal static class MenuInvulnerable
{
    public static int Blocked;
    /// <summary>
    /// Priority 800 makes this run ahead of prefixes at the default priority, such as
    /// Count_HostHits.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(VM __instance)
    {
        if (!Session.Active || Proxies.IsProxy(__instance))
        {
            return true;
        }
        if (!((Sync.EscMenuOpen && !Gate.MyPicking) || (GameModes.IsEndless && Gate.MyPicking)))
        {
            return true;
        }
        Blocked++;
        return false;
    }
}
[HarmonyPatch(typeof(VM), "TakeDamage")]
internal static class Count_HostHits
{
    private static void Prefix(VM __instance)
    {
        if (Session.IsHost && !Proxies.IsProxy(__instance))
        {
            Proxies.HostHits++;
        }
    }
}
