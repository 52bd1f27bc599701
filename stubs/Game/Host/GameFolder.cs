// Stand-in for the game's install folder: Mods/ with the built mod, UserData/ with the transport library, MelonLoader/.
using System;
using System.IO;
using System.Reflection;

namespace Host
{
    public static class GameFolder
    {
        public static bool Lay(Options opt)
        {
            string exe = AppContext.BaseDirectory;
            string mod = opt.Mod ?? FindMod(exe);
            if (mod == null || !File.Exists(mod))
            {
                Console.Error.WriteLine($"mod not found ({mod ?? "no path"}): build src/Mod.csproj first, or pass --mod PATH");
                return false;
            }
            string mods = Path.Combine(opt.Dir, "Mods"), userData = Path.Combine(opt.Dir, "UserData");
            foreach (var d in new[] { mods, userData, Path.Combine(opt.Dir, "MelonLoader"), Path.Combine(opt.Dir, "Game_Data") })
                Directory.CreateDirectory(d);
            File.Copy(mod, Path.Combine(mods, Path.GetFileName(mod)), true);
            string pdb = Path.ChangeExtension(mod, ".pdb");
            if (File.Exists(pdb)) File.Copy(pdb, Path.Combine(mods, Path.GetFileName(pdb)), true);
            // The mod looks for its transport library in UserData/<its folder>/ first.
            string wb = Path.Combine(exe, "wbnet.dll");
            if (File.Exists(wb))
            {
                Directory.CreateDirectory(Path.Combine(userData, "WanderNet"));
                File.Copy(wb, Path.Combine(userData, "WanderNet", "wbnet.dll"), true);
            }
            else Console.Error.WriteLine("warning: no wbnet.dll next to the game executable");
            if (opt.Name != null)
            {
                MelonLoader.Utils.MelonEnvironment.GameRootDirectory = opt.Dir;
                MelonLoader.MelonPreferences.Seed("WanderNet", "PlayerName", opt.Name);
            }
            return true;
        }

        // The build records where Mod.csproj puts Mod.dll; else the default output layout beside this one.
        static string FindMod(string exe)
        {
            foreach (var m in typeof(GameFolder).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (m.Key == "ModPath" && File.Exists(m.Value)) return m.Value;
            var tfm = new DirectoryInfo(exe.TrimEnd(Path.DirectorySeparatorChar));
            string config = tfm.Parent?.Name ?? "Debug";
            // Five .. steps from an executable in R/x/y/bin/Debug/T/ reach R, giving
            // R/src/bin/Debug/T/Mod.dll; config is the name of the folder above T.
            return Path.GetFullPath(Path.Combine(exe, "..", "..", "..", "..", "..", "src", "bin", config, tfm.Name, "Mod.dll"));
        }
    }
}
