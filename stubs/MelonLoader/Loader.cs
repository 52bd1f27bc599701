// Stand-in for the mod loader's core (stand-in only): finds melons in <game>/Mods/, patches and registers them, and runs their callbacks.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class Loader
    {
        public static int PatchErrors { get; private set; }

        public static void Start(string gameRoot)
        {
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(gameRoot);
            MelonLogger.OpenFile(Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Latest.log"));
            MelonLogger.Write(null, null, "MelonLoader (stand-in) starting; game root: " + MelonEnvironment.GameRootDirectory);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
                Each(m => m.OnSceneWasLoaded(scene.buildIndex, scene.name));
            Directory.CreateDirectory(MelonEnvironment.ModsDirectory);
            var dlls = Directory.GetFiles(MelonEnvironment.ModsDirectory, "*.dll");
            Array.Sort(dlls, StringComparer.Ordinal);
            foreach (var dll in dlls) Load(dll);
            MelonLogger.Write(null, null, $"{MelonMod.RegisteredMelons.Count} Mod(s) loaded.");
            // Only OnInitializeMelon runs at startup in this stub, while the real loader also
            // calls OnEarlyInitializeMelon before it and OnLateInitializeMelon after it.
            Each(m => m.OnInitializeMelon());
        }

        static void Load(string path)
        {
            Assembly asm;
            try { asm = Assembly.LoadFrom(path); }
            catch (Exception e) { MelonLogger.Write(null, "ERROR", $"Failed to load assembly {path}: {e.Message}"); return; }
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || info.SystemType == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
            { MelonLogger.Write(null, "ERROR", $"No valid MelonInfo attribute in {Path.GetFileName(path)}"); return; }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.MelonAssembly = asm;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(asm.FullName);
            MelonMod.registered.Add(mod);
            MelonLogger.Write(null, null, $"Melon Assembly loaded: '{path}'");
            MelonLogger.Write(null, null, $"{info.Name} v{info.Version}" + (string.IsNullOrEmpty(info.Author) ? "" : " by " + info.Author));
            // As Harmony's PatchAll(assembly) does, one class processor per type; each failure is logged.
            int classes = 0, errors = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(asm))
            {
                try { if (mod.HarmonyInstance.CreateClassProcessor(type).Patch()?.Count > 0) classes++; }
                catch (Exception e)
                {
                    errors++;
                    MelonLogger.Write(info.Name, "ERROR", $"Harmony patch failed in {type.FullName}: {(e.InnerException ?? e).Message}");
                }
            }
            PatchErrors += errors;
            MelonLogger.Write(info.Name, null, $"Harmony: {classes} patch classes applied, {mod.HarmonyInstance.GetPatchedMethods().Count()} methods patched, {errors} errors");
        }

        static void Each(Action<MelonMod> call)
        {
            foreach (var m in MelonMod.RegisteredMelons.ToArray())
            {
                try { call(m); }
                catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
            }
        }

        public static void Update() => Each(m => m.OnUpdate());
        public static void LateUpdate() => Each(m => m.OnLateUpdate());
        public static void GUI() => Each(m => m.OnGUI());
        // As the real loader does, preferences are saved on the way out.
        public static void Quit() { Each(m => m.OnApplicationQuit()); MelonPreferences.Save(); }
    }
}
