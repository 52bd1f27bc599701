// Stand-in for MelonLoader's MelonLogger: timestamped lines to the console and <game>/MelonLoader/Latest.log.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static class MelonLogger
    {
        static readonly object gate = new object();
        static StreamWriter file;

        internal static void OpenFile(string path)
        {
            lock (gate)
            {
                file?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file = new StreamWriter(path, false) { AutoFlush = true };
            }
        }

        internal static void Write(string section, string level, object msg)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] " + (section != null ? $"[{section}] " : "") + (level != null ? $"[{level}] " : "") + msg;
            lock (gate)
            {
                Console.WriteLine(line);
                file?.WriteLine(line);
            }
        }

        static string NameOf(Assembly a)
        {
            foreach (var m in MelonMod.RegisteredMelons) if (m.MelonAssembly == a) return m.Info.Name;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string msg) => Write(NameOf(Assembly.GetCallingAssembly()), null, msg);

        public class Instance
        {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string msg) => Write(name, null, msg);
            public void Warning(string msg) => Write(name, "WARNING", msg);
            public void Error(string msg) => Write(name, "ERROR", msg);
        }
    }
}
