using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

// Bug-report instrumentation. Damage taken is summed by source and written to the session log as a
// short text report, at most one line every 2 seconds; the host also reports its teammates' hits
// every 10 seconds.
public static class HitLog {
    // damage per source since the last report; cleared after each write so a row cannot grow forever
    private static readonly Dictionary<string, (int n, float sum)> bucket = new();
    /// <summary>
    /// Per thread, so a source tag set on one thread is never credited to a hit on another.
    /// </summary>
    [System.ThreadStatic]
    public static string Source;        // set around a damage call so the hit can be credited to its source
    /// <summary>
    /// Returns the previous tag so calls can nest: keep the result and hand it to Pop afterwards.
    /// </summary>
    public static string Push(string s) { var old = Source; Source = s; return old; }
    public static void Pop(string old) { Source = old; }
    private static float total, flushT;
    private static int lines;
    private static readonly Dictionary<byte, Dictionary<string, (int, float)>> team = new();
    private static float teamT;
    private static int teamLines;
    private static void Note(float dmg) {
        string src = Source ?? "unknown (no tagged source)";
        bucket[src] = bucket.TryGetValue(src, out var b) ? (b.n + 1, b.sum + dmg) : (1, dmg);
        total += dmg;
        // The 2 s window starts at the first hit, not on a fixed clock.
        if (flushT <= 0f) flushT = Time.unscaledTime + 2f;
    }

    // Host side: damage a teammate took, by source.
    public static void NoteFor(byte id, float dmg) {
        try {
            if (!Session.IsHost || dmg <= 0f) return;
            if (!team.TryGetValue(id, out var d)) team[id] = d = new Dictionary<string, (int, float)>();
            string src = Source ?? "unknown";
            d[src] = d.TryGetValue(src, out var v) ? (v.Item1 + 1, v.Item2 + dmg) : (1, dmg);
            if (teamT <= 0f) teamT = Time.unscaledTime + 10f;
        } catch { }
    }

    private static void TeamTick() {
        if (teamT <= 0f || Time.unscaledTime < teamT) return;
        teamT = 0f;
        // After about 300 team reports, gathered data is dropped each time and nothing more is
        // logged.
        if (teamLines++ > 300) { team.Clear(); return; }      // enough evidence for a session, then quiet
        var sb = new StringBuilder("TEAM HIT REPORT (10 s):");
        foreach (var kv in team) {
            float sum = 0; foreach (var o in kv.Value.Values) sum += o.Item2;
            var parts = new List<KeyValuePair<string, (int, float)>>(kv.Value);
            // Sources are sorted by total damage, highest first, so the top three shown are the
            // largest.
            parts.Sort((a, b) => b.Value.Item2.CompareTo(a.Value.Item2));
            sb.Append($" {Session.NameOf(kv.Key)} took {sum:0.0} [");
            for (int i = 0; i < parts.Count && i < 3; i++)
                sb.Append($"{(i > 0 ? "; " : "")}{parts[i].Key} x{parts[i].Value.Item1} ({parts[i].Value.Item2:0.0})");
            if (parts.Count > 3) sb.Append($"; +{parts.Count - 3} more");
            sb.Append("];");
        }
        Session.L(sb.ToString());
        team.Clear();
    }

    public static void Tick() {
        try { TeamTick(); } catch { }
        if (flushT <= 0f || Time.unscaledTime < flushT) return;
        flushT = 0f;
        // After about 400 reports, buckets are cleared without logging so no more lines are
        // written.
        if (lines++ > 400) { bucket.Clear(); total = 0; return; }   // stop logging an idle/leaving player forever
        var sb = new StringBuilder($"HIT REPORT: you took {total:0.0} damage in 2 s -");
        foreach (var kv in bucket) sb.Append($" {kv.Key} x{kv.Value.Item1} ({kv.Value.Item2:0.0});");
        try {
            // Uses the real vehicle when proxies are in use, otherwise the game's own vehicle.
            var vm = Proxies.RealVM != null ? Proxies.RealVM : GM.gm.vm;
            Vector3 pos = vm.transform.position;
            float best = 9999f; string bname = "-";
            var list = GM.gm.am.allEnemiesInGame;
            for (int i = 0; i < list.Count; i++) {
                var a = list[i];
                // Skips collected, dead, allied and non-enemy agents, so only live hostiles count
                // as nearest.
                if (a == null || a.WasCollected || a.currentHP <= 0f || a.ally || !a.enemy) continue;
                if (a.agentName != null && (a.agentName.Contains("Neutral") || a.agentName.Contains("Passive"))) continue;
                float d2 = Vector3.Distance(a.transform.position, pos);
                if (d2 < best) { best = d2; bname = a.agentName; }
            }
            sb.Append($" nearest enemy {best:0} m ({bname}), health now {vm.currentHP:0}/{vm.maxHP:0}");
        } catch { }
        Session.L(sb.ToString());
        bucket.Clear(); total = 0;
    }

    // Counts what actually lands on the local vehicle.
    [HarmonyPatch(typeof(VM), nameof(VM.TakeDamage))]
    static class Watch {
        [HarmonyPriority(Priority.Last)]   // watch the finished hit, after other mods
        static void Postfix(VM __instance, float __0, bool __runOriginal) {
            try {
                // Only counts hits that ran the original method, have positive damage, and landed
                // on a non-proxy vehicle during an active session.
                if (__runOriginal && __0 > 0f && Session.Active && GM.gm != null && !Proxies.IsProxy(__instance)) HitLog.Note(__0);
            }
            catch { }
        }
    }

}
