using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2Cpp;

namespace WanderNet
{
    // ============================================================
    //  Endless Waves - difficulty by position and run time.
    //
    //  The bonus is weakest in the middle of the map and strongest on
    //  the rim, and it grows over the run, each part by its own amount:
    //
    //      HP     strength ^ 0.8  times  1.05 ^ minutes
    //      Damage strength ^ 0.2  times  1.025 ^ minutes
    //
    //      strength = lerp(1, 5, 1 - centre)   centre = 0 at the rim, 1 in the middle
    //
    //  so 1x in the centre and 5x at the rim. The host scales each enemy's
    //  health once, the damage a player takes, and the XP and silver
    //  picked up.
    // ============================================================
    public static class Difficulty
    {
        // -------------------------------------------------------
        //  The shape of it
        // -------------------------------------------------------

        public const float CentreStrength = 1.0f;
        public const float EdgeStrength = 5.0f;

        // How much of the bonus falls on HP rather than damage (1 = all HP).
        public const float HpShare = 0.8f;

        public const float CentreLoot = 1.0f;      // 1x loot at the centre
        public const float EdgeLoot = 5.0f;        // 5x at the rim

        // -------------------------------------------------------
        //  Growing over the run
        // -------------------------------------------------------

        public const float HpPerMin = 1.05f;
        public const float DmgPerMin = 1.025f;

        static float runTime = 0f;             // seconds, this run

        // Each enemy is scaled ONCE, on the host, the first time it's met,
        // and that's kept.
        static readonly HashSet<IntPtr> done = new HashSet<IntPtr>();
        // Enemies whose health this mod raised.
        static readonly HashSet<IntPtr> scaled = new HashSet<IntPtr>();
        // Enemies met this check, to drop dead ones from the set.
        static readonly HashSet<IntPtr> seen = new HashSet<IntPtr>();

        public static int HpScaled, Hits, LootBoosts;
        public static int ProxyHits, RedirectHits, HostHits;
        static float scanT = 0f;
        public static int SkipKind, SkipHp, SkipErr;
        public static int Scans, VirtualFixes;

        // Only while a round is actually running in Endless.
        static bool On => GameModes.IsEndless && Sync.Scene == "MAIN SCENE"
            && GM.gm != null && GM.gm.gameplayRoundStarted;

        public static void OnSceneLoaded() { runTime = 0f; done.Clear(); scaled.Clear(); }
        public static float Minutes => runTime / 60f;

        // -------------------------------------------------------
        //  where you're standing, 1 in the middle .. 0 at the rim
        // -------------------------------------------------------

        public static float Centre(Vector3 p)
        {
            // The map radius is 500 units, stretched by BigMap.Scale when the big map is on.
            // Height is ignored. At 250 units from the origin on a normal map, centre = 0.5; at
            // 500 or more it is 0.
            float radius = 500f * (BigMap.Applied ? BigMap.Scale : 1f);
            return Mathf.Clamp01(1f - new Vector2(p.x, p.z).magnitude / radius);
        }

        // the enemy multiplier: 1 in the middle, 5 at the rim
        public static float Strength(Vector3 p)
        {
            // Example: centre 0.5 gives lerp(1, 5, 0.5) = 3x.
            return Mathf.Lerp(CentreStrength, EdgeStrength, 1f - Centre(p));
        }

        public static float HpMult(Vector3 p)
        {
            // Example at the rim after 10 minutes: 5^0.8 ≈ 3.62, 1.05^10 ≈ 1.63, so about 5.9x. In
            // the middle at minute 0 it is exactly 1.
            return Mathf.Pow(Strength(p), HpShare) * Mathf.Pow(HpPerMin, Minutes);
        }

        public static float DmgMult(Vector3 p)
        {
            // The same point gives 5^0.2 ≈ 1.38 and 1.025^10 ≈ 1.28, so about 1.77x. The exponents
            // sum to 1, so the two parts of the strength multiply back to the full strength.
            return Mathf.Pow(Strength(p), 1f - HpShare) * Mathf.Pow(DmgPerMin, Minutes);
        }

        public static float LootMult(Vector3 p)
        {
            // Loot grows linearly with no time factor. Halfway out it is 3x.
            return Mathf.Lerp(CentreLoot, EdgeLoot, 1f - Centre(p));
        }

        public static void Tick()
        {
            if (!On) return;
            // Run time only advances while the gate isn't frozen, so the time multipliers stand
            // still in the hub.
            if (!Gate.Frozen) runTime += Time.deltaTime;   // hub time doesn't count

            // The host scales the enemies a few times a second, skipping
            // enemies already handled.
            if (Session.IsHost && Time.unscaledTime >= scanT)
            {
                // Unscaled time keeps the scan going even when Time.timeScale is 0.
                scanT = Time.unscaledTime + 0.4f;
                ScaleEnemies();
            }
        }

        static void ScaleEnemies()
        {
            Scans++;
            var am = GM.gm.am;
            if (am == null || am.allEnemiesInGame == null) return;
            seen.Clear();
            // The player-count health factor is folded into the same one-time multiply.
            float hpBase = GameModes.HealthMult(GameModes.PlayersInRun());
            var all = am.allEnemiesInGame;
            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                // A collected wrapper has no live native object behind it, so its pointer isn't
                // touched.
                if (a == null || a.WasCollected) continue;
                IntPtr p = a.Pointer;
                seen.Add(p);
                // Already handled - never again.
                if (done.Contains(p)) continue;
                try
                {
                    // neutral / civilian-type enemies don't count
                    if (a.ally || !a.enemy
                        || (a.agentName != null
                            && (a.agentName.Contains("Neutral")
                                || a.agentName.Contains("Passive"))))
                    {
                        // Skipped kinds are marked done so their name checks don't run every scan.
                        done.Add(p);
                        SkipKind++;
                        continue;
                    }
                    float oldMax = a.currentMaxHP;
                    // Not spawned yet reads 0/0. Don't mark it done, so it's
                    // picked up the moment it's live.
                    if (oldMax <= 0f || a.currentHP <= 0f) { SkipHp++; continue; }
                    Vector3 where = a.transform.position;
                    float m = hpBase * HpMult(where);
                    // Marked before the threshold test, so an enemy that lands at about 1x stays
                    // at its base health even if time later raises the multiplier.
                    done.Add(p);   // final - nothing below this can be re-scaled
                    if (m <= 1.001f) continue;
                    // Within 1% of max counts as full, so a scratched enemy still starts at the
                    // new max instead of at 99% of it.
                    bool wasFull = a.currentHP >= oldMax * 0.99f;
                    float newMax = oldMax * m;
                    a.currentMaxHP = newMax;
                    // maxHP is only ever raised, never lowered below a larger existing value.
                    a.maxHP = Mathf.Max(a.maxHP, newMax);
                    a.currentHP = wasFull ? newMax : a.currentHP * m;
                    // the internal health and its cap follow the same scaling
                    try
                    {
                        // Wrapped separately, so a failure on these fields doesn't undo the
                        // visible health change above.
                        a.virtualHP = wasFull ? newMax : a.virtualHP * m;
                        a.baseCalculatedMaxHP = Mathf.Max(a.baseCalculatedMaxHP, newMax);
                    }
                    catch { }
                    HpScaled++;
                    // Remembered so Patch_VirtualGuard can correct its
                    // internal health later.
                    try { scaled.Add(a.Pointer); } catch { }
                    // Logs only the first five, plus structures, to keep the log short.
                    if (HpScaled <= 5 || a.structure)
                        Session.L($"Survival: {a.agentName} at ({where.x:0},{where.z:0})"
                                  + $" centre={Centre(where):0.00} strength={Strength(where):0.0}x"
                                  + $" health {oldMax:0} -> {newMax:0} (x{m:0.00})");
                }
                catch (Exception e) { SkipErr++; if (SkipErr <= 3) Mod.Log.Warning("scale enemy: " + e.Message); }
            }
            // drop enemies that are gone
            done.RemoveWhere(p => !seen.Contains(p));
            scaled.RemoveWhere(p => !seen.Contains(p));
        }

        // -------------------------------------------------------
        //  Test log for a hit on the host: the nearest enemy to the
        //  host, and for each remote player how far their stand-in is
        //  from the host and from its nearest enemy.
        // -------------------------------------------------------

        static void LogHostHit(Il2Cpp.VM vm, float dmg)
        {
            try
            {
                Vector3 hostPos = vm.transform.position;
                // overall nearest enemy, for context
                float best = 9999f; string nearestName = "-";
                foreach (var a in GM.gm.am.allEnemiesInGame)
                {
                    if (a == null || a.WasCollected) continue;
                    float d = Vector3.Distance(a.transform.position, hostPos);
                    if (d < best) { best = d; nearestName = a.agentName; }
                }

                // nearest enemy to each player's stand-in
                var sb = new System.Text.StringBuilder();
                foreach (var p in Session.Players.Values)
                {
                    var pvm = Proxies.Of(p.id);
                    if (pvm == null) continue;
                    float nearestToProxy = 9999f;
                    foreach (var a in GM.gm.am.allEnemiesInGame)
                    {
                        if (a == null || a.WasCollected) continue;
                        nearestToProxy = Mathf.Min(nearestToProxy,
                            Vector3.Distance(a.transform.position, pvm.transform.position));
                    }
                    sb.Append($" P{p.id + 1}{(p.bot ? "bot" : "")}:"
                              + $"{Vector3.Distance(pvm.transform.position, hostPos):0}m away,"
                              + $" enemy {nearestToProxy:0}m;");
                }
                Session.L($"HOSTHIT {dmg:0.0} nearest enemy to host {best:0} m ({nearestName}) |{sb}");
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the origin, which is the centre and so gives 1x loot.
        /// </summary>
        static Vector3 MyPos()
        {
            try { var v = GM.gm.vm; if (v != null) return v.transform.position; } catch { }
            return Vector3.zero;
        }

        public static string Report()
        {
            return $" || diff min={Minutes:0.0} hpX(centre)={HpMult(Vector3.zero):0.00}"
                 + $" hpX(edge)={HpMult(new Vector3(9999, 0, 0)):0.00}"
                 + $" dmgX(centre)={DmgMult(Vector3.zero):0.00}"
                 + $" dmgX(edge)={DmgMult(new Vector3(9999, 0, 0)):0.00}"
                 + $" scaled={HpScaled} scans={Scans} skipKind={SkipKind}"
                 + $" skipHp={SkipHp} err={SkipErr} hits={Hits}"
                 + $" (stand-ins {ProxyHits} redirected {RedirectHits} host {HostHits})"
                 + $" loot={LootBoosts}";
        }

        [HarmonyPatch]
        static class Patch_VirtualGuard
        {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                return AgentTargets.Of("TakeDamage", true);
            }

            // Only for enemies this mod scaled: a structure enemy that
            // shows full health while its internal health lags far
            // behind is corrected before the hit.
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(Il2Cpp.Agent __instance)
            {
                try
                {
                    if (!Session.IsHost || __instance == null) return;
                    if (!scaled.Contains(__instance.Pointer)) return;
                    var a = __instance;
                    // Only structures at 97% or more of shown health whose internal health is
                    // under half the shown value. Example: shown 970/1000 with internal 400 is
                    // raised to 970.
                    if (a.structure && a.currentHP > 0f
                        && a.currentHP >= a.currentMaxHP * 0.97f
                        && a.virtualHP < a.currentHP * 0.5f)
                    {
                        VirtualFixes++;
                        if (VirtualFixes <= 10)
                            Session.L($"Survival: {a.agentName} internal health was "
                                      + $"{a.virtualHP:0} with {a.currentHP:0}/{a.currentMaxHP:0}"
                                      + $" shown - corrected before the hit");
                        a.virtualHP = a.currentHP;
                        a.baseCalculatedMaxHP =
                            Mathf.Max(a.baseCalculatedMaxHP, a.currentMaxHP);
                    }
                }
                catch { }
            }
        }

        // Damage a player takes, scaled to where that player stands. A hit
        // redirected for a remote player is scaled at that player's stand-in.
        [HarmonyPatch(typeof(Il2Cpp.VM), "TakeDamage")]
        static class Patch_Damage
        {
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(Il2Cpp.VM __instance, ref float __0)
            {
                // Zero or negative hits pass through unscaled.
                if (!On || !Session.IsHost || __instance == null || __0 <= 0f) return;
                try
                {
                    var vm = __instance;
                    if (Proxies.IsProxy(vm)) ProxyHits++;
                    else if (Enemies.RemoteHitAs != 255) RedirectHits++;
                    else
                    {
                        HostHits++;
                        if (Mod.TestLog && HostHits <= 40) LogHostHit(vm, __0);
                    }
                    if (!Proxies.IsProxy(vm) && Enemies.RemoteHitAs != 255)
                    {
                        var o = Proxies.Of(Enemies.RemoteHitAs);
                        if (o != null) vm = o;
                    }
                    __0 = __0 * Difficulty.DmgMult(vm.transform.position);
                    Hits++;
                }
                catch { }
            }
        }

        // -------------------------------------------------------
        //  Rewards: XP and silver, scaled to the spot where the local
        //  player stands.
        // -------------------------------------------------------

        [HarmonyPatch(typeof(Il2Cpp.GM), "AddProgress")]
        static class Patch_Xp
        {
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(ref float __0)
            {
                // Skipped while Loot or Res is applying, so those amounts aren't multiplied again.
                if (!On || Loot.Applying || Res.Applying || __0 <= 0f) return;
                float m = Difficulty.LootMult(Difficulty.MyPos());
                if (m > 1.01f) { __0 *= m; LootBoosts++; }
            }
        }

        [HarmonyPatch(typeof(Il2Cpp.AddSilverOnPickup), "AddSilver")]
        static class Patch_Gold
        {
            // Added on top AFTER the pickup: only the difference over the
            // pickup's own amount is multiplied.
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(out float __state)
            {
                // Records silver before the pickup, so the postfix sees only what this pickup
                // added.
                __state = GM.gm != null ? GM.gm.collectedSilver : 0f;
            }

            [HarmonyPriority(Priority.VeryHigh)]
            static void Postfix(float __state)
            {
                if (!On || Loot.Applying) return;
                try
                {
                    float added = GM.gm.collectedSilver - __state;
                    if (added <= 0f) return;
                    float mult = Difficulty.LootMult(Difficulty.MyPos());
                    if (mult <= 1.01f) return;
                    // Example: a pickup adds 10 at 3x, so 20 more is added here for 30 in total.
                    GM.gm.collectedSilver += added * (mult - 1f);
                    LootBoosts++;
                }
                catch { }
            }
        }
    }
}
