using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

/// <summary>Downed, bleed out, get revived - endless mode only.
///
/// Death is intercepted: instead of ending, the vehicle freezes for BleedTime seconds. Any other
/// living player within ReviveRange builds up revive progress; walking away lets it slowly
/// decay. Reach ReviveTime and you're back up; run out the clock and it's a normal game over.
/// A level-up or tier-up while down also counts as a revive.</summary>
public static class Revive
{
    public const float BleedTime = 60f;
    public const float ReviveRange = 12f;
    public const float ReviveTime = 10f;
    public const float ReviveHealth = 0.4f;

    /// <summary>True while the local player is down (in the bleed-out window).</summary>
    public static bool Bleeding;
    private static float bleedEnd;
    private static float progress;
    private static float toastT;

    /// <summary>Set true only while the bleed-out path calls the game's own Death, so the
    /// prefix below lets it through.</summary>
    private static bool allowDeath;

    /// <summary>Level and tier when the player went down; a climb in either during the
    /// bleed-out counts as a revive.</summary>
    private static int levelAtDown, tierAtDown;

    public static int Revives, Bleeds;

    private static bool InRun =>
        Session.Active && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted;

    public static void OnSceneLoaded()
    {
        Bleeding = false;
        allowDeath = false;
        progress = 0f;
    }

    /// <summary>Hp reported to remote peers: the real hp normally, or while down a value from
    /// -1.00 to -1.99 encoding the seconds left until the player is out.</summary>
    public static float HpForState(VM vm)
    {
        if (vm == null) return 0;
        return Bleeding ? DownHp(bleedEnd - Time.unscaledTime) : vm.currentHP;
    }

    /// <summary>
    /// 60 seconds left gives -1.60, and 0 gives -1.00. The value is clamped to 99 so it stays above
    /// -2, the lower bound Revivable accepts.
    /// </summary>
    public static float DownHp(float secondsLeft) => -1f - Mathf.Clamp(secondsLeft, 0, 99f) / 100f;
    /// <summary>
    /// Subtracting 0.01 before the ceiling absorbs float noise. -1.60 gives 60, not 61.
    /// </summary>
    public static int DownSecs(RemotePlayer p) => Revivable(p) ? Mathf.CeilToInt((-p.hp - 1f) * 100f - 0.01f) : -1;
    public static bool Revivable(RemotePlayer p) => p.hasState && p.inRound && p.hp < 0f && p.hp > -2f;

    // ------------------ local: death -> bleed out ------------------

    [HarmonyPatch(typeof(VM), "Death")]
    private static class Patch_Death
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(VM __instance)
        {
            if (Proxies.IsProxy(__instance)) return true;
            // Death goes through unchanged outside endless runs, during the bleed-out path, or
            // when Down.MyDown is set.
            if (!GameModes.IsEndless || !InRun || allowDeath || Down.MyDown) return true;
            // Only the local player's own vehicle is intercepted. Any other VM dies normally.
            if (GM.gm == null || GM.gm.vm == null || __instance.Pointer != GM.gm.vm.Pointer) return true;
            // A second Death while already down is swallowed, so the bleed clock is not reset.
            if (!Bleeding) Start(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(VM), "TakeDamage")]
    private static class Patch_NoDamageWhileDown
    {
        // While down, no vehicle takes damage except proxies.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(VM __instance) =>
            !Bleeding || Proxies.IsProxy(__instance);
    }

    private static void Start(VM vm)
    {
        Bleeding = true;
        Bleeds++;
        bleedEnd = Time.unscaledTime + BleedTime;
        progress = 0f;
        try
        {
            levelAtDown = GM.gm.currentLevel;
            tierAtDown = GM.gm.currentTier;
        }
        catch { }
        try
        {
            // The vehicle is kept at 1 hp and not dead, and it is frozen as kinematic, until
            // Finish releases it.
            vm.currentHP = 1f;
            vm.dead = false;
            if (vm.rb != null)
            {
                vm.rb.linearVelocity = Vector3.zero;
                vm.rb.isKinematic = true;
            }
        }
        catch { }
        Session.L("You're down - a teammate can revive you");
        Mod.Toast("YOU'RE DOWN - a teammate must park next to you to revive you", 5f);
    }

    private static void Finish(VM vm, bool revived)
    {
        Bleeding = false;
        progress = 0f;
        try { if (vm != null && vm.rb != null) vm.rb.isKinematic = false; } catch { }
        if (revived)
        {
            Revives++;
            // The revive sets hp to 40% of max, with a floor of 1 hp.
            try { vm.currentHP = Mathf.Max(1f, vm.maxHP * ReviveHealth); } catch { }
            Session.L("Revived by " + helper);
            // The level-up and tier-up helpers start with "your ", so they get the "Back up"
            // wording instead of "Revived by".
            Mod.Toast((helper.StartsWith("your ") ? "Back up - " : "Revived by ") + helper + "!", 3f);
        }
        else
        {
            Session.L("Nobody reached you in time - you're out");
            // allowDeath lets the prefix pass this one Death call. The finally block clears it
            // even if Death throws.
            allowDeath = true;
            try { vm.currentHP = 0; vm.Death(); }
            catch (System.Exception e) { Mod.Log.Warning("bleed out: " + e.Message); }
            finally { allowDeath = false; }
        }
    }

    /// <summary>Who or what brought the player back up, for the revive message.</summary>
    private static string helper = "";

    /// <summary>Local only - remote peers see the downed state through the reported hp.</summary>
    public static void Tick()
    {
        if (!Bleeding) return;
        GM gm = GM.gm;
        VM vm = gm != null ? gm.vm : null;
        // Leaving the run or losing the vehicle ends the down state quietly, with no death and no
        // revive; a vehicle still there is unfrozen.
        if (!InRun || vm == null || vm.WasCollected)
        {
            Bleeding = false;
            try { if (vm != null && !vm.WasCollected && vm.rb != null) vm.rb.isKinematic = false; } catch { }
            return;
        }

        // Keep the downed vehicle alive and frozen.
        try
        {
            vm.currentHP = 1f;
            if (vm.rb != null)
            {
                vm.rb.linearVelocity = Vector3.zero;
                if (!vm.rb.isKinematic) vm.rb.isKinematic = true;
            }
        }
        catch { }

        // While the game is paused, hold the clock so the revive window stays intact.
        float now = Time.unscaledTime;
        float dtU = Time.unscaledDeltaTime;
        // Pausing stops game time but not unscaled time, so bleedEnd is pushed back by each paused
        // frame.
        if (Time.timeScale < 0.05f)
        {
            bleedEnd += dtU;
            return;
        }

        // A level-up or tier-up while down counts as being brought back up.
        try
        {
            if (gm.currentTier > tierAtDown) { helper = "your castle upgrade"; Finish(vm, true); return; }
            if (gm.currentLevel > levelAtDown) { helper = "your level-up"; Finish(vm, true); return; }
        }
        catch { }

        Vector3 me = vm.transform.position;
        RemotePlayer near = null;
        foreach (var p in Session.Players.Values)
        {
            // Helpers must have hp above zero, which excludes peers who are themselves down, since
            // their hp is negative.
            if (!p.hasState || p.scene != "MAIN SCENE" || !p.inRound || p.hp <= 0) continue;
            Vector3 d = p.targetPos - me;
            d.y = 0;
            if (d.sqrMagnitude <= ReviveRange * ReviveRange) { near = p; break; }
        }
        if (near != null)
        {
            progress += dtU;
            helper = near.name;
            bleedEnd += dtU; // stopping the clock while someone is helping - otherwise a 10s revive against a 60s clock is too tight to ever matter
        }
        else
        {
            // Progress decays at half the rate it builds. Someone who helped for 4 seconds and
            // leaves loses it all after 8 seconds.
            progress = Mathf.Max(0, progress - dtU * 0.5f);
        }

        // Revive is checked before bleed-out, so reaching ReviveTime on the last frame still
        // counts.
        if (progress >= ReviveTime) { Finish(vm, true); return; }
        if (now >= bleedEnd) { Finish(vm, false); return; }
        if (now >= toastT)
        {
            toastT = now + 0.5f;
            int secs = Mathf.CeilToInt(bleedEnd - now);
            Mod.Toast(near != null ? $"{near.name} is reviving you... {Mathf.RoundToInt(progress / ReviveTime * 100)}%" : $"DOWN - {secs}s until you're out. A teammate must park next to you.", 0.7f);
        }
    }

    public static string Report() => $" || revive bleeding={Bleeding} bleeds={Bleeds} revives={Revives}";
}
