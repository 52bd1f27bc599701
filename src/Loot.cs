using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace WanderNet;

// Shared xp / gold / relic / tier loot, and shared chests.
//
// GM.AddProgress / AddSilverOnPickup / AddNewArtifact run only on the machine that picked
// the thing up. With ShareLoot on, each gain is sent to the others and applied there.
// ShareLoot is off by default. Tier upgrades are always sent by the host.
public static class Loot
{
    // Shares progression between players. Off by default.
    public static bool ShareLoot = false;

    // true while WE are applying a received value, so our own calls don't echo back.
    public static bool Applying;

    // Counters shown in the hub diag.
    public static int SentXp;
    public static int SentGold;
    public static int SentRelic;
    public static int SentTier;
    public static int Recv;

    public static int ChestsShown;
    public static int ChestsGone;

    private static float scanT;
    private static float roundT;
    // A chest already sitting where a scene loads is a level chest the host adds itself.
    // Only chests that APPEAR mid-run (kamikaze / zombie / cultist deaths) are ours to copy.
    private static bool baseline;
    // Only while a gameplay round is running in the main scene.
    private static bool InRun =>
        Session.Active && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted;

    /// <summary>
    /// Sends one loot message of the given kind. A host with no human players has no one to tell,
    /// so nothing is built. A guest sends only to the host, which relays it on.
    /// </summary>
    private static void Send(byte kind, Action<BinaryWriter> body)
    {
        if (!Session.Active || (Session.HumanCount == 0 && Session.IsHost))
        {
            return;
        }
        var w = new W(Msg.Loot, Session.MyId);
        w.b.Write(kind);
        body(w.b);
        var data = w.Bytes();
        if (Session.IsHost)
        {
            Session.Broadcast(data, reliable: true);
        }
        else
        {
            Session.ToHost(data, true);
        }
    }

    public static void Handle(byte from, R r, byte[] raw)
    {
        // The host re-broadcasts what a guest collected, or the other guests never hear of it.
        if (Session.IsHost)
        {
            // The relay runs before the scene and self checks, so a guest's message reaches the
            // others even while the host is between scenes.
            Session.Broadcast(raw, reliable: true, exceptId: from);
        }
        // Our own messages coming back, and anything arriving outside the main scene or before GM
        // exists, are dropped unapplied.
        if (from == Session.MyId || GM.gm == null || Sync.Scene != "MAIN SCENE")
        {
            return;
        }
        var kind = r.b.ReadByte();
        Recv++;
        var gm = GM.gm;
        // This is set before the switch, so the patched Add* calls below see it and do not send
        // the value out again. It is cleared in finally, even if a read throws.
        Applying = true;
        try
        {
            switch (kind)
            {
                case 1: gm.AddProgress(r.b.ReadSingle()); break;
                // Gold is added to the field directly rather than through AddSilver, so Patch_Gold
                // never fires for received gold.
                case 2: gm.collectedSilver += r.b.ReadSingle(); break;
                case 3: gm.AddNewArtifact(r.b.ReadBoolean()); break;
                case 4:
                    var doubleUp = r.b.ReadBoolean();
                    var divine = r.b.ReadBoolean();
                    // Ignore a tier that arrives within 5s of the last one.
                    if (Time.unscaledTime - lastTierT > 5f)
                    {
                        lastTierT = Time.unscaledTime;
                        gm.AddVehicleUpgrade(doubleUp, divine);
                    }
                    break;
                case 10: ChestSpawned(r); break;
                case 11: ChestTaken(r.V3()); break;
            }
        }
        catch (Exception e)
        {
            Mod.Log.Warning($"loot {kind}: {e.Message}");
        }
        finally
        {
            Applying = false;
        }
    }

    // ---------- xp / gold / relic ----------

    [HarmonyPatch(typeof(GM), "AddProgress")]
    private static class Patch_Xp
    {
        /// <summary>
        /// The original AddProgress is skipped entirely while Res.Applying is set, and that skip
        /// does not depend on ShareLoot.
        /// </summary>
        private static bool Prefix() => !Res.Applying;
        private static void Postfix(float __0)
        {
            // Only positive xp is shared. A zero or negative call sends nothing.
            if (ShareLoot && !Applying && !Res.Applying && InRun && __0 > 0f)
            {
                SentXp++;
                Send(1, b => b.Write(__0));
            }
        }
    }

    [HarmonyPatch(typeof(AddSilverOnPickup), "AddSilver")]
    private static class Patch_Gold
    {
        /// <summary>
        /// The gold gained is the change in collectedSilver across the call, not the argument. A
        /// call that adds nothing sends nothing.
        /// </summary>
        private static void Prefix(out float __state) => __state = GM.gm != null ? GM.gm.collectedSilver : 0f;
        private static void Postfix(float __state)
        {
            if (!ShareLoot || Applying || !InRun)
            {
                return;
            }
            var got = GM.gm.collectedSilver - __state;
            if (got > 0f)
            {
                SentGold++;
                Send(2, b => b.Write(got));
            }
        }
    }

    [HarmonyPatch(typeof(GM), "AddNewArtifact")]
    private static class Patch_Relic
    {
        private static void Postfix(bool __0)
        {
            if (!ShareLoot || Applying || !InRun)
            {
                return;
            }
            SentRelic++;
            Session.L("Got a relic - everyone gets a relic pick");
            Send(3, b => b.Write(__0));
        }
    }

    [HarmonyPatch(typeof(GM), "AddVehicleUpgrade")]
    private static class Patch_Tier
    {
        private static void Postfix(bool __0, bool __1)
        {
            // Only the host sends tiers, and it does so whether or not ShareLoot is on.
            if (Applying || !Session.IsHost || !InRun)
            {
                return;
            }
            lastTierT = Time.unscaledTime;
            SentTier++;
            Send(4, b => { b.Write(__0); b.Write(__1); });
        }
    }

    // Hear when someone opens a chest at all, copy or original, so it goes for everyone.
    [HarmonyPatch(typeof(ArtifactChest), "Absorb")]
    private static class Patch_ChestOpened
    {
        private static void Prefix(ArtifactChest __instance, out Vector3 __state)
        {
            // The position is captured before Absorb runs, because the chest may be destroyed
            // during the call. A null instance sends Vector3.zero.
            __state = __instance != null ? __instance.transform.position : Vector3.zero;
        }
        private static void Postfix(Vector3 __state)
        {
            // Don't echo an opening we are applying ourselves.
            if (Applying || !InRun)
            {
                return;
            }
            Session.L("Opened a chest - it's gone for everyone");
            Send(11, b => { b.Write(__state.x); b.Write(__state.y); b.Write(__state.z); });
        }
    }

    // ---------- shared chests ----------

    public static void OnSceneLoaded()
    {
        // Pointers from the old scene could be reused by new objects, so every chest set is reset
        // on each load.
        knownChests.Clear();
        baseline = false;
        taken.Clear();
    }

    public static void Tick()
    {
        // Only the host scans for chests. Leaving the run resets the baseline, so the next round
        // starts by recording its level chests.
        if (!Session.IsHost || !InRun || Session.HumanCount == 0)
        {
            if (!InRun)
            {
                baseline = false;
            }
            return;
        }
        var now = Time.unscaledTime;
        if (now < scanT)
        {
            return;
        }
        // Chests are scanned every 0.5s. For example, if a scan runs at t=10.0, nothing happens
        // until t=10.5.
        scanT = now + 0.5f;
        Registry.SeedOnce();
        var all = Registry.Chests.Items;
        if (!baseline)
        {
            // The first scan of a run only records the chests already present, and sends nothing.
            baseline = true;
            foreach (var c in all)
            {
                if (c != null)
                {
                    knownChests.Add(c.Pointer);
                }
            }
            return;
        }
        foreach (var c in all)
        {
            if (c == null || knownChests.Contains(c.Pointer))
            {
                continue;
            }
            // Claim the pointer BEFORE skipping anything, so a chest is never described twice.
            knownChests.Add(c.Pointer);
            // A chest can already be collected by the time the scan first sees it.
            if (c.absorbed)
            {
                continue;
            }
            // The name is stripped so it matches the prefab name that ChestSpawned searches for.
            // For example, "Chest(Clone)" becomes "Chest".
            var name = c.gameObject.name.Replace("(Clone)", "").Trim();
            var p = c.transform.position;
            var rot = c.transform.eulerAngles.y;
            var rare = c.rare;
            Send(10, b => { b.Write(name); b.Write(p.x); b.Write(p.y); b.Write(p.z); b.Write(rot); b.Write(rare); });
            Mod.Log.Msg($"Chest appeared ({name}) - sent to the others");
        }
    }

    private static readonly HashSet<nint> knownChests = new();
    private static readonly Dictionary<string, GameObject> chestPrefabs = new();

    // Chests opened elsewhere, so a late spawn message doesn't bring them back.
    private static readonly List<(Vector3 pos, float t)> taken = new();

    private static void ChestSpawned(R r)
    {
        var name = r.b.ReadString();
        var pos = r.V3();
        var rot = r.b.ReadSingle();
        // The rare flag is read only to advance the stream. It is not applied.
        r.b.ReadBoolean(); // rare
        // Already have one next to it (we loaded the same level ourselves).
        if (FindChest(pos, 2f) != null)
        {
            return;
        }
        // A chest at this spot was opened within the last minute.
        foreach (var (p, t) in taken)
        {
            // The 9f is 3 units squared, and it compares full 3D distance, unlike FindChest.
            if ((p - pos).sqrMagnitude < 9f && Time.unscaledTime - t < 60f)
            {
                return;
            }
        }
        // A failed lookup is cached as null, and the null retriggers the search on the next
        // message for that name.
        if (!chestPrefabs.TryGetValue(name, out var prefab) || prefab == null)
        {
            prefab = null;
            foreach (var c in Resources.FindObjectsOfTypeAll<ArtifactChest>())
            {
                // A prefab is an asset with no valid scene. This rules out live chests in the
                // level.
                if (c != null && !c.gameObject.scene.IsValid() && c.gameObject.name == name)
                {
                    prefab = c.gameObject;
                    break;
                }
            }
            chestPrefabs[name] = prefab;
        }
        if (prefab == null)
        {
            Mod.Log.Warning($"no chest prefab {name}");
            return;
        }
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, rot, 0f));
        // The prefab may be stored inactive, so the copy is activated explicitly.
        go.SetActive(true);
        ChestsShown++;
    }

    private static ArtifactChest FindChest(Vector3 pos, float r)
    {
        ArtifactChest best = null;
        // The radius shrinks to each closer hit, so the nearest open chest within r on the XZ
        // plane is returned.
        var rr = r * r;
        foreach (var c in Registry.Chests.Items)
        {
            if (c == null || c.absorbed)
            {
                continue;
            }
            var d = c.transform.position - pos;
            d.y = 0;
            if (d.sqrMagnitude < rr)
            {
                rr = d.sqrMagnitude;
                best = c;
            }
        }
        return best;
    }

    // Someone else opened a chest. Remove our copy of it, so it can't be
    // opened twice and thereby give one player double loot.
    private static void ChestTaken(Vector3 pos)
    {
        // Only the last 50 openings are remembered, with the oldest dropped first.
        taken.Add((pos, Time.unscaledTime));
        if (taken.Count > 50)
        {
            taken.RemoveAt(0);
        }
        var c = FindChest(pos, 3f);
        if (c == null)
        {
            Mod.Log.Msg($"Chest at {pos} was opened by someone else (no copy here)");
            return;
        }
        // Marking the chest absorbed before Destroy hides it from FindChest and the Tick scan in
        // the same frame, since Destroy is deferred.
        c.absorbed = true;
        UnityEngine.Object.Destroy(c.gameObject);
        ChestsGone++;
    }

    public static string Report() =>
        $" || loot xp={SentXp} gold={SentGold} relic={SentRelic} tier={SentTier} recv={Recv} chests shown={ChestsShown} gone={ChestsGone}";

    /// <summary>
    /// The value starts at -100, so the first tier received is never blocked by the 5s window.
    /// </summary>
    private static float lastTierT = -100f;
}
