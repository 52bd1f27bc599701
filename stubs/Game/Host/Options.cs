// Stand-in for the game's command line: the game folder, the mod to install, the command script.
using System;
using System.IO;

namespace Host
{
    public class Options
    {
        public string Dir = Path.Combine(Directory.GetCurrentDirectory(), "game");
        public string Mod, Script, Name;
        public bool Stdin = true;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--dir" when v != null: o.Dir = Path.GetFullPath(v); i++; break;
                    case "--mod" when v != null: o.Mod = Path.GetFullPath(v); i++; break;
                    case "--script" when v != null: o.Script = Path.GetFullPath(v); i++; break;
                    case "--name" when v != null: o.Name = v; i++; break;
                    case "--no-stdin": o.Stdin = false; break;
                    case "+connect_lobby" when v != null: i++; break;   // read by the mod from the command line
                    // A value flag given last, with nothing after it, also lands here, so Parse
                    // returns null.
                    default:
                        Console.Error.WriteLine($"unknown argument '{a}'\nusage: Game [--dir PATH] [--mod Mod.dll] [--name PLAYER] [--script FILE] [--no-stdin]");
                        return null;
                }
            }
            return o;
        }
    }
}
