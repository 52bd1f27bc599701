/*
 * Patches the GM focus-loss and application-pause handlers with a shared prefix, so that the
 * vanilla handlers are skipped while a session is active and run normally otherwise.
 */
using System;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace WanderNet;

public static class FocusHooks
{
    public static bool Installed;
    public static void Install()
    {
        // Installed is set before patching, so a second call does nothing, and an install that
        // throws is not retried.
        if (Installed) return; Installed = true;
        try
        {
            var h = new Harmony("WanderNet.FocusHooks");
            // Skip is private static, so the lookup needs the NonPublic and Static flags.
            var skip = new HarmonyMethod(typeof(FocusHooks).GetMethod(nameof(Skip),
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static));
            h.Patch(typeof(GM).GetMethod("HandleFocusLoss"), prefix: skip);
            h.Patch(typeof(GM).GetMethod("OnApplicationPause"), prefix: skip);
            Session.L("Co-op: alt-tab no longer pauses the game");
        }
        catch (Exception e) { Mod.Log.Warning("focus hooks: " + e.Message); }
    }
    // While a session is active, the vanilla focus and pause handlers are skipped.
    private static bool Skip() => !Session.Active;
}
