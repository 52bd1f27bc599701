using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

public static class Registry
{
    /// <summary>Pointer-keyed so live dynamically-spawned instances aren't missed. Always pair a
    /// lookup with a null/wasDestroyed check on the returned item.</summary>
    public class Set<T> where T : Component
    {
        private readonly System.Collections.Generic.List<T> list = new System.Collections.Generic.List<T>();
        private readonly System.Collections.Generic.HashSet<nint> ptrs = new System.Collections.Generic.HashSet<nint>();
        public void Add(T c)
        {
            // The pointer set keeps Add idempotent, so a patch hit and a later Seed of the same
            // object store it only once.
            if (c != null && ptrs.Add(c.Pointer)) list.Add(c);
        }

        // List items can have died since they were added (Unity fake-nulls). Prune in place
        // rather than handing consumers a live list of corpses.
        private float pruneT;

        /// <summary>Live instances. Returns the tracked list itself (no copy).
        /// Do NOT retain the returned reference across ticks; callers enumerate immediately.</summary>
        public System.Collections.Generic.List<T> Items
        {
            get
            {
                if (Time.unscaledTime >= pruneT)
                {
                    // The prune runs at most once every 3 seconds of real time. Reads in between
                    // may still return dead entries, so callers keep their own null check.
                    pruneT = Time.unscaledTime + 3f;
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        T c = list[i];
                        if (c == null || c.WasCollected) list.RemoveAt(i);
                    }
                    // The pointer set is rebuilt from the survivors, so a pointer reused by a new
                    // object after the old one died can be added again.
                    ptrs.Clear();
                    foreach (T c in list) ptrs.Add(c.Pointer);
                }
                return list;
            }
        }

        public void Seed()
        {
            // Passing true includes inactive objects, so boxes or chests that are currently
            // disabled are tracked too.
            foreach (T c in Object.FindObjectsOfType<T>(true)) Add(c);
        }
    }

    public static readonly Set<ArtifactChest> Chests = new Set<ArtifactChest>();
    public static readonly Set<HealthStation> Stations = new Set<HealthStation>();
    public static readonly Set<VehicleUpgradePickup> Upgrades = new Set<VehicleUpgradePickup>();
    public static readonly Set<MaxHealthBonus> Bonuses = new Set<MaxHealthBonus>();
    public static readonly Set<ResourceScriptV2> Resources = new Set<ResourceScriptV2>();
    public static readonly Set<ResourceScriptV2> HealthBoxes = new Set<ResourceScriptV2>();
    private static string seededScene = "";

    public static void SeedOnce()
    {
        // Seeding runs only once per scene name. OnSceneLoaded clears the stored name so the next
        // call seeds again.
        if (seededScene == Sync.Scene) return;
        seededScene = Sync.Scene;
        try
        {
            Chests.Seed(); Stations.Seed(); Upgrades.Seed(); Bonuses.Seed(); Resources.Seed();
            // Health boxes are a subset of Resources. This sweep picks up those found by Seed,
            // which the Start patch never saw.
            foreach (ResourceScriptV2 r in Resources.Items) if (r.IsHealthBox) HealthBoxes.Add(r);
        }
        catch (System.Exception e) { Mod.Log.Warning("registry seed: " + e.Message); }
    }

    public static void OnSceneLoaded()
    {
        seededScene = "";
        upgT = 0f;
    }

    /// <summary>Vehicle-upgrade pads, re-seeded on a slow timer.</summary>
    private static float upgT;
    public static System.Collections.Generic.List<VehicleUpgradePickup> UpgradeItems()
    {
        if (Time.unscaledTime >= upgT)
        {
            // FindObjectsOfType is costly, so upgrade pads are re-seeded at most every 20 seconds.
            // Pads spawned in between show up on the next pass.
            upgT = Time.unscaledTime + 20f;
            try { Upgrades.Seed(); } catch { }
        }
        return Upgrades.Items;
    }

    [HarmonyPatch(typeof(ArtifactChest), "Awake")] private static class Track_ChestAwake { [HarmonyPostfix] private static void Postfix(ArtifactChest __instance) { Chests.Add(__instance); } }
    [HarmonyPatch(typeof(HealthStation), "Start")] private static class Track_StationStart { [HarmonyPostfix] private static void Postfix(HealthStation __instance) { Stations.Add(__instance); } }
    // Upgrade pads have no spawn patch; they are found with a seed instead.
    [HarmonyPatch(typeof(MaxHealthBonus), "Start")] private static class Track_BonusStart { [HarmonyPostfix] private static void Postfix(MaxHealthBonus __instance) { Bonuses.Add(__instance); } }
    [HarmonyPatch(typeof(ResourceScriptV2), "Start")] private static class Track_ResourceStart { [HarmonyPostfix] private static void Postfix(ResourceScriptV2 __instance)
    {
        Resources.Add(__instance);
        // IsHealthBox is read inside a try so a failure there never stops the object from staying
        // in Resources.
        try { if (__instance.IsHealthBox) HealthBoxes.Add(__instance); } catch { }
    } }
}
