// Test helper: one game stand-in instance started as the README does, driven through its typed commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Tests
{
    public sealed class GameProcess : IDisposable
    {
        public readonly string Dir;
        readonly Process proc;
        readonly StringBuilder output = new StringBuilder();
        int mark, polled;   // WaitFor looks only at output after `mark`; Screen and World read theirs after `polled`

        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d?.FullName ?? throw new InvalidOperationException("no project root above " + AppContext.BaseDirectory);
            }
        }

        // The built game and mod are copied once per test run, so a rebuild meanwhile can't touch running games.
        static readonly Lazy<string> bin = new Lazy<string>(() =>
        {
            string cfg = new DirectoryInfo(AppContext.BaseDirectory).Parent?.Name ?? "Debug";
            string from = Path.Combine(Root, "stubs", "Game", "bin", cfg, "net10.0");
            string to = Path.Combine(Path.GetTempPath(), "gamebin-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string d = Path.Combine(to, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(d));
                File.Copy(f, d);
            }
            Directory.CreateDirectory(Path.Combine(to, "mod"));
            File.Copy(Path.Combine(Root, "tests", "OpenGate", "bin", cfg, "net10.0", "OpenGate.dll"), Path.Combine(to, "OpenGate.dll"));
            foreach (var f in new[] { "Mod.dll", "Mod.pdb" })
                File.Copy(Path.Combine(Root, "src", "bin", cfg, "net10.0", f), Path.Combine(to, "mod", f));
            return to;
        });
        public static string GameDll => Path.Combine(bin.Value, "Game.dll");
        public static string ModDll => Path.Combine(bin.Value, "mod", "Mod.dll");

        /// Starts a game in a fresh folder (or `dir` to reuse one); `env` adds environment variables.
        public static GameProcess Start(string name = null, string dir = null, IDictionary<string, string> env = null, params string[] args)
            => new GameProcess(name, dir, env, args);

        /// As Start, with the test plugin that opens the survival gate installed in the game's Mods/.
        public static GameProcess StartGateOpen(string name = null, IDictionary<string, string> env = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "Mods"));
            File.Copy(Path.Combine(bin.Value, "OpenGate.dll"), Path.Combine(dir, "Mods", "OpenGate.dll"));
            return new GameProcess(name, dir, env, new string[0]);
        }

        GameProcess(string name, string dir, IDictionary<string, string> env, string[] args)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = Root,
            };
            psi.ArgumentList.Add(GameDll);
            psi.ArgumentList.Add("--dir"); psi.ArgumentList.Add(Dir);
            psi.ArgumentList.Add("--mod"); psi.ArgumentList.Add(ModDll);
            if (name != null) { psi.ArgumentList.Add("--name"); psi.ArgumentList.Add(name); }
            foreach (var a in args) psi.ArgumentList.Add(a);
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            proc = new Process { StartInfo = psi };
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (var l in lines) proc.StandardInput.WriteLine(l);
            proc.StandardInput.Flush();
        }

        /// Waits until the output since the last WaitFor contains `text`; returns that line and moves the mark past it.
        public string WaitFor(string text, double seconds = 30) => Wait(text, seconds, ref mark);

        string Wait(string text, double seconds, ref int mark)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (output)
                {
                    string s = output.ToString();
                    int i = s.IndexOf(text, mark, StringComparison.Ordinal);
                    if (i >= 0)
                    {
                        int start = s.LastIndexOf('\n', i) + 1, end = s.IndexOf('\n', i);
                        if (end < 0) end = s.Length;
                        mark = end;
                        return s.Substring(start, end - start);
                    }
                }
                if (DateTime.UtcNow > until || proc.HasExited)
                    throw new TimeoutException($"'{text}' not seen in {Dir}; output tail:\n{Tail()}");
                Thread.Sleep(20);
            }
        }

        public string Tail(int chars = 4000) { var s = Output; return s.Length > chars ? s.Substring(s.Length - chars) : s; }

        /// Lines of the `screen` command's print.
        public List<string> Screen()
        {
            Send("screen");
            Wait("----- end of screen -----", 30, ref polled);
            string s = Output;
            int b = s.LastIndexOf("----- screen -----", StringComparison.Ordinal);
            int e = s.IndexOf("----- end of screen -----", b, StringComparison.Ordinal);
            return s.Substring(b, e - b).Split('\n').Skip(1).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        }

        /// Waits until `screen` shows a line containing `text`.
        public List<string> WaitScreen(string text, double seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var lines = Screen();
                if (lines.Any(l => l.Contains(text))) return lines;
                if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' not on screen:\n{string.Join("\n", lines)}\n--- output tail:\n{Tail()}");
                Thread.Sleep(200);
            }
        }

        /// Hosts over the transport from the co-op menu (LAN) and returns the join code it shows.
        public string HostLan()
        {
            WaitFor("[scene] Start Menu");
            Send("click MULTIPLAYER", "click LAN: OFF", "click HOST GAME");
            return WaitScreen("Join code: ").First(l => l.StartsWith("Join code: ")).Substring(11).Trim();
        }

        /// Joins from the co-op menu with a join code.
        public void JoinByCode(string code)
        {
            WaitFor("[scene] Start Menu");
            Send("click MULTIPLAYER", "click EDIT CODE", "type " + code, "press enter", "click JOIN");
        }

        /// The `world` print (the 3D view as text), markers left out.
        public string World()
        {
            Send("world");
            Wait("----- end of world -----", 30, ref polled);
            string s = Output;
            int e = s.LastIndexOf("----- end of world -----", StringComparison.Ordinal);
            int b = s.LastIndexOf("----- world -----", e, StringComparison.Ordinal);
            return s.Substring(b, e - b);
        }

        /// Presses F (READY) in every game until the first one says "Go!": a press made just as the gate
        /// opens for it can go unseen.
        public static void ReadyUntilGo(params GameProcess[] games)
        {
            for (int i = 0; i < 40; i++)
            {
                foreach (var g in games) g.Send("press F");
                try { games[0].WaitFor("Go!", 1.5); return; } catch (TimeoutException) { }
            }
            games[0].WaitFor("Go!", 1);
        }

        public int Quit(double seconds = 20)
        {
            try { Send("quit"); } catch (IOException) { }
            if (!proc.WaitForExit((int)(seconds * 1000))) { proc.Kill(true); throw new TimeoutException("game did not quit:\n" + Tail()); }
            proc.WaitForExit();
            return proc.ExitCode;
        }

        public void Dispose()
        {
            try { if (!proc.HasExited) { proc.Kill(true); proc.WaitForExit(5000); } } catch { }
            proc.Dispose();
        }

        public void DeleteDir() { try { Directory.Delete(Dir, true); } catch { } }
    }
}
