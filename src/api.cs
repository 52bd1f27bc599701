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
internal static class ShotHits
{
    public static ProjectileV2 aoe;
    public static bool aoeDone;
    public static bool inside;
    public static int Direct;
    public static int Splash;
    private static float colT;
    private static nint colVm;
    private static List<Collider> hostCols = new List<Collider>();
    private static float DistTo(VM v, Vector3 p)
    {
        float best;
        if (Proxies.IsProxy(v))
        {
            Collider own = ((Component)v).GetComponent<Collider>();
            return ((Object)own != (Object)null) ? (own.ClosestPoint(p) - p).magnitude : (((Component)v).transform.position - p).magnitude;
        }
        // Rebuild the cache when it is older than 1 s or belongs to a different VM.
        if (Time.unscaledTime > colT || colVm != ((Il2CppObjectBase)v).Pointer)
        {
            colT = Time.unscaledTime + 1f;
            colVm = ((Il2CppObjectBase)v).Pointer;
            hostCols.Clear();
            Collider[] cols = ((Component)v).GetComponentsInChildren<Collider>(false);
            foreach (Collider col in cols)
            {
                // Triggers and disabled colliders are skipped so that only the solid body counts.
                if ((Object)col != (Object)null && col.enabled && !col.isTrigger)
                {
                    hostCols.Add(col);
                }
            }
        }
        // Start from the transform distance so an empty collider list still gives a result.
        best = (((Component)v).transform.position - p).magnitude;
        foreach (Collider hostCol in hostCols)
        {
            // A cached collider can be destroyed within the 1 s window. Any failure skips that
            // collider.
            try
            {
                if (!((Object)hostCol == (Object)null))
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
        VM mine = ((Object)Proxies.RealVM != (Object)null) ? Proxies.RealVM : GM.gm.vm;
        if ((Object)mine != (Object)null && !mine.dead && !Down.MyDown)
        {
            list.Add(mine);
        }
        foreach (RemotePlayer rp in Session.Players.Values)
        {
            VM standIn = Proxies.Of(rp.id);
            if ((Object)standIn != (Object)null && !standIn.dead)
            {
                list.Add(standIn);
            }
        }
        return list;
    }
    public static string ShooterOf(ProjectileV2 pr)
    {
        if ((Object)pr != (Object)null && shooter.TryGetValue(((Il2CppObjectBase)pr).Pointer, out var value))
        {
            return value;
        }
        return "";
    }
    public static VM AimedStandIn(ProjectileV2 pr)
    {
        if ((Object)pr == (Object)null || !aimedAt.TryGetValue(((Il2CppObjectBase)pr).Pointer, out var value) || (Object)value == (Object)null || ((Il2CppObjectBase)value).WasCollected || !Proxies.IsProxy(value))
        {
            return null;
        }
        try
        {
            if (!((Component)value).gameObject.activeInHierarchy || value.dead)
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
            if (!Session.IsHost || Session.Players.Count == 0 || (Object)GM.gm == (Object)null || (Object)pr == (Object)null)
            {
                return;
            }
            VM aim = null;
            if ((Object)GM.gm.vm != (Object)null && Proxies.IsProxy(GM.gm.vm))
            {
                aim = GM.gm.vm;
            }
            if ((Object)aim == (Object)null)
            {
                Vector3 targetPos = pr.targetPos;
                if (targetPos != Vector3.zero)
                {
                    aim = Proxies.NearestWithin(targetPos, 25f);
                }
            }
            if ((Object)aim != (Object)null)
            {
                aimedAt[((Il2CppObjectBase)pr).Pointer] = aim;
            }
            else
            {
                // The key is a native pointer that can be reused by a new projectile, so a stale
                // entry is removed rather than left behind.
                aimedAt.Remove(((Il2CppObjectBase)pr).Pointer);
            }
            try
            {
                Agent owner = null;
                try
                {
                    owner = pr.ownerAgentAtLaunch;
                }
                catch
                {
                }
                string who = ((Object)owner != (Object)null) ? owner.agentName : (((Object)pr.owner != (Object)null) ? ((Object)pr.owner).name : "?");
                Vector3 from = (((Object)owner != (Object)null) ? ((Component)owner).transform.position : (((Object)pr.owner != (Object)null) ? pr.owner.position : ((Component)pr).transform.position));
                float dist = (((Object)aim != (Object)null) ? Vector3.Distance(from, ((Component)aim).transform.position) : (-1f));
                // The distance is rounded to tens, so 47 m becomes "~50 m".
                shooter[((Il2CppObjectBase)pr).Pointer] = ((dist >= 0f) ? $" from {who} ~{Mathf.Round(dist / 10f) * 10f:0} m away" : (" from " + who));
                // Entries are never removed per shot, so both maps are wiped whole past 4000
                // entries to bound their size.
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
                Session.L($"SHOTAIM {((Object)pr).name} swapped={((Object)GM.gm.vm != (Object)null && Proxies.IsProxy(GM.gm.vm))} targetPos={pr.targetPos} aim={((Object)aim == (Object)null ? "none" : Proxies.IsProxy(aim) ? "stand-in" : "host")} dHost={((((Object)Proxies.RealVM != (Object)null) ? Vector3.Distance(((Component)Proxies.RealVM).transform.position, pr.targetPos) : (-1f))):0}");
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
    public static List<VM> Victims(ProjectileV2 pr)
    {
        Vector3 position = ((Component)pr).transform.position;
        List<VM> all = Players();
        List<VM> hits = new List<VM>();
        // Reset before either branch, so a blast never keeps an earlier shot's aim.
        LastAimHost = false;
        // Blast mode applies only while this projectile is the one inside AOEDamage, and only if
        // its radius exceeds 0.5 m. Smaller blasts fall through to single-target rules.
        if ((Object)aoe != (Object)null && ((Il2CppObjectBase)aoe).Pointer == ((Il2CppObjectBase)pr).Pointer && pr.aoeDamageRadius > 0.5f)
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
        if (aimedAt.TryGetValue(((Il2CppObjectBase)pr).Pointer, out var aimed) && (Object)aimed != (Object)null && !((Il2CppObjectBase)aimed).WasCollected)
        {
            LastAimHost = !Proxies.IsProxy(aimed);
            // The aimed player must still be among the live players. If they died or went down,
            // the shot counts as missed and hits nobody.
            foreach (VM target in all)
            {
                if (((Il2CppObjectBase)target).Pointer == ((Il2CppObjectBase)aimed).Pointer)
                {
                    float aimDist = DistTo(target, position);
                    if (aimDist <= 8f)
                    {
                        hits.Add(target);
                        AimedHits++;
                        return hits;
                    }
                    VM contact = null;
                    // Contact hits need to be closer than 2 m, so a near miss on the target cannot
                    // land on a bystander a few metres away.
                    float contactDist = 2f;
                    foreach (VM other in all)
                    {
                        if (((Il2CppObjectBase)other).Pointer != ((Il2CppObjectBase)target).Pointer)
                        {
                            float d = DistTo(other, position);
                            if (d < contactDist)
                            {
                                contactDist = d;
                                contact = other;
                            }
                        }
                    }
                    if ((Object)contact != (Object)null)
                    {
                        hits.Add(contact);
                        ContactHits++;
                        // The caption follows whoever was actually hit, not whoever was aimed at.
                        LastAimHost = !Proxies.IsProxy(contact);
                        return hits;
                    }
                    AimedMissed++;
                    if (Mod.TestLog && missLogs++ < 30)
                    {
                        float hostDist = ((Object)Proxies.RealVM != (Object)null) ? DistTo(Proxies.RealVM, position) : (-1f);
                        Session.L($"SHOTMISS {((Object)pr).name} aimed at {(Proxies.IsProxy(aimed) ? "stand-in" : "host")} landed {aimDist:0.0} m from it (host {hostDist:0.0} m away) targetPos {pr.targetPos} at {position}");
                    }
                    return hits;
                }
            }
            AimedMissed++;
            return hits;
        }
        Untracked++;
        VM nearest = null;
        // Untracked shots are capped at 4 m so a stray projectile cannot reach a player across the
        // map.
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
        if ((Object)nearest != (Object)null)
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
            if (Session.IsHost && !((Object)GM.gm == (Object)null) && !((Object)GM.gm.vm == (Object)null) && !Proxies.IsProxy(GM.gm.vm))
            {
                VM standIn = ShotHits.AimedStandIn(__instance);
                if (!((Object)standIn == (Object)null))
                {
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
    /// <summary>
    /// Puts the host VM back. The Finalizer does the same when the method throws, so the slot is
    /// never left swapped.
    /// </summary>
    private static void Postfix(VM __state)
    {
        if ((Object)__state != (Object)null && !((Object)GM.gm == (Object)null))
        {
            GM.gm.vm = __state;
        }
    }
    private static Exception Finalizer(Exception __exception, VM __state)
    {
        if ((Object)__state != (Object)null && !((Object)GM.gm == (Object)null))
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
[HarmonyPatch(typeof(ProjectileV2), "DealDamageToPlayer")]
internal static class Swap_ProjHit
{
    private static bool Prefix(ProjectileV2 __instance)
    {
        // The inside flag stops recursion: the loop below calls DealDamageToPlayer again, which
        // re-enters this prefix.
        if (ShotHits.inside || !Session.IsHost || Session.Players.Count == 0 || (Object)GM.gm == (Object)null || (Object)__instance == (Object)null)
        {
            return true;
        }
        bool isBlast = (Object)ShotHits.aoe != (Object)null && ((Il2CppObjectBase)ShotHits.aoe).Pointer == ((Il2CppObjectBase)__instance).Pointer;
        if (!isBlast && (Object)GM.gm.vm != (Object)null && Proxies.IsProxy(GM.gm.vm))
        {
            return true;
        }
        // One AOEDamage call can reach DealDamageToPlayer more than once. aoeDone limits the blast
        // to a single round of victims.
        if (isBlast && ShotHits.aoeDone)
        {
            return false;
        }
        // An empty victim list means the original is skipped and nobody takes damage.
        List<VM> victims = ShotHits.Victims(__instance);
        VM old = GM.gm.vm;
        ShotHits.inside = true;
        string token = HitLog.Push((isBlast ? "blast " : "shot ") + ((Object)__instance).name + (ShotHits.LastAimHost ? " aimed at you" : "") + ShotHits.ShooterOf(__instance));
        try
        {
            foreach (VM victim in victims)
            {
                // Each victim is placed in the player slot in turn, so the game's damage code hits
                // that player.
                GM.gm.vm = victim;
                try
                {
                    __instance.DealDamageToPlayer();
                }
                catch (Exception ex)
                {
                    // One victim failing must not stop damage to the rest.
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
        return false;
    }
}
[HarmonyPatch(typeof(ProjectileV2), "DealDamageToPlayer")]
internal static class Tag_ProjHit
{
    /// <summary>
    /// Adds a caption for shots that reach the original with no caption already set. It pops only
    /// what it pushed.
    /// </summary>
    [HarmonyPriority(600)]
    private static void Prefix(ProjectileV2 __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (HitLog.Source == null && !((Object)__instance == (Object)null))
            {
                HitLog.Push("shot " + ((Object)__instance).name + ShotHits.ShooterOf(__instance));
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
    private static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            HitLog.Pop(null);
        }
        return __exception;
    }
}
[HarmonyPatch(typeof(ProjectileV2), "AOEDamage")]
internal static class Swap_ProjAoe
{
    /// <summary>
    /// Marks the projectile whose blast is in progress. DealDamageToPlayer uses this mark to tell
    /// blasts from direct shots.
    /// </summary>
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
[HarmonyPatch(typeof(AgentUnit), "Attack")]
internal static class Swap_UnitAttack
{
    public static int NoTarget;
    private static bool Prefix(AgentUnit __instance, out ImpactSwap.St __state)
    {
        __state = default(ImpactSwap.St);
        try
        {
            if (Session.IsHost && Session.Players.Count > 0 && !((Object)GM.gm == (Object)null) && !((Object)__instance == (Object)null) && !((Agent)__instance).ally && ((Object)GM.gm.vm == (Object)null || !Proxies.IsProxy(GM.gm.vm)))
            {
                VM nearest = Proxies.Nearest(((Component)__instance).transform.position);
                if ((Object)nearest == (Object)null)
                {
                    NoTarget++;
                    return false;
                }
                if ((Object)GM.gm.vm == (Object)null || ((Il2CppObjectBase)nearest).Pointer != ((Il2CppObjectBase)GM.gm.vm).Pointer)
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
        // The caption is tagged even when no swap happened. End undoes both the swap and the
        // caption, and runs from the Finalizer on exceptions too.
        __state = ImpactSwap.Tag(__state, "melee/attack " + (((Object)__instance != (Object)null) ? ((Agent)__instance).agentName : "?"));
        return true;
    }
    private static void Postfix(ImpactSwap.St __state)
    {
        ImpactSwap.End(__state);
    }
    private static Exception Finalizer(Exception __exception, ImpactSwap.St __state)
    {
        ImpactSwap.End(__state);
        return __exception;
    }
}
[HarmonyPatch(typeof(VM), "TakeDamage")]
internal static class MenuInvulnerable
{
    public static int Blocked;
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
public static class Perf
{
    public enum S
    {
        Session,
        Looks,
        Ghosts,
        Enemies,
        Bots,
        Difficulty,
        World,
        Gate,
        Hud,
        Cam,
        Ui,
        Rest,
        HudScan,
        HudMap,
        HudPtr,
        BotThink,
        BotRefresh,
        BotStep,
        AgentAI,
        Contact,
        Shots,
        Count
    }

    private static readonly long[] ticks;
    private static readonly int[] calls;
    private static readonly Stopwatch[] sw;
    private static int frames;
    private static float frameTime;
    private static float worst;
    private static float windowT;
    private static float logT;
    private static string lastLine;
    public static bool Show;
    private static GameObject canvas;
    private static TextMeshProUGUI text;
    private static Image bg;
    static Perf()
    {
        // Array size 21 must equal S.Count. Each enum value indexes all three arrays.
        ticks = new long[21];
        calls = new int[21];
        sw = new Stopwatch[21];
        lastLine = "";
        fpsLine = "";
        partsLine = "";
        countLine = "";
        for (int i = 0; i < sw.Length; i++)
        {
            sw[i] = new Stopwatch();
        }
    }

    public static void Begin(S s)
    {
        sw[(int)s].Restart();
    }

    public static void End(S s)
    {
        Stopwatch stopwatch = sw[(int)s];
        stopwatch.Stop();
        ticks[(int)s] += stopwatch.ElapsedTicks;
        calls[(int)s]++;
    }

    public static long Now => Stopwatch.GetTimestamp();

    public static void Add(S s, long since)
    {
        // since comes from Now, so both are raw Stopwatch timestamps. Their difference is in
        // ticks.
        ticks[(int)s] += Stopwatch.GetTimestamp() - since;
        calls[(int)s]++;
    }

    private static double Ms(long t)
    {
        // Converts ticks to ms. With a frequency of 10,000,000, 25,000 ticks gives 2.5 ms.
        return (double)t * 1000.0 / Stopwatch.Frequency;
    }

    public static int AgentCount;

    /// <summary>
    /// Call once per frame. Timings are averaged over windows of at least 2 s and then reset. A
    /// summary is logged every 10 s during a round.
    /// </summary>
    public static void Tick()
    {
        float unscaledDeltaTime = Time.unscaledDeltaTime;
        frames++;
        frameTime += unscaledDeltaTime;
        worst = Mathf.Max(worst, unscaledDeltaTime);
        // F10 is read only while the game window has focus.
        Keyboard keyboard = (Application.isFocused ? Keyboard.current : null);
        if (keyboard != null && ((ButtonControl)keyboard.f10Key).wasPressedThisFrame)
        {
            Show = !Show;
        }
        float now = Time.unscaledTime;
        if (now - windowT >= 2f && frames > 0)
        {
            StringBuilder stringBuilder = new StringBuilder();
            float avgFrame = frameTime / (float)frames;
            stringBuilder.Append($"fps {(float)frames / frameTime:0} (frame {avgFrame * 1000f:0.0} ms, worst {worst * 1000f:0} ms)  mod per frame:");
            double modSum = 0.0;
            for (int i = 0; i < 21; i++)
            {
                if (calls[i] != 0)
                {
                    double ms = Ms(ticks[i]) / (double)frames;
                    // Indices 12 to 17 (HudScan through BotStep) are sub-timings measured inside
                    // larger sections. Leaving them out of the total avoids counting the same time
                    // twice.
                    if (i < 12 || i > 17)
                    {
                        modSum += ms;
                    }
                    if (ms >= 0.05)
                    {
                        // From index 18 (AgentAI onward) the line also shows calls per frame.
                        stringBuilder.Append($" {(S)i} {ms:0.0}" + ((i >= 18) ? $"/{calls[i] / frames}x" : ""));
                    }
                }
            }
            stringBuilder.Insert(0, $"[mod {modSum:0.0} ms] ");
            int enemies = 0;
            int units = 0;
            try
            {
                AM am = ((Object)GM.gm != (Object)null) ? GM.gm.am : null;
                if ((Object)am != (Object)null)
                {
                    enemies = ((am.allEnemiesInGame != null) ? am.allEnemiesInGame.Count : 0);
                }
            }
            catch
            {
            }
            units = AgentCount;
            partsLine = Parts(frames);
            fpsLine = $"FPS {(float)frames / frameTime:0}   frame {avgFrame * 1000f:0.0} ms   worst {worst * 1000f:0} ms";
            countLine = $"Enemies {enemies}   Castles {Session.Players.Count + 1}   Bots {Bots.Count}   Loot {Cleanup.LootOnGround}";
            modMs = modSum;
            if (SysInfo.GameCpu >= 0f)
            {
                stringBuilder.Append($"  | pc: cpu clock {SysInfo.CpuClock} game cpu {SysInfo.GameCpu:0}% ({SysInfo.GameCpu * (float)SysInfo.Threads / 100f:0.0} threads) gpu {SysInfo.GpuUse} vram {SysInfo.VramUse} ram {SysInfo.GameRamGb:0.0} GB");
            }
            // units is a sum over the window, so it is divided by frames, with a floor of 1 to
            // avoid dividing by zero.
            stringBuilder.Append($"  | enemies {enemies} units/frame {units / Mathf.Max(1, frames)} castles {Session.Players.Count + 1} bots {Bots.Count} ghostParts {GhostParts()} loot {Cleanup.LootOnGround} farGone {Cleanup.FarRemoved} lootGone {Cleanup.LootRemoved} rebuilds {Looks.Rebuilds}/{Looks.RebuildsSkipped}skip farPuppets {Enemies.FarPuppets} netBudgetBreaks {Session.BudgetBreaks} extraWaves {Patch_SpawnAroundEveryone.ExtraWaves}/{Patch_SpawnAroundEveryone.ExtraSkippedCap}cap");
            lastLine = stringBuilder.ToString();
            for (int j = 0; j < ticks.Length; j++)
            {
                ticks[j] = 0L;
                calls[j] = 0;
            }
            frames = 0;
            frameTime = 0f;
            worst = 0f;
            AgentCount = 0;
            windowT = now;
        }
        bool inRound = Sync.Scene == "MAIN SCENE" && (Object)GM.gm != (Object)null && GM.gm.gameplayRoundStarted;
        SysInfo.Start();
        SysInfo.Live(inRound || Show);
        if (inRound && now >= logT && lastLine.Length > 0)
        {
            logT = now + 10f;
            Mod.Log.Msg("PERF " + lastLine);
        }
        Draw();
    }

    private static int partsT0;
    private static float partsT;

    /// <summary>
    /// The renderer count over all ghosts is cached for 5 s because scanning the hierarchy is
    /// costly.
    /// </summary>
    private static int GhostParts()
    {
        if (Time.unscaledTime < partsT)
        {
            return partsT0;
        }
        partsT = Time.unscaledTime + 5f;
        int count = 0;
        try
        {
            foreach (RemotePlayer rp in Session.Players.Values)
            {
                if ((Object)rp.ghost != (Object)null)
                {
                    count += rp.ghost.GetComponentsInChildren<Renderer>(false).Length;
                }
            }
        }
        catch
        {
        }
        return partsT0 = count;
    }

    private static string fpsLine;
    private static string partsLine;
    private static string countLine;
    private static double modMs;

    /// <summary>
    /// The top four top-level sections by ms per frame, highest first. fr must be above zero. Once
    /// an entry falls below 0.05 ms the loop stops, since the rest of the sorted list is smaller
    /// still. Returns "-" when nothing qualifies.
    /// </summary>
    private static string Parts(int fr)
    {
        List<(double, string)> list = new List<(double, string)>();
        for (int i = 0; i < 21; i++)
        {
            if (calls[i] != 0 && (i < 12 || i > 17))
            {
                list.Add((Ms(ticks[i]) / (double)fr, ((S)i).ToString()));
            }
        }
        list.Sort(((double, string) x, (double, string) y) => y.Item1.CompareTo(x.Item1));
        StringBuilder stringBuilder = new StringBuilder();
        for (int j = 0; j < list.Count && j < 4; j++)
        {
            if (!(list[j].Item1 < 0.05))
            {
                stringBuilder.Append((j == 0) ? "" : ", ").Append($"{list[j].Item2} {list[j].Item1:0.0}");
                continue;
            }
            break;
        }
        if (stringBuilder.Length <= 0)
        {
            return "-";
        }
        return stringBuilder.ToString();
    }

    private static float drawT;

    private static void Draw()
    {
        // The overlay is hidden while the scoreboard is shown.
        if (!Show || Score.Visible)
        {
            if ((Object)canvas != (Object)null && canvas.activeSelf)
            {
                canvas.SetActive(false);
            }
            return;
        }
        if ((Object)canvas == (Object)null)
        {
            // Building waits until the shared font exists. Creation is retried on later frames.
            if ((Object)G.Font == (Object)null)
            {
                return;
            }
            canvas = G.Canvas("WanderNet Perf", 990, true);
            bg = G.Box(canvas, 1288f, 290f, 620f, 280f, new Color(0f, 0f, 0f, 0.72f));
            ((Graphic)bg).raycastTarget = false;
            text = G.Text(canvas, 1300f, 298f, 600f, 420f, "", 18f, Color.white, TextAlignmentOptions.TopLeft);
        }
        if (!canvas.activeSelf)
        {
            canvas.SetActive(true);
        }
        G.FitAspect(canvas);
        // Text is rebuilt at most every 0.5 s. Layout fitting still runs every frame.
        if (!(Time.unscaledTime < drawT))
        {
            drawT = Time.unscaledTime + 0.5f;
            string cpuText = ((SysInfo.GameCpu >= 0f) ? $"game {SysInfo.GameCpu:0}% ({SysInfo.GameCpu * (float)SysInfo.Threads / 100f:0.0} threads)" : "game n/a");
            string ramText = ((SysInfo.GameRamGb >= 0f) ? $"game {SysInfo.GameRamGb:0.0} GB" : "game n/a");
            ((TMP_Text)Perf.text).text = "<b>Wanderburg Multiplayer V1.0.2</b>   <color=#aaaaaa>F10 closes</color>\n" + fpsLine + "\n" + $"Mod {modMs:0.0} ms/frame: {partsLine}\n" + countLine + "\n" + $"<b>CPU</b>  {SysInfo.Cpu}, {SysInfo.Threads} threads\n" + $"       clock {SysInfo.CpuClock}   {cpuText}\n" + "<b>GPU</b>  " + SysInfo.Gpu + "\n" + $"       use {SysInfo.GpuUse}   VRAM in use {SysInfo.VramUse}\n" + $"<b>RAM</b>  {SysInfo.RamTotal}, {SysInfo.RamSticks}   {ramText}\n" + $"<b>Drive</b>  {SysInfo.Drive}   <b>Display</b>  {SysInfo.Display()}\n" + SysInfo.Os;
            try
            {
                RectTransform rectTransform = ((Graphic)bg).rectTransform;
                // The background grows to the text's preferred height plus 18 px of padding.
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, ((TMP_Text)Perf.text).preferredHeight + 18f);
            }
            catch
            {
            }
        }
    }
}
