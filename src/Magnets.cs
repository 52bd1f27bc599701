/*
 * On the host, while a round runs in the main scene, this rescans for unabsorbed magnets every
 * 1.5s and checks them every 0.2s against each player in Session.Players that has a proxy vehicle.
 * The first player within 7m on the ground plane claims a magnet, and the host destroys it. For a
 * bot, BotPull despawns the coins within 200m of it. For a guest, a Magnet message is sent, and
 * the guest's Handle plays the effect on its own vehicle. Patch_MagnetLog works on its own: it
 * records coins and gold at each absorb and logs them again from its Tick.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WanderNet;

// Magnets on the host picked up by a guest or a bot.
//
// The host watches every magnet and, when a remote vehicle reaches one, destroys it.
// A bot gets the coins around it pulled in; a guest is told to play the magnet effect
// on its own vehicle.
public static class Magnets
{
    private const float PickRange = 7f;
    private const float BotPullRange = 200f;
    private static float scanT;
    private static float checkT;
    public static int ForGuests;
    public static int ForBots;
    public static int BotCoins;
    public static int GuestPulls;

    /// <summary>
    /// Dropping the old scene's magnets and zeroing scanT makes the next Tick rescan at once
    /// instead of waiting out the 1.5s timer.
    /// </summary>
    public static void OnSceneLoaded() { list.Clear(); scanT = 0; }

    private static readonly List<Magnet> list = new();

    public static void Tick()
    {
        if (!Session.IsHost || Session.Players.Count == 0 || Sync.Scene != "MAIN SCENE" || GM.gm == null || !GM.gm.gameplayRoundStarted)
        {
            return;
        }
        var now = Time.unscaledTime;
        // The full scene search is the expensive part, so it runs at most every 1.5s; the distance
        // checks below reuse the cached list in between.
        if (now >= scanT)
        {
            scanT = now + 1.5f;
            list.Clear();
            try
            {
                foreach (var m in Object.FindObjectsOfType<Magnet>())
                {
                    if (m != null && !m.absorbed)
                    {
                        list.Add(m);
                    }
                }
            }
            catch
            {
            }
        }
        // With nothing cached there is nothing to check; otherwise the proximity pass is limited
        // to once every 0.2s.
        if (list.Count == 0 || now < checkT)
        {
            return;
        }
        checkT = now + 0.2f;
        foreach (var m in list)
        {
            try
            {
                // The cached list can be up to 1.5s old, so a magnet may have been collected,
                // absorbed or deactivated since the scan.
                if (m == null || m.WasCollected || m.absorbed || !m.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var mp = m.transform.position;
                foreach (var pl in Session.Players.Values)
                {
                    var vm = Proxies.Of(pl.id);
                    if (vm == null)
                    {
                        continue;
                    }
                    // Height is ignored and squared distances are compared with 49 (7²). A proxy
                    // 5m east and 5m north gives 50, so it is just out of range.
                    var dd = vm.transform.position - mp;
                    dd.y = 0;
                    if (dd.sqrMagnitude > PickRange * PickRange)
                    {
                        continue;
                    }
                    // Whoever reaches it first owns it.
                    m.absorbed = true;
                    // absorbed is already set, so later checks skip this magnet even if
                    // SelfDestroy throws and the fallback Destroy takes a frame.
                    try { m.SelfDestroy(); }
                    catch { Object.Destroy(m.gameObject); }
                    if (pl.bot)
                    {
                        var n = BotPull(vm.transform.position);
                        ForBots++;
                        Session.L($"{pl.name} picked up a magnet ({n} coins pulled in)");
                    }
                    else
                    {
                        // The message has only a header with id 0; receiving it alone tells the
                        // guest to run Handle.
                        var d = new W(Msg.Magnet, 0).Bytes();
                        Net.Send(pl.peer, reliable: true, d, d.Length);
                        ForGuests++;
                        Session.L($"{pl.name} picked up a magnet");
                    }
                    // Stop at the first player in range so one magnet goes to one player only.
                    break;
                }
            }
            catch (System.Exception e)
            {
                Mod.Log.Warning("magnet: " + e.Message);
            }
        }
    }

    // Pull in the coins around a bot that picked up a magnet.
    private static int BotPull(Vector3 at)
    {
        var pulled = 0;
        try
        {
            var gm = GM.gm;
            // The collector comes from the host's own vehicle Harvester, with any ItemCollectorV2
            // in the scene as a fallback.
            var harvester = gm.vm != null ? gm.vm.GetComponentInChildren<Harvester>(true) : null;
            var collector = harvester != null ? harvester.icv2 : null;
            if (collector == null)
            {
                collector = Object.FindObjectOfType<ItemCollectorV2>();
            }
            // This first pass only gathers numbers for the test log and changes nothing.
            var near = 0;
            var nearest = 9999f;
            foreach (var it in gm.am.allCoinsInGame)
            {
                if (it == null || it.WasCollected)
                {
                    continue;
                }
                var d = it.transform.position - at;
                d.y = 0;
                nearest = Mathf.Min(nearest, d.magnitude);
                if (d.magnitude <= BotPullRange)
                {
                    near++;
                }
            }
            if (Mod.TestLog)
            {
                Mod.Log.Msg($"bot magnet: harvester={harvester != null} collector={collector != null} coins={gm.am.allCoinsInGame.Count} within {BotPullRange}m={near} nearest={nearest:0}");
            }
            if (collector == null)
            {
                return 0;
            }
            // Coins in range are gathered first, so the loop over allCoinsInGame finishes before
            // any coin is despawned.
            var batch = new List<ItemV2>();
            foreach (var it in gm.am.allCoinsInGame)
            {
                if (it == null || it.WasCollected)
                {
                    continue;
                }
                var d = it.transform.position - at;
                d.y = 0;
                if (d.sqrMagnitude > BotPullRange * BotPullRange)
                {
                    continue;
                }
                batch.Add(it);
            }
            foreach (var it in batch)
            {
                try
                {
                    // collector.GetItemValue is called only when ShareLoot is on; either way the
                    // coin is despawned and counted. A coin that throws is skipped and not
                    // counted.
                    if (Loot.ShareLoot)
                    {
                        collector.GetItemValue(it);
                    }
                    it.DespawnSuppressedPickup();
                    pulled++;
                }
                catch
                {
                }
            }
            BotCoins += pulled;
        }
        catch (System.Exception e)
        {
            Mod.Log.Warning("bot magnet: " + e.Message);
        }
        return pulled;
    }

    // Host said a guest's magnet just fired: same feedback pop, locally. DriveFeedback
    // acts on the VM of whatever it is on, so look it up on the GUEST's own vehicle.
    public static void Handle()
    {
        try
        {
            // Handle runs on the guest, so this is the guest's own vehicle.
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null)
            {
                return;
            }
            var fb = vm.GetComponentInChildren<DriveFeedback>(true);
            if (fb == null)
            {
                fb = Object.FindObjectOfType<DriveFeedback>();
            }
            if (fb != null)
            {
                fb.StartMagnetEffect();
                GuestPulls++;
                Session.L("Magnet! Pulling in loot");
            }
        }
        catch (System.Exception e)
        {
            Mod.Log.Warning("magnet pull: " + e.Message);
        }
    }

    public static string Report() => $" || magnets guests={ForGuests} bots={ForBots} botCoins={BotCoins} pulls={GuestPulls}";
}

// Logs a magnet pickup, then the coins left and gold gained at +4s, +12s and +30s.
[HarmonyPatch(typeof(Magnet), nameof(Magnet.Absorb))]
internal static class Patch_MagnetLog
{
    private static float t0;
    private static int step;
    public static int CoinsBefore;
    private static float silver0;

    private static void Postfix()
    {
        try
        {
            var g = GM.gm;
            var am = g != null ? g.am : null;
            // -1 marks that no coin manager was available at pickup.
            CoinsBefore = am != null ? am.allCoinsInGame.Count : -1;
            silver0 = g != null ? g.collectedSilver : 0f;
            t0 = Time.unscaledTime;
            // Setting step to 1 arms Tick; another absorb restarts the sequence from the new
            // baseline.
            step = 1;
            Session.L($"Magnet picked up ({(Session.IsHost ? "host" : "guest")}) - {CoinsBefore} coins on the map");
        }
        catch
        {
        }
    }

    public static void Tick()
    {
        // Step 0 means no pickup yet; past 3, all three follow-up reports are done.
        if (step == 0 || step > 3)
        {
            return;
        }
        // marks[step] is the delay since pickup: step 1 waits 4s, step 2 waits 12s, step 3 waits
        // 30s. Index 0 is never used.
        var marks = new[] { 0f, 4f, 12f, 30f };
        if (Time.unscaledTime - t0 < marks[step])
        {
            return;
        }
        try
        {
            var g = GM.gm;
            Session.L($"Magnet +{marks[step]:F0}s: {CoinsBefore} -> {g.am.allCoinsInGame.Count} coins left, gold +{g.collectedSilver - silver0:F0}");
        }
        catch
        {
        }
        // step advances even if the log line threw, so the sequence always ends after three ticks
        // that pass their marks.
        step++;
    }
}
