/*
 * Runs a no-save sandbox mode. Enter snapshots three run-record PlayerPrefs, sets On, unlocks
 * everything and announces the state. While On, Harmony prefixes swallow SaveLoad writer calls and
 * make rerolls free, and a once-a-second tick switches AchievementManager components off. Exit
 * clears On, writes the snapshot back, closes the creative menu and reloads the save through
 * SaveLoad.Load. Only the host broadcasts; a client's Handle mirrors the host's bool by calling
 * Enter or Exit, and OnQuit restores the prefs if the process ends while On.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace WanderNet
{
    /// <summary>
    /// ARCADE MODE.
    ///
    /// On: the game's save writers are skipped (and counted), achievement managers
    /// are switched off, rerolls are free, and a few run-record PlayerPrefs are put
    /// back when arcade is left, after which the real save is reloaded. The host's
    /// state is sent to the clients, who follow it.
    /// </summary>
    public static class Arcade
    {
        public static bool On { get; private set; }
        /// <summary>
        /// Counters for the exit log line, zeroed by Enter. SkippedSteam counts AchievementManager
        /// components switched off by ArcadeAchievements.
        /// </summary>
        public static int SkippedSaves, SkippedSteam;

        /// <summary>
        /// Snapshot keyed by pref name: whether the key existed, plus its value read as int, float
        /// and string. RestorePrefs picks one of the three by key.
        /// </summary>
        static readonly Dictionary<string, (bool had, int intVal, float floatVal, string strVal)> prefs =
            new Dictionary<string, (bool, int, float, string)>();
        static readonly string[] PrefKeys = { "mostGold", "longestTime", "lastBiomeLoaded" };

        public static void Enter(string why)
        {
            // Re-entering while On must not retake the snapshot, or values written during arcade
            // would become the ones restored.
            if (On) return;
            On = true;
            SkippedSaves = SkippedSteam = 0;
            prefs.Clear();
            foreach (var k in PrefKeys)
            {
                // A key whose read throws is left out of the snapshot, so it is not restored
                // later.
                try { prefs[k] = (PlayerPrefs.HasKey(k), PlayerPrefs.GetInt(k, 0),
                                  PlayerPrefs.GetFloat(k, 0f), PlayerPrefs.GetString(k, "")); }
                catch { }
            }
            Session.L("ARCADE ON (" + why + ") - nothing is saved or uploaded until you leave arcade");
            Mod.Toast("ARCADE MODE - nothing is saved or uploaded. Press U for the creative menu.", 5f);
            Armory.UnlockAllNow();
            Broadcast();
        }

        public static void Exit(string why)
        {
            if (!On) return;
            // On is cleared first, so any save writer reached from the reload below runs normally
            // instead of being skipped by the prefixes.
            On = false;
            RestorePrefs();
            Creative.Close();
            try { var sl = SaveLoad.saveLoad; if (sl != null) sl.Load(); }
            catch (Exception e) { Mod.Log.Warning("arcade: reloading the save: " + e.Message); }
            Session.L($"ARCADE OFF ({why}) - skipped {SkippedSaves} save writes and {SkippedSteam} Steam stat/achievement calls; real save reloaded");
            Broadcast();
        }

        static void RestorePrefs()
        {
            foreach (var kv in prefs)
            {
                try
                {
                    var v = kv.Value;
                    // A key absent at Enter is deleted rather than set to a default, so a first
                    // record made in arcade leaves nothing behind.
                    if (!v.had) { PlayerPrefs.DeleteKey(kv.Key); continue; }
                    // Stored type per key: lastBiomeLoaded as string, longestTime as float, and
                    // any other snapshotted key (mostGold) as int.
                    if (kv.Key == "lastBiomeLoaded") PlayerPrefs.SetString(kv.Key, v.strVal);
                    else if (kv.Key == "longestTime") PlayerPrefs.SetFloat(kv.Key, v.floatVal);
                    else PlayerPrefs.SetInt(kv.Key, v.intVal);
                }
                catch { }
            }
            try { PlayerPrefs.Save(); } catch { }
        }

        /// <summary>At process quit: if arcade was still on, the run-record prefs
        /// are put back.</summary>
        public static void OnQuit() { if (On) RestorePrefs(); }

        /// <summary>
        /// The message is the ArcadeSet tag followed by one bool, the sender's On, which Handle
        /// reads back.
        /// </summary>
        static W ArcadeMsg() { var w = new W(Msg.ArcadeSet); w.b.Write(On); return w; }
        /// <summary>
        /// Enter and Exit call this on clients too, but only the host actually sends.
        /// </summary>
        public static void Broadcast() { try { if (Session.IsHost) Session.Broadcast(ArcadeMsg().Bytes()); } catch { } }
        /// <summary>
        /// Unlike Broadcast, this sends to the one peer whether or not this side is host.
        /// </summary>
        public static void SendTo(int peer) { try { var b = ArcadeMsg().Bytes(); Net.Send(peer, true, b, b.Length); } catch { } }
        /// <summary>
        /// Enter and Exit return early when already in the requested state, so a repeated message
        /// changes nothing.
        /// </summary>
        public static void Handle(R r) { if (r.b.ReadBoolean()) Enter("the host is in arcade"); else Exit("the host left arcade"); }
    }

    /// <summary>
    /// Il2Cpp.SaveLoad's save and archive writers, looked up by name and split by
    /// whether they return bool: when arcade is on they do nothing.
    /// </summary>
    internal static class Arcade_SaveTargets
    {
        /// <summary>
        /// Yields declared SaveLoad methods of any visibility, static or instance, whose name is
        /// listed and whose bool return matches the flag. All overloads of a name match; a name
        /// with no such method yields nothing. The split lets one patch set __result and the other
        /// not.
        /// </summary>
        public static IEnumerable<MethodBase> Of(bool returnsBool)
        {
            foreach (var n in new[] { "TryWriteSave", "SaveThis", "Save", "RequestSave",
                                      "SaveRunCheckpoint", "EndRunWriteGateAndSave", "FlushRequestedSave",
                                      "ArchiveFileCopy", "ArchiveAndDeleteFile",
                                      "ArchiveCurrentSaveAndStartFresh", "MarkLegacyRootSaveHandled",
                                      "ArchiveRemainingLegacyRootFiles" })
                foreach (var mi in typeof(SaveLoad).GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                              BindingFlags.Instance | BindingFlags.Static |
                                                              BindingFlags.DeclaredOnly))
                    if (mi.Name == n && (mi.ReturnType == typeof(bool)) == returnsBool) yield return mi;
        }
        public static void Note(MethodBase m)
        {
            // Enter resets the counter, so only the first skip of each arcade session is logged.
            Arcade.SkippedSaves++;
            if (Arcade.SkippedSaves == 1)
                Session.L("Arcade: save write skipped (" + m.Name + ") - arcade never touches your save");
        }
    }

    [HarmonyPatch]
    static class Arcade_NoSaveWritesBool
    {
        static IEnumerable<MethodBase> TargetMethods() => Arcade_SaveTargets.Of(true);
        static bool Prefix(MethodBase __originalMethod, ref bool __result)
        { if (!Arcade.On) return true; Arcade_SaveTargets.Note(__originalMethod); __result = true; return false; }
    }
    [HarmonyPatch]
    static class Arcade_NoSaveWritesVoid
    {
        static IEnumerable<MethodBase> TargetMethods() => Arcade_SaveTargets.Of(false);
        static bool Prefix(MethodBase __originalMethod)
        { if (!Arcade.On) return true; Arcade_SaveTargets.Note(__originalMethod); return false; }
    }

    /// <summary>
    /// Once a second, keeps every AchievementManager disabled while arcade is on
    /// and enabled again once it is off.
    /// </summary>
    public static class ArcadeAchievements
    {
        static float t;

        public static void Tick()
        {
            if (Time.unscaledTime < t) return;
            // Throttle of one second in unscaled time, so a timeScale of zero does not stop it.
            t = Time.unscaledTime + 1f;
            try
            {
                // The true argument includes inactive objects.
                foreach (var a in UnityEngine.Object.FindObjectsOfType<AchievementManager>(true))
                    if (a != null)
                    {
                        bool want = !Arcade.On;
                        // Only real changes are counted: each manager adds one to SkippedSteam
                        // each time it is switched off.
                        if (a.enabled != want) { a.enabled = want; if (!want) Arcade.SkippedSteam++; }
                    }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ArtifactSystem), nameof(ArtifactSystem.TrySpendReroll))]
    internal static class Arcade_InfiniteRerolls
    {
        /// <summary>
        /// While On, spending a reroll reports success and the original method never runs.
        /// </summary>
        static bool Prefix(ref bool __result) { if (!Arcade.On) return true; __result = true; return false; }
    }
    [HarmonyPatch(typeof(ArtifactSystem), nameof(ArtifactSystem.GetRerollCount))]
    internal static class Arcade_RerollCount
    {
        /// <summary>
        /// The count is raised to at least 99 while On; larger real counts pass through unchanged.
        /// </summary>
        static void Postfix(ref int __result) { if (Arcade.On && __result < 99) __result = 99; }
    }
}
