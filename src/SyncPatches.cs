using HarmonyLib;
using UnityEngine;
using Il2Cpp;

namespace WanderNet
{
    [HarmonyPatch(typeof(Il2Cpp.GM), nameof(Il2Cpp.GM.StartRound))]
    internal static class Patch_GuestStartRound
    {
        // While connected, a client doesn't start a round on its own
        // unless the host is in a round or the start was allowed.
        static bool Prefix()
        {
            // Hosts and offline play always pass this check.
            if (!Session.IsClient || Sync.AllowClientGo || Session.HostInRound) return true;
            Session.L("Blocked a round start - the host isn't in a round");
            return false;
        }
    }

    [HarmonyPatch(typeof(GM), nameof(GM.EnterMainMenu))]
    internal static class Patch_EscMenuOpen
    {
        static void Postfix()
        {
            // Only in a session in the main scene, and not while Gate.Alone holds.
            if (!Session.Active || Sync.Scene != "MAIN SCENE" || Gate.Alone) return;
            Sync.EscMenuOpen = true;
            // any leftover zero time scale gets put back
            if (Time.timeScale < 0.05f) Time.timeScale = 1f;
            // the pause screen counts as gameplay
            try { if (GM.gm != null && !GM.gm.gameplayRoundStarted) GM.gm.gameplayRoundStarted = true; }
            catch { }
        }
    }

    [HarmonyPatch(typeof(GM), nameof(GM.ExitMainMenu))]
    internal static class Patch_EscMenuClose
    {
        static void Postfix() { Sync.EscMenuOpen = false; }
    }
}
