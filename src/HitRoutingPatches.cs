using System;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WanderNet;

// ---------------------------------------------------------------------------
// Coins
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(ItemV2), nameof(ItemV2.OnCollect))]
internal static class Patch_CountPickups
{
    /// <summary>
    /// Runs after every collect, so both counters rise together, once per collect call.
    /// </summary>
    private static void Postfix() { Stats.CoinsCollected++; Coins.Collected++; }
}

[HarmonyPatch(typeof(AM), nameof(AM.AddCoin))]
internal static class Patch_CoinAdded
{
    /// <summary>
    /// __0 is the coin just registered; it is counted as seen on every machine, host or not.
    /// </summary>
    private static void Postfix(ItemV2 __0) { Stats.CoinsSeen++; Coins.HostAdded(__0); }
}

[HarmonyPatch(typeof(AM), nameof(AM.RemoveCoin))]
internal static class Patch_CoinRemoved
{
    /// <summary>
    /// A prefix, so the coin is still registered with AM while it is recorded. Outside a session
    /// neither branch runs.
    /// </summary>
    private static void Prefix(ItemV2 __0)
    {
        if (Session.IsHost) Coins.HostRemoved(__0);
        else if (Session.IsClient) Coins.ClientRemoved(__0);
    }
}

// ---------------------------------------------------------------------------
// Puppet lifetime
// ---------------------------------------------------------------------------

internal static class PuppetGuard
{
    // A client's puppet belongs to the host's sim. Any vanilla routine that reclaims,
    // despawns or pools it is refused unless the host has told us to let go.
    public static bool Block(Agent a) => Session.IsClient && !Enemies.Releasing && Enemies.IsPuppet(a);
}

/// <summary>
/// Each guard returns false to skip vanilla while PuppetGuard.Block holds. Together they cover
/// removal, deactivation, despawn, pooling, destruction and death.
/// </summary>
[HarmonyPatch(typeof(AM), nameof(AM.RemoveAgent))]
internal static class Guard_Remove { private static bool Prefix(Agent __0) => !PuppetGuard.Block(__0); }
[HarmonyPatch(typeof(AM), nameof(AM.DeactivateNeutralAgent))]
internal static class Guard_DeactivateNeutral { private static bool Prefix(Agent __0) => !PuppetGuard.Block(__0); }
[HarmonyPatch(typeof(Agent), nameof(Agent.Despawn))]
internal static class Guard_Despawn { private static bool Prefix(Agent __instance) => !PuppetGuard.Block(__instance); }
[HarmonyPatch(typeof(Agent), nameof(Agent.RequestPoolingReclaim))]
internal static class Guard_RequestReclaim { private static bool Prefix(Agent __instance) => !PuppetGuard.Block(__instance); }
[HarmonyPatch(typeof(Agent), nameof(Agent.PoolingReclaim))]
internal static class Guard_PoolingReclaim { private static bool Prefix(Agent __instance) => !PuppetGuard.Block(__instance); }
[HarmonyPatch(typeof(Agent), nameof(Agent.DestroyNonPooledAgent))]
internal static class Guard_Destroy { private static bool Prefix(Agent __instance) => !PuppetGuard.Block(__instance); }
[HarmonyPatch(typeof(Agent), nameof(Agent.Death))]
internal static class Guard_Death { private static bool Prefix(Agent __instance) => !PuppetGuard.Block(__instance); }

// ---------------------------------------------------------------------------
// Proxies — a proxy's local damage model is switched off; damage and effects it
// receives are forwarded instead of applied locally.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(VM), nameof(VM.TakeDamage))]
internal static class Proxy_TakeDamage
{
    /// <summary>
    /// Counts stand-in hits whose id has no proxy, so the hit went nowhere.
    /// </summary>
    public static int Dropped;
    private static bool Prefix(VM __instance, float __0, int __1, bool __2)
    {
        // RemoteHitAs equal to byte.MaxValue means no stand-in hit is in progress.
        if (!Proxies.IsProxy(__instance))
        {
            // A stand-in's own weapon hit the real player. Attribute it — see Enemies.RemoteHitAs.
            if (Enemies.RemoteHitAs != byte.MaxValue)
            {
                var o = Proxies.Of(Enemies.RemoteHitAs);
                if (o != null) Proxies.ForwardHit(o, __0, __1, __2);
                else Dropped++;
                // The real player takes no local damage during a stand-in hit, whether the hit was
                // forwarded or dropped.
                return false;
            }
            return true;
        }
        // A proxy's damage is forwarded with all three arguments as received and never applied to
        // the local copy.
        Proxies.ForwardHit(__instance, __0, __1, __2);
        return false;
    }
}

[HarmonyPatch(typeof(VM), nameof(VM.OnCollisionEnter))]
internal static class Proxy_Collision
{
    private static bool Prefix(VM __instance) => !Proxies.IsProxy(__instance);
}

[HarmonyPatch(typeof(VM), nameof(VM.Death))]
internal static class Proxy_Death
{
    private static bool Prefix(VM __instance) => !Proxies.IsProxy(__instance);
}
[HarmonyPatch(typeof(VM), nameof(VM.GetAbsorbed))]
internal static class Proxy_Absorbed
{
    private static bool Prefix(VM __instance) => !Proxies.IsProxy(__instance);
}

// Effects on a proxy are forwarded instead of run on the local copy.

[HarmonyPatch(typeof(VM), nameof(VM.KnockedUp))]
internal static class Proxy_Knock
{
    private static bool Prefix(VM __instance, float __0)
    {
        if (!Proxies.IsProxy(__instance))
        {
            // One of a stand-in's own weapon hits — send the real shove to the target.
            if (Enemies.RemoteHitAs != byte.MaxValue)
            {
                var o = Proxies.Of(Enemies.RemoteHitAs);
                // Effect codes used across these patches: 0 knock-up, 1 stun, 2 slow, 3 burn.
                if (o != null) Proxies.ForwardFx(o, 0, __0);
                return false;
            }
            // Outside a stand-in hit, Proxies.BlockLocalFx can still veto the effect on a
            // non-proxy.
            return !Proxies.BlockLocalFx();
        }
        Proxies.ForwardFx(__instance, 0, __0);
        return false;
    }
}

[HarmonyPatch(typeof(VM), "OnGetStunned")]
internal static class Proxy_Stun
{
    private static bool Prefix(VM __instance, float __0)
    {
        // During a stand-in hit, stun, slow and burn on the real player are skipped and not
        // forwarded; only knock-up is forwarded.
        if (!Proxies.IsProxy(__instance))
            return Enemies.RemoteHitAs == byte.MaxValue && !Proxies.BlockLocalFx();
        Proxies.ForwardFx(__instance, 1, __0); return false;
    }
}
[HarmonyPatch(typeof(VM), "OnGetSlowed")]
internal static class Proxy_Slow
{
    private static bool Prefix(VM __instance, float __0)
    {
        if (!Proxies.IsProxy(__instance))
            return Enemies.RemoteHitAs == byte.MaxValue && !Proxies.BlockLocalFx();
        Proxies.ForwardFx(__instance, 2, __0); return false;
    }
}
[HarmonyPatch(typeof(VM), "OnBurn")]
internal static class Proxy_Burn
{
    private static bool Prefix(VM __instance, float __0)
    {
        if (!Proxies.IsProxy(__instance))
            return Enemies.RemoteHitAs == byte.MaxValue && !Proxies.BlockLocalFx();
        Proxies.ForwardFx(__instance, 3, __0); return false;
    }
}
/// <summary>
/// Healing a proxy is skipped outright, not forwarded.
/// </summary>
[HarmonyPatch(typeof(VM), "Heal")]
internal static class Proxy_Heal
{
    private static bool Prefix(VM __instance) => !Proxies.IsProxy(__instance);
}

// ---------------------------------------------------------------------------
// Host-side impact attribution — the hit lands on the player that was hit.
// ---------------------------------------------------------------------------

// The remote victim, for the duration of one of the host's own hit effects.
// Swapping GM.gm.vm before the vanilla call delivers the impact to the right player.
public static class ImpactSwap
{
    // Set while an effect runs against no player in reach; VM.TakeDamage is skipped
    // while it is set.
    public static bool Drop;
    /// <summary>
    /// Dropped counts out-of-reach cancellations and Swapped counts redirects; the shown code only
    /// increments them.
    /// </summary>
    public static int Dropped, Swapped;

    // Begin returns the state of any swap it made.
    public struct SwapState { public VM old; public bool drop; public bool active; public bool tagged; public string prevSource; }

    // Redirect local damage-player resolution to a remote player while an effect
    // resolves a hit. End(VM) cannot clear a drop, so this form never leaves one set.
    public static VM Begin(Component c) { var s = Begin(c, 20f); if (s.drop) Drop = false; return s.old; }

    /// <summary>
    /// Returns an empty SwapState (old null, drop false) when not host, when there are no players, when
    /// GM.gm is missing, or for a null component; End on it changes nothing.
    /// </summary>
    public static SwapState Begin(Component c, float reach)
    {
        var s = new SwapState();
        try
        {
            if (!Session.IsHost || Session.Players.Count == 0 || GM.gm == null || c == null) return s;
            // If the damage player is already a proxy, a swap is already in effect; a nested swap
            // would save the proxy as the player to restore.
            if (GM.gm.vm != null && Proxies.IsProxy(GM.gm.vm)) return s;   // not the local hit
            return BeginAt(c.transform.position, reach);
        }
        catch { return s; }
    }

    // Point-based, so hazards whose reach is a physics query and not a component collider
    // (toxic cloud, static sweeps, foliage, poison swamp, …) can be attributed too.
    public static SwapState BeginAt(Vector3 pos, float reach)
    {
        var s = new SwapState();
        s.active = true;
            var victim = Proxies.NearestWithin(pos, reach);
            // Only the call that first raised Drop gets s.drop true, so nested drops leave Drop
            // set until the outermost one ends.
            if (victim == null)
            {
                // The effect's source is nowhere near any player. Routing it would move
                // the host's own player; cancel the damage once instead.
                s.drop = !Drop;
                Drop = true;
                Dropped++;
                return s;
            }
            // Already the local player's hit — nothing to redirect.
        if (GM.gm.vm != null && victim.Pointer == GM.gm.vm.Pointer) return s;

        // The host's player is saved here so End can put it back after the vanilla call.
        s.old = GM.gm.vm;
        GM.gm.vm = victim;
        Swapped++;
        return s;
    }

    public static void End(VM old) { if (old != null && GM.gm != null) GM.gm.vm = old; }

    /// <summary>
    /// Restores the damage player, clears Drop only for its owner, then pops the hazard tag.
    /// </summary>
    public static void End(SwapState s) { if (s.old != null && GM.gm != null) GM.gm.vm = s.old; if (s.drop) { Drop = false; } if (s.tagged) { HitLog.Pop(s.prevSource); } }

    /// <summary>Record the hazard behind a host-side hit.</summary>
    public static SwapState Tag(SwapState s, string name) { s.prevSource = HitLog.Push(name); s.tagged = true; return s; }
}

[HarmonyPatch(typeof(VM), nameof(VM.TakeDamage))]
internal static class Drop_OutOfReach
{
    /// <summary>
    /// Runs before the default-priority prefixes, so cancelled damage is never forwarded or
    /// attributed.
    /// </summary>
    [HarmonyPriority(Priority.First + 1)]
    private static bool Prefix() => !ImpactSwap.Drop;
}

// ---------------------------------------------------------------------------
// Zone identity — each iterator method is patched at its MoveNext so the source
// object is in scope for the whole effect, not just for the apply call.
// ---------------------------------------------------------------------------

// Swap for a zone's hit and tag it with the zone's type name.
internal static class ZoneHits
{
    /// <summary>
    /// Each step has its own try: a failed swap still gets a tag, and a failed type lookup tags the
    /// hit "?".
    /// </summary>
    public static ImpactSwap.SwapState Go(Component src, float reach)
    {
        ImpactSwap.SwapState s = new ImpactSwap.SwapState();
        try { if (src != null) s = ImpactSwap.Begin(src, reach); } catch { }
        string name = "?";
        try { name = src != null ? src.GetIl2CppType().Name : "?"; } catch { }
        return ImpactSwap.Tag(s, name);
    }
}

/// <summary>
/// The reach is set per hazard: 14 for plow, 30 for simple zones and flames, 40 for leaching and
/// storms, 25 for explosions, 16 for ram.
/// </summary>
[HarmonyPatch(typeof(UnitPlow._PlayerDamage_d__22), nameof(UnitPlow._PlayerDamage_d__22.MoveNext))]
internal static class Zone_Plow
{
    /// <summary>
    /// __state carries the swap from prefix to postfix. The finalizer restores it even when
    /// MoveNext throws, and returning the exception rethrows it.
    /// </summary>
    private static void Prefix(UnitPlow._PlayerDamage_d__22 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 14f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(SimpleDamageZone._PlayerDamage_d__23), nameof(SimpleDamageZone._PlayerDamage_d__23.MoveNext))]
internal static class Zone_Simple
{
    /// <summary>
    /// The zone is read from the iterator's owner (__4__this), so attribution follows the zone's
    /// position on every resume.
    /// </summary>
    private static void Prefix(SimpleDamageZone._PlayerDamage_d__23 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 30f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(AttractionZone._LeachingPlayer_d__20), nameof(AttractionZone._LeachingPlayer_d__20.MoveNext))]
internal static class Zone_Leach
{
    private static void Prefix(AttractionZone._LeachingPlayer_d__20 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 40f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(Explosion._ExplosionProcess_d__19), nameof(Explosion._ExplosionProcess_d__19.MoveNext))]
internal static class Zone_Explosion
{
    private static void Prefix(Explosion._ExplosionProcess_d__19 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 25f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(RoamingStorm._DealDamageRoutine_d__31), nameof(RoamingStorm._DealDamageRoutine_d__31.MoveNext))]
internal static class Zone_Storm
{
    private static void Prefix(RoamingStorm._DealDamageRoutine_d__31 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 40f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(DamageZoneSimple), nameof(DamageZoneSimple.Update))]
internal static class Zone_DamageZoneSimple
{
    /// <summary>
    /// Update runs every frame, so the swap is made and undone each frame while the zone is live.
    /// </summary>
    private static void Prefix(DamageZoneSimple __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance, 30f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(FlameZone), nameof(FlameZone.DamageTick))]
internal static class Zone_Flame
{
    private static void Prefix(FlameZone __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance, 30f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}


// Host hazards that hit by collision: these bind the hit to whoever's collider
// triggered it, for exactly the duration of their own handler.
internal static class TouchSwap
{
    public static int Touches;
    public static ImpactSwap.SwapState Begin(Collider c)
    {
        ImpactSwap.SwapState s = new ImpactSwap.SwapState();
        try
        {
            if (!Session.IsHost || Session.Players.Count == 0 || GM.gm == null || c == null) return s;
            // The rigidbody's object is tried first, since a compound collider reports the child
            // it sits on.
            var go = c.attachedRigidbody != null ? c.attachedRigidbody.gameObject : c.gameObject;
            var v = Proxies.OfObject(go);
            // Walk up the hierarchy when the collider sits on a child object.
            if (v == null)
                for (var t = c.transform; t != null && v == null; t = t.parent)
                    v = Proxies.OfObject(t.gameObject);
            // No swap when the collider belongs to the local player; the returned SwapState leaves the
            // vanilla handler untouched.
            if (v != null && (GM.gm.vm == null || v.Pointer != GM.gm.vm.Pointer))
            {
                s.old = GM.gm.vm; s.active = true; GM.gm.vm = v;
                ImpactSwap.Swapped++; Touches++;
            }
        }
        catch { }
        return s;
    }
}

[HarmonyPatch(typeof(TriggerEnterDamage), nameof(TriggerEnterDamage.OnTriggerEnter))]
internal static class Zone_TrigEnter
{
    /// <summary>
    /// The tag is pushed even when no swap happened, so End always pops it.
    /// </summary>
    private static void Prefix(Collider __0, out ImpactSwap.SwapState __state)
    { __state = ImpactSwap.Tag(TouchSwap.Begin(__0), "touch damage"); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(AttackModuleRam), nameof(AttackModuleRam.OnTriggerEnter))]
internal static class Ram_TrigEnter
{
    private static void Prefix(Collider __0, out ImpactSwap.SwapState __state) { __state = ImpactSwap.Tag(TouchSwap.Begin(__0), "ram"); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(UnitPlow), nameof(UnitPlow.OnTriggerEnter))]
internal static class Plow_TrigEnter
{
    private static void Prefix(Collider __0, out ImpactSwap.SwapState __state) { __state = ImpactSwap.Tag(TouchSwap.Begin(__0), "plow"); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

// Hits from burning are tagged for as long as the iterator runs.
[HarmonyPatch(typeof(VM._BurningProcess_d__372), nameof(VM._BurningProcess_d__372.MoveNext))]
internal static class Tag_Burn
{
    /// <summary>
    /// Push returns the token that Pop needs; the finalizer pops it when MoveNext throws.
    /// </summary>
    private static void Prefix(out string __state) { __state = HitLog.Push("burning"); }
    private static void Postfix(string __state) => HitLog.Pop(__state);
    private static Exception Finalizer(Exception __exception, string __state)
    { HitLog.Pop(__state); return __exception; }
}

[HarmonyPatch(typeof(UnitPlow), nameof(UnitPlow.OnTriggerExit))]
internal static class Plow_TrigExit
{
    /// <summary>
    /// The exit handler gets the same per-collider swap as the enter handler, with no tag.
    /// </summary>
    private static void Prefix(Collider __0, out ImpactSwap.SwapState __state) { __state = TouchSwap.Begin(__0); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}

[HarmonyPatch(typeof(AttackModuleRam._RammProcess_d__24), nameof(AttackModuleRam._RammProcess_d__24.MoveNext))]
internal static class Ram_Process
{
    /// <summary>
    /// The ram's iterator gets a position-based swap from its owner, in addition to the collider
    /// swap on its trigger entry.
    /// </summary>
    private static void Prefix(AttackModuleRam._RammProcess_d__24 __instance, out ImpactSwap.SwapState __state)
    { __state = ZoneHits.Go(__instance.__4__this, 16f); }
    private static void Postfix(ImpactSwap.SwapState __state) => ImpactSwap.End(__state);
    private static Exception Finalizer(Exception __exception, ImpactSwap.SwapState __state)
    { ImpactSwap.End(__state); return __exception; }
}
