using HarmonyLib;

namespace WanderNet;

// While the arcade is on, the loaded save and the loadout get everything unlocked.

[HarmonyPatch(typeof(Il2Cpp.SaveLoad), "Load")]
internal static class Arcade_UnlockOnLoad {
    // a fresh read of the player's file gets topped up on the spot
    static void Postfix(Il2Cpp.SaveLoad __instance) {
        // Runs after the file is read, so the unlocks are added on top of what was loaded.
        if (Arcade.On) try { Armory.UnlockAll(__instance.saveGame); } catch { /* cannot break loading */ }
    }
}
[HarmonyPatch(typeof(Il2Cpp.Loadout), "OnEnable")]
internal static class Arcade_UnlockOnLoadout {
    // top up right before the loadout becomes visible
    static void Prefix() { if (Arcade.On) Armory.UnlockAllNow(); }
}
