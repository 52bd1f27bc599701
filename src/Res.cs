using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

/// <summary>Ground collectible boxes (resource crates + health pickups).
///
/// A box broken on one peer is reported by position; every other peer finds the nearest
/// matching box and runs the real HarvestInternal, while the healing / nitro / magnet stay
/// with the breaker's own vehicle.</summary>
public static class Res
{
    public static int Sent, Recv, Applied, Missed;
    private static bool applying;

    /// <summary>A client breaks a box slightly before the local box exists or is found, so the
    /// first report often matches nothing. Queue and retry - bounded by a deadline so reports
    /// for boxes that can never exist don't accumulate.</summary>
    private static readonly List<(Vector3 pos, float when)> waiting = new List<(Vector3, float)>();
    private static readonly List<Vector3> outbox = new List<Vector3>();
    private static float sendT, retryT;

    // Spatial grid: box positions are static, and a FindObjectsOfType per network break
    // (a client can report up to 100 of these at once) was a death spiral on a growing map.
    // Built lazily, rebuilt rarely. Cell size 4m spans the 1.5m match radius.
    private static Dictionary<long, List<ResourceScriptV2>> grid;
    private static float gridT;
    private const float Cell = 4f;
    /// <summary>
    /// x goes in the high 32 bits and z in the low 32. The uint cast stops a negative z from
    /// sign-extending over x. For example, cell (1, -1) becomes 0x00000001FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

    private static bool InRun =>
        Session.Active && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted;

    // ---------------- public API ----------------

    public static void OnSceneLoaded()
    {
        grid = null;
        outbox.Clear();
        waiting.Clear(); // pre-map positions are stale after a map change
    }

    /// <summary>Box counters for the diagnostics line.</summary>
    public static string Report() => $" || res sent={Sent} recv={Recv} applied={Applied} missed={Missed} waiting={waiting.Count}";

    private static void BuildGrid()
    {
        grid = new Dictionary<long, List<ResourceScriptV2>>();
        gridT = Time.unscaledTime;
        Registry.SeedOnce();
        foreach (ResourceScriptV2 r in Registry.Resources.Items)
        {
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            Vector3 p = r.transform.position;
            // FloorToInt keeps negative coordinates in the right cell. With x = -0.5, -0.5/4
            // floors to -1, where truncation would give 0.
            long k = Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
            if (!grid.TryGetValue(k, out List<ResourceScriptV2> l)) grid[k] = l = new List<ResourceScriptV2>();
            l.Add(r);
        }
    }

    private static ResourceScriptV2 Find(Vector3 pos)
    {
        if (grid == null) BuildGrid();
        int cx = Mathf.FloorToInt(pos.x / Cell), cz = Mathf.FloorToInt(pos.z / Cell);
        ResourceScriptV2 best = null;
        // 2.25 is 1.5 squared, which is the match radius. Only boxes within 1.5m horizontally can
        // match.
        float bd = 2.25f;
        // The 3x3 block of cells covers at least 4m on every side of pos. That is more than the
        // 1.5m radius, so a box just over a cell edge is still found.
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
        {
            if (!grid.TryGetValue(Key(cx + dx, cz + dz), out List<ResourceScriptV2> l)) continue;
            for (int i = l.Count - 1; i >= 0; i--)
            {
                ResourceScriptV2 r = l[i];
                // Dead entries are removed from the grid here, so cells shrink over time without a
                // rebuild.
                if (r == null || r.WasCollected) { l.RemoveAt(i); continue; }
                if (!r.gameObject.activeInHierarchy || r.destructionRequested) continue;
                // Height is ignored. Peers can disagree on a box's y, so only the horizontal
                // distance is compared.
                Vector3 d = r.transform.position - pos; d.y = 0;
                float m = d.sqrMagnitude;
                if (m < bd) { bd = m; best = r; }
            }
        }
        return best;
    }

    [HarmonyPatch(typeof(ResourceScriptV2), "HarvestInternal")]
    private static class Patch_Harvest
    {
        [HarmonyPrefix]
        private static void Prefix(ResourceScriptV2 __instance, out Vector3 __state, bool __runOriginal)
        {
            // NaN in x marks "don't report". The Postfix sends only when the Prefix recorded a
            // real position.
            __state = new Vector3(float.NaN, 0, 0);
            // Breaks replayed by Break() set applying, so they are never echoed back onto the
            // network.
            if (applying || !__runOriginal || __instance == null) return;
            try
            {
                // The position is taken before the original runs, because after the harvest the
                // object may already be destroyed.
                if (!__instance.destructionRequested) __state = __instance.transform.position;
            }
            catch { }
        }

        [HarmonyPostfix]
        private static void Postfix(ResourceScriptV2 __instance, Vector3 __state)
        {
            if (applying || float.IsNaN(__state.x)) return;
            bool gone = true;
            // If the check throws, gone stays true, so a box that can no longer be read is still
            // reported.
            try { gone = __instance == null || __instance.WasCollected || __instance.destructionRequested || !__instance.gameObject.activeInHierarchy; }
            catch { }
            // A harvest that leaves the box alive and active sends nothing. Only a box that
            // actually disappeared counts.
            if (gone) LocalBroke(__state);
        }
    }

    /// <summary>This peer's box was lost at pos (from the patch above).</summary>
    public static void LocalBroke(Vector3 pos)
    {
        // With no human peers there is nobody to tell, so nothing is queued.
        if (applying || !InRun || Session.HumanCount == 0) return;
        outbox.Add(pos); // flushes in Tick (coalesced, one reliable packet per <=100)
    }

    public static void Tick()
    {
        // Breaks queued outside a run are dropped, not carried into the next one.
        if (!InRun) { if (outbox.Count > 0) outbox.Clear(); return; }
        float now = Time.unscaledTime;

        if (outbox.Count > 0 && now >= sendT)
        {
            sendT = now + 0.1f;
            // Each packet holds at most 100 positions because the count is sent as a u16. Any
            // remainder goes out 0.1 seconds later.
            int n = Mathf.Min(outbox.Count, 100);
            // u16 count, then the positions
            var w = new W(Msg.ResBreak, Session.MyId);
            w.b.Write((ushort)n);
            for (int i = 0; i < n; i++) w.V3(outbox[i]);
            outbox.RemoveRange(0, n);
            byte[] pl = w.Bytes();
            // The host sends to all peers directly. A client sends to the host, which relays it in
            // Handle.
            if (Session.IsHost) Session.Broadcast(pl, true, 255, true);
            else Session.ToHost(pl, true);
            Sent += n;
        }

        if (waiting.Count > 0 && now >= retryT)
        {
            retryT = now + 2f;
            // The grid is rebuilt at most every 15 seconds during retries, so boxes that spawned
            // after the last build can be matched.
            if (now - gridT > 15f) BuildGrid();
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                var (pos, t) = waiting[i];
                ResourceScriptV2 r = Find(pos);
                if (r != null) { Break(r); waiting.RemoveAt(i); continue; }
                // A report still unmatched after 20 seconds is dropped and counted as missed.
                if (now - t > 20f)
                {
                    waiting.RemoveAt(i);
                    Missed++;
                    if (Mod.TestLog && Missed <= 15) Mod.Log.Msg($"RESMISS {pos} nearest={NearestAny(pos)}");
                }
            }
        }
    }

    public static void Handle(byte from, R r, byte[] raw)
    {
        // The host relays before checking the sender or run state, so other clients get the packet
        // even when this peer ignores it.
        if (Session.IsHost) Session.Broadcast(raw, true, from, true);
        // The host's relay also reaches the original sender, so a peer's own report is skipped
        // here.
        if (from == Session.MyId || !InRun) return;
        int n = r.b.ReadUInt16();
        float now = Time.unscaledTime;
        for (int i = 0; i < n; i++)
        {
            Vector3 pos = r.V3();
            Recv++;
            ResourceScriptV2 res = Find(pos);
            // The waiting queue is capped at 500. Reports past the cap are dropped without being
            // counted as missed.
            if (res != null) Break(res);
            else if (waiting.Count < 500) waiting.Add((pos, now));
        }
    }

    /// <summary>Run the game's own break code from a remote position. healsOnDestroy/
    /// nitroOnDestroy/itemMagnetOnDestroy are flipped off first so only the breaker's own
    /// vehicle ever heals/speeds-up/magnets from a crate - everyone sees the same effect,
    /// exactly one vehicle gets it.</summary>
    private static void Break(ResourceScriptV2 r)
    {
        // The original flags are saved first so they can be restored if the box survives the
        // harvest.
        bool heals = r.healsOnDestroy, nitro = r.nitroOnDestroy, magnet = r.itemMagnetOnDestroy;
        applying = true;
        try
        {
            r.healsOnDestroy = false;
            r.nitroOnDestroy = false;
            r.itemMagnetOnDestroy = false;
            // addToCrateCount is false, so a remote break does not count toward this player's own
            // crate tally.
            r.HarvestInternal(runDestroyEffects: true, addToCrateCount: false);
            Applied++;
        }
        catch (System.Exception e) { Mod.Log.Warning("resource: " + e.Message); }
        finally
        {
            applying = false;
            // The flags are restored only when the object still exists. Writing to a collected
            // object would throw.
            try { if (r != null && !r.WasCollected) { r.healsOnDestroy = heals; r.nitroOnDestroy = nitro; r.itemMagnetOnDestroy = magnet; } } catch { }
        }
    }

    public static bool Applying => applying;

    /// <summary>Nearest active crate within r of pos - the in-game AI's eyes.</summary>
    public static ResourceScriptV2 Nearest(Vector3 pos, float r)
    {
        // Nearest tolerates a grid up to 120 seconds old. It is polled often, so rebuilding would
        // cost more.
        if (grid == null || Time.unscaledTime - gridT > 120f) BuildGrid();
        // The search reach grows with r. With r = 10, reach is 3, which scans a 7x7 block of
        // cells.
        int reach = Mathf.CeilToInt(r / Cell);
        int cx = Mathf.FloorToInt(pos.x / Cell), cz = Mathf.FloorToInt(pos.z / Cell);
        ResourceScriptV2 best = null;
        float bd = r * r;
        for (int dx = -reach; dx <= reach; dx++) for (int dz = -reach; dz <= reach; dz++)
            if (grid.TryGetValue(Key(cx + dx, cz + dz), out List<ResourceScriptV2> l))
                foreach (var o in l)
                {
                    if (o == null || o.WasCollected || !o.gameObject.activeInHierarchy || o.destructionRequested) continue;
                    Vector3 d = o.transform.position - pos; d.y = 0;
                    float m = d.sqrMagnitude;
                    if (m < bd) { bd = m; best = o; }
                }
        return best;
    }

    /// <summary>An in-game AI driving over a crate. Breaks the game's own object and queues the
    /// position so every human sees the same box pop.
    ///
    /// ORDER MATTERS: position + live-check BEFORE the break, and only send if the box was
    /// still there to break.</summary>
    public static bool BotTake(ResourceScriptV2 r)
    {
        // BotTake returns false without queuing anything when the box is already gone, so no peer
        // is sent a break that never happened.
        if (r == null || r.WasCollected || r.destructionRequested || !r.gameObject.activeInHierarchy) return false;
        Vector3 pos = r.transform.position;
        Break(r);
        // The position is queued directly because Break sets applying, which stops the Harvest
        // patch from reporting it.
        outbox.Add(pos);
        return true;
    }

    private static string NearestAny(Vector3 pos)
    {
        ResourceScriptV2 best = null; float bd = 1e9f;
        foreach (var r in Object.FindObjectsOfType<ResourceScriptV2>(true))
        {
            if (r == null) continue;
            float d = (r.transform.position - pos).magnitude;
            if (d < bd) { bd = d; best = r; }
        }
        return best == null ? "none" : $"{bd:F2}m {best.name} active={best.gameObject.activeInHierarchy} req={best.destructionRequested}";
    }
}
