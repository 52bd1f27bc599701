/*
 * Applies one shared Harmony prefix to the upload methods of three Steam leaderboard types.
 * TargetMethods picks the targets once, when the patch is applied. Prefix then runs before each
 * call and cancels it while Arcade mode, a network session or any bot is active, counting each
 * cancelled call in Blocked.
 */
namespace WanderNet
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using MelonLoader;

    [HarmonyPatch]
    internal static class Block_LeaderboardUploads
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var result = new List<MethodBase>();
            Type[] types = new[]
            {
                typeof(Il2CppHeathen.SteamworksIntegration.LeaderboardData),
                typeof(Il2CppHeathen.SteamworksIntegration.API.Leaderboards.Client),
                typeof(Il2CppSteamworks.SteamUserStats)
            };
            foreach (var type in types)
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Special-name members, abstract methods and open generic methods are left out
                    // because they have no concrete body to patch.
                    if (method.IsSpecialName || method.IsAbstract || method.ContainsGenericParameters)
                    {
                        continue;
                    }

                    // The match ignores case, so UploadScore and uploadscore both qualify.
                    if (method.Name.IndexOf("Upload", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Names that mention Upload are still excluded if they start with get_ or
                    // contain Pending.
                    if (method.Name.StartsWith("get_") || method.Name.Contains("Pending"))
                    {
                        continue;
                    }

                    result.Add(method);
                }
            }
            try
            {
                MelonLogger.Msg("Leaderboard uploads: single player only, blocked in Arcade Mode and multiplayer (" + result.Count + " upload calls blocked)");
            }
            catch
            {
            }

            return result;
        }
        public static int Blocked;
        private static bool logged;
        private static bool Prefix(MethodBase __originalMethod)
        {
            // Returning true lets the original method run, which happens only in single-player
            // play with no bots.
            if (!Arcade.On && !Session.Active && Bots.Count <= 0)
            {
                return true;
            }

            Blocked++;
            // Only the first cancelled call is logged, which keeps the log from filling up, while
            // Blocked still counts every one.
            if (!logged)
            {
                logged = true;
                MelonLogger.Msg("Leaderboard upload skipped (" + __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + ") - uploads are off in Arcade Mode and multiplayer");
            }

            // Returning false makes Harmony skip the original method.
            return false;
        }
    }
}
