using System.Collections.Generic;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

/// <summary>Counts the live wave enemies and the loot on the ground for the performance readout
/// and the endless wave cap; in an endless game the host also removes enemies far from every
/// player once there are more than GameModes.MaxLiveEnemies, and coins nobody is near. The host
/// owns both, so its removals reach the guests through the usual despawn messages.</summary>
public static class Cleanup
{
    public static int WaveEnemies, LootOnGround, FarRemoved, LootRemoved, BotWavesSkipped;
    private static float nextT;

    public static void OnSceneLoaded()
    {
        WaveEnemies = LootOnGround = 0;
        nextT = 0f;
    }

    private static bool NearAnyone(VM own, Vector3 p)
    {
        float r = Enemies.RelevantR;
        if (own != null) { Vector3 d = own.transform.position - p; d.y = 0; if (d.sqrMagnitude < r * r) return true; }
        return Proxies.NearGuest(p, r);
    }

    public static void Tick()
    {
        var gm = GM.gm;
        if (Sync.Scene != "MAIN SCENE" || gm == null || gm.am == null) { WaveEnemies = LootOnGround = 0; return; }
        float now = Time.unscaledTime;
        if (now < nextT) return;
        nextT = now + 1f;   // once a second is plenty for counters and a cap
        var am = gm.am;
        var enemies = new List<Agent>();
        if (am.allEnemiesInGame != null)
            foreach (var a in am.allEnemiesInGame)
                if (a != null && a.enemy && a.currentHP > 0f) enemies.Add(a);
        var loot = new List<ItemV2>();
        if (am.allCoinsInGame != null)
            foreach (var it in am.allCoinsInGame)
                if (it != null) loot.Add(it);
        WaveEnemies = enemies.Count;
        LootOnGround = loot.Count;
        if (!Session.IsHost || !GameModes.IsEndless) return;

        VM own = Proxies.RealVM != null ? Proxies.RealVM : gm.vm;
        for (int i = 0; i < enemies.Count && WaveEnemies > GameModes.MaxLiveEnemies; i++)
        {
            if (NearAnyone(own, enemies[i].transform.position)) continue;
            try { enemies[i].DespawnWithDeathFeedbackNoRewards(); FarRemoved++; WaveEnemies--; }
            catch (System.Exception e) { Mod.Log.Warning("cleanup enemy: " + e.Message); }
        }
        foreach (var it in loot)
        {
            if (NearAnyone(own, it.transform.position)) continue;
            try { it.DespawnSuppressedPickup(); LootRemoved++; LootOnGround--; }
            catch (System.Exception e) { Mod.Log.Warning("cleanup loot: " + e.Message); }
        }
    }
}
